using System.Linq;

namespace Mint.Sensing
{
    class ThermistorConfig
    {
        /// <summary>
        /// B is in Kelvin and T0 is in Celsius; R0 and StableR are in ohms.
        /// </summary>
        public double B { get; set; } = 3380;       // resistor constant (from manufacturer)
        public double T0 { get; set; } = 25.0;      // reference temperature
        public double R0 { get; set; } = 10000;     // reference resistance
        public double StableR { get; set; } = 10000;
    }
}
