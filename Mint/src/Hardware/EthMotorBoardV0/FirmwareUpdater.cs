/*
 * Updates the firmware or the bootloader of a networked board. It looks the device up, switches it
 * into the mode the upload needs, sends the image by TFTP, checks CRC8 sums on the device and has
 * it copy the image into place. It then resets the device and polls until it is found again
 * outside bootloader mode. Derived classes supply the device lookup, the bootloader UDP port,
 * whether the running firmware is reached by TCP or UDP, and the TFTP port choice. Commands are
 * single text lines answered by a single line, and each step returns an UpdateResult, so the first
 * failure or cancellation ends the sequence.
 */
using Mint.Abstractions.Services;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware.EthMotorBoardV0
{
    public abstract class FirmwareUpdater<TError> where TError : Enum
    {
        /// <summary>
        /// Outcome of one operation. Error defaults to empty so it is never null, and NoSuchDevice
        /// marks that the device was not found before any command was sent.
        /// </summary>
        public class UpdateResult
        {
            public string Error { get; set; } = "";
            public bool IsSuccess { get; set; }
            public bool NoSuchDevice { get; set; }
            public bool IsCanceled { get; set; }
            /// <summary>
            /// These static members build a new instance on every access, so a caller may change
            /// the returned object without affecting others.
            /// </summary>
            public static UpdateResult Success => new UpdateResult { IsSuccess = true };
            public static UpdateResult Fail(string error) => new UpdateResult { IsSuccess = false, Error = error };
            public static UpdateResult Canceled => new UpdateResult { IsSuccess = false, IsCanceled = true, Error = "Operation canceled" };

        }


        /// <summary>
        /// Device-specific hooks: the port of the bootloader's UDP command channel, the transport
        /// for the running firmware on port 80, whether the TFTP upload uses a fixed port, and the
        /// lookup that reports mode and versions. A null lookup result means the device is absent.
        /// </summary>
        protected abstract int BootloaderUDPPort(Version bootloaderVersion);
        protected abstract bool UseTCPClientForNONBootloader(Version firmwareVersion);
        protected abstract bool DecideSupportsStaticTFTPPort(bool isBootloader, Version? fwVersion, Version? bootLoaderVersion);
        protected abstract IDeviceLocationForFWUpdate? TryFindDevice(IPAddress ip);

        /// <summary>
        /// Sends one command line and returns the device's answer as is. The timeout is set on the
        /// client before sending and stays set for later calls on the same client.
        /// </summary>
        private static string SendLineGetAnswer<T>(IDeviceClient<T> client, string message, int timeout = 2000) where T : Enum
        {
            client.ReadTimeout = timeout;
            var r = client.SendAndReceive(message);
            string.IsNullOrWhiteSpace(r.Response);
            return r.Response;
        }

        /// <summary>
        /// Computes a CRC8 over the whole image, shifting left with polynomial 0x31 from a start
        /// value of 0xFF and applying no final XOR, so an empty array gives 0xFF. For the byte
        /// 0x00, the first bit step turns 0xFF into (0x1FE ^ 0x31) truncated to a byte, which is
        /// 0xCF. The result is compared with the number the device returns for GET CRC8.
        /// </summary>
        private static byte CalculateCRC8(byte[] data)
        {
            byte crc = 0xff;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x80) != 0)
                    {
                        crc = (byte)((crc << 1) ^ 0x31);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Common path for UpdateFW and UpdateBootloader. The CRC and copy commands are sent only
        /// after the TFTP transfer has succeeded, and the reset only after the copied image has
        /// been verified.
        /// </summary>
        private async Task<UpdateResult> UpdateFWOrBootloader(byte[] fw, IPAddress ip, bool isBootloader, CancellationToken cancel)
        {
            var dev = TryFindDevice(ip);
            if(dev == null) return new UpdateResult { NoSuchDevice = true, IsSuccess = false, Error = "No such device, operation not started." };

            // Versions are read before any mode switch, so the TFTP port choice follows the device
            // as it was first found.
            var currentFWSupportsStaticTFTPPort = DecideSupportsStaticTFTPPort(isBootloader, dev.FirmwareVersionParsed, dev.BootloaderVersionParsed);
            
            // Both clients are built up front: the firmware client talks to port 80 of the running
            // firmware, the bootloader client to the derived port. Which one is used depends on
            // the update kind.
            var fwClient = CreateFWCLient(ip, dev);            
            var bootloaderClient = new UdpDeviceClient<TError>(ip, BootloaderUDPPort(dev.BootloaderVersionParsed));

            // Firmware is written while the device runs its bootloader, and the bootloader while
            // it runs its firmware, so the needed mode is the opposite of isBootloader. If the
            // device is already in that mode, no switch is made.
            var shouldBeInBootloaderMode = !isBootloader;
            if (dev.IsInBootloaderMode != shouldBeInBootloaderMode)
            {
                var successPut = new UpdateResult();
                if (shouldBeInBootloaderMode)
                {
                    successPut = await PutToBootloaderMode(fwClient, ip, cancel);
                }
                else //we do not want to enter bootloader mode - we want to switch from bootloader back to fw mode
                {
                    successPut = await _LeaveBootloaderMode(bootloaderClient, ip, cancel);
                }                

                // A failed or canceled switch is returned unchanged, so its Error, IsCanceled flag
                // or timeout message reaches the caller.
                if (!successPut.IsSuccess) return successPut;
            }

            if (cancel.IsCancellationRequested)
                return UpdateResult.Canceled;

            var tftpResult = await UploadFileViaTFTP(fw, currentFWSupportsStaticTFTPPort, ip, cancel);
            if (cancel.IsCancellationRequested)
                return UpdateResult.Canceled;

            // Tries to bring the device back to normal mode. That outcome is ignored, so the
            // caller sees the TFTP error.
            if (!tftpResult.IsSuccess)
            {
                await _LeaveBootloaderMode(bootloaderClient, ip, cancel);
                return UpdateResult.Fail("TFTP transfer error: " + tftpResult.ErrorDescription);
            }

            // Verification and copy go through whichever side is running: the firmware client for
            // a bootloader image, the bootloader client for a firmware image.
            UpdateResult ret;
            if (isBootloader)
                ret = CheckCRCsAndCopyBootloader(fw, fwClient, dev.FirmwareVersionParsed);
            else
                ret = CheckCRCsAndCopyFirmware(fw, bootloaderClient);
            if (!ret.IsSuccess) return ret;

            if (cancel.IsCancellationRequested)
                return UpdateResult.Canceled;


                // A firmware update ends with the same pair of commands _LeaveBootloaderMode uses
                // to return the device to normal mode. Answers are not checked here; the following
                // poll decides success.
                if (isBootloader)
                SendLineGetAnswer(fwClient, "SYSTEM_RESET");
            else
            {
                SendLineGetAnswer(bootloaderClient, "CLEAR BOOT_FLAG");
                SendLineGetAnswer(bootloaderClient, "SYSTEM_RESET");
            }

            // Polls every 500 ms for up to 30 tries, about 15 s. A device found in normal mode
            // wins over a cancellation seen in the same pass.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (CanFindDevice(ip, shouldBeInBootloaderMode: false))
                    return UpdateResult.Success;
                if (cancel.IsCancellationRequested)
                    return UpdateResult.Canceled;
            }

            return UpdateResult.Fail("Can't find device after SYSTEM_RESET");
        }

        /// <summary>
        /// The derived class picks TCP or UDP from the firmware version; the port is 80 either way.
        /// </summary>
        private IDeviceClient<TError> CreateFWCLient(IPAddress ip, IDeviceLocationForFWUpdate dev)
        {
            if(UseTCPClientForNONBootloader(dev.FirmwareVersionParsed))
                return new TcpDeviceClient<TError>(ip, 80);
            return new UdpDeviceClient<TError>(ip, 80);
        }

        public async Task<UpdateResult> UpdateFW(byte[] fw, IPAddress ip, CancellationToken cancel)
        {
            return await UpdateFWOrBootloader(fw, ip, false, cancel);
        }

        public async Task<UpdateResult> UpdateBootloader(byte[] fw, IPAddress ip, CancellationToken cancel)
        {
            return await UpdateFWOrBootloader(fw, ip, true, cancel);
        }

        /// <summary>
        /// Each transfer gets a six-second timeout and 3 retries. The transfer object is disposed
        /// once the upload task completes.
        /// </summary>
        private async Task<TFTPTransfer.TransferResult> UploadFileViaTFTP(byte[] fw, bool currentFWSupportsStaticTFTPPort, IPAddress ip, CancellationToken cancel)
        {
            
            var tftp = new TFTPTransfer(ip, "abc", currentFWSupportsStaticTFTPPort);
            tftp.Timeout = TimeSpan.FromSeconds(6);
            tftp.MaxRetries = 3;
            var tftpResult = await tftp.UploadFile(cancel, fw);
            tftp.Dispose();
            return tftpResult;
        }

        /// <summary>
        /// Asks the device for the CRC8 of the uploaded copy, passing fw.Length with each request,
        /// and compares it with the local value. It then orders the copy and repeats the check on
        /// the target. A reply that is not an integer fails the update. The COPY_TO_MASTER answer
        /// is not inspected; the master CRC read decides success.
        /// </summary>
        private static UpdateResult CheckCRCsAndCopyFirmware(byte[] fw, IDeviceClient<TError> client)
        {
            var localCrc = CalculateCRC8(fw);

            int remoteSlaveCrc;
            var address = SendLineGetAnswer(client, "GET CRC8 SLAVE " + fw.Length.ToString());
            if (!int.TryParse(address, out remoteSlaveCrc))
                return UpdateResult.Fail("Can't read remote slave crc");

            if (localCrc != remoteSlaveCrc)
                return UpdateResult.Fail("Slave CRC mismatch");

            SendLineGetAnswer(client, "COPY_TO_MASTER", timeout: 150000);

            int remoteMasterCrc;
            if (!int.TryParse(SendLineGetAnswer(client, "GET CRC8 MASTER " + fw.Length.ToString()), out remoteMasterCrc))
                return UpdateResult.Fail("Can't read remote target crc");

            if (remoteMasterCrc != localCrc)
                return UpdateResult.Fail("Target CRC mismatch");

            return UpdateResult.Success;
        }

        private UpdateResult CheckCRCsAndCopyBootloader(byte[] fw, IDeviceClient<TError> client, Version? currentFirmwareVersion)
        {
            // Runs the same checks as CheckCRCsAndCopyFirmware but with the bootloader commands.
            // The word separator inside GET CRC8 comes from ResolveCRCCommandsSeparator, given the
            // current firmware version.
            var crcCommandsSeparator = ResolveCRCCommandsSeparator(currentFirmwareVersion!);
            var localCrc = CalculateCRC8(fw);
            int remoteSlaveCrc;            
            var address = SendLineGetAnswer(client, "GET CRC8" + crcCommandsSeparator + "SLAVE " + fw.Length.ToString());

            if (!int.TryParse(address, out remoteSlaveCrc))
                return UpdateResult.Fail("Can't read remote slave crc");

            if (localCrc != remoteSlaveCrc)
                return UpdateResult.Fail("Slave CRC mismatch");

            SendLineGetAnswer(client, "COPY_TO_BOOTLOADER", timeout: 150000);

            int remoteBootloaderCrc;
            if (!int.TryParse(SendLineGetAnswer(client, "GET CRC8" + crcCommandsSeparator + "BOOTLOADER " + fw.Length.ToString()), out remoteBootloaderCrc))
                return UpdateResult.Fail("Can't read remote bootloader crc");

            if (remoteBootloaderCrc != localCrc)
                return UpdateResult.Fail("Target CRC mismatch");

            return UpdateResult.Success;
        }

        /// <summary>
        /// Defaults to a single space, giving for example "GET CRC8 SLAVE 1024" for a 1024-byte
        /// image.
        /// </summary>
        protected virtual string ResolveCRCCommandsSeparator(Version currenVersion)
        {
            return " ";
        }

        /// <summary>
        /// True only when the lookup finds the device and its reported mode matches the one
        /// expected.
        /// </summary>
        private bool CanFindDevice(IPAddress ip, bool shouldBeInBootloaderMode)
        {
            var devices = TryFindDevice(ip);
            return devices != null && devices.IsInBootloaderMode == shouldBeInBootloaderMode;
        }



        /// <summary>
        /// Public entry for the exit path alone. The device must be found first to learn the
        /// bootloader port; otherwise NoSuchDevice is returned without sending anything.
        /// </summary>
        public async Task<UpdateResult> LeaveBootLoaderMode(IPAddress ip, CancellationToken cancel)
        {
            var dev = TryFindDevice(ip);
            if (dev == null) return new UpdateResult { NoSuchDevice = true, IsSuccess = false, Error = "No such device, operation not started." };
            var bootloaderClient = new UdpDeviceClient<TError>(ip, BootloaderUDPPort(dev.BootloaderVersionParsed));
            return await _LeaveBootloaderMode(bootloaderClient, ip, cancel);            
        }

        /// <summary>
        /// Shared by the public exit, the update path and the TFTP failure branch. It sends both
        /// commands without checking the answers, then polls like the update path for the device to
        /// show up outside bootloader mode.
        /// </summary>
        private async Task<UpdateResult> _LeaveBootloaderMode(IDeviceClient<TError> client, IPAddress ip, CancellationToken cancel)
        {            
            SendLineGetAnswer(client, "CLEAR BOOT_FLAG");
            SendLineGetAnswer(client, "SYSTEM_RESET");
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (CanFindDevice(ip, shouldBeInBootloaderMode: false))
                    return UpdateResult.Success;
                if (cancel.IsCancellationRequested)
                    return UpdateResult.Canceled;
            }

            return UpdateResult.Fail("Can't locate device after leaving bootloader mode.");
        }

        

        /// <summary>
        /// Asks the running firmware to enter the bootloader, then polls up to 30 times at 500 ms
        /// until the device reports bootloader mode. The answer to PREPARE_BOOTLOADER is not used.
        /// </summary>
        private async Task<UpdateResult> PutToBootloaderMode(IDeviceClient<TError> fwClient, IPAddress ip, CancellationToken cancel)
        {
            var line = SendLineGetAnswer(fwClient, "PREPARE_BOOTLOADER");
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (CanFindDevice(ip, shouldBeInBootloaderMode: true))
                    return UpdateResult.Success;
                if (cancel.IsCancellationRequested)
                    return UpdateResult.Canceled;
            }

            return UpdateResult.Fail("Can't locate device after puting it in bootloader mode.");
        }



        /// <summary>
        /// Public form that first finds the device to build the firmware client. It returns
        /// NoSuchDevice without sending anything if the lookup fails.
        /// </summary>
        public async Task<UpdateResult> PutToBootloaderMode(IPAddress ip, CancellationToken cancel)
        {
            var dev = TryFindDevice(ip);
            if (dev == null) return new UpdateResult { NoSuchDevice = true, IsSuccess = false, Error = "No such device, operation not started." };
            var fwClient = CreateFWCLient(ip, dev);
            var line = SendLineGetAnswer(fwClient, "PREPARE_BOOTLOADER");
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (CanFindDevice(ip, shouldBeInBootloaderMode: true))
                    return UpdateResult.Success;
                if (cancel.IsCancellationRequested)
                    return UpdateResult.Canceled;
            }

            return UpdateResult.Fail("Can't locate device after puting it in bootloader mode.");
        }

    }
}
