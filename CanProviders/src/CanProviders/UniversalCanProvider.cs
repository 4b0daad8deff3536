using EvmeVia.Abstractions;
using System;

namespace CanProviders
{
    /// <summary>
    /// Universal CAN provider which uses <see cref="ICyvotraCanSupplier"/>, can frame parsing and filtering
    /// in order to execute series of methods to control cyvotra laser via CAN.
    /// 
    /// It is also supposed to provide a platform for implementing other CAN providers which will use 
    /// different <see cref=" ICyvotraCanSupplier"/>'s, and thus incorporate code from this class.
    /// </summary>
    public class UniversalCanProvider : ICyvotraCanProvider, IDisposable
    {
        #region other members
        private ICyvotraCanSupplier Master { get; }
        /// <summary>
        /// Reflects the supplier's state directly. This class keeps no connection state of its own.
        /// </summary>
        public bool Connected => Master.Connected;
        public string SerialNumber { get; set; }
        #endregion
        #region timeout
        /// <summary>
        /// Master timeout
        /// </summary>
        public TimeSpan Timeout { get => Master.Timeout; set => Master.Timeout = value; }
        /// <summary>
        /// Number of SetRegister attempts in case of failed response
        /// </summary>
        public int SetRegisterRetries { get; set; } = 5;
        /// <summary>
        /// Number of GetRegister attempts in case of failed response
        /// </summary>
        public int GetRegisterRetries { get; set; } = 5;

        #endregion

        public UniversalCanProvider(ICyvotraCanSupplier supplier)
        {
            // The supplier is not checked for null. Connected, Timeout and every send dereference
            // it.
            Master = supplier;
            // This goes through the Timeout property, so it overwrites whatever timeout the
            // supplier already had with 50 ms. With the default five attempts, a failing get or
            // set waits about five such timeouts, roughly 250 ms, before giving up.
            Timeout = TimeSpan.FromSeconds(0.05);
        }

        #region GetRegister & SetRegister

        /// <summary>
        /// Send can frame via <see cref="ICyvotraCanSupplier"/> and wait for a response. 
        /// </summary>
        /// <param name="baseId">Base address of the can node. Real value of can node sent and filtered for is calculated using <term> baseId+<see cref="FrameType"/></term> </param>
        /// <param name="registerAddress"></param>
        /// <param name="index"></param>
        /// <param name="frameType">Method checks if <paramref name="frameType"/> is <see cref="FrameType.SetRegisterCommandFrame"/> or <see cref="FrameType.GetRegisterCommandFrame"/> and uses appropriate number of retries.</param>
        /// <param name="writeRegisterData">Data bytes for setting up register. If register is read, byte[] should consist only of zeroes. Note that array length bigger than 4 will result in incorrect data parsing.</param>
        /// <returns>Tuple<bool, byte[]> with successful response flag and response or just flag on failure. </returns>
        /// <exception cref="ArgumentException">Thrown if not set or get register frame type</exception>
        internal Tuple<bool, byte[]> SendAndReceive(int baseId, int registerAddress, int? index, FrameType frameType, byte[] writeRegisterData)
        {
            byte[] msgData;
            // This starting value is always overwritten by one of the two accepted frame types.
            // Any other type throws before anything is sent.
            int attemptsCount = 1;
            // GetRegister without data passes null here. It becomes four zero bytes, so the frame
            // always carries a data field.
            writeRegisterData = writeRegisterData ?? new byte[4];

            switch (frameType)
            {
                case FrameType.SetRegisterCommandFrame:
                    attemptsCount = SetRegisterRetries;
                    // Set and get frames are packed the same way. They differ only in the retry
                    // count and in the frame type added to the id.
                    msgData = ByteManipulationsHelper.RegisterAndIndexAndDataTo8Bytes(data4bytes: writeRegisterData, registerAddress: registerAddress, index: index);
                    break;
                case FrameType.GetRegisterCommandFrame:
                    attemptsCount = GetRegisterRetries;
                    msgData = ByteManipulationsHelper.RegisterAndIndexAndDataTo8Bytes(data4bytes: writeRegisterData, registerAddress: registerAddress, index: index);
                    break;
                default:
                    throw new ArgumentException(frameType.ToString() + " is not supported via this method");
            }

            // The checksum step runs after the register, index and data are packed, so it covers
            // the final contents. Its result is not read, and msgData is sent as it stands after
            // this call.
            ByteManipulationsHelper.PrepareFrameCRC(msgData);

            try
            {
                // If SetRegisterRetries or GetRegisterRetries is zero or negative, this loop never
                // runs. Nothing is sent and the method returns failure.
                for (int i = 0; i < attemptsCount; i++)
                {
                    //Tuple<success, id, data>
                    var responce = Master.SendMessageAndWaitForResponse(baseId + (byte)frameType, msgData);
                    // A reply counts only when the supplier reports success and byte 3 of the
                    // reply is zero. The four data bytes 4 to 7 are then copied out. Any other
                    // reply uses up one attempt, and the same frame is sent again.
                    if (responce.Item1 && responce.Item3[3] == 0)
                        return Tuple.Create(true, new byte[4] { responce.Item3[4], responce.Item3[5], responce.Item3[6], responce.Item3[7] });
                }
            }
            catch (Exception ex)
            {
                // An exception from the supplier ends all remaining attempts, not just the current
                // one. Only its message goes to the trace, and the caller gets the ordinary
                // failure tuple.
                System.Diagnostics.Trace.Write(ex.Message);
            }

            // Failure still returns four zero bytes rather than null, so the converters below
            // never throw on it. A zero value is only meaningful when Item1 is true.
            return Tuple.Create(false, new byte[4]);
        }
        /// <summary>
        /// This path sends once, with no retries and no reply check. writeRegisterData is passed as
        /// given, and the null-to-zeros substitution of SendAndReceive does not apply here.
        /// </summary>
        internal void WriteRegisterDoNotWaitForResponse(int baseId, int registerAddress, int? index, byte[] writeRegisterData)
        {
            byte[] msgData;
            FrameType frameType = FrameType.SetRegisterCommandFrame;
            msgData = ByteManipulationsHelper.RegisterAndIndexAndDataTo8Bytes(data4bytes: writeRegisterData, registerAddress: registerAddress, index: index);
            ByteManipulationsHelper.PrepareFrameCRC(msgData);
            // The id is built the same way as in SendAndReceive: baseId plus the frame type cast
            // to byte.
            Master.SendMessage(baseId + (byte)frameType, msgData);
        }
        /// <summary>
        /// Low level getter (register FS32 for example)
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public Tuple<bool, byte[]> GetBroadcastRegister(int baseId, int registerAddress, int? index, TimeSpan timeOut)
        {
            // The filter compares baseId directly with the received id and adds no frame type.
            // Callers must therefore pass the full id of the broadcast frame, unlike
            // SendAndReceive, which adds the frame type itself.
            Tuple <bool,int, byte[]> respondedFrame = Master.GetBroadcastMessage(timeOut, (receivedId, receivedData) => FilterBroadcastMesage(baseId, registerAddress, index, receivedId, receivedData));
            // A broadcast frame is accepted by the same rule as a reply: byte 3 must be zero, and
            // bytes 4 to 7 carry the value.
            if (respondedFrame.Item1 && respondedFrame.Item3[3] == 0)
                return Tuple.Create(true, new byte[4] { respondedFrame.Item3[4], respondedFrame.Item3[5], respondedFrame.Item3[6], respondedFrame.Item3[7] });
            else
                return Tuple.Create(false, new byte[4]);
        }

