/*
 * Draws gnuplot charts of wavelength series through the GnuplotHelpers plotter. PlotWSReflectance
 * turns each wavelength/reflectance pair into a plot source, with gaps where a value is NaN. It
 * then names and colours the first four series, fixes the reflectance axis to 0–110 % and adds two
 * vertical lines marking the given wavelength range before plotting. Whether gnuplot's temporary
 * files are kept is asked of a callback each time options are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GnuplotHelpers.PlotterLib;
using PowerScanner.GlobalUtilities;
using PowerScanner.src;
using PowerScanner.src.MeasurementData;
using Utils;

namespace PowerScanner.GnuPlot
{
	/// <summary>
	/// Trida pro vykreslovani grafu.
	/// </summary>
	public class GnuPlotter
	{
		/// <summary>
		/// The callback is stored, not evaluated, so a setting changed after construction still
		/// takes effect on the next plot.
		/// </summary>
		public GnuPlotter(Func<bool> deleteTempFiles)
		{
			DeleteTempFiles = deleteTempFiles;
		}

		private Func<bool> DeleteTempFiles { get; }

		public void PlotWSReflectance(List<double[]> wavelengths, List<double[]> reflectances, Gnuplot.PlotOptions options,
			double reflectanceXMin, double reflectanceXMax)
		{
			var data = new Gnuplot.PlotData();
			for (var i = 0; i < wavelengths.Count; i++)
			{
				// Only wavelengths.Count drives the loop, so reflectances needs at least as many
				// arrays, each at least as long as its wavelength array.
				data.Plots.Add(PrepareGnuplotData(wavelengths[i], reflectances[i], ""));
			}

			// Indexes Plots[0] to Plots[3], so at least four series are needed, in the order
			// measured P, measured S, theoretical P, theoretical S; with fewer, the indexing
			// throws.
			SetDataOptionsForWSReflectance(data);
			SetOptionsForWSReflectance(options);
			options.AdditionalCommandsToInsert.Add(GenerateReflectanceRangeMarkers(reflectanceXMin, reflectanceXMax));
			new Gnuplot.Plotter().Plot(data, options);
		}

		private void SetDataOptionsForWSReflectance(Gnuplot.PlotData data)
		{
			data.Plots[0].Title = "Measure P";
			data.Plots[1].Title = "Measure S";
			data.Plots[2].Title = "Theor. P";
			data.Plots[3].Title = "Theor. S";
			data.Plots[0].ColorCode = "#0000FF";
			data.Plots[1].ColorCode = "#FF0000";
			data.Plots[2].ColorCode = "#9E9EDE";
			data.Plots[3].ColorCode = "#DEA925";
		}

		private void SetOptionsForWSReflectance(Gnuplot.PlotOptions options)
		{
			options.PlotLineWidth = 5;

			options.PlotType = Gnuplot.PlotMarkersType.Line;
			options.XAxisOptions.Label = "Wavelength (µm)";
			// A Y label the caller already set is kept; only a blank one gets the default.
			if (string.IsNullOrWhiteSpace(options.Y1AxisOptions.Label))
			{
				options.Y1AxisOptions.Label = "Reflectance (%)";
			}

			// Ticks run 0, 10, …, 100, while the range stops at 110, leaving room above 100 % for
			// the marker lines.
			options.Y1AxisOptions.CustomTicsPositions = Enumerable.Range(0, 11).Select(x => (double) x * 10).ToList();
			options.Y1AxisOptions.UseCustomRange = true;
			options.Y1AxisOptions.CustomRangeMin = 0;
			options.Y1AxisOptions.CustomRangeMax = 110;
			options.LeaveTemporaryFiles = !DeleteTempFiles();
			options.DPI = Gnuplot.PlotOptions.OneImageOnA4DPI(options.Width);
		}

		private void SetOptionsForPower(Gnuplot.PlotOptions options)
		{
			options.PlotLineWidth = 4;
			options.XAxisOptions.Label = "Wavelength (µm)";
			options.LeaveTemporaryFiles = !DeleteTempFiles();
			options.DPI = Gnuplot.PlotOptions.OneImageOnA4DPI(options.Width);
		}

		/// <summary>
		/// Vrací takovou mocninu 10, aby byl rozsah osy co nejlepší ve smyslu
		/// dataCopy max = (2-6)*10^x AND dataCopy min = (2-6)*10^x
		/// </summary>
		/// <param name="min"></param>
		/// <param name="max"></param>
		/// <param name="isLog"></param>
		/// <returns></returns>
		private double DecideDivider(double min, double max, bool isLog)
		{
			// A log axis cannot start at or near zero, so min becomes max/1e6, floored at 1e-12.
			if (isLog && min < 0.001)
			{
				min = Math.Max(1e-12, max / 1e6); //Else, the plotting would throw exception
			}

			// The midpoint is compared with the middle of 0.1–999 and rounded to a power of 1000.
			// For example, log with min 0, max 5: min becomes 5e-6, middle 0.005, reference about
			// 9.995, log10 of the ratio about -3.3, /3 rounds to -1, giving 1e-3.
			var midPower = Math.Round((Math.Log10(RangeMiddle(min, max, isLog) / RangeMiddle(0.1, 999, isLog))) / 3) * 3;
			return Math.Pow(10, midPower);
		}

		private double RangeMiddle(double min, double max, bool isLog)
		{
			return isLog ? Math.Sqrt(max * min) : (max + min) / 2;
		}

		private static Gnuplot.PlotOptions CheckPlotOptions(Gnuplot.PlotOptions options, Gnuplot.PlotData data)
		{
			// A log axis cannot show zero or negative values, so a non-positive minimum turns log
			// scaling off.
			if (data.YMin <= 0)
			{
				options.Y1AxisOptions.IsLog = false;
			}

			if (data.XMin <= 0)
			{
				options.XAxisOptions.IsLog = false;
			}

			options.Y2AxisOptions.IsLog = options.Y1AxisOptions.IsLog;
			options.CreateMirroringY2Axis = false;
			options.LeaveTemporaryFiles = false;
			return options;
		}

		private Gnuplot.PlotSource PrepareGnuplotData(IList<double> wavelengths, IList<double> powers, string title)
		{
			var wl = new List<double>();
			var pow = new List<double>();
			for (var i = 0; i < powers.Count; i++)
			{
				// A NaN power also blanks its wavelength, so gnuplot draws a gap while both lists
				// keep the length of powers.
				if (double.IsNaN(powers[i]))
				{
					wl.Add(double.NaN);
					pow.Add(double.NaN);
				}
				else
				{
					wl.Add(wavelengths[i]);
					pow.Add(powers[i]);
				}
			}

			return new Gnuplot.PlotSource(wl, pow, title);
		}

		private string GenerateReflectanceRangeMarkers(double reflectanceXMin, double reflectanceXMax)
		{
			// Each arrow is a headless black vertical line from y = 0 to 110, matching the fixed
			// reflectance range, drawn at one end of the range.
			var cmd1 = "set arrow from " + doubleToNiceString.ToNiceString(reflectanceXMin, 6, false) + ",0 to " +
				doubleToNiceString.ToNiceString(reflectanceXMin, 6, false) + ",110 nohead lc rgb 'black' lw 7";
			var cmd2 = "set arrow from " + doubleToNiceString.ToNiceString(reflectanceXMax, 6, false) + ",0 to " +
				doubleToNiceString.ToNiceString(reflectanceXMax, 6, false) + ",110 nohead lc rgb 'black' lw 7";
			return cmd1 + "\n" + cmd2;
		}
	}
}
