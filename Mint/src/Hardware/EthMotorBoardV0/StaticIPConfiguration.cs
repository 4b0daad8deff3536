/*
 * Declares JSON data types for board replies and settings, read and written with Json.NET:
 * limit-switch flags, static IP settings, optocoupler states, SHT11 temperature and humidity
 * readings and ADC channel values. JsonRequired members make deserialization throw when absent,
 * while optional members keep their initializers, so -100 and NaN mark values not received.
 * Computed properties regroup the fields into indexed collections for callers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Mint.Hardware.EthMotorBoardV0
{
    public class EthTopasBoardLimitSwitchStatus
    {
        [JsonRequired]
        public int Logical { get; set; }
        [JsonRequired]
        public int Physical { get; set; }
        [JsonRequired]
        public int Inverted { get; set; }
        [JsonRequired]
        public int Enabled { get; set; }
        [JsonRequired]
        public int Swapped { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class StaticIPConfiguration
    {
        [JsonRequired]
        public string DipSwitchIp { get; set; }
        [JsonRequired]
        public string FramIp { get; set; }
        [JsonRequired]
        public string NetMask { get; set; }
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public EthTopasBoard.StaticIPSource StaticIpSource { get; set; }
    }

    public class EthTopasBoardOptocouplersStatus
    {
        [JsonRequired]
        public int Opto0 { get; set; } = -100;
        [JsonRequired]
        public int Opto1 { get; set; } = -100;
        public int Opto2 { get; set; } = -100;
        public int Opto3 { get; set; } = -100;

        /// <summary>
        /// Not marked JsonIgnore, so ToString output includes it; int states become double values
        /// keyed 0 to 3, skipping any still at -100.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, double> All
        {
            get
            {
                var lst = new System.Collections.Generic.Dictionary<int, double>();
                if (Opto0 != -100)
                    lst.Add(0, Opto0);
                if (Opto1 != -100)
                    lst.Add(1, Opto1);
                if (Opto2 != -100)
                    lst.Add(2, Opto2);
                if (Opto3 != -100)
                    lst.Add(3, Opto3);
                return lst;
            }
        }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public partial class EthTopasBoardSHT11Reposnse
    {
        [JsonIgnore]
        public bool AnySensorConnected
        {
            get
            {
                return Sensors0Connected || Sensors1Connected;
            }
        }

        public System.Collections.Generic.List<double> Temp01Hum01
        {
            get
            {
                // Order is both temperatures, then both humidities; NaN entries are readings left
                // at their default.
                return new System.Collections.Generic.List<double>() { Temperature0, Temperature1, Humidity0, Humidity1 };
            }
        }

        public double Temperature0 { get; set; } = double.NaN;
        public double Temperature1 { get; set; } = double.NaN;
        public double Humidity0 { get; set; } = double.NaN;
        public double Humidity1 { get; set; } = double.NaN;
    }

    public class EthTopasBoardAdcResponse
    {
        [JsonRequired]
        public double Adc0 { get; set; }
        [JsonRequired]
        public double Adc1 { get; set; }
        [JsonRequired]
        public double Adc2 { get; set; }
        /// <summary>
        /// Adc3 to Adc7 are optional and read 0 when absent, the same as a reported zero.
        /// </summary>
        public double Adc3 { get; set; }
        public double Adc4 { get; set; }
        public double Adc5 { get; set; }
        public double Adc6 { get; set; }
        public double Adc7 { get; set; }

        [JsonIgnore]
        public System.Collections.Generic.List<double> Values
        {
            get
            {
                // Channels are listed in index order 0 to 7.
                return new System.Collections.Generic.List<double>() { Adc0, Adc1, Adc2, Adc3, Adc4, Adc5, Adc6, Adc7 };
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
