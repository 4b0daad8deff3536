/*
 * Per-motor homing record: the configured custom homing logic and the current homing stage, Step.
 */
namespace Mint.Hardware.HarpiaV0
{
    internal partial class HarpiaV0MotorBoard
    {
        private class CustomHomingState
        {
            public int Step { get; set; }
            public Configuration.MotorConfiguration.CustomHomingLogicEnum CustomHomingLogic { get; set; }
        }
    }
}
