namespace Mint.TrayNotification
{
    /// <summary>
    /// Snapshot of the server for the tray icon and the main window.
    /// </summary>
    public class ServerState
    {
        public ServerState(string serialNumber, ServerStatus status, int failuresCount, bool hasFatalFailure)
        {
            SerialNumber = serialNumber;
            Status = status;
            FailuresCount = failuresCount;
            HasFatalFailure = hasFatalFailure;
        }

        public string SerialNumber { get; }
        public ServerStatus Status { get; }
        public int FailuresCount { get; }
        public bool HasFatalFailure { get; }
    }
}
