/*
 * Runs the protocol over an external byte transport. Incoming bytes are appended with AddRawData.
 * ProcessRawData cuts complete frames out of the buffer, hands set and get responses to any
 * SendCommand call waiting for them, then raises one event per packet kind received. SendCommand
 * sends through the delegate set with SetSendingFunction and blocks its caller until a response
 * with the same register address and index arrives or the timer gives up. One lock per command
 * kind guards the pending lists that both paths touch. The CRC function is static, so all
 * instances and every packet class share it.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace EvmeVia.Protocols.Yadp
{
    public class YadpProvider : IYadpProvider
    {
        /// <summary>
        /// Holds a pending read request: the command, the event SendCommand waits on, the number of
        /// timer ticks already counted, and the response filled in when a match arrives.
        /// </summary>
        private class GetRegisterSyncDataHolder
        {
            public IGetRegisterCommand CommandRequest
            {
                get;
                set;
            }

            public AutoResetEvent RequestBlocker
            {
                get;
                set;
            }

            public int TimeoutCounter
            {
                get;
                set;
            }

            public IGetRegisterResponse CommandResponse
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Holds the same pending-request record for register writes.
        /// </summary>
        private class SetRegisterSyncDataHolder
        {
            public ISetRegisterCommand CommandRequest
            {
                get;
                set;
            }

            public AutoResetEvent RequestBlocker
            {
                get;
                set;
            }

            public int TimeoutCounter
            {
                get;
                set;
            }

            public ISetRegisterResponse CommandResponse
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Receive buffer. Its position is always left at its end so AddRawData appends, and
        /// GetGeneralPackets cuts consumed frames off the front. It is guarded by _processingLock.
        /// </summary>
        private readonly MemoryStream _rawFifoData = new MemoryStream();

        /// <summary>
        /// List returned by GetGeneralPackets; it is reused, so it is cleared and refilled on each
        /// call.
        /// </summary>
        private readonly ArrayList _recognizedPackets = new ArrayList();

        private readonly object _processingLock = new object();

        /// <summary>
        /// Transport for outgoing frames. DefaultDataSender discards frames until
        /// SetSendingFunction replaces it.
        /// </summary>
        private ActualDataSenderDelegate InternalSendData;

        /// <summary>
        /// Initialized to CalculateCrc16Slowly. Every packet constructor computes its CRC through
        /// this property, and SetCrcFunction replaces it for all instances.
        /// </summary>
        public static Crc16CalculatorDelegate CalculateCrc16 { get; private set; } = CalculateCrc16Slowly;

        /// <summary>
        /// 256-entry table that CalculateCrc16Slowly builds on first use.
        /// </summary>
        private static ushort[] _ccittLookupTable;

        /// <summary>
        /// When ProcessRawData finds this already set, it returns at once, for example when an
        /// event handler calls it again.
        /// </summary>
        private bool _isProcessing;

        /// <summary>
        /// Set-command holders awaiting a response. SendCommand, ProcessRawData and the timer touch
        /// this list only under _setLock.
        /// </summary>
        private readonly ArrayList _floatingSetRegisterCommands;

        /// <summary>
        /// Get-command holders awaiting a response, touched only under _getLock.
        /// </summary>
        private readonly ArrayList _floatingGetRegisterCommands;

        private readonly object _setLock = new object();

        private readonly object _getLock = new object();

        /// <summary>
        /// Fires every _tickPeriodInMs milliseconds on a thread-pool thread to age pending
        /// commands.
        /// </summary>
        private Timer _timeOutTicker;

        private int _tickPeriodInMs = 500;

        /// <summary>
        /// A pending command is released on the third tick after it is queued, so the reported
        /// timeout is three tick periods, 1500 ms by default. The actual wait falls between two and
        /// three periods, depending on when the first tick lands.
        /// </summary>
        public TimeSpan WaitTimeout
        {
            get => new TimeSpan(0, 0, 0, 0, _tickPeriodInMs * 3);
            set
            {
                // Ticks are 100 ns, so dividing by 10000 gives milliseconds and dividing by 3
                // gives the tick period; a 3 s timeout becomes a 1000 ms period. The timer
                // restarts with an immediate first tick.
                _tickPeriodInMs = (int)(value.Ticks / 10000L / 3L);
                _timeOutTicker.Change(0, _tickPeriodInMs);
            }
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it without subscribers needs no null
        /// check.
        /// </summary>
        public event GetRegisterCommandsReceivedEventHandler GetRegisterCommandsReceived = delegate
        {
        };

        public event SetRegisterCommandsReceivedEventHandler SetRegisterCommandsReceived = delegate
        {
        };

        public event GetRegisterResponsesReceivedEventHandler GetRegisterResponsesReceived = delegate
        {
        };

        public event SetRegisterResponsesReceivedEventHandler SetRegisterResponsesReceived = delegate
        {
        };

        public event BroadcastRegistersReceivedEventHandler BroadcastRegistersReceived = delegate
        {
        };

        public YadpProvider()
        {
            InternalSendData = DefaultDataSender;
            _floatingSetRegisterCommands = new ArrayList();
            _floatingGetRegisterCommands = new ArrayList();
            // The timer starts ticking at once.
            _timeOutTicker = new Timer(TimeOutTickerProcedure, null, 0, _tickPeriodInMs);
        }

        /// <summary>
        /// Appends count bytes from dataToAdd at offset. The write lands at the current position,
        /// which this method and GetGeneralPackets always leave at the end of the stream. Nothing
        /// is parsed until ProcessRawData runs.
        /// </summary>
        public void AddRawData(byte[] dataToAdd, int offset, int count)
        {
            lock (_processingLock)
            {
                _rawFifoData.SetLength(_rawFifoData.Length + count);
                _rawFifoData.Write(dataToAdd, offset, count);
            }
        }

        /// <summary>
        /// For each value i, runs eight shift steps, xoring in 4129 whenever the top bit of the
        /// running value xor the shifted input is set. The result is the table entry for byte i.
        /// </summary>
        private static void CreateLookupTable()
        {
            _ccittLookupTable = new ushort[256];
            for (var i = 0; i < 256; i++)
            {
                ushort num = 0;
                var num2 = (ushort)(i << 8);
                for (var j = 0; j < 8; j++)
                {
                    if (((num ^ num2) & 32768) != 0)
                    {
                        num = (ushort)((num << 1) ^ 4129);
                    }
                    else
                    {
                        num <<= 1;
                    }

                    num2 <<= 1;
                }

                _ccittLookupTable[i] = num;
            }
        }

        /// <summary>
        /// Performs one table step: indexes the table with the seed's high byte xored with the data
        /// byte, then xors that entry into the seed shifted left by 8.
        /// </summary>
        private static ushort Iterate(byte data, ushort seed = ushort.MaxValue)
        {
            var num = (ushort)(255 & data);
            var b = (ushort)((seed >> 8) ^ num);
            return (ushort)((seed << 8) ^ _ccittLookupTable[b]);
        }

        /// <summary>
        /// Folds count bytes starting at offset into seed with Iterate. The default seed is 0xFFFF,
        /// and a count of 0 returns the seed unchanged. Callers pass the frame up to, but not
        /// including, its two CRC bytes.
        /// </summary>
        public static ushort CalculateCrc16Slowly(byte[] data, int offset, int count, ushort seed = ushort.MaxValue)
        {
            if (_ccittLookupTable == null)
            {
                CreateLookupTable();
            }
            for (var i = offset; i < offset + count; i++)
            {
                seed = Iterate(data[i], seed);
            }
            return seed;
        }

        public void ProcessRawData()
        {
            if (_isProcessing)
            {
                return;
            }
            // The finally block clears the flag even if an event handler throws.
            _isProcessing = true;
            try
            {
                ArrayList generalPackets;
                var obj = _processingLock;
                // Only frame extraction holds _processingLock, so AddRawData can append again
                // while matching and events run.
                lock (obj)
                {
                    generalPackets = GetGeneralPackets();
                }
                // A set response is stored in a pending set command with the same register address
                // and index, whose SendCommand call is then woken and removed from the list.
                // Destination and volatile are not compared.
                lock (_setLock)
                {
                    var setRegisterResponses = Utility.PickSetRegisterResponsePackets(generalPackets);
                    for (var i = 0; i < setRegisterResponses.Count; i++)
                    {
                        var response = (ISetRegisterResponse)setRegisterResponses[i];
                        for (var j = 0; j < _floatingSetRegisterCommands.Count; j++)
                        {
                            var setRegisterSyncDataHolder = (SetRegisterSyncDataHolder)_floatingSetRegisterCommands[j];
                            if (setRegisterSyncDataHolder.CommandRequest.RegisterAddress != response.RegisterAddress || setRegisterSyncDataHolder.CommandRequest.Index != response.Index)
                            {
                                continue;
                            }
                            setRegisterSyncDataHolder.CommandResponse = response;
                            setRegisterSyncDataHolder.RequestBlocker.Set();
                            _floatingSetRegisterCommands.RemoveAt(j);
                        }
                    }
                }
                // Performs the same pairing for get responses under _getLock.
                lock (_getLock)
                {
                    var getRegisterResponses = Utility.PickGetRegisterResponsePackets(generalPackets);
                    for (var k = 0; k < getRegisterResponses.Count; k++)
                    {
                        var response2 = (IGetRegisterResponse)getRegisterResponses[k];
                        for (var l = 0; l < _floatingGetRegisterCommands.Count; l++)
                        {
                            var getRegisterSyncDataHolder = (GetRegisterSyncDataHolder)_floatingGetRegisterCommands[l];
                            if (getRegisterSyncDataHolder.CommandRequest.RegisterAddress != response2.RegisterAddress || getRegisterSyncDataHolder.CommandRequest.Index != response2.Index)
                            {
                                continue;
                            }
                            getRegisterSyncDataHolder.CommandResponse = response2;
                            getRegisterSyncDataHolder.RequestBlocker.Set();
                            _floatingGetRegisterCommands.RemoveAt(l);
                        }
                    }
                }
                // Matched responses are still raised through the response events below. Each Pick
                // call creates new typed wrappers from the same frames.
                var array = (IBroadcastRegister[])Utility.PickBroadcastPackets(generalPackets).ToArray(typeof(IBroadcastRegister));
                var array2 = (ISetRegisterCommand[])Utility.PickSetRegisterCommandPackets(generalPackets).ToArray(typeof(ISetRegisterCommand));
                var array3 = (IGetRegisterCommand[])Utility.PickGetRegisterCommandPackets(generalPackets).ToArray(typeof(IGetRegisterCommand));
                var array4 = (ISetRegisterResponse[])Utility.PickSetRegisterResponsePackets(generalPackets).ToArray(typeof(ISetRegisterResponse));
                var array5 = (IGetRegisterResponse[])Utility.PickGetRegisterResponsePackets(generalPackets).ToArray(typeof(IGetRegisterResponse));
                // Events are raised in the order set commands, get commands, broadcasts, set
                // responses, get responses. Each uses a null sender and fires only when that kind
                // was received.
                if (array2.Length != 0)
                {
                    SetRegisterCommandsReceived(null, new SetRegisterCommandsReceivedEventArgs(ref array2));
                }
                if (array3.Length != 0)
                {
                    GetRegisterCommandsReceived(null, new GetRegisterCommandsReceivedEventArgs(ref array3));
                }
                if (array.Length != 0)
                {
                    BroadcastRegistersReceived(null, new BroadcastRegistersReceivedEventArgs(ref array));
                }
                if (array4.Length != 0)
                {
                    SetRegisterResponsesReceived(null, new SetRegisterResponsesReceivedEventArgs(ref array4));
                }
                if (array5.Length != 0)
                {
                    GetRegisterResponsesReceived(null, new GetRegisterResponsesReceivedEventArgs(ref array5));
                }
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Forwards the prepared frame to the transport delegate; broadcasts and responses wait for
        /// nothing.
        /// </summary>
        public void SendBroadcast(IBroadcastRegister broadcastRegister)
        {
            InternalSendData(broadcastRegister.FullPacket);
        }

        /// <summary>
        /// Queues the pending holder before sending, so a reply processed on another thread right
        /// after the send can already be matched. It then blocks until ProcessRawData or the timer
        /// sets the event.
        /// </summary>
        public ISetRegisterResponse SendCommand(ISetRegisterCommand setRegisterCommand)
        {
            var autoResetEvent = new AutoResetEvent(initialState: false);
            var setRegisterCommandsDataHolderItem = new SetRegisterSyncDataHolder
            {
                CommandRequest = setRegisterCommand,
                RequestBlocker = autoResetEvent
            };
            lock (_setLock)
            {
                _floatingSetRegisterCommands.Add(setRegisterCommandsDataHolderItem);
            }
            InternalSendData(setRegisterCommand.FullPacket);
            autoResetEvent.WaitOne();
            // A null response means the timer released the wait. A TimeOut response echoing the
            // command's address, index, volatile byte and destination is returned instead.
            if (setRegisterCommandsDataHolderItem.CommandResponse != null)
            {
                return setRegisterCommandsDataHolderItem.CommandResponse;
            }
            return new SetRegisterResponse(setRegisterCommand.RegisterAddress, ResponseResult.TimeOut, setRegisterCommand.Index, setRegisterCommand.Volatile, setRegisterCommand.Destination);
        }

        /// <summary>
        /// Uses the same blocking pattern for reads; on timeout the returned response carries an
        /// empty value.
        /// </summary>
        public IGetRegisterResponse SendCommand(IGetRegisterCommand getRegisterCommand)
        {
            var autoResetEvent = new AutoResetEvent(initialState: false);
            var getRegisterCommandsDataHolderItem = new GetRegisterSyncDataHolder
            {
                CommandRequest = getRegisterCommand,
                RequestBlocker = autoResetEvent
            };
            lock (_getLock)
            {
                _floatingGetRegisterCommands.Add(getRegisterCommandsDataHolderItem);
            }
            InternalSendData(getRegisterCommand.FullPacket);
            autoResetEvent.WaitOne();
            if (getRegisterCommandsDataHolderItem.CommandResponse != null)
            {
                return getRegisterCommandsDataHolderItem.CommandResponse;
            }
            return new GetRegisterResponse(getRegisterCommand.RegisterAddress, new byte[0], ResponseResult.TimeOut, getRegisterCommand.Index, getRegisterCommand.Volatile, getRegisterCommand.Destination);
        }

        public void SendResponse(ISetRegisterResponse setRegisterResponse)
        {
            InternalSendData(setRegisterResponse.FullPacket);
        }

        public void SendResponse(IGetRegisterResponse getRegisterResponse)
        {
            InternalSendData(getRegisterResponse.FullPacket);
        }

        /// <summary>
        /// Replaces the static CRC function used by every packet and instance. Packets built before
        /// the call keep the CRC they already hold.
        /// </summary>
        public void SetCrcFunction(Crc16CalculatorDelegate crcFunction)
        {
            CalculateCrc16 = crcFunction;
        }

        public void SetSendingFunction(ActualDataSenderDelegate actualFunction)
        {
            InternalSendData = actualFunction;
        }

        private void DefaultDataSender(byte[] dataToSend)
        {
        }

        /// <summary>
        /// Scans the buffer for valid frames, wraps each in a GeneralPacket and removes consumed
        /// bytes. Bytes after the last recognised frame stay for the next call, or the whole buffer
        /// if no frame was found, so a frame split across reads can complete. Bytes before the last
        /// frame are dropped.
        /// </summary>
        private ArrayList GetGeneralPackets()
        {
            _recognizedPackets.Clear();
            var array = _rawFifoData.ToArray();
            var foundPosition = 0;
            var continueRunning = true;
            var startPosition = 0;
            while (continueRunning)
            {
                if (Utility.CheckForPrimaryStructure(array, foundPosition))
                {
                    var item = new GeneralPacket(ref array, foundPosition);
                    _recognizedPackets.Add(item);
                    // startPosition marks the end of the last frame, and foundPosition jumps to
                    // the same place to look for the next one.
                    startPosition = foundPosition + item.FullPacket.Length;
                    foundPosition += item.Length + 5;
                    // A frame that ends exactly at the buffer's end consumes everything, so the
                    // buffer is emptied.
                    if (foundPosition >= array.Length)
                    {
                        continueRunning = false;
                        _rawFifoData.SetLength(0L);
                        _rawFifoData.Seek(0, SeekOrigin.Begin);
                    }
                }
                else
                {
                    // When no frame starts at this byte, the scan slides forward one byte; at the
                    // end it keeps the tail from startPosition. For example, a 20-byte buffer with
                    // an 11-byte frame at 0 keeps the remaining 9 bytes. An empty buffer stays
                    // empty.
                    foundPosition++;
                    if (foundPosition < array.Length)
                    {
                        continue;
                    }
                    continueRunning = false;
                    var array2 = new byte[array.Length - startPosition];
                    Array.Copy(array, startPosition, array2, 0, array2.Length);
                    _rawFifoData.SetLength(array2.Length);
                    _rawFifoData.Seek(0L, SeekOrigin.Begin);
                    _rawFifoData.Write(array2, 0, array2.Length);
                }
            }
            return _recognizedPackets;
        }

        /// <summary>
        /// Runs on each timer tick. A pending command whose counter has already reached 2 is
        /// released with no response and dropped; otherwise its counter grows by one. Iterating
        /// backwards lets RemoveAt run without skipping entries.
        /// </summary>
        private void TimeOutTickerProcedure(object obj)
        {
            lock (_setLock)
            {
                for (var num = _floatingSetRegisterCommands.Count - 1; num >= 0; num--)
                {
                    var setRegisterSyncDataHolder = (SetRegisterSyncDataHolder)_floatingSetRegisterCommands[num];
                    if (setRegisterSyncDataHolder.TimeoutCounter >= 2)
                    {
                        setRegisterSyncDataHolder.RequestBlocker.Set();
                        _floatingSetRegisterCommands.RemoveAt(num);
                        continue;
                    }

                    var setRegisterSyncDataHolder2 = setRegisterSyncDataHolder;
                    var num2 = setRegisterSyncDataHolder2.TimeoutCounter + 1;
                    setRegisterSyncDataHolder2.TimeoutCounter = num2;
                }
            }
            lock (_getLock)
            {
                for (var num3 = _floatingGetRegisterCommands.Count - 1; num3 >= 0; num3--)
                {
                    var getRegisterSyncDataHolder = (GetRegisterSyncDataHolder)_floatingGetRegisterCommands[num3];
                    if (getRegisterSyncDataHolder.TimeoutCounter >= 2)
                    {
                        getRegisterSyncDataHolder.RequestBlocker.Set();
                        _floatingGetRegisterCommands.RemoveAt(num3);
                        continue;
                    }

                    var getRegisterSyncDataHolder2 = getRegisterSyncDataHolder;
                    var num2 = getRegisterSyncDataHolder2.TimeoutCounter + 1;
                    getRegisterSyncDataHolder2.TimeoutCounter = num2;
                }
            }
        }
    }
}
