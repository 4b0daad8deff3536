/*
 * Each member takes its number from a PushStateChangedMessageIds constant, so casting a member to
 * int yields the id sent to clients. Renaming a member leaves the wire value alone, while changing
 * a constant changes it for every client.
 */
using Mint.Services;

namespace Mint.WebSocket
{
    /// <summary>
    /// Ids of the pushed values, as clients know them from PushStateChangedMessageIds.
    /// </summary>
    public enum PushStateChangedNoticeType
    {
        ShutterState = PushStateChangedMessageIds.Shutter,
        ShutterClosedForWavelength = PushStateChangedMessageIds.IsShutterTemporarilyClosedDueSafetyReasons,
        ShutterStateExceptCloseForWavelength = PushStateChangedMessageIds.IsShutterOpenIgnoringTemporarily,
        IsLaserControleEnabled = PushStateChangedMessageIds.UseLaserOutputControl,
        InterlockState = PushStateChangedMessageIds.Interlock,
        WavelengthMotorsCompletitionPart = PushStateChangedMessageIds.WavelengthSettingCompletionPart,
        /// <summary>
        /// The member name differs from the constant it maps to: its value is the
        /// WavelengthOutputFullData id.
        /// </summary>
        WavelengthChangeQueries = PushStateChangedMessageIds.WavelengthOutputFullData,
        LaserOutputEnabled = PushStateChangedMessageIds.LaserOutputEnabled,
        LaserPulsePickerDivider = PushStateChangedMessageIds.LaserPulsePickerDivider,
        LaserOutputAttenuatorPercentage = PushStateChangedMessageIds.LaserAttenuatorPercentage,
        IsLaserConnected = PushStateChangedMessageIds.LaserConnectionOk,
        ExpandedInteractionsList = PushStateChangedMessageIds.ExpandedInteractions,
        GeneralFailure = PushStateChangedMessageIds.GeneralFailure
    }
}
