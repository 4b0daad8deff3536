using Mint.Hardware.EightDevices;
using Mint.Hardware.CyvotraCan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware.CyvotraCan
{
    /// <summary>
    /// Base for all CyvotraCAN frames. Every frame carries exactly 8 data bytes: register low byte,
    /// register high byte, register index, CRC, then a 4-byte little-endian value.
    /// </summary>
    public abstract class MessageBase
    {
        /// <summary>
        /// 11 bit CAN ID. Combined: flags + data frame type + base id.
        /// </summary>
        public uint Id11Bits { get; }

        /// <summary>
        /// Base ID of motherboard, port extenders, laser etc...
        /// </summary>
        public byte BaseId { get; }

        /// <summary>
        /// Frame type.
        /// </summary>
        public FrameType Type { get; }

        /// <summary>
        /// LCAN register. id.
        /// </summary>
        public int Register { get; }

        /// <summary>
        /// index in lookup table.
        /// </summary>
        public byte RegisterIndex { get; }

        /// <summary>
        /// Data bytes.
        /// </summary>
        public byte[] Data { get; }

        private uint Flags { get; }

        /// <summary>
        /// Construct message. Non-public constructor.
        /// </summary>
        /// <param name="id">11bit CAN ID</param>
        /// <param name="flags">CAN flags</param>
        /// <param name="data">Data. Must be length of 8 bytes.</param>
        protected MessageBase(uint id, uint flags, byte[] data)
        {
            // Every frame layout below indexes bytes 0..7, so any other length is rejected here
            // instead of failing later with an index error.
            if (data == null || data.Length != 8)
                throw new ArgumentException("data is null or length is not equal to 8 bytes.", "data");

            // These three are assigned before the system-id check, so an Invalid frame still keeps
            // its raw id, flags and data. Only BaseId, Register and RegisterIndex stay at zero.
            Id11Bits = id;
            Data = data;
            Flags = flags;

            //convert id into bytes
            var bytes = BitConverter.GetBytes(id);

            //convert first 11 bits into byte id.
            int id2 = (bytes[1] & 0b_00000111) * 32 + ((bytes[0] & 0b_11111000) / 8);

            //if id is over 255, then this is system id, which is not base id.
            if (id2 > byte.MaxValue)
            {
                // An id above 255 cannot fit the byte BaseId. Returning here leaves Register and
                // RegisterIndex at 0, so such frames never match a pending request.
                Type = FrameType.Invalid;
                return;
            }

            // The base id is the 11-bit id shifted right by 3. For example, id 0x0A3 gives base id
            // 20 and frame type 3.
            BaseId = (byte)id2;

            //last 3 bits represent frame type.
            int type = bytes[0] & 0b_111;
            // A cast to an enum never throws, so any 3-bit value is kept as a FrameType even if it
            // is not defined.
            try
            {
                // ReSharper disable once PossibleInvalidCastExceptionInCheckedContext
                Type = (FrameType)(byte)type;
            }
            catch
            {
                Type = FrameType.Invalid;
            }

            // The register number is little-endian in bytes 0 and 1. For example, bytes 0x34, 0x12
            // give register 0x1234 = 4660.
            Register = Data[1] * 256 + Data[0];
            RegisterIndex = Data[2];
        }
    }

    /// <summary>
    /// A frame read from the bus. Its value is the 4 bytes at offset 4, read both as int and as
    /// float, since the register type is not known here.
    /// </summary>
    public class ReceivedDataMessage : MessageBase
    {

        public ReceivedDataMessage(uint id, uint flags, byte[] data)
            : base(id, flags, data)
        {
            // ResponseStatus is always Ok here, so HasError is always false and both values are
            // always decoded.
            ResponseStatus = ResponseStatus.Ok;

            if (!HasError)
            {
                // Both views share the same 4 bytes. Callers pick the one that fits the register's
                // type.
                ValueAsFloat = BitConverter.ToSingle(data, 4);
                ValueAsInt = BitConverter.ToInt32(data, 4);
            }
        }

        /// <summary>
        /// Register value as Int32.
        /// </summary>
        public int ValueAsInt { get; }

        /// <summary>
        /// Register value as Float.
        /// </summary>
        public float ValueAsFloat { get; }

        public bool HasError => ResponseStatus != ResponseStatus.Ok;

        public ResponseStatus ResponseStatus { get; }
    }

    public class WriteRegisterMessage : MessageBase
    {

        WriteRegisterMessage(uint id, uint flags, byte[] data)
            : base(id, flags, data)
        {
            
        }

        /// <summary>
        /// Integer and float values are written as their 4 raw little-endian bytes. A register
        /// index of 0 is used for non-indexed registers.
        /// </summary>
        public static WriteRegisterMessage Create(byte baseId, ushort register, int data)
        {
            var byteData = BitConverter.GetBytes(data);
            return Create(baseId, register, 0, byteData);
        }

        public static WriteRegisterMessage CreateIndexed(byte baseId, ushort register, byte registerIndex, int data)
        {
            var byteData = BitConverter.GetBytes(data);
            return Create(baseId, register, registerIndex, byteData);
        }

        public static WriteRegisterMessage CreateIndexed(byte baseId, ushort register, byte registerIndex, float data)
        {
            var byteData = BitConverter.GetBytes(data);
            return Create(baseId, register, registerIndex, byteData);
        }

        public static WriteRegisterMessage Create(byte baseId, ushort register, float data)
        {
            var byteData = BitConverter.GetBytes(data);
            return Create(baseId, register, 0, byteData);
        }

        /// <summary>
        /// Builds the 8-byte frame and fills the CRC at byte 3 last, because the CRC covers every
        /// other byte, including the value.
        /// </summary>
        public static WriteRegisterMessage Create(byte baseId, ushort register, byte registerIndex, byte[] data)
        {
            if (data == null)
                throw new ArgumentException("data is null.", "data");
            // The value must occupy exactly bytes 4..7 of the frame.
            if (data.Length != 4)
                throw new ArgumentException("data  length should be 4 bytes.", "data");

            var messageData = new byte[8];
            messageData[0] = (byte)(register & 0x00ff);
            messageData[1] = (byte)((register & 0xff00) / 256);
            messageData[2] = registerIndex;
            Array.Copy(data, 0, messageData, 4, data.Length); //data
            FillCRC(messageData);

            // The CAN id is base id * 8 + frame type, which is the inverse of the decoding in
            // MessageBase. For example, base 20 gives id 160 + type.
            return new WriteRegisterMessage(baseId * 8u + (byte)FrameType.SetRegisterFrame, 0, messageData);
            

        }

        /// <summary>
        /// CRC-8 with polynomial 0x07 and seed 0xFF, computed over bytes 0,1,2,4,5,6,7. Byte 3 is
        /// skipped because it holds the result.
        /// </summary>
        private static void FillCRC(byte[] message)
        {
            // ReSharper disable once InconsistentNaming
            const byte SEED = 0xff;

            if (message.Length != 8)
                throw new ArgumentException("message length should be 8 bytes!");

            byte crc = SEED;

            //iterate over all fields except for CRC field
            for (int i = 0; i < 8; i++)
                if (i != 3) crc = IterateCrc8Byte(crc, message[i]);

            message[3] = crc;
        }

        /// <summary>
        /// Processes one byte MSB-first. Shifting out a set top bit folds the polynomial 0x07 back
        /// in.
        /// </summary>
        private static byte IterateCrc8Byte(byte seed, byte newByte)
        {
            byte c1 = (byte)(seed ^ newByte);
            for (byte j = 0; j < 8; j++)
            {
                if ((c1 & 0x80) != 0)
                {
                    c1 <<= 1; 
                    c1 ^= 0x7;
                }
                else
                {
                    c1 <<= 1;
                }
            }

            return c1;
        }

    }

    /// <summary>
    /// Read requests leave the value bytes and the CRC byte at zero.
    /// </summary>
    public class RequestReadRegisterMessage : MessageBase
    {
        RequestReadRegisterMessage(uint id, uint flags, byte[] data)
            : base(id, flags, data)
        {

        }

        /// <summary>
        /// The reply is matched on base id, register and index, so these must equal what the device
        /// echoes back.
        /// </summary>
        public static RequestReadRegisterMessage CreateIndexed(byte baseId, ushort register, byte registerIndex)
        {
            var data = new byte[8];
            data[0] = (byte) (register & 0x00ff);
            data[1] = (byte) ((register & 0xff00) / 256);
            data[2] = registerIndex;

            return new RequestReadRegisterMessage(baseId * 8u + (byte)FrameType.GetRegister, 0, data);
        }

        public static RequestReadRegisterMessage Create(byte baseId, ushort register)
        {
            return CreateIndexed(baseId, register, 0);
        }
    }
}

