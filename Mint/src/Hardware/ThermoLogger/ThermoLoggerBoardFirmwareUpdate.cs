/*
 * Adapts the generic updater to the thermo logger board. It uses the fixed bootloader port 1574, a
 * space in CRC commands, a fixed TFTP port in every case and UDP for the running firmware, and
 * finds the device by a UDP service query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Mint.Abstractions.Services;
using Mint.Hardware.EthMotorBoardV0;
using static Mint.Hardware.ThermoLogger.ThermoLoggerBoardV0;
using UdpLocatorV2;

namespace Mint.Hardware.ThermoLogger
{
    public class ThermoLoggerBoardFirmwareUpdate : FirmwareUpdater<ThermoLoggerBoardError>
    {
        protected override int BootloaderUDPPort(Version bootloaderVersion)
        {
            return 1574;
        }

        protected override string ResolveCRCCommandsSeparator(Version currenVersion)
        {
            return " ";
        }

        protected override bool DecideSupportsStaticTFTPPort(bool isBootloader, Version? fwVersion, Version? bootLoaderVersion)
        {
            return true;
        }

        protected override IDeviceLocationForFWUpdate? TryFindDevice(IPAddress ip)
        {
            var ips = EthMotorBoardFinder.FindPossibleBoardIPAddresses();
            if (!ips.Contains(ip))
                ips.Add(ip);            
            // Only the given address is queried. The first reply whose address text equals it is
            // returned, or null if none answers.
            return UdpServiceFinder.Find(new ThermoLoggerLocationDescription(), new List<IPAddress> { ip }, 500).FirstOrDefault(d=>d.Address.ToString() == ip.ToString());
        }

        protected override bool UseTCPClientForNONBootloader(Version firmwareVersion)
        {
            return false;
        }

    }
}
