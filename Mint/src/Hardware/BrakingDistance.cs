using System;

namespace Mint.Hardware
{
    internal static class BrakingDistance
    {
        /// <summary>
        /// For a motor running towards an old board target while a nearer real target waits: true once the
        /// real target is within the distance needed to slow from <paramref name="speed"/> to
        /// <paramref name="minSpeed"/> at <paramref name="deceleration"/>, (v² - vmin²) / 2a, or already passed.
        /// </summary>
        public static bool ShouldStartStopingNow(int actualPosition, int boardTarget, int stepsLeftTillRealTarget, double speed, double minSpeed, double deceleration)
        {
            int direction = Math.Sign(boardTarget - actualPosition);
            if (direction == 0 || Math.Sign(stepsLeftTillRealTarget) != direction)
            {
                return true;
            }
            double v = Math.Max(speed, minSpeed);
            double distance = deceleration > 0 ? (v * v - minSpeed * minSpeed) / (2 * deceleration) : 0;
            return Math.Abs(stepsLeftTillRealTarget) <= distance;
        }
    }
}
