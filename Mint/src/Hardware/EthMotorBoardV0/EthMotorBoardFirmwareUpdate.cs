/*
 * Adapts the generic firmware updater to these boards by picking the bootloader UDP port, the CRC
 * command separator, static TFTP port support and TCP use from version thresholds, and by locating
 * a board at a given address through a UDP service query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System;
using UdpLocatorV2;
using Mint.Abstractions.Services;

namespace Mint.Hardware.EthMotorBoardV0
{
    public class EthMotorBoardFirmwareUpdate : FirmwareUpdater<EthTopasBoard.EthTopasBoardError>
    {
        private int NewBootloaderUDPPort => 1574;
        private int OldBootloaderUDPPort => 7415;

        protected override int BootloaderUDPPort(Version bootloaderVersion)
        {
            // Bootloaders older than 3.0.0 listen on port 7415, and all newer ones on 1574.
            if (bootloaderVersion < new System.Version(3, 0, 0))
            {
                return OldBootloaderUDPPort;
            }
            
            return NewBootloaderUDPPort;
        }

        protected override string ResolveCRCCommandsSeparator(Version currenVersion)
        {
            if (currenVersion >= new Version(3, 2, 0, 0))
            {
                return " ";
            }
            return "_";
        }

        protected override bool DecideSupportsStaticTFTPPort(bool isBootloader, Version fwVersion, Version bootLoaderVersion)
        {
            if(isBootloader){
                return bootLoaderVersion >= new Version(4, 15, 0, 0);
            }else{
                return fwVersion >= new Version(5, 4, 0, 0);
            }
        }

        protected override IDeviceLocationForFWUpdate TryFindDevice(IPAddress ip)
        {
            var endpoints=EthMotorBoardFinder.FindPossibleBoardIPAddresses();
            if(!endpoints.Contains(ip))
            {
                endpoints.Add(ip);
            }
            var requestText = new EthMotorBoardPeerDescription();
            // Only the requested address is queried, with 500 as the timeout argument. The match
            // is made by string form of the address, and the result is null when nothing answers.
            var udpFinder = UdpServiceFinder.Find<EthMotorBoardPeerDescription>(requestText, new List<IPAddress>{ ip }, 500);
            return udpFinder.FirstOrDefault(d => d.Address.ToString() == ip.ToString());
        }

        protected override bool UseTCPClientForNONBootloader(Version firmwareVersion)
        {
            // Firmware below 4.0.0 is updated through a TCP client.
            return firmwareVersion < new Version(4, 0, 0);
        }
    }
}
