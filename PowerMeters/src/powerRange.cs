/*
 * Defines a protobuf-serializable power range whose equality, hash code and == operator compare
 * only the representation string.
 */
using ProtoBuf;

namespace PowerMeters
{
    [ProtoContract]
    public class powerRange
    {
        /// <summary>
        /// Field numbers 1–3 identify members on the wire, so changing them breaks reading existing
        /// data.
        /// </summary>
        [ProtoMember(1)]
        public double minValue { get; set; }
        [ProtoMember(2)]
        public double maxValue { get; set; }
        [ProtoMember(3)]
        public string representation { get; set; }

        public bool Equals(powerRange other)
        {
            if (other == null)
                return false;
            if(ReferenceEquals(other, this))
                return true;
            // Ranges with equal text but different minValue or maxValue count as equal.
            return representation == other.representation;
        }

        public sealed override bool Equals(object obj)
        {
               var myItem = obj as powerRange;
            if( myItem == null)
            {
                return false;
            }

            return myItem.Equals(this);
        }

        public override int GetHashCode()
        {
            // A null representation hashes to 0, matching two null representations comparing
            // equal.
            return representation == null ? 0 : representation.GetHashCode();
        }


        public static bool operator ==(powerRange myItem1, powerRange myItem2)
        {
            // Two nulls are equal and one null is unequal; otherwise the Equals(object) override
            // decides.
            return object.Equals(myItem1, myItem2);
        }

        public static bool operator !=(powerRange myItem1, powerRange myItem2)
        {
            return !(myItem1 == myItem2);
        }
    }


}
