/*
 * Frame kinds stored as a byte. The Request names alias the Command values 5 and 6, and 0xFF marks
 * an invalid frame.
 */
namespace CanProviders
{
    public enum FrameType : byte
    {
        BroadcastFrame = 0, SetRegisterResponseFrame = 1, GetRegisterResponseFrame = 2,
        OutgoingRawFrame = 3, IncomingRawFrame = 7, SetRegisterCommandFrame = 5, GetRegisterCommandFrame = 6,
        SetRegisterRequest = SetRegisterCommandFrame, GetRegisterRequest = GetRegisterCommandFrame,
        Invalid = 0xFF
    }
}