namespace Mint.Hardware.CyvotraCan
{
    /// <summary>
    /// Wraps one USB-to-CAN converter. A 10 ms timer drains the bus. Received frames are queued per
    /// registered base id, and pending requests are completed by matching the frames that arrive.
    /// </summary>
    public class Usb2CanCyvotraCanWrapper : ICyvotraCan, IDisposable
    {

        /// <summary>
        /// The bus is polled only while some request is waiting. Unsolicited frames stay in the
        /// converter until then.
        /// </summary>
        private void TimerCallback(object state)
        {
            if (MessagesAwaitingReply.IsEmpty)
                return;


            if (disposedValue)
                return;

            ReadDataFromBus();
        }


        /// <summary>
        /// Connect to CAN converter.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool Connect()
        {	
            // Communication with Canal interface go through Canal handle.
            // Canal handle must be acquired firstly, by calling OpenCanal.
            // Otherwise communication is not possible with Canal interface.
            var handle = Usb2CanConverter.OpenCanal(SerialNumber, CanBusSpeed);

            //if there is no error, handle will be > 0
            if (handle > 0)
            {
                Handle = handle;
                // Polling starts immediately and repeats every 10 ms. The timer callbacks run on
                // thread-pool threads and can overlap.
                ReadBusTimer = new Timer(TimerCallback, null, 0, 10);
                IsConnected = true;
                return true;
            }

            IsConnected = false;
            return false;
        }

