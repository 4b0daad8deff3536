namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// One row of a Topas3 curve: output wavelength, the input (pump) wavelength it comes from, and one
    /// position per curve motor.
    /// </summary>
    public class Topas3CurvePoint
    {
        public double OutputWavelength { get; set; }
        public double InputWavelength { get; set; }
        public double[] Positions { get; set; }
    }
}
