/*
 * Holds the request and reply for a command passed through to a named target, plus an
 * eight-channel ADC reading. The reading can be compared with another reading channel by channel
 * and printed as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerMeters.Mint.Services
{
    public class PassTroughCommand
    {
        public string Command { get; set; }
        public string Target { get; set; }
    }

    public class PassTroughCommandReponse
    {
        public string Reponse { get; set; }
        public bool TargetFound { get; set; }
    }

    public class EthTopasBoardAdcResponse
    {

        public double Adc0 { get; set; }
        public double Adc1 { get; set; }
        public double Adc2 { get; set; }
        public double Adc3 { get; set; }
        public double Adc4 { get; set; }
        public double Adc5 { get; set; }
        public double Adc6 { get; set; }
        public double Adc7 { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public List<double> Values { get { return new List<double>() { Adc0, Adc1, Adc2, Adc3, Adc4, Adc5, Adc6, Adc7 }; } }

        /// <summary>
        /// Compares two readings channel by channel with exact equality; the count check never
        /// fails because both lists hold eight entries, and a channel that is NaN makes the
        /// readings count as different even when both are NaN.
        /// </summary>
        public bool SameValuesAs(EthTopasBoardAdcResponse b)
        {
            if (Values.Count != b.Values.Count)
                return false;
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i] != b.Values[i])
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented) ;
        }
    }
}
