/*
 * Sends and receives CAN frames through a USBcanServer on channel 0, with a caller-supplied Mutex
 * guarding the device. A request-reply exchange holds the mutex across the write and the polling
 * read loop, so other users of the same mutex cannot interleave. The mutex is released by
 * whichever path ends the wait. A reply is matched to its request by the first three data bytes,
 * and its status byte at offset 3 is only logged. Broadcast reads poll without the mutex until a
 * caller-supplied filter accepts a frame or the timeout passes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CanProviders;
using UcanDotNET;

namespace SysWorkXX.Handlers
{
    public class CommunicationHandler : ICommunicationHandler
    {
        /// <summary>
        /// Frame counters passed by ref to USBcanServer. SendMessage and GetBroadcastMessage update
        /// these fields directly, while the static helpers receive copies of them.
        /// </summary>
        private int CountRxSuccess;

        private int CountTxSuccess;

        /// <summary>
        /// Bounds the reply polling loop in SendMessageAndWaitForReponse; broadcast reads take
        /// their own timeout argument.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

        public bool SendMessage(int id, byte[] data, Mutex communicationMutex, USBcanServer uSBcanServer)
        {
            // Waits without a limit, whereas SendMessge gives up after 500 ms.
            communicationMutex.WaitOne();
            USBcanServer.tCanMsgStruct[] MessagesToWrite = new USBcanServer.tCanMsgStruct[1];
            MessagesToWrite[0].m_bData = data;
            // Every frame is sent with a data length of 8, whatever the length of the array.
            MessagesToWrite[0].m_bDLC = 8;
            MessagesToWrite[0].m_bFF = 0;
            MessagesToWrite[0].m_dwID = id;

            byte result = uSBcanServer.WriteCanMsg(0, ref MessagesToWrite, ref CountTxSuccess);

            Trace.WriteLine($"USBCANmodul ERR 0x" + result.ToString("X2"));

            communicationMutex.ReleaseMutex();
            return result == 0;
        }

        /// <summary>
        /// The mutex is taken in SendMessge. On a matching reply it is released inside ReadMessage,
        /// and on timeout it is released here. When the send fails, the mutex is not held on
        /// return.
        /// </summary>
        public Tuple<bool, byte, byte[]> SendMessageAndWaitForReponse(Mutex communicationMutex, USBcanServer uSBcanServer, byte[] data, int baseId)
        {
            var MessagesToWrite = new USBcanServer.tCanMsgStruct[1];
            MessagesToWrite[0].m_bData = data;
            MessagesToWrite[0].m_bDLC = 8;
            MessagesToWrite[0].m_bFF = 0;
            MessagesToWrite[0].m_dwID = baseId;

            var MessagesToRead = new USBcanServer.tCanMsgStruct[1];

            if (!SendMessge(communicationMutex, uSBcanServer, MessagesToWrite, CountTxSuccess))
            {
                // On a failed send, the tuple carries the first byte and the whole array of the
                // outgoing frame, not a reply.
                return new Tuple<bool, byte, byte[]>(false, MessagesToWrite[0].m_bData[0], MessagesToWrite[0].m_bData);
            }

            // Polling continues until Timeout has passed since the write, calling ReadMessage back
            // to back with no delay between reads.
            DateTime start = DateTime.Now;

            try
            {
                do
                {
                    // ReadMessage releases the mutex itself when it returns true, so this return
                    // path must not release it again.
                    if (ReadMessage(uSBcanServer, MessagesToRead, CountRxSuccess, MessagesToWrite, baseId, communicationMutex))
                    {
                        return new Tuple<bool, byte, byte[]>(true, MessagesToRead[0].m_bData[0], MessagesToRead[0].m_bData);
                    }
                } while (DateTime.Now - start < this.Timeout);
            }
            catch
            {
                // Released before rethrowing so that an exception from a read does not leave the
                // mutex held.
                communicationMutex.ReleaseMutex();
                throw;
            }

            communicationMutex.ReleaseMutex();

            // The timeout result is false, byte.MaxValue and the sent data, not any received
            // frame.
            return new Tuple<bool, byte, byte[]>(false, byte.MaxValue, MessagesToWrite[0].m_bData);
        }

        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter, USBcanServer usbCanServer)
        {
            USBcanServer.tCanMsgStruct[] MessagesToRead = new USBcanServer.tCanMsgStruct[1];
            byte messageChannel1 = 0;
            // UtcNow marks the deadline, and the reads here do not take the communication mutex.
            var start = DateTime.UtcNow;
            byte status;

            do
            {
                status = usbCanServer.ReadCanMsg(ref messageChannel1, ref MessagesToRead, ref CountRxSuccess);

                // Frames that fail the read check or the caller's filter are dropped and polling
                // continues. The first accepted frame returns its id and data.
                if (CheckIfResponseSuccess(status, MessagesToRead) && filter(MessagesToRead[0].m_dwID, MessagesToRead[0].m_bData))
                {
                    return new Tuple<bool, int, byte[]>(true, MessagesToRead[0].m_dwID, MessagesToRead[0].m_bData);
                }
            }
            while (DateTime.UtcNow - start < timeout);

            // On timeout, the int item carries the last ReadCanMsg status, not a CAN id, and the
            // data is whatever the last read left in the buffer.
            return new Tuple<bool, int, byte[]>(false, status, MessagesToRead[0].m_bData);

        }

        private static void CheckIfResponseSuccessful(int baseId, USBcanServer.tCanMsgStruct[] MessagesToWrite, USBcanServer.tCanMsgStruct[] MessagesToRead)
        {
            // A non-OK status byte only produces a trace line, and the exchange still counts as
            // answered. Enum.GetName yields null for values outside ResponseStatus, so the name
            // prints empty.
            if (MessagesToRead[0].m_bData[3] != (byte)ResponseStatus.OperationOK)
            {
                Trace.WriteLine($"CAN WARNING ({Enum.GetName(typeof(ResponseStatus), MessagesToRead[0].m_bData[3])}), " +
                    $"baseId: {baseId}, address: {BitConverter.ToString(MessagesToRead[0].m_bData)}, sent: {BitConverter.ToString(MessagesToWrite[0].m_bData)}");
            }
        }

        /// <summary>
        /// If the mutex is not acquired within 500 ms, nothing is written and false is returned.
        /// On a failed write the mutex is released before returning. CountTxSuccess is passed by
        /// value, so the caller's counter is not updated.
        /// </summary>
        private static bool SendMessge(Mutex communicationMutex, USBcanServer uSBcanServer, USBcanServer.tCanMsgStruct[] MessagesToWrite, int CountTxSuccess)
        {
            if (!communicationMutex.WaitOne(500))
            {
                return false;
            }
            byte result = uSBcanServer.WriteCanMsg(0, ref MessagesToWrite, ref CountTxSuccess);
            if (result != (byte)ResponseStatus.OperationOK)
            {
                Trace.WriteLine($"USBcanServer.WriteCanMsg ERR 0x" + result.ToString("X2"));
                communicationMutex.ReleaseMutex();
                return false;
            }

            // Returns with the mutex still held; the caller's read loop or timeout path releases
            // it.
            return true;
        }

        private static bool ReadMessage(USBcanServer uSBcanServer, USBcanServer.tCanMsgStruct[] MessagesToRead, int CountRxSuccess, USBcanServer.tCanMsgStruct[] MessagesToWrite, int baseId, Mutex communicationMutex)
        {
            byte messageChannel1 = 0;
            // Reads one frame per call. The counter is a local copy here, so the CountRxSuccess
            // field is not changed.
            byte result = uSBcanServer.ReadCanMsg(ref messageChannel1, ref MessagesToRead, ref CountRxSuccess);
            if (CheckIfResponseSuccess(result, MessagesToRead))
            {
                // A frame read with OK status but different leading bytes is ignored, and the next
                // poll tries again.
                if (CheckIfMessagesMatch(MessagesToRead, MessagesToWrite))
                {
                    CheckIfResponseSuccessful(baseId, MessagesToWrite, MessagesToRead);
                    communicationMutex.ReleaseMutex();
                    return true;
                }
            }

            return false;
        }

        private static bool CheckIfMessagesMatch(USBcanServer.tCanMsgStruct[] MessagesToRead, USBcanServer.tCanMsgStruct[] MessagesToWrite)
        {
            // Compares bytes 0 to 2, the register address and index in the register frames used
            // elsewhere in this code. A reply starting 34 12 00 matches a request starting 34 12
            // 00.
            return MessagesToRead[0].m_bData[0] == MessagesToWrite[0].m_bData[0] && MessagesToRead[0].m_bData[1] == MessagesToWrite[0].m_bData[1] && MessagesToRead[0].m_bData[2] == MessagesToWrite[0].m_bData[2];
        }

        private static bool CheckIfResponseSuccess(byte Error, USBcanServer.tCanMsgStruct[] MessagesToRead)
        {
            // Status 0x80 returns false without a trace line, while every other non-OK code is
            // logged on each read.
            if (Error == 0x80)
            {
                return false;
            }

            if (Error == (byte)ResponseStatus.OperationOK)
            {
                if (MessagesToRead.Length > 0)
                {
                    return true;
                }
                else
                {
                    Trace.WriteLine($"No packets received");
                }
            }
            else
            {
                Trace.WriteLine($"USBcanServer.ReadCanMsg ERR 0x" + Error.ToString("X2"));
            }
            return false;
        }
    }
}
