using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Mint.Hardware.EthMotorBoardV0;
using Serilog;

namespace EthInterfaces
{
    /// <summary>
    /// Checks on the network path to the boards.
    /// </summary>
    public static class NetworkAdapterHelper
    {
        /// <summary>
        /// Duration of one firmware-version command to the board.
        /// </summary>
        public static TimeSpan MeasureSingleCommandRoundTrip(EthTopasBoard board)
        {
            var sw = Stopwatch.StartNew();
            board.GetFirmwareVersion();
            return sw.Elapsed;
        }

        /// <summary>
        /// Adapter power saving is a Windows driver setting; nothing is changed on this platform.
        /// </summary>
        public static void DisablePowerSavingForUsbEthAdapters_NoAdminRights(List<IPAddress> boardAddresses)
        {
            Log.Debug("Adapter power saving left as is for {Count} boards", boardAddresses.Count);
        }
    }
}
