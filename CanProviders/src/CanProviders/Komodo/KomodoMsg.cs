/*
 * Holds one CAN message: an id, an 8-byte payload and a timestamp, and checks the id and payload
 * length when it is built. The low three bits of the id give a frame type. PartiallyMatches uses
 * that frame type, a base id and the first three payload bytes to recognise a message. The two
 * string methods format the message for display or as separate columns.
 */
using System;

namespace CanProviders.Komodo
{
    public struct KomodoMsg
    {
        public uint id;
        public UInt64 timestamp;
        public byte[] data;

        public KomodoMsg(uint _id, byte[] _data, UInt64 _timestamp)
        {
            if (_data == null)
            {
                throw new ArgumentException("_data is null.", "_data");
            }
            // Ids greater than 2^11 are rejected, and the payload must be exactly 8 bytes long,
            // not merely at most 8.
            if (_id > Math.Pow(2, 11))
            {
                throw new ArgumentOutOfRangeException("CAN id exceeded 11 bits");
            }
            if (!(_data.Length == 8))
            {
                throw new ArgumentException("CAN data exceeded 8 bytes");
            }

            id = _id;
            data = _data;
            timestamp = _timestamp;
        }

        /// <summary>
        /// The argument is ignored. Unlike default(KomodoMsg), whose data is null, this gives a
        /// zero id, a zero timestamp and a zeroed 8-byte payload, so ToString can run.
        /// </summary>
        public KomodoMsg(bool dummy)
        {
            id = 0;
            data = new byte[8];
            timestamp = 0;
        }

        public FrameType FrameType
        {
            get
            {
                // For example, id 0x123 gives frame type 3.
                return (FrameType)(byte)(id & 0x07);
            }
        }

        public bool PartiallyMatches(int baseId, FrameType frameType, byte[] data8bytes)
        {
            // The expected id is baseId plus the frame type, e.g. 0x120 + 3 = 0x123. data8bytes
            // needs only three elements, because bytes 3 to 7 are not compared.
            if (baseId + (byte)frameType != id)
                return false;

            if (data8bytes[0] != data[0])
                return false;

            if (data8bytes[1] != data[1])
                return false;

            if (data8bytes[2] != data[2])
                return false;

            return true;
        }

        public override string ToString()
        {
            string dataString = "";
            for (int x = 0; x < 8; x++)
            {
                dataString = dataString + " " + data[x].ToString("x").PadLeft(2, '0');
            }
            return "id=" + id.ToString("x").PadLeft(2, '0') + String.Format(", data={0}, timestamp={1}", dataString, timestamp);
        }

        public Tuple<string, string, string> ToStringTuple()
        {
            string dataString = "";
            for (int x = 0; x < 8; x++)
            {
                dataString = dataString + " " + data[x].ToString("x").PadLeft(2, '0');
            }
            return new Tuple<string, string, string>(id.ToString("x").PadLeft(2, '0'), dataString, timestamp.ToString());
        }
    }

}
