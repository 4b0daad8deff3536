using System;

namespace Mint.SmoothWavelengthMover
{
    /// <summary>
    /// One step of a smooth movement in physical units; every double setter rejects NaN but lets
    /// infinities through.
    /// </summary>
    public class MotorOneStepData
    {
        #region Member

        /// <summary>
        /// Motors parameters in physical units in order to be able to calculate the parameters for moveto calls
        /// in physical units which will then be translated into native units.
        /// Filled in only once during the calculation of OneSteps.
        /// </summary>
        private double startPos, endPos, initialSpeed, targetSpeed, actualEndPos, _Acceleration = -1;

        #endregion Member

        #region MovementParameters

        /// <summary>
        /// Starting position before step.
        /// </summary>
        public double StartPos
        {
            // Reads 0 until set, since only _Acceleration in the shared declaration gets the -1
            // initializer.
            get { return startPos; }

            set
            {
                // NaN is refused here so that Diff, Errror and DiffAfterError never turn NaN from
                // this value.
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("StartPos");
                else
                    startPos = value;
            }
        }

        /// <summary>
        /// Ending position after step.
        /// </summary>
        public double EndPos
        {
            get { return endPos; }

            set
            {
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("EndPos");
                else
                    endPos = value;
            }
        }

        /// <summary>
        /// Step size.
        /// </summary>
        public double Diff
        { get { { return EndPos - StartPos; } } }

        /// <summary>
        /// Error after the real (adjusted to native units) step size. Use NativeUnitsWaveLengthMover.CalculateRealPosition
        /// to fill in this member.
        /// </summary>
        public double Errror
        { get { { return ActualEndPos - EndPos; } } }

        /// <summary>
        /// Positive when the step speeds up, negative when it slows down; for example 2.0 to 5.0
        /// gives 3.0.
        /// </summary>
        public double SpeedDiff
        { get { { return TargetSpeed - InitialSpeed; } } }


        /// <summary>
        /// Actual size of real step. Use NativeUnitsWaveLengthMover.CalculateRealPosition
        /// to fill in in EndPos.
        /// </summary>
        public double DiffAfterError
        { get { { return ActualEndPos - StartPos; } } }

        /// <summary>
        /// Speed at the beginning of this step.
        /// </summary>
        public double InitialSpeed
        {
            get { return initialSpeed; }

            set
            {
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("InitialSpeed");
                else
                    initialSpeed = value;
            }
        }

        /// <summary>
        /// Speed after this step: if it refers to a move request it's the same as speed after movement.
        /// If it refers to a stop request it's the speed which will be used to next move request.
        /// </summary>
        public double TargetSpeed
        {
            get { return targetSpeed; }

            set
            {
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("TargetSpeed");
                else
                    targetSpeed = value;
            }
        }

        /// <summary>
        /// Speed increments which will be in use during acceleraton phase.
        /// </summary>
        public int TargetSpeedInBoardUnits
        {
            // Board units, unlike TargetSpeed, which is physical; no check is made on this value.
            get;
            set;
        }

        /// <summary>
        /// Stored as a native position as an int, with no range check here.
        /// </summary>
        public int EndPositionAdjustedToAvoidDecceleration
        {
            get;
            set;
        }

        /// <summary>
        /// Duration of the change - large steps will always take longer, faster speed will decrease time.
        /// </summary>
        public double TimeSpent
        { get; set; }

        #endregion MovementParameters

        #region Additional Member

        /// <summary>
        /// End position after this movement - predicted by counting motor steps. 
        /// Use NativeUnitsWaveLengthMover.CalculateRealPosition to fill in this member.
        /// </summary>
        public double ActualEndPos
        {
            get { return actualEndPos; }

            set
            {
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("ActualEndPos");
                else
                    actualEndPos = value;
            }
        }

        /// <summary>
        /// Acceleration in physical units (convert to native units with motorController)
        /// </summary>
        public double Acceleration
        {
            // -1 until assigned, so a negative value means no acceleration has been worked out for
            // this step.
            get { return _Acceleration; }

            set
            {
                if (Double.IsNaN(value))
                    throw new NotFiniteNumberException("Acceleration");
                else
                    _Acceleration = value;
            }
        }

        /// <summary>
        /// -1 until assigned, matching the unset marker used for Acceleration.
        /// </summary>
        public int AccelerationInBoardUnits
        {
            get;
            set;
        } = -1;

        #endregion Additional Member
    }
}
