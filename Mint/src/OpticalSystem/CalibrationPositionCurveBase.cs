/*
 * Keeps a set of calibration curve points and the state derived from them in step. The constructor
 * subscribes to the point collection, so every add, remove or item edit raises a Points change and
 * rebuilds Range from the point inputs. Edits to Input or Output also round that point first.
 * MaybeSimplifyPointsCurve reads Points and Range to find redundant points, and can remove them: a
 * run of neighbouring points with equal output is cut down to its ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Utils;

namespace Mint.OpticalSystem
{
    [DataContract]
    public abstract partial class CalibrationPositionCurveBase<T> : INotifyPropertyChanged where T : CurvePoint
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected CalibrationPositionCurveBase()
        {
            Points.CollectionChanged += Points_CollectionChanged;
            Points.ItemPropertyChanged += Points_ItemPropertyChanged;
        }

        /// <summary>
        /// Selection changes are ignored, so selecting points is not reported as a curve edit.
        /// Rounding writes back through the point's setters and raises this handler again. That
        /// nested pass sees the rounded value, the setter returns early, and the loop stops. Only
        /// Input affects Range.
        /// </summary>
        private void Points_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                return;
            if (e.PropertyName == "Input" || e.PropertyName == "Output")
            {
                var curvePoint = Points[e.CollectionIndex];
                curvePoint.Round(RoundPointsInput, RoundPointsOutput);
            }
            if (e.PropertyName == "Input")
            {
                _Range =
                    Mint.Abstractions.Generic.DoubleRange.CreateFromEnumerable(Points.Select(x => x.Input));
            }

            OnPropertyChanged("Points");
        }

        /// <summary>
        /// Any add, remove, replace or reset can change the set of inputs, so Range is rebuilt from
        /// scratch.
        /// </summary>
        private void Points_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("Points");
            _Range =
                Mint.Abstractions.Generic.DoubleRange.CreateFromEnumerable(Points.Select(x => x.Input));
        }

        #region    wrapper Properties

        private double _ScaleFactor;
        private Interaction _ParentInteraction;
        private PositionConflictOption _ConflictOption;

        [DataMember]
        public double Offset
        {
            get => _ScaleFactor;
            set
            {
                if (_ScaleFactor == value)
                    return;
                _ScaleFactor = value;

                OnPropertyChanged(nameof(Offset));
            }
        }

        [DataMember]
        public FullyObservableCollection<T> Points { get; } = new FullyObservableCollection<T>();


        [IgnoreDataMember]
        [JsonIgnore] public Interaction ParentInteraction
        {
            get => _ParentInteraction;
            internal set
            {
                if (Equals(_ParentInteraction, value)) return;
                _ParentInteraction = value;
                OnPropertyChanged("ParentInteraction");
            }
        }

        /// <summary>
        /// By default inputs are rounded to three decimals on edit and outputs are not. Derived
        /// curves may override either.
        /// </summary>
        protected virtual bool RoundPointsInput => true;

        protected virtual bool RoundPointsOutput => false;


        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public PositionConflictOption ConflictOption
        {
            get => _ConflictOption;
            set
            {
                if (_ConflictOption == value) return;
                _ConflictOption = value;
                OnPropertyChanged("ConflictOption");
            }
        }


        /// <summary>
        /// Stays EmptyRange until a point exists. It is refreshed only by the collection and item
        /// handlers.
        /// </summary>
        public Mint.Abstractions.Generic.DoubleRange Range => _Range;

        /// <summary>
        /// Raises notifications under both names, so bindings to either one update.
        /// </summary>
        private Mint.Abstractions.Generic.DoubleRange _Range
        {
            get => _RangeValue;
            set
            {
                if (Equals(_RangeValue, value)) return;
                _RangeValue = value;
                OnPropertyChanged("Range");
                OnPropertyChanged("_Range");
            }
        }

        private Mint.Abstractions.Generic.DoubleRange _RangeValue = Mint.Abstractions.Generic.DoubleRange.EmptyRange;

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();


        #endregion


        /// <summary>
        /// With makeChanges false this is a dry run that only reports whether simplification is
        /// possible.
        /// </summary>
        public bool MaybeSimplifyPointsCurve(bool makeChanges)
        {
            if (Points.Count < 3)
                return false;
            if (Range.IsEmpty || Range.IsInfinite)
                return false;
            // Both passes are evaluated before they are combined, so the second runs even when the
            // first found something. In a real run it sees the points the first pass removed.
            var retl = RemoveAdjacentPointsWithSamePosition(makeChanges);
            var retL = Change001StepToNoInterpolation(makeChanges);
            return retl || retL;
        }

        /// <summary>
        /// Sorting by Input and then grouping consecutive points by output text gives runs of
        /// neighbours with the same output. For example, outputs 1, 2, 2, 2, 3 give {1}, {2,2,2},
        /// {3}. Each run is passed with the run that follows it.
        /// </summary>
        private bool RemoveAdjacentPointsWithSamePosition(bool makeChanges)
        {
            var retval = false;
            var orderdByInput = Points.OrderBy(x => x.Input);
            var extremeByOutput = orderdByInput.GroupAdjacent(x => x.Output.ToString());
            var list = extremeByOutput.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                var nextItemLast = i + 1 == list.Count ? null : list[i + 1];
                var retl = RemoveAdjacentPointsWithSamePositionWithinGroup(item, nextItemLast, makeChanges);
                retval |= retl;
            }
            return retval;
        }

        /// <summary>
        /// Keeps the lowest-input point of the run and removes the inner ones. The highest-input
        /// point is kept too when this is the last run, or when the next run starts with a point
        /// whose Function is not None, because that segment interpolates from it. Runs of one
        /// point, or runs holding any Spline point, are skipped. Example: inputs 10, 20, 30 at
        /// output 5, followed by a Linear point: only 20 is removed.
        /// </summary>
        private bool RemoveAdjacentPointsWithSamePositionWithinGroup(IGrouping<string, T> item, IGrouping<string, T> nextNullifItemLast, bool makeChanges)
        {
            var retval = false;
            var doNotRemoveLastItem = nextNullifItemLast == null;
            if (item.Count() < 2)
                return retval;
            if (item.Any(x => x.Function == CurveFunction.Spline))
                return retval;
            if (nextNullifItemLast != null)
            {
                var first = nextNullifItemLast.MinBy(x => x.Input).First();
                if (first.Function != CurveFunction.None)
                    doNotRemoveLastItem = true;
            }

            var first1 = item.MinBy(x => x.Input).First();
            var last = item.MaxBy(x => x.Input).First();

            foreach (var baseCurvePoint in item)
            {
                if (doNotRemoveLastItem && baseCurvePoint == last)
                    continue;
                if (baseCurvePoint != first1)
                {
                    if (makeChanges)
                        Points.Remove(baseCurvePoint);
                    retval = true;
                }
            }
            return retval;
        }
    }
}
