/*
 * Maps the CAN supplier operations onto text commands sent to one board through a caller-supplied
 * request/response delegate. Connect only accepts the board's own id and checks reachability with
 * a probe command. Frames go out as CAN_TRANSMIT with the payload packed into 32-bit decimal
 * words. Replies are parsed back into an id and bytes. Broadcast receive and device listing are
 * not provided.
 */
using EvmeVia.Abstractions;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace CanProviders.Topas4
{
    public class EthBoardViaTopas4 : ICyvotraCanSupplier
    {
        /// <summary>
        /// Every operation here is one synchronous command/response exchange through this delegate.
        /// </summary>
        private Func<PassTroughCommand, PassTroughCommandReponse> SendAndReceive { get; }
        private int BoardId { get; }
        public bool Connected { get; private set; }
        public TimeSpan Timeout { get; set; }

        public EthBoardViaTopas4(int boardId, Func<PassTroughCommand, PassTroughCommandReponse> sendAndReceive)
        {
            BoardId = boardId;
            SendAndReceive = sendAndReceive;
        }

        public bool Connect(int id)
        {
            // Only the id given at construction can connect; any other id returns false without
            // sending anything.
            if (id != BoardId)
                return false;

            // HARDWARE_VERSION serves as a reachability probe, and only TargetFound is checked,
            // not the reply text.
            var reponse = SendWait("HARDWARE_VERSION");
            if (reponse == null || !reponse.TargetFound)
                return false;

            Connected = true;
            return true;
        }

        /// <summary>
        /// Each command is addressed to BoardId as decimal text.
        /// </summary>
        PassTroughCommandReponse SendWait(string command) => SendAndReceive(new PassTroughCommand() { Target = BoardId.ToString(), Command = command });

        private Tuple<bool,int, byte[]> SendCanFrame(uint canId,byte[] data)
        {
            // On a little-endian host, id 291 with bytes 01 02 03 04 05 06 07 08 sends
            // CAN_TRANSMIT 291 16909060 84281096.
            var command = $"CAN_TRANSMIT {canId} {BytesArrayToUint32String(data)}";

            var ret = SendWait(command);
            // A null reply, an unreachable target, blank text or text starting with ERR all give
            // failure with id 0 and an empty payload.
            if (ret == null || !ret.TargetFound || string.IsNullOrWhiteSpace(ret.Reponse) || ret.Reponse.StartsWith("ERR"))
                return Tuple.Create(false, 0, new byte[0]);

            var reponse = ret.Reponse.TrimEnd(new char[] { '\r', '\n' });
            var comps = reponse.Split(' ');
            // Only a reply of an id plus exactly two words is parsed, giving 8 bytes. Any other
            // word count, or a field that is not a number, fails.
            if (comps.Length == 3)
            {
                int respondId;
                try
                {
                    respondId = int.Parse(comps[0],CultureInfo.InvariantCulture);
                    var data2 = Uint32StringToBytesArray(reponse, 1);
                    return Tuple.Create(true, respondId, data2);
                }
                catch (Exception)
                {
                    return Tuple.Create(false, 0, new byte[0]);
                }
            }
            else
            {
                return Tuple.Create(false, 0, new byte[0]);
            }
        }

        /// <summary>
        /// Only clears the flag; nothing is sent to the board.
        /// </summary>
        public bool Disconnect()
        {
            Connected = false;
            return true;
        }

        private string BytesArrayToUint32String(byte[] data)
        {
            // Bytes are grouped by four and each group is reversed, so on a little-endian host the
            // first byte becomes most significant. A trailing group shorter than four bytes makes
            // ToUInt32 throw.
            var i = data.Batch(4).Select((d) => BitConverter.ToUInt32(d.Reverse().ToArray(), 0));
            return string.Join(" ", i);
        }

        private byte[] Uint32StringToBytesArray(string data,int wordsToSkip)
        {
            var i = data.Split(' ').Skip(wordsToSkip).Select(d => uint.Parse(d, CultureInfo.InvariantCulture));
            // Reverses the packing above, turning each word back into four bytes, most significant
            // first on a little-endian host.
            return i.SelectMany((d) => BitConverter.GetBytes(d).Reverse()).ToArray();
        }

        public void SendMessage(int canId, byte[] data)
        {
            SendCanFrame((uint)canId, data);
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int canId, byte[] data)
        {
            var ret = SendCanFrame((uint)canId, data);
            if (ret.Item1)
            {
                // The reply id is narrowed to a byte, so 291 becomes 35.
                return new Tuple<bool, byte, byte[]>(true,(byte)ret.Item2,ret.Item3);
            }
            else
            {
                return new Tuple<bool, byte, byte[]>(false, (byte)ResponseStatus.INVALID, new byte[8]);
            }
        }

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

        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            Trace.WriteLine("CAN broadcast is not supported");
            // Always reports failure with a one-byte zero payload; timeout and filter are ignored.
            return new Tuple<bool, int, byte[]>(false, 0, new byte[1]);
        }

        public List<CanDeviceInformation> GetAvailableDevices()
        {
            throw new NotSupportedException();
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the explicit Dispose path calls Disconnect, since there is no finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion  
    }
}