        public void SendMessage(MessageBase message)
        {
            Usb2CanConverter.SendMessage(Handle, message.Id11Bits, message.Data);
        }

        private int Handle { get; set; }

        private int CanBusSpeed => 1000;

        /// <summary>
        /// Serial number of converter.
        /// </summary>
        public string SerialNumber { get; }

        private Timer ReadBusTimer { get; set; }

        /// <summary>
        /// This is a plain Dictionary that is written from the timer thread and read by
        /// GetMessageIfAvailable, both under a lock on the dictionary itself.
        /// </summary>
        private Dictionary<int, ConcurrentQueue<ReceivedDataMessage>> Data { get; } =
            new Dictionary<int, ConcurrentQueue<ReceivedDataMessage>>();

        /// <summary>
        /// Pending request/reply pairs. The bag is unordered, so an entry is removed by taking
        /// items until it comes up and putting the others back, under a lock on the bag.
        /// </summary>
        private ConcurrentBag<MessageWaitingForReply> MessagesAwaitingReply { get; } =
            new ConcurrentBag<MessageWaitingForReply>();

        private List<byte> RegisteredListeners { get; } = new List<byte>();

        private object RegisteredListenersLock { get; } = new object();

        /// <summary>
        /// Created with 10, but never read in the code shown.
        /// </summary>
        private DateTimePrecise PreciseTimer { get; } = new DateTimePrecise(10);

