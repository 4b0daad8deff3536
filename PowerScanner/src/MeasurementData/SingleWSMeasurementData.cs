using System.Collections.Generic;

namespace PowerScanner.src.MeasurementData
{
	/// <summary>
	/// One reflectance measurement of a wavelength separator: the measured and theoretical P and
	/// S curves, in the order GnuPlotter.PlotWSReflectance draws them.
	/// </summary>
	public class SingleWSMeasurementData
	{
		public List<double[]> Wavelengths { get; set; } = new List<double[]>();

		public List<double[]> Reflectances { get; set; } = new List<double[]>();
	}
}
