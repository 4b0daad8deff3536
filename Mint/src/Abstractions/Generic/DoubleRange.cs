/*
 * A closed interval of doubles that raises PropertyChanged and can be serialized as a data
 * contract. A range whose From exceeds To counts as empty, and one running from negative to
 * positive infinity counts as infinite. Setting either end also announces the derived IsEmpty,
 * IsInfinite and Diff. On top of this sit membership and coverage tests and intersection.
 * JoinRanges merges two ranges, JoinMultipleRanges repeats that over a sorted list, and
 * SubstractMultipleRanges subtracts several ranges, re-merging the pieces after each one.
 */
using System;
using System.Linq;
using Utils;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mint.Abstractions.Generic
{
    [DataContract]
    [System.Diagnostics.DebuggerDisplay("{From}->{To}")]
    public partial class DoubleRange : INotifyPropertyChanged
    {
        [DataMember]
        public double From
        {
            get { return from; }
            set
            {
                if (from == value) return;
                from = value;
                // IsEmpty, IsInfinite and Diff are computed from the ends, so they are announced
                // here as well.
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsInfinite));
                OnPropertyChanged(nameof(Diff));
                OnPropertyChanged(nameof(From));
            }
        }

        [DataMember]
        public double To
        {
            get { return to; }
            set
            {
                if (to == value) return;
                to = value;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsInfinite));
                OnPropertyChanged(nameof(Diff));
                OnPropertyChanged(nameof(To));
            }
        }

        /// <summary>
        /// A new instance is made on each call, so a caller that changes it affects no other
        /// caller; From 1 over To 0 makes IsEmpty true.
        /// </summary>
        public static DoubleRange EmptyRange { get { return new DoubleRange(1, 0);} }
        public static DoubleRange InfiniteRange { get { return new DoubleRange(double.NegativeInfinity, double.PositiveInfinity);} }

        /// <summary>
        /// A single point such as 3..3 is not empty.
        /// </summary>
        public bool IsEmpty { get { return From > To; } }
        public bool IsInfinite { get { return double.IsNegativeInfinity(From) && double.IsPositiveInfinity(To); } }

        /// <summary>
        /// Leaves both ends at 0, which is a single-point range rather than an empty one.
        /// </summary>
        public DoubleRange()
        {
        }
        /// <summary>
        /// Goes through the setters, but no handler can be attached yet, so the events reach no
        /// one.
        /// </summary>
        public DoubleRange(double from, double to)
        {
            From = from;
            To = to;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying to a local keeps a subscriber that is removed between the check and the call
            // from causing a null invoke.
            var handler = PropertyChanged;
            if (handler != null) handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private double from;
        private double to;

        public double Diff { get { return To - From; } }

        /// <summary>
        /// Both ends are inclusive; for an empty range no value passes, since nothing can be both
        /// at least From and at most To.
        /// </summary>
        public bool IsValueInRange(double value)
        {
            return value >= From && value <= To;
        }

        public bool CoversRange(DoubleRange range)
        {
            // An infinite range covers anything, and an empty one is covered by anything;
            // otherwise 0..10 covers 2..5 but not 5..12.
            if (IsInfinite || range.IsEmpty) return true;
            return range.From >= From && range.To <= To;
        }

        public override int GetHashCode()
        {
            // For example 2..3 gives (int)(1 + 2 + 3000000) = 3000003; the cast drops any
            // fraction.
            return (int)(1 + From + To * 1000000);
        }

        public override string ToString()
        {
            return From + "\t" + To;
        }

        public string ToNiceString(int numberOfSignificantDigits)
        {
            return "from " + From.ToNiceString(numberOfSignificantDigits, false) + " to " + To.ToNiceString(numberOfSignificantDigits, false);
        }

        public static DoubleRange CreateFromEnumerable(System.Collections.Generic.IEnumerable<double> data)
        {
            // Max throws on an empty sequence, so emptiness is checked first; data is enumerated
            // three times, once each for Count, Max and Min.
            if (data.Count() == 0) return DoubleRange.EmptyRange;
            var max = data.Max();
            return new DoubleRange(data.Min(), max);
        }

        public System.Collections.Generic.List<DoubleRange> SubstractMultipleRanges(System.Collections.Generic.IEnumerable<DoubleRange> toSubstract)
        {
            // Works on a copy, so this range stays unchanged; the list holds the pieces left so
            // far.
            var thisClone = new System.Collections.Generic.List<DoubleRange>() { this.DeepClone() };
            foreach (var itemToSubstract in toSubstract)
            {
                // The current range is subtracted from every remaining piece, and all the results
                // are flattened into one list.
                var newItem = thisClone.SelectMany(d => d.Substract(itemToSubstract)).ToList();
                // Merges pieces that overlap or touch; the first piece also sits in the argument
                // list, and joining it with its own copy leaves a single range.
                var newJoined = newItem.First().JoinMultipleRanges(newItem);
                thisClone.Clear();
                thisClone.AddRange(newJoined);
            }
            return thisClone;
        }

        public DoubleRange FindIntersection(DoubleRange anotherRange)
        {
            if (this.IsEmpty || anotherRange.IsEmpty) return DoubleRange.EmptyRange;
            // Touching ranges are not disjoint: 0..5 and 5..8 intersect in 5..5.
            if (this.To < anotherRange.From) return DoubleRange.EmptyRange;
            if (anotherRange.To < this.From) return DoubleRange.EmptyRange;
            
            var start = Math.Max(this.From, anotherRange.From);
            var end = Math.Min(this.To, anotherRange.To);

            return new DoubleRange(start, end);
        }

        public System.Collections.Generic.List<DoubleRange> JoinRanges(DoubleRange anotherRange)
        {
            if (this.IsEmpty) return new System.Collections.Generic.List<DoubleRange>() { anotherRange };
            if (anotherRange.IsEmpty) return new System.Collections.Generic.List<DoubleRange>() { this };
            // Disjoint ranges come back as two items, this one first; touching ones merge, so 0..5
            // and 5..8 give 0..8.
            if (this.FindIntersection(anotherRange).IsEmpty) return new System.Collections.Generic.List<DoubleRange>() { this, anotherRange };

            var start = Math.Min(this.From, anotherRange.From);
            var end = Math.Max(this.To, anotherRange.To);

            return new System.Collections.Generic.List<DoubleRange>() { new DoubleRange(start, end) };
        }

        public System.Collections.Generic.List<DoubleRange> JoinMultipleRanges(System.Collections.Generic.IEnumerable<DoubleRange> ranges)
        {
            var output = new System.Collections.Generic.List<DoubleRange>();
            var toJoin = ranges.ToList();
            toJoin.Add(this);
            // Includes this range, sorted by From, then each one joined onto the last range kept
            // so far.
            toJoin = toJoin.OrderBy(x => x.From).ToList();

            // The input is sorted by From, so each range only needs joining with the last one
            // kept; when they are disjoint, JoinRanges returns both and the last is put back
            // before the new one.
            foreach (var range in toJoin)
            {
                if (output.Count == 0) { output.Add(range); continue; }
                var last = output[output.Count - 1];
                output.RemoveAt(output.Count - 1);
                var newPartJoin = last.JoinRanges(range);
                output.AddRange(newPartJoin);
            }

            // If no merge happened in this pass, the list is final; an empty range dropped by
            // JoinRanges also lowers the count and leads to another pass.
            if (output.Count == toJoin.Count) return output; //nothing to join
            if (output.Count == 1) return output;
            if (output.Count == 2)
            {
                return output[0].JoinRanges(output[1]);
            }
            // Otherwise runs another pass over the merged list, with the first item as receiver
            // and the rest as arguments, until a pass merges nothing or at most two ranges remain.
            var joinAgain = output.First().JoinMultipleRanges(output.Skip(1));
            return joinAgain;
        }

        public DoubleRange DeepClone()
        {
            // Copies only the two ends; PropertyChanged subscribers are not carried over.
            return new DoubleRange(this.From, this.To);
        }
    }
}
