namespace IxteTo
{
    /// <summary>
    /// Each command is a single byte; the values fix each command, not the order they are listed
    /// in.
    /// </summary>
    internal enum TopasCommand : byte
    {
        Motor = 0x01,           // 21 byte {2, 2, 9 motor commands (Byte2 = MotorIndex 0..8)}
        SaveFlash = 0x02,       // N/A
        GetSerial = 0x07,       // Returns 42 byte: { 2 generic response }, { 5 CommandOnly command }, 35 data string
        SetCurrent = 0x08,      // 2 byte current in mA
        GetFirmware = 0x09,     // Returns 42 data string
        /// <summary>
        /// CloseShutter is 0x0B and OpenShutter is 0x0A, the reverse of the order they are listed
        /// in.
        /// </summary>
        CloseShutter = 0x0B,    // N/A
        OpenShutter = 0x0A,     // N/A
        SetBoardInitFlag = 0x0C,// N/A
        SetMotorCountInSections = 0x0D, // N/A
        ExtensionMotor = 0x0E // {14, 2, 5 or 9 byte motor command}
    }
}
