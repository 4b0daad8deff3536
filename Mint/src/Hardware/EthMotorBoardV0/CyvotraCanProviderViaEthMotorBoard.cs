/*
 * Carries CAN traffic over an Ethernet motor board: every frame goes through the board's
 * TransmittCan call, and the board's text reply is parsed into a success flag, a status code and
 * data bytes. SendMessage and SendMessageAndWaitForResponse both route through SendCanFrame.
 * Connect only probes the board, and Disconnect and Dispose only clear the Connected flag.
 * Broadcast reception and device listing throw NotSupportedException.
 */
using EvmeVia.Abstractions;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mint.Hardware.EthMotorBoardV0
{
   public class CyvotraCanProviderViaEthMotorBoard : ICyvotraCanSupplier, IDisposable
    {
        private class CanResponse
        {
            public CanReponseStatus Status { get; set; }
            public int BaseId { get; set; }
            public byte[] Data { get; set; }
        }

        private enum CanReponseStatus
        {
            OK,
            ERR
        }

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool disposedValue = false;

        public bool Connected { get; private set; }
        private EthTopasBoard Board { get; }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

        public CyvotraCanProviderViaEthMotorBoard(EthTopasBoard board)
        {
            this.Board = board;
        }

        public CyvotraCanProviderViaEthMotorBoard()
        {
        }

        /// <summary>
        /// The id argument is ignored. Connection is judged only by whether GetMotorCount on the
        /// board completes without throwing, and any exception is treated as "not connected".
        /// </summary>
        public bool Connect(int id)
        {
            try
            {
                Board.GetMotorCount();
            }
            catch (Exception)
            {

                Connected = false;
                return false;
            }
            Connected = true;
            return true;
        }
       
        /// <summary>
        /// Returns (ok, status, data). A null, blank or "ERR"-prefixed reply, a reply without
        /// exactly three space-separated fields, or a field that fails to parse gives (false, 0,
        /// empty array). Example: the reply "0 16909060 0\r\n" is trimmed and split into three
        /// fields, giving status 0 and data 01 02 03 04 00 00 00 00.
        /// </summary>
        private Tuple<bool, int, byte[]> SendCanFrame(uint canId, byte[] data)
        {
            var answ = Board.TransmittCan(canId, data);
            if (string.IsNullOrWhiteSpace(answ) || answ.StartsWith("ERR"))
            {
                return Tuple.Create<bool, int, byte[]>(false, 0, new byte[0]);
            }
            // Trailing CR/LF must be removed first, or the last field would fail UInt32.Parse.
            var trimmedAnsw = answ.TrimEnd(new char[] { '\r', '\n' });
            var arrayData = trimmedAnsw.Split(' ');
            var status = 0;
            byte[] rd;
            if (arrayData.Length == 3)
            {
                try
                {
                    status = Int32.Parse(arrayData[0], CultureInfo.InvariantCulture);
                    // Skips the status word, so the two remaining words become 8 bytes.
                    rd = Uint32StringToBytesArray(trimmedAnsw, 1); // response data
                }
                catch (Exception)
                {

                    return Tuple.Create<bool, int, byte[]>(false, 0, new byte[0]);
                }
            }
            else
            {
                return Tuple.Create<bool, int, byte[]>(false, 0, new byte[0]);
            }
            return Tuple.Create<bool, int, byte[]>(true, status, rd);
        }



        public bool Disconnect()
        {
            Connected = false;
            return true;
        }

        /// <summary>
        /// Convert array of bytes to string of uint32 representations
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string BytesArrayToUint32String(byte[] data)
        {
            // Groups the input into 4-byte chunks and reverses each chunk before BitConverter. On
            // a little-endian machine this reads each chunk as big-endian, so {0,0,1,0} gives 256.
            // A final chunk shorter than 4 bytes makes ToUInt32 throw.
            var uints= data.Batch(4).Select(d => BitConverter.ToUInt32(d.Reverse().ToArray(), 0));
            return string.Join(" ", uints);
        }

        /// <summary>
        /// Convert a string composed of space separated Uint32 numbers to a byte array, skips first words (canId)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] Uint32StringToBytesArray(string data, int wordsToSkip)
        {
            // Each parsed word becomes 4 bytes, most significant first on a little-endian machine.
            // Any non-numeric word throws FormatException, and SendCanFrame catches it.
            return data.Split(' ').Skip(wordsToSkip).Select(d => UInt32.Parse(d, CultureInfo.InvariantCulture)).SelectMany(d => Enumerable.Reverse(BitConverter.GetBytes(d))).ToArray();
        }

        public void SendMessage(int canId, byte[] data)
        {
            // The result tuple is discarded, so a failed send is not reported to the caller.
            SendCanFrame((uint)canId, data);
        }

        /// <summary>
        /// The status is narrowed to a byte, so 300 becomes 44. On failure the result is (false,
        /// 255, eight zero bytes).
        /// </summary>
        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int canId, byte[] data)
        {

            var res = SendCanFrame((uint)canId, data);
            if (res.Item1)
            {
                return new Tuple<bool, byte, byte[]>(true, (byte)res.Item2, res.Item3);
            }
            return new Tuple<bool, byte, byte[]>(false, 255, new byte[8]);
        }

        public Tuple<bool, byte, byte[]> GetBroadcastMessage(int canId, TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            throw new NotSupportedException("Broadcast messages are not supported!");
        }

        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            throw new NotSupportedException("Broadcast messages are not supported!");
        }

        public List<CanDeviceInformation> GetAvailableDevices()
        {
            throw new NotSupportedException();
        }

        #region IDisposable Support
        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. Disconnect only resets Connected.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion





    }
}
