/*
 * Serializes a list of ForbiddenMotorPositionRange as a plain collection contract. One constructor
 * copies a given sequence into the list and the other leaves it empty.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.ConfSourceControl;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using PostSharp.Patterns.Diagnostics;


namespace Mint.Services
{
    [CollectionDataContract]
    public class ForbiddenMotorPositionRangeData : List<ForbiddenMotorPositionRange>
    {
        public ForbiddenMotorPositionRangeData(IEnumerable<ForbiddenMotorPositionRange> positions)
        {
            AddRange(positions); 
        }

        public ForbiddenMotorPositionRangeData()
        {
        }
    }
}
