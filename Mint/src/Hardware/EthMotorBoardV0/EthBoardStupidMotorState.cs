/*
 * Tracks one motor's position bookkeeping: the position the board reports, the target the caller
 * wants and the target last sent to the board. Braking decisions are delegated to BrakingDistance
 * using these values together with speeds and deceleration.
 */
using EthInterfaces;
using Mint.Hardware;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Mint.Hardware.EthMotorBoardV0
{
    class EthBoardStupidMotorState
    {
        public bool IsSettingReversion { get; set; }
        public object ReversionSettingLock { get; } = new object();

        public MotorDirectionInverter Inverter { get; set; }

        /// <summary>
        /// Makes all three positions equal, so TargetPosNeedUpdate becomes false and
        /// StepsLeftTillRealTarget becomes zero.
        /// </summary>
        public void SetAllPositions(int value)
        {
            ActualPosition = value;
            RealTargerPos = value;
            BoardTargetPos = value;
        }

        public int BoardTargetPos { get; set; }
        public int RealTargerPos { get; set; }
        /// <summary>
        /// True while the board's target lags behind the wanted target.
        /// </summary>
        public bool TargetPosNeedUpdate { get { return BoardTargetPos != RealTargerPos; } }
        public int ActualPosition { get; set; }
        /// <summary>
        /// Signed distance to the wanted target; for example, with a real target of 100 and an
        /// actual position of 40, it is 60.
        /// </summary>
        public int StepsLeftTillRealTarget { get { return RealTargerPos - ActualPosition; } }

        public double Deceleration { get; set; }
        public bool RawSwap { get; set; }

        public double MinSpeed { get; set; }
        public double CurrentSpeed { get; set; }
        public bool IsWatingForTimeToStop { get; set; } = false;

        public bool ShouldStartStopingNow() => BrakingDistance.ShouldStartStopingNow(ActualPosition, BoardTargetPos, StepsLeftTillRealTarget, CurrentSpeed, MinSpeed, Deceleration);
    }
}
