/*
 * Exposes an ICyvotraCanSupplier through the older ICyvotraCan contract. Connection, device
 * listing and raw sends go straight to the supplier. Register reads and writes are handed to a
 * UniversalCanProvider, which the constructor builds over the same supplier instance.
 * ByteManipulationsHelper.PrepareFrameCRC is run on each raw frame before it is sent. A reply is
 * judged by its status byte at offset 3, and its payload is taken from bytes 4 to 7.
 */
using EvmeVia.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CanProviders
{
    /// <summary>
    /// <b>Please use this only for old code compatability</b>
    /// </summary>
    [Obsolete("Please use this only for old code compatability")]
    public class CanProviderShim : ICyvotraCan
    {
        /// <summary>
        /// Adapts ICyvotraCanSupplier hardware to the old ICyvotraCan interface. Register calls are
        /// forwarded to UniversalCanProvider.
        /// </summary>
        public UniversalCanProvider Can { get; }
        public ICyvotraCanSupplier CanHardware { get; }
        public bool Connected => CanHardware.Connected;

        public int Id => throw new NotImplementedException();

        public int GetRegisterRetries { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double GetRegisterTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int SetRegisterRetries { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double SetRegisterTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public int Handle
        {
            get
            {
                // Handle is only available when the supplier is a KomodoUsb2Can. It is read by
                // reflection from the public Handle property of the runtime type and unboxed to
                // int, so that property must exist and hold an int. Any other supplier gets
                // NotSupportedException.
                if (CanHardware is Komodo.KomodoUsb2Can usbCan)
                {
                    object Response = usbCan.GetType().GetProperty("Handle").GetValue(usbCan, null);
                    return (int)Response;
                }

                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public CanProviderShim(ICyvotraCanSupplier canHardware)
        {
            CanHardware = canHardware;
            // The register provider wraps the same supplier instance stored in CanHardware, not a
            // copy of it.
            Can = new UniversalCanProvider(canHardware);
        }

        public List<Usb2CanDeviceInformation> GetAvailableDevices()
        {
            // Copies each supplier device record field by field into the old
            // Usb2CanDeviceInformation type. ToList runs the lazy Select once, so the supplier is
            // enumerated once per call.
            var result = CanHardware.GetAvailableDevices().Select(d => new Usb2CanDeviceInformation { Canal = d.Canal, FirmwareVersion = d.FirmwareVersion, HardwareVersion = d.HardwareVersion, Id = d.Id, Vendor = d.Vendor });
            return result.ToList();
        }

        public bool Connect()
        {
            return CanHardware.Connect();
        }

        public bool Disconnect()
        {
            return CanHardware.Disconnect();
        }

        public void SendMessage(uint id, byte[] data)
        {
            // The CRC step runs on the caller's array before the send. The id is narrowed from
            // uint to int for the supplier, so in an unchecked context ids above int.MaxValue
            // become negative.
            ByteManipulationsHelper.PrepareFrameCRC(data);
            CanHardware.SendMessage((int)id, data);
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForReponse(int baseId, FrameType frameType, byte[] data)
        {
            // With Retries at 1, the loop below makes a single attempt.
            int Retries = 1;

            ByteManipulationsHelper.PrepareFrameCRC(data);

            for (int i = 0; i < Retries; i++)
            {
                // The target id is baseId plus the numeric FrameType value, so the frame type
                // selects an offset from the device's base id.
                Tuple<bool, byte, byte[]> result = CanHardware.SendMessageAndWaitForResponse(baseId + (int)frameType, data);

                // A reply counts only when the supplier reports success and byte 3 equals
                // OperationOK. The four bytes from offset 4 are returned as the payload, with the
                // supplier's Item2 byte passed through.
                if (result.Item1 && result.Item3[3] == (byte)ResponseStatus.OperationOK)
                {
                    return Tuple.Create(true, result.Item2, new byte[] { result.Item3[4], result.Item3[5], result.Item3[6], result.Item3[7] });
                }
            }

            // Failure is reported as false, byte.MaxValue and four zero bytes, so callers always
            // receive a 4-byte array.
            return Tuple.Create(false, byte.MaxValue, new byte[4]);
        }

        public Tuple<bool, byte, byte[]> GetBroadcastMessage(int baseId, byte[] data)
        {
            ByteManipulationsHelper.PrepareFrameCRC(data);

            // The register address is read little-endian from the first two bytes, so 0x34 then
            // 0x12 gives 0x1234. Byte 2 is the index. Both feed the filter that picks the matching
            // broadcast frame within 3 seconds.
            int register = data[0] + (data[1] * 256);
            byte index = data[2];
            CanHardware.GetBroadcastMessage(TimeSpan.FromSeconds(3), (id, received) => this.FilterBroadcastMesage(baseId, register, index, id, received));
            throw new NotImplementedException();
        }

        private bool FilterBroadcastMesage(int expectedId, int expectedRegister, int? expectedIndex, int receivedId, byte[] receivedData)
        {
            if (expectedId != receivedId) return false; //skip any other receivers

            // Only the first three bytes of the encoded register and index are compared with the
            // received frame. The remaining bytes of both arrays are ignored.
            byte[] expectedResponse = ByteManipulationsHelper.RegisterAndIndexTo8Bytes(expectedRegister, expectedIndex);

            for (int i = 0; i < 3; i++)
            {
                if (expectedResponse[i] != receivedData[i]) return false;
            }

            return true;
        }

        public bool SetRegister(int baseId, int registerAddress, int? index, byte[] data4Bytes)
        {
            // Both SetRegister overloads wait for the device reply through the provider, but keep
            // only its success flag and drop the returned bytes.
            return Can.SetRegisterAndWaitForResponse(baseId, registerAddress, index, data4Bytes).Item1;
        }

        public bool SetRegister(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            return Can.SetRegisterAndWaitForResponseAsUint(baseId, registerAddress, index, dataInteger).Item1;
        }

        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes)
        {
            return Can.SetRegisterAndWaitForResponse(baseId, registerAddress, index, data4bytes);
        }

        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            return Can.SetRegisterAndWaitForResponseAsUint(baseId, registerAddress, index, dataInteger);
        }

        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, float dataFloat)
        {
            return Can.SetRegisterAndWaitForResponseAsFloat(baseId, registerAddress, index, dataFloat);
        }

        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index)
        {
            return Can.GetRegister(baseId, registerAddress, index);
        }

        public Tuple<bool, byte[]> GetBroadcastRegister(int baseId, int registerAddress, int? index)
        {
            // The broadcast wait is fixed at 3 seconds here, and none of the retry or timeout
            // properties is consulted.
            return Can.GetBroadcastRegister(baseId, registerAddress, index, TimeSpan.FromSeconds(3));
        }

        public void Dispose()
        {
            return;
        }

        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            throw new NotImplementedException();
        }
    }
}