        /// <summary>
        /// Method to extract data from broadcast frame and convert to float
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public Tuple<bool, float> GetBroadcastRegisterAsFloat(int baseId, int registerAddress, int? index, TimeSpan timeout)
        {
            var result = GetBroadcastRegister(baseId, registerAddress, index, timeout);
            // BitConverter reads the four bytes in the machine's byte order. On a little-endian
            // machine, bytes {1, 0, 0, 0} give 1, so byte 4 of the frame is the least significant.
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToSingle(result.Item2, 0));
            else
                return Tuple.Create(false, 0f);
        }
        /// <summary>
        /// Method to extract data from broadcast frame and convert to int
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public Tuple<bool, int> GetBroadcastRegisterInt(int baseId, int registerAddress, int? index, TimeSpan timeout)
        {
            // On failure the value is 0, which is also a valid register value. Check Item1 first.
            var result = GetBroadcastRegister(baseId, registerAddress, index, timeout);
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToInt32(result.Item2, 0));
            else
                return Tuple.Create(false, 0);
        }
        /// <summary>
        /// Method to extract data from broadcast frame and convert to uint
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public Tuple<bool, uint> GetBroadcastRegisterUint(int baseId, int registerAddress, int? index, TimeSpan timeout)
        {
            // Same byte order as the float and int variants. Bytes {0xFF, 0xFF, 0xFF, 0xFF} give
            // 4294967295 here but -1 from the int variant.
            var result = GetBroadcastRegister(baseId, registerAddress, index, timeout);
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToUInt32(result.Item2, 0));
            else
                return Tuple.Create(false, (uint)0);
        }
        /// <summary>
        /// Filter for broadcast messages. Used to verify if received frame is the one intended.
        /// </summary>
        /// <param name="expectedId">BaseId of the node with + frametype, ie 0x4094</param>
        /// <param name="expectedRegister"></param>
        /// <param name="expectedIndex"></param>
        /// <param name="receivedId"></param>
        /// <param name="receivedData">8-byte frame</param>
        /// <returns>True if frame satisfies all filtering conditions</returns>
        private bool FilterBroadcastMesage(int expectedId, int expectedRegister, int? expectedIndex, int receivedId, byte[] receivedData)
        {
            // A different id rejects the frame before the data bytes are touched.
            if (expectedId != receivedId)
                return false;
            //Compare expected and received indexes and registers.
            byte[] data = ByteManipulationsHelper.RegisterAndIndexTo8Bytes(expectedRegister, expectedIndex);
            // Only the first three bytes of the expected register/index packing are compared, so
            // bytes from 3 on, including the status byte, never affect the match. receivedData
            // must hold at least three bytes.
            for (int i = 0; i < 3; i++)
            {
                if (data[i] != receivedData[i])
                    return false;
            }

            return true;
        }
        /// <summary>
        /// High-level getter, sends can frame. Includes timeout & retries.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index)
            => SendAndReceive(baseId, registerAddress, index, FrameType.GetRegisterCommandFrame, writeRegisterData: null);
        /// <summary>
        /// High-level getter, sends can frame. Includes timeout & retries.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataInteger">number, to send in 4 bytes</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index, uint dataInteger)
            => SendAndReceive(baseId, registerAddress, index, FrameType.GetRegisterCommandFrame, BitConverter.GetBytes(dataInteger));

        /// <summary>
        /// Method to extract data, received by GetRegister and convert it to float
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <returns></returns>
        public Tuple<bool, float> GetRegisterAsFloat(int baseId, int registerAddress, int? index)
        {
            // Sends a get frame with four zero data bytes and uses GetRegisterRetries attempts.
            var result = GetRegister(baseId, registerAddress, index);
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToSingle(result.Item2, 0));
            else
                return Tuple.Create(false, 0f);
        }
        /// <summary>
        /// Method to extract data, received by GetRegister and convert it to int
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <returns></returns>
        public Tuple<bool, int> GetRegisterAsInt(int baseId, int registerAddress, int? index)
        {
            // Same four bytes as the float and uint variants, read as a signed value, so the top
            // bit makes it negative.
            var result = GetRegister(baseId, registerAddress, index);
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToInt32(result.Item2, 0));
            else
                return Tuple.Create(false, 0);
        }
        /// <summary>
        /// Method to extract data, received by GetRegister and convert it to uint
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <returns></returns>
        public Tuple<bool, uint> GetRegisterAsUint(int baseId, int registerAddress, int? index)
        {
            // A failed read reports (false, 0), never an exception.
            var result = GetRegister(baseId, registerAddress, index);
            if (result.Item1)
                return Tuple.Create(true, BitConverter.ToUInt32(result.Item2, 0));
            else
                return Tuple.Create(false, (uint)0);
        }

        /// <summary>
        /// High-level setter, sends can frame. Won't wait for response.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="data4Bytes">4 byte data to set</param>
        public void SetRegister(int baseId, int registerAddress, int? index, byte[] data4Bytes)
            => WriteRegisterDoNotWaitForResponse(baseId, registerAddress, index, data4Bytes);
        /// <summary>
        /// High-level setter, sends can frame. Won't wait for response.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataUint">number, to send in 4 bytes</param>
        public void SetRegisterAsUint(int baseId, int registerAddress, int? index, uint dataUint)
            => WriteRegisterDoNotWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataUint));
        /// <summary>
        /// High-level setter, sends can frame. Won't wait for response.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataInteger">number, to send in 4 bytes</param>
        public void SetRegisterAsInt(int baseId, int registerAddress, int? index, int dataInteger)
            => WriteRegisterDoNotWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataInteger));
        /// <summary>
        /// High-level setter, sends can frame. Won't wait for response.
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataFloat">number, to send in 4 bytes</param>
        public void SetRegisterAsFloat(int baseId, int registerAddress, int? index, float dataFloat)
            => WriteRegisterDoNotWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataFloat));
        /// <summary>
        /// Send CAN message and listen for response. 
        /// Note <paramref name="data4bytes"/> should consist of two command bytes: collision register and index register. index can be omitted but zero should be provided. Check OEM CAN Ware - RFC.pdf 5.2 Register FS32 for example
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="data4bytes">4 byte data to set. Value should consist of command, register maybe index and data</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes) 
            => SendAndReceive(baseId, registerAddress, index, FrameType.SetRegisterCommandFrame, data4bytes);
        /// <summary>
        /// Send CAN message and listen for response. 
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataInteger">number, to send in 4 bytes</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsInteger(int baseId, int registerAddress, int? index, int dataInteger)
            => SetRegisterAndWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataInteger));
        /// <summary>
        /// Send CAN message and listen for response. 
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataUint">number, to send in 4 bytes</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsUint(int baseId, int registerAddress, int? index, uint dataUint)
            => SetRegisterAndWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataUint));
        /// <summary>
        /// Send CAN message and listen for response. 
        /// </summary>
        /// <param name="baseId">CAN card base ID, must be filtered by the upper level code and match the responce</param>
        /// <param name="registerAddress">0x0---0xFF</param>
        /// <param name="index">depends on the register context</param>
        /// <param name="dataFloat">number, to send in 4 bytes</param>
        /// <returns></returns>
        public Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsFloat(int baseId, int registerAddress, int? index, float dataFloat)
            => SetRegisterAndWaitForResponse(baseId, registerAddress, index, BitConverter.GetBytes(dataFloat));
        #endregion
        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The disposing branch releases nothing, so Master is not disposed here. The supplier
        /// stays with whoever created it and must be disposed there.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing, because disposedValue is already true.
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This class declares no finalizer, but a derived one might. Suppressing finalization
            // keeps it from running after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
