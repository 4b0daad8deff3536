/*
 * Uploads a byte array to a board over TFTP, as a client that sends a write request and then
 * numbered data blocks over UDP. UploadFile sends the request to port 69 and polls until the
 * transfer ends. ControlChannelReceiveCallback handles ACKs: it records the board's transfer port
 * on ACK 0 and sends the next block after each in-order ACK. A 100 ms timer resends the request or
 * the next block after Timeout passes with nothing sent, and fails after MaxRetries. These paths
 * share MaxAckedBlockIndex, CurrentRetryIndex and the TransferFinished event, and all traffic goes
 * through the AlternativeUdpChannel wrapper.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// Implements a TFTP transfer based according to https://tools.ietf.org/html/rfc1350
    /// </summary>
    internal class TFTPTransfer : IDisposable
    {

        /// <summary>
        /// Sum of the sizes of all acknowledged blocks; it grows only in DataPacketAcked.
        /// </summary>
        private int BytesSent { get; set; }

        private int LastBlockSize { get; set; }

        public int TransferEphemeralPort { get; set; }

        private int BytesToSend => DataToSend.Length;

        /// <summary>
        /// One more than the number of full blocks. 1000 bytes gives 2 blocks (512 and 488 bytes).
        /// 1024 bytes gives 3, the last one empty, so the final block is always shorter than
        /// BlockSize, which TFTP takes as the end of the data.
        /// </summary>
        private int BlocksToSend => (BytesToSend / BlockSize) + 1;
        private int BlockSize { get; set; } = 512;

        /// <summary>
        /// Stays -1 until the board ACKs the write request with block 0. From then on it is the
        /// highest block acknowledged in order.
        /// </summary>
        private int MaxAckedBlockIndex { get; set; } = -1;
        private int ControlPort => 69;

        public int MaxRetries { get; set; } = 2;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
        private ManualResetEventSlim TransferFinished { get; } = new ManualResetEventSlim(false);
        private string TransferError { get; set; } = "";
        private static Encoding Encoding => Encoding.ASCII;
        /// <summary>
        /// Builds a write request: opcode bytes 0 2, then the filename and the mode "octet", each
        /// zero-terminated. After these come the blksize and tsize options, giving the block size
        /// and the total byte count as decimal text.
        /// </summary>
        private static byte[] CreateUploadStartMessage(string filename, int bytesTotal, int blockSize)
        {
            List<byte> message = new List<byte>();

            message.Add(0);
            message.Add(2);
            message.AddRange(Encoding.ASCII.GetBytes(filename));
            message.Add(0);
            message.AddRange(Encoding.ASCII.GetBytes("octet"));
            message.Add(0);

            AddOptionToPacket("blksize", blockSize.ToString(), message);
            AddOptionToPacket("tsize", bytesTotal.ToString(), message);

            return message.ToArray();
        }

        private IPAddress Target { get; }
        private IPEndPoint TargetControlEndPoint => new IPEndPoint(Target, ControlPort);
        private IPEndPoint TargetTransferEndPoint => new IPEndPoint(Target, TransferEphemeralPort);
        private IChannel ControlChannel { get; }


        private Timer CheckStateTimer { get; set; }
        private string Filename { get; }
        public int LocalPort { get; private set; } = 54340;
        private bool CurrentFWSupportsStaticTFTPPort { get; }
        public TFTPTransfer(IPAddress target, string filename, bool currentFWSupportsStaticTFTPPort)
        {
            Target = target;
            CurrentFWSupportsStaticTFTPPort = currentFWSupportsStaticTFTPPort;
            // With static-port support the socket takes an OS-chosen port. Otherwise it binds
            // LocalPort, which UploadFile then opens in the firewall.
            ControlChannel = currentFWSupportsStaticTFTPPort ? new AlternativeUdpChannel() : new AlternativeUdpChannel(LocalPort);
            // Receiving starts at construction, so ACKs that arrive right after the write request
            // goes out are not missed.
            ControlChannel.BeginReceive(ControlChannelReceiveCallback, null);

            Filename = filename;
        }

        public TFTPTransfer()
        {
        }

        private void ControlChannelReceiveCallback(IAsyncResult ar)
        {
            IPEndPoint endpoint = new IPEndPoint(0, 0);
            // EndReceive copies the datagram out of the channel's shared buffer, so it must run
            // before BeginReceive re-arms and reuses that buffer. A failed receive yields an empty
            // array.
            byte[] receivedBytes = ControlChannel.EndReceive(ar, ref endpoint);

            // Re-armed before any filtering so the receive loop continues for every datagram,
            // including the ones ignored below.
            ControlChannel.BeginReceive(ControlChannelReceiveCallback, null);

            if (endpoint.Address.ToString() != Target.ToString())
            {
                return;
            }

            //ACK package
            if (receivedBytes.Length == 4 && receivedBytes[1] == 4)
            {
                // The block number is big-endian in bytes 2 and 3; for example, bytes 1 and 2 give
                // 1 × 256 + 2 = 258.
                int blockIndex = (receivedBytes[2] * 256) + receivedBytes[3];

                if (blockIndex == 0) //By TFTP specs this is set to the TID -> Port number used by the server
                {
                    // From here on, data blocks are sent to this port through
                    // TargetTransferEndPoint.
                    TransferEphemeralPort = endpoint.Port;
                }

                DataPacketAcked(blockIndex);
            }


        }

        private byte[] DataToSend { get; set; }

        public class TransferResult
        {
            public bool IsSuccess { get; set; }
            public string ErrorDescription { get; set; }
        }
        /// <summary>
        /// Only the ACK for exactly the next block counts; duplicate and out-of-order ACKs are
        /// ignored, so a second ACK for a resent block does not send the following block twice. An
        /// accepted ACK resets the retry count. The ACK of the last block finishes the transfer,
        /// and any other accepted ACK sends the next block unless cancellation was requested.
        /// </summary>
        private void DataPacketAcked(int index)
        {
            if (MaxAckedBlockIndex + 1 == index)
            {
                MaxAckedBlockIndex = index;
                CurrentRetryIndex = 0;
                // LastBlockSize holds the size of the block just sent, so this credits the block
                // being acknowledged. ACK 0 adds 0 because no block has been sent yet.
                BytesSent += LastBlockSize;

                if (index >= BlocksToSend)
                {
                    TransferFinished.Set();
                }
                else
                {
                    if (!CancelTransfer.IsCancellationRequested)
                    {
                        SendDataPacket(index + 1);
                    }
                }
            }
        }

        private void SendDataPacket(int index)
        {
            if (index < 1)
            {
                throw new ArgumentOutOfRangeException("indexes starts at 1");
            }

            if (index > BlocksToSend)
            {
                throw new ArgumentOutOfRangeException("max blocks to send for current transfer " + BlocksToSend);
            }

            // The last block takes whatever remains. With 1000 bytes, index 2 gives 1000 - 512 =
            // 488; with 1024 bytes, index 3 gives 0.
            int currentBlockSize = index * BlockSize > BytesToSend ? BytesToSend - ((index - 1) * BlockSize) : BlockSize;

            // A data packet is opcode bytes 0 3, then the block number as two big-endian bytes,
            // then the payload.
            byte[] tftpMessage = new byte[4 + (currentBlockSize)];
            tftpMessage[0] = 0;
            tftpMessage[1] = 3;
            tftpMessage[2] = (byte)(index / 256);
            tftpMessage[3] = (byte)(index % 256);

            Array.Copy(DataToSend, (index - 1) * BlockSize, tftpMessage, 4, currentBlockSize);

            LastBlockSize = currentBlockSize;
            ControlChannel.Send(tftpMessage, TargetTransferEndPoint);
        }

        private CancellationToken CancelTransfer { get; set; }
        public bool HasTransferFinished { get; private set; }
        public bool HasTransferStarted { get; private set; }

        public async Task<TransferResult> UploadFile(CancellationToken cancel, byte[] dataToSend)
        {

            // Each instance carries one transfer; a second call throws.
            if (DataToSend != null)
            {
                throw new InvalidOperationException("create new transfer, UploadFile method has already been invoked for this instance");
            }

            DataToSend = dataToSend;

            // Without static-port support the control socket is bound to LocalPort, so that port
            // is opened for incoming UDP. Otherwise a preflight datagram is sent before the write
            // request.
            if (!CurrentFWSupportsStaticTFTPPort) 
            {
                RESTHostHelpers.AllowUDPPortTroughFirewallDirectionIn(LocalPort);
            }
            else
            {
                DoPreFlightRequest();
            }

            SendRequestWriteMessage();

            HasTransferStarted = true;

            // Started only after the write request is out. Every 100 ms it checks for cancellation
            // and for a silence longer than Timeout.
            CheckStateTimer = new Timer(CheckStateTimerCallback, null, 100, 100);

            CancelTransfer = cancel;

            // Polls every 100 ms; cancellation cuts the delay short. The loop ends once the ACK
            // handler or the timer sets TransferFinished.
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(100, cancel);
                }
                catch (TaskCanceledException) { }

                if (TransferFinished.IsSet)
                    break;

            }
            // The loop only ends without TransferFinished set when cancellation was requested, so
            // the error text is set here as well as in CheckState.
            if (!TransferFinished.IsSet)
            {
                TransferError = "Cancelled by user.";
            }
            HasTransferFinished = true;
            // Success means TransferError stayed empty, that is, neither cancellation nor the
            // retry limit was hit.
            return new TransferResult() { IsSuccess = string.IsNullOrWhiteSpace(TransferError), ErrorDescription = TransferError };

        }
        private void DoPreFlightRequest()
        {
            int _temporaryFixedTFTPServerPort = 1111;
            ControlChannel.Send(new byte[] { 12, 12, 14, 15, 11 }, new IPEndPoint(Target, _temporaryFixedTFTPServerPort));
        }
        private void SendRequestWriteMessage()
        {
            byte[] message = CreateUploadStartMessage(Filename, BytesToSend, BlockSize);
            ControlChannel.Send(message, TargetControlEndPoint);
        }

        private int CurrentRetryIndex { get; set; }

        /// <summary>
        /// Skips a tick while the previous CheckState is still running, so overlapping thread-pool
        /// timer callbacks do not resend twice.
        /// </summary>
        bool IsInCheckStateTimerCallback { get; set; } = false;

        private void CheckStateTimerCallback(object state)
        {
            if (IsInCheckStateTimerCallback)
            {
                return;
            }

            IsInCheckStateTimerCallback = true;
            CheckState();
            IsInCheckStateTimerCallback = false;
        }

        private void CheckState()
        {
            if (CancelTransfer.IsCancellationRequested)
            {
                TransferError = "Cancelled by user.";
                TransferFinished.Set();
                return;
            }

            // Timeout counts from the last datagram sent on either path, because Send stamps
            // LastMessageSent. With Timeout 5 s and MaxRetries 2, silence gets two resends and
            // fails on the third expiry, about 15 s after the last progress.
            if ((DateTime.UtcNow - ControlChannel.LastMessageSent) > Timeout)
            {
                CurrentRetryIndex++;
                if (CurrentRetryIndex > MaxRetries)
                {
                    TransferError = "Max retries exceeded, max acked block index " + MaxAckedBlockIndex;
                    TransferFinished.Set();
                    return;
                }

                if (HasTransferStarted && !HasTransferFinished)
                {
                    //if no amount of blocks have been acked ask again for write request from the beginning.
                    if (MaxAckedBlockIndex == -1)
                    {
                        SendRequestWriteMessage();
                    }
                    else
                    {
                        // After the final ACK, and before UploadFile sets HasTransferFinished,
                        // this check keeps a timeout from requesting a block past the end.
                        // SendDataPacket would throw on such a block.
                        if ((MaxAckedBlockIndex + 1) <= BlocksToSend)
                        {
                            SendDataPacket(MaxAckedBlockIndex + 1);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Appends one option as a name and a value, each ASCII-encoded and zero-terminated.
        /// </summary>
        private static void AddOptionToPacket(string optionName, string optionValue, List<byte> message)
        {
            message.AddRange(Encoding.GetBytes(optionName));
            message.Add(0);
            message.AddRange(Encoding.GetBytes(optionValue));
            message.Add(0);
        }

        #region IDisposableStuff
        private bool disposedValue;

        /// <summary>
        /// Closes the socket only once; later calls do nothing. The finalizer goes through the same
        /// path, so an undisposed transfer still closes its socket when collected.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                ControlChannel.Close();
                disposedValue = true;
            }
        }

        ~TFTPTransfer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// An IPv4 UDP socket behind IChannel. It runs one receive at a time into a shared 32 KB buffer
    /// and time-stamps every send for the caller's timeout checks.
    /// </summary>
    internal class AlternativeUdpChannel : IChannel
    {
        private Socket socket;

        private byte[] buffer { get; set; } = new byte[32768];
        public AlternativeUdpChannel()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

            // Port 0 lets the OS pick a free port, and the socket accepts traffic on any local
            // address.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public AlternativeUdpChannel(int localPort)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

            socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
        }

        public DateTime LastMessageSent { get; private set; }

        public void BeginReceive(AsyncCallback asyncCallback, object state)
        {
            EndPoint endpoint = new IPEndPoint(0, 0);
            try
            {
                // Exceptions, such as the one thrown once the socket is closed, are swallowed, so
                // the receive loop simply stops.
                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endpoint, asyncCallback, null);
            }
            catch (Exception) { }
        }

        public void Close()
        {
            socket.Close();
        }

        public byte[] EndReceive(IAsyncResult asyncCallback, ref IPEndPoint endpoint)
        {
            EndPoint tempEndpoint = endpoint;

            int receivedLength = 0;
            // A failed receive returns an empty array and leaves endpoint unchanged.
            try { receivedLength = socket.EndReceiveFrom(asyncCallback, ref tempEndpoint); } catch (Exception) { return new byte[0]; }
            endpoint = tempEndpoint as IPEndPoint;

            byte[] receivedBytes = new byte[receivedLength];
            Array.Copy(buffer, 0, receivedBytes, 0, receivedBytes.Length);

            return receivedBytes;
        }

        public int Send(byte[] data, IPEndPoint endpoint)
        {
            // Stamped before sending, even if SendTo then throws; CheckState reads it to detect
            // silence.
            LastMessageSent = DateTime.UtcNow;
            return socket.SendTo(data, 0, data.Length, SocketFlags.None, endpoint);
        }
    }
}
