/*
 * Names what decided a motor's position: a curve, separation logic, a neutral position, or
 * unspecified.
 */
namespace Mint.Services
{
    public enum MotorPositionDecidedByEnum
    {
        /// <summary>
        /// Unspecified has the value 0, so it is what a defaulted field of this type holds.
        /// </summary>
        Unspecified,
        Curve,
        SeparationLogic,
        NeutralPosition
    }
}
