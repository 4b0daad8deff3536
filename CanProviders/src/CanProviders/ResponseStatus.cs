/*
 * One-byte status codes. OperationOK and OK equal Success (0), and INVALID equals UnknownError
 * (0xFF).
 */
namespace CanProviders
{
    public enum ResponseStatus : byte
    {
        Success = 0, UnsupportedCommand = 1, InvalidRegisterAddress = 2, InvalidIndex = 3, TypeError = 4,
        DecryptionFailed = 5, InsufficientAccessLevel = 8, UnknownError = 0xFF,
        OperationOK = Success, OK = Success, INVALID = UnknownError
    }
}
