/*
 * Keeps one motor's position and speed state, with a board target and a real target kept apart,
 * and hands these values to BrakingDistance to decide when to start stopping.
 */
namespace Mint.Hardware.HarpiaV0
{
    class HarpiaStupidMotorState
    {        
        public MotorDirectionInverter Inverter { get; set; }

        public void SetBothTargetPositions(int value)
        {
            this.RealTargerPos = value;
            this.BoardTargetPos = value;
        }

        public void SetAllPositions(int value)
        {
            this.ActualPosition = value;
            this.RealTargerPos = value;
            this.BoardTargetPos = value;
        }

        public int BoardTargetPos { get; set; }

        public int RealTargerPos { get; set; }

        /// <summary>
        /// True whenever the two targets differ, e.g. board 100 and real 150.
        /// </summary>
        public bool TargetPosNeedUpdate => BoardTargetPos != RealTargerPos;

        public int ActualPosition { get; set; }

        /// <summary>
        /// Signed: real 150 and actual 120 give 30, and it is negative when the real target lies
        /// behind.
        /// </summary>
        public int StepsLeftTillRealTarget => RealTargerPos - ActualPosition;

        public double Deceleration { get; set; }

        public double MinSpeed { get; set; }

        public double CurrentSpeed { get; set; }

        public bool IsWatingForTimeToStop { get; set; }

        public bool ShouldStartStopingNow() => BrakingDistance.ShouldStartStopingNow(ActualPosition, BoardTargetPos, StepsLeftTillRealTarget, CurrentSpeed, MinSpeed, Deceleration);
    }
}
