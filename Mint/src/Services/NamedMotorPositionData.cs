using System.Collections.Generic;
using System.Runtime.Serialization;
using Mint.Abstractions;

namespace Mint.Services
{
    /// <summary>
    /// CollectionDataContract serializes this type as a plain list of named positions.
    /// </summary>
    [CollectionDataContract]
    public class NamedMotorPositionData : List<NamedMotorPosition>
    {
        public NamedMotorPositionData(IEnumerable<NamedMotorPosition> positions)
        {
            AddRange(positions);
        }

        public NamedMotorPositionData()
        {
        }
    }
}