        public Usb2CanCyvotraCanWrapper(string converterSerialNumber)
        {
            SerialNumber = converterSerialNumber;
        }

        /// <summary>
        /// Starts listening.
        /// </summary>
        /// <param name="baseId">ID of device (port extender, AIM adapter, laser etc..)</param>
        public void RegisterListener(byte baseId)
        {
            lock (RegisteredListenersLock)
            {
                if (RegisteredListeners.Contains(baseId))
                    return;

                RegisteredListeners.Add(baseId);
            }
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        /// <param name="baseId">ID of device (port extender, AIM adapter, laser etc..)</param>
        public void UnregisterListener(byte baseId)
        {
            lock (RegisteredListenersLock)
            {
                RegisteredListeners.Remove(baseId);
            }
        }

        /// <summary>
        /// Returns (false, null) when the id has never received a frame or its queue is empty.
        /// Otherwise it returns the oldest frame.
        /// </summary>
        public Tuple<bool, ReceivedDataMessage> GetMessageIfAvailable(int baseId)
        {
            ConcurrentQueue<ReceivedDataMessage> buffer;
            lock (Data)
            {
                if (Data.TryGetValue(baseId, out buffer) == false)
                    return new Tuple<bool, ReceivedDataMessage>(false, null);
            }

            if (buffer.IsEmpty == false)
            {
                if (buffer.TryDequeue(out ReceivedDataMessage msg))
                    return new Tuple<bool, ReceivedDataMessage>(true, msg);
                return new Tuple<bool, ReceivedDataMessage>(false, null);
            }

            return new Tuple<bool, ReceivedDataMessage>(false, null);

        }

        private bool IsReadingFromBus { get; set; }

        private readonly object ReadLock = new object();

        private bool ShouldReReadMessageCount { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Frames from unregistered base ids are dropped before they are matched. A request is
        /// therefore answered only if its device id is registered.
        /// </summary>
        private void AddReceivedMessage(ReceivedDataMessage readMessageResult)
        {
            byte baseId = readMessageResult.BaseId;

            if (RegisteredListeners.Contains(baseId) == false)
                return;

            //if dictionary contains no FIFO
            //but it is registered listener,
            //then create FIFO for it.
            lock (Data)
            {
                if (Data.ContainsKey(baseId) == false)
                    Data[baseId] = new ConcurrentQueue<ReceivedDataMessage>();

                Data[baseId].Enqueue(readMessageResult);
            }

            // Only the first unanswered match is completed. Duplicate requests for the same
            // register are answered one reply at a time.
            lock (MessagesAwaitingReply)
            {
                var found = MessagesAwaitingReply.FirstOrDefault(x => x.IsMatch(readMessageResult) && !x.HasAnswer);
                if (found != null)
                {
                    found.SetAnswer(readMessageResult);
                    found.ReceivedEvent.Set();
                }
            }
        }

        /// <summary>
        /// Registers the pending entry before sending, so a fast reply cannot arrive before
        /// anything is waiting for it. Returns (false, null) when disconnected, cancelled or
        /// unanswered.
        /// </summary>
        public async Task<Tuple<bool, ReceivedDataMessage>> SendMessageAndWaitForResponseAsync(MessageBase message,
            CancellationToken cancel)
        {
            if (IsConnected == false)
                return new Tuple<bool, ReceivedDataMessage>(false, null);


            //add message that will be waiting for another message response.
            var awaiting = new MessageWaitingForReply(message);
            MessagesAwaitingReply.Add(awaiting);
            SendMessage(message);

            try
            {
                // Without a cancellable token this waits forever for a reply.
                await awaiting.ReceivedEvent.WaitAsync(cancel);
            }
            catch (TaskCanceledException)
            {
                //left blank
            }
            //we assume that if ReceivedEvent has stopped waiting, it is because there is an answer.

            //try to remove item from concurrent collection.
            bool removed = false;
            lock (MessagesAwaitingReply)
            {
                var others = new List<MessageWaitingForReply>();
                while (MessagesAwaitingReply.TryTake(out var item))
                {
                    if (ReferenceEquals(item, awaiting))
                    {
                        removed = true;
                        break;
                    }
                    others.Add(item);
                }
                foreach (var item in others)
                    MessagesAwaitingReply.Add(item);
            }

            if (removed && awaiting.Answer != null)
                return new Tuple<bool, ReceivedDataMessage>(true, awaiting.Answer);

            return new Tuple<bool, ReceivedDataMessage>(false, null);
        }

        /// <summary>
        /// Blocking wrapper. It runs the async call on the pool so that waiting on Result does not
        /// deadlock on a caller's synchronization context.
        /// </summary>
        public Tuple<bool, ReceivedDataMessage> SendMessageAndWaitForResponse(MessageBase message,
            CancellationToken cancel)
        {
            // Any exception reaches the caller wrapped in an AggregateException.
            return Task.Run(() => SendMessageAndWaitForResponseAsync(message, cancel)).Result;
        }
        
        public void ReadDataFromBus()
        {
            if (IsConnected == false)
                return;

            // A read is already in progress, so the count is re-read and this call waits up to 100
            // ms for that read to signal.
            if (IsReadingFromBus)
            {
                ShouldReReadMessageCount = true;
                Ev.WaitOne(100);
                return;	
            }

            Ev.Reset();

            lock (ReadLock)
            {
                IsReadingFromBus = true;

                // Only the frames counted now are read. Each receive waits at most 5 ms, and a
                // frame that fails to read is skipped.
                int count = Usb2CanConverter.MessagesAvailable(Handle);

                if (count > 0)
                {
                    if (ShouldReReadMessageCount)
                        count = Usb2CanConverter.MessagesAvailable(Handle);

                    for (int a = 0; a < count; a++)
                    {
                        ReadMessageResult result = Usb2CanConverter.CanalBlockingReceive(Handle, 5);
                        if (result.Result == 0)
                        {
                            ReceivedDataMessage dataMessage =
                                new ReceivedDataMessage(result.Id, result.Flags, result.Data);
                            AddReceivedMessage(dataMessage);
                        }
                    }
                }

                Ev.Set();
            }

            IsReadingFromBus = false;
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ReadBusTimer?.Dispose();
                }

                // Communication with Canal interface go through interface handle.
                Usb2CanConverter.CloseCanal(Handle);

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        private AutoResetEvent Ev { get; } = new AutoResetEvent(false);


    }
}

namespace Mint.Hardware.CyvotraCan
{
    class MessageWaitingForReply
    {
        public ReceivedDataMessage Answer { get; private set; } = null;

        public byte BaseId { get; }

        public int Register { get; }

        public byte RegisterIndex { get; }

        public Nito.AsyncEx.AsyncAutoResetEvent ReceivedEvent { get; } = new Nito.AsyncEx.AsyncAutoResetEvent();

        public MessageWaitingForReply(MessageBase message)
        {
            BaseId = message.BaseId;
            Register = message.Register;
            RegisterIndex = message.RegisterIndex;
        }

        public bool IsMatch(ReceivedDataMessage msg)
        {
            if (msg.Type != FrameType.GetRegisterResponse && msg.Type != FrameType.SetRegisterResponse)
                return false;

            if (msg.BaseId != BaseId)
                return false;

            if (msg.Register != Register)
                return false;

            if (msg.RegisterIndex != RegisterIndex)
                return false;

            return true;
        }

        public bool HasAnswer => Answer != null;

        public void SetAnswer(ReceivedDataMessage answer)
        {
            if (HasAnswer)
                throw new InvalidOperationException("Already has answer.");
            Answer = answer;
        }


    }
}
