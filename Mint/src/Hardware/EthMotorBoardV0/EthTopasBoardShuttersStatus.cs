/*
 * Carries per-shutter values from a board JSON reply, with -100 marking a shutter the reply did
 * not include; All collects the rest by index, so Shutter0 1 and Shutter1 0 with the others absent
 * give {0: 1, 1: 0}.
 */
using System.Collections.Generic;

namespace Mint.Hardware.EthMotorBoardV0
{
    public class EthTopasBoardShuttersStatus
    {
        /// <summary>
        /// Json.NET throws when Shutter0 or Shutter1 is missing; Shutter2 and Shutter3 may be
        /// absent and keep -100.
        /// </summary>
        [Newtonsoft.Json.JsonRequired]
        public double Shutter0 {get;set; } = -100d;
        [Newtonsoft.Json.JsonRequired]
        public double Shutter1 { get; set; } = -100d;
        public double Shutter2 { get; set; } = -100d;
        public double Shutter3 { get; set; } = -100d;

        [Newtonsoft.Json.JsonIgnore]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<int,double> All
        {
            get 
            { 
                var lst = new System.Collections.Generic.Dictionary<int,double>();
                if (Shutter0 != -100d)
                    lst.Add(0, Shutter0);
                if (Shutter1 != -100d)
                    lst.Add(1, Shutter1);
                if (Shutter2 != -100d)
                    lst.Add(2, Shutter2);
                if (Shutter3 != -100d)
                    lst.Add(3, Shutter3);
                return lst;
            }
        }
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
