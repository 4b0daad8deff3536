using System.Linq;
using MoreLinq;

namespace Mint.OpticalSystem
{
    public abstract partial class CalibrationPositionCurveBase<T>
    {
        private bool _IsSelected;

        /// <summary>
        /// Selection in an editor; not part of the curve.
        /// </summary>
        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                if (_IsSelected == value) return;
                _IsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// A linear segment only 0.001 nm long (up to 0.0011) is a staircase jump: it becomes a
        /// None segment, which jumps at its right-hand point. With makeChanges false this only
        /// reports whether there is such a segment.
        /// </summary>
        private bool Change001StepToNoInterpolation(bool makeChanges)
        {
            var jumps = Points.OrderBy(x => x.Input)
                .Pairwise((left, right) => new { Step = right.Input - left.Input, Right = right })
                .Where(x => x.Step > 0 && x.Step <= 0.0011 && x.Right.Function == CurveFunction.Linear)
                .Select(x => x.Right)
                .ToList();
            if (makeChanges)
            {
                foreach (var point in jumps)
                {
                    point.Function = CurveFunction.None;
                }
            }
            return jumps.Count > 0;
        }
    }
}
