/*
 * Identifies a motor by board, section and socket; the class is serializable as a data contract
 * and compared by value.
 */
using System.Runtime.Serialization;

namespace Mint.Hardware
{
    [DataContract]
    public class MotorAddress
    {
        [DataMember]
        public byte Board { get; set; }
        [DataMember]
        public byte Section { get; set; }
        [DataMember]
        public byte Socket { get; set; }

        public MotorAddress(byte board, byte section, byte socket)
        {
            this.Board = board;
            this.Section = section;
            this.Socket = socket;
        }

        public override bool Equals(object? obj)
        {
            var a = obj as MotorAddress;
            if (a == null) return false;
            return a.GetHashCode() == GetHashCode();
        }

        /// <summary>
        /// Packs the three bytes into separate 1024-sized ranges, so different addresses never
        /// share a hash and Equals can compare hashes. For example, (1, 2, 3) gives 1048576 + 2048
        /// + 3 + 1 = 1050628.
        /// </summary>
        public override int GetHashCode() => Board * 1024 * 1024 + Section * 1024 + Socket + 1;

        public override string ToString()
        {
            return "B: " + Board.ToString() + " Sect: " + Section.ToString() + " Socket: " + Socket.ToString();
        }

        public MotorAddress() { }

        
    }
}
