using Mint.Configuration;

namespace Mint.Hardware
{
    public static class CustomHomingLogicExtensions
    {
        /// <summary>
        /// How many homing attempts a motor gets: the custom switch logics, which depend on switch regions
        /// found on the way, get three; plain homing one.
        /// </summary>
        public static int TriesCount(this MotorConfiguration.CustomHomingLogicEnum logic)
        {
            switch (logic)
            {
                case MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight:
                case MotorConfiguration.CustomHomingLogicEnum.TurnOnLeftSwitchForHomingOnly:
                    return 3;
                default:
                    return 1;
            }
        }
    }
}
