using System.Collections.Generic;

namespace PowerScanner.src.spec
{
    /// <summary>
    /// Inclusive range of a pump setting.
    /// </summary>
    public class Range
    {
        public double Min { get; set; }
        public double Max { get; set; } = double.MaxValue;

        public bool Contains(double value)
        {
            return value >= Min && value <= Max;
        }
    }

    /// <summary>
    /// Spec curve of one interaction: the part of pump power at each wavelength, plus the rule of
    /// its lower bound.
    /// </summary>
    public class InteractionSpecification
    {
        public string Name { get; set; } = "";
        public List<double> Wavelengths { get; set; } = new List<double>();
        public List<double> PartsOfPump { get; set; } = new List<double>();
        public PowerSpecInfo PowerSpec { get; set; } = new PowerSpecInfo();
    }
}
