/*
 * Base class for older CAN transports that builds a register protocol on abstract primitives:
 * plain send, send-and-wait, broadcast wait and connection handling. Register address, index and
 * optional data are packed into an 8-byte frame by ByteManipulationsHelper and sent under a
 * FrameType offset from the base id. A read reply is taken as a status at byte 3 and a 4-byte
 * value at bytes 4 to 7. The typed getters decode those four bytes with BitConverter, and the
 * setters turn uint and float values into four bytes before sending.
 */
using System;
using System.Collections.Generic;
using EvmeVia.Abstractions;

namespace CanProviders
{
    [Obsolete]
    public abstract class ICyvotraCanBase : ICyvotraCan
    {
        /// <summary>
        /// Callers can only read Connected; subclasses set it through the protected setter.
        /// </summary>
        public bool Connected { get; protected set; }
        public int Handle { get; set; }
        public int Id => throw new NotImplementedException();
        public int GetRegisterRetries { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double GetRegisterTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int SetRegisterRetries { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double SetRegisterTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public abstract bool Connect();
        public abstract bool Disconnect();
        public abstract void Dispose();
        public abstract List<Usb2CanDeviceInformation> GetAvailableDevices();
        public abstract void SendMessage(uint id, byte[] data);
        public abstract Tuple<bool, byte, byte[]> SendMessageAndWaitForReponse(int baseId, FrameType frameType, byte[] data);
        public abstract Tuple<bool, byte, byte[]> GetBroadcastMessage(int baseId, byte[] data);

        public Tuple<bool, byte[]> GetBroadcastRegister(int baseId, int registerAddress, int? index)
        {
            Tuple<bool, byte, byte[]> response = GetBroadcastMessage(baseId, ByteManipulationsHelper.RegisterAndIndexTo8Bytes(registerAddress, index));
            // Success needs both the transport flag and a zero status byte at offset 3. The value
            // bytes are copied even on failure, so the reply array must hold at least 8 bytes or
            // the indexing throws.
            return new Tuple<bool, byte[]>(response.Item1 && response.Item3[3] == 0, new byte[] { response.Item3[4], response.Item3[5], response.Item3[6], response.Item3[7] });
        }

        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index)
        {
            // The request goes out as a GetRegisterRequest frame, and the reply is judged the same
            // way as a broadcast read.
            Tuple<bool, byte, byte[]> response = SendMessageAndWaitForReponse(baseId, FrameType.GetRegisterRequest, ByteManipulationsHelper.RegisterAndIndexTo8Bytes(registerAddress, index));
            return new Tuple<bool, byte[]>(response.Item1 && response.Item3[3] == 0, new byte[] { response.Item3[4], response.Item3[5], response.Item3[6], response.Item3[7] });
        }

        public float? GetRegisterAsFloat(int baseId, int registerAddress, int? index)
        {
            Tuple<bool, byte[]> response = GetRegister(baseId, registerAddress, index);
            // BitConverter uses the host byte order, so on a little-endian machine the bytes 00 00
            // 80 3F decode to 1.0f. A failed read gives null instead of a value.
            if (response.Item1) return BitConverter.ToSingle(response.Item2, 0);
            return null;
        }

        public float? GetRegisterAsInt32(int baseId, int registerAddress, int? index)
        {
            Tuple<bool, byte[]> response = GetRegister(baseId, registerAddress, index);
            if (response.Item1) return BitConverter.ToInt32(response.Item2, 0);
            return null;
        }

        public uint? GetRegisterAsUint32(int baseId, int registerAddress, int? index)
        {
            Tuple<bool, byte[]> response = GetRegister(baseId, registerAddress, index);
            if (response.Item1) return BitConverter.ToUInt32(response.Item2, 0);
            return null;
        }

        public bool SetRegister(int baseId, int registerAddress, int? index, byte[] data4Bytes)
        {
            // The frame id is the base id plus the SetRegisterRequest offset. No reply is awaited,
            // and the method returns true whatever happens on the bus.
            uint id = (uint)(baseId + (int)FrameType.SetRegisterRequest);
            SendMessage(id, ByteManipulationsHelper.RegisterAndIndexAndDataTo8Bytes(data4Bytes, registerAddress, index));
            return true;
        }

        public bool SetRegister(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            return SetRegister(baseId, registerAddress, index, ByteManipulationsHelper.UIntToByteArray(dataInteger));
        }


        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes)
        {
            Tuple<bool, byte, byte[]> response = SendMessageAndWaitForReponse(baseId, FrameType.SetRegisterRequest, ByteManipulationsHelper.RegisterAndIndexAndDataTo8Bytes(data4bytes, registerAddress, index));
            // Unlike GetRegister, this returns the whole reply array and does not check the status
            // byte, so callers who need the device's verdict must read byte 3 themselves.
            return new Tuple<bool, byte[]>(response.Item1, response.Item3);
        }

        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            return SetRegisterAndWaitForResponse(baseId, registerAddress, index, ByteManipulationsHelper.UIntToByteArray(dataInteger));
        }

        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, float dataFloat)
        {
            // The float's bits are reinterpreted, not converted numerically, so 1.0f goes through
            // the uint overload as 0x3F800000.
            return SetRegisterAndWaitForResponse(baseId, registerAddress, index, BitConverter.ToUInt32(BitConverter.GetBytes(dataFloat), 0));
        }

        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index, uint dataInteger)
        {
            throw new NotImplementedException();
        }
    }
}
