using System.Collections.Generic;

namespace Mint.Abstractions.Generic
{
    public partial class DoubleRange
    {
        public double Start => From;

        public double End => To;

        /// <summary>
        /// The parts of this range that the other one does not cover: none, one or two pieces. A
        /// fully covered range gives a single EmptyRange.
        /// </summary>
        public List<DoubleRange> Substract(DoubleRange toSubstract)
        {
            if (this.IsEmpty || FindIntersection(toSubstract).IsEmpty)
            {
                return new List<DoubleRange>() { this.DeepClone() };
            }
            var result = new List<DoubleRange>();
            if (toSubstract.From > this.From)
            {
                result.Add(new DoubleRange(this.From, toSubstract.From));
            }
            if (toSubstract.To < this.To)
            {
                result.Add(new DoubleRange(toSubstract.To, this.To));
            }
            if (result.Count == 0)
            {
                result.Add(EmptyRange);
            }
            return result;
        }
    }
}
