/*
 * Converts motor positions between the application side and the board side. With Invert set,
 * positions are mirrored as MaximumNumberOfSteps minus position; with
 * RemapToHalfNegativeHalfPositive set, board-side values are also shifted down by half the range
 * so they run from negative to positive around the centre. ApplyGoingToBoard and
 * ApplyComingFromBoard are the two directions and undo each other, while Apply alone rejects an
 * inverted remap.
 */
using System;
using System.Linq;

namespace Mint.Hardware
{
    internal class MotorDirectionInverter
    {
        public int MaximumNumberOfSteps { get; set; } = 131070;
        // Matlab and wire codes want to have negaitve left and positive right from center.

        public bool RemapToHalfNegativeHalfPositive { get; set; } = false;

        public int StepsOffset
        {
            get
            {
                if (!RemapToHalfNegativeHalfPositive)
                {
                    return 0;
                }
                // Half the range by integer division: 131070 gives 65535.
                return MaximumNumberOfSteps / 2;
            }
        }

        public bool Invert { get; }
        public MotorDirectionInverter(bool invert)
        {
            Invert = invert;
        }
        public MotorDirectionInverter()
        {
        }
        public int Apply(int position)
        {
            if (!Invert)
            {
                return position;
            }
            // invert is true...
            if (RemapToHalfNegativeHalfPositive)
            {
                throw new MethodAccessException("Can't use method Apply when RemapToHalfNegativeHalfPositive==true");
            }
            // Mirrors the range: 0 becomes 131070 and 1000 becomes 130070.
            return MaximumNumberOfSteps - position;
        }
        public int ApplyGoingToBoard(int position)
        {
            if (!RemapToHalfNegativeHalfPositive)
            {
                return Apply(position);
            }
            if (!Invert)
            {
                return position - StepsOffset;
            }
            // With 131070 steps, position 1000 becomes 131070 − 1000 − 65535 = 64535;
            // ApplyComingFromBoard turns 64535 back into 1000.
            return MaximumNumberOfSteps - position - StepsOffset;
        }
        public int ApplyComingFromBoard(int position)
        {
            if (!RemapToHalfNegativeHalfPositive)
            {
                return Apply(position);
            }
            if (!Invert)
            {
                return position + StepsOffset;
            }
            return MaximumNumberOfSteps - StepsOffset - position;
        }

        /// <summary>
        /// Mirrors a value lying in the half that does not match Invert: without Invert 100000
        /// becomes 31070, with Invert 1000 becomes 130070, and the midpoint 65535 is kept.
        /// </summary>
        public int ReverseBoardPositionIfDoesNotMakeSense(int boardPosition)
        {
            if (boardPosition > MaximumNumberOfSteps / 2 && !Invert || boardPosition < MaximumNumberOfSteps / 2 && Invert)
            {
                return MaximumNumberOfSteps - boardPosition;
            }
            return boardPosition;
        }
    }
}
