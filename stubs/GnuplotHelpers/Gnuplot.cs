// Stands in for the GnuplotHelpers plotter library (a wrapper around the gnuplot program, not served by
// NuGet): it writes the data and a script to temporary files and runs the real gnuplot (Debian's
// gnuplot-nox), which draws a PNG into PlotOptions.OutputFile.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GnuplotHelpers.PlotterLib
{
    public static class Gnuplot
    {
        public enum PlotMarkersType
        {
            Line,
        }

        public class AxisOptions
        {
            public string Label { get; set; } = "";
            public bool IsLog { get; set; }
            public bool UseCustomRange { get; set; }
            public double CustomRangeMin { get; set; }
            public double CustomRangeMax { get; set; }
            public List<double> CustomTicsPositions { get; set; } = new List<double>();
        }

        public class PlotOptions
        {
            public string OutputFile { get; set; } = "plot.png";
            public int Width { get; set; } = 1600;
            public int Height { get; set; } = 1000;
            public int DPI { get; set; } = 96;
            public double PlotLineWidth { get; set; } = 1;
            public PlotMarkersType PlotType { get; set; } = PlotMarkersType.Line;
            public AxisOptions XAxisOptions { get; set; } = new AxisOptions();
            public AxisOptions Y1AxisOptions { get; set; } = new AxisOptions();
            public AxisOptions Y2AxisOptions { get; set; } = new AxisOptions();
            public bool CreateMirroringY2Axis { get; set; }
            public bool LeaveTemporaryFiles { get; set; }
            public List<string> AdditionalCommandsToInsert { get; set; } = new List<string>();

            /// <summary>
            /// The resolution at which an image of the given pixel width fills the width of an A4
            /// page (about 7.5 inches of print area).
            /// </summary>
            public static int OneImageOnA4DPI(int width)
            {
                return (int)Math.Round(width / 7.5);
            }
        }

        public class PlotSource
        {
            public PlotSource(List<double> x, List<double> y, string title)
            {
                X = x;
                Y = y;
                Title = title;
            }

            public List<double> X { get; }
            public List<double> Y { get; }
            public string Title { get; set; }
            public string ColorCode { get; set; } = "";
        }

        public class PlotData
        {
            public List<PlotSource> Plots { get; } = new List<PlotSource>();

            public double XMin => Values(p => p.X).DefaultIfEmpty(double.NaN).Min();

            public double YMin => Values(p => p.Y).DefaultIfEmpty(double.NaN).Min();

            private IEnumerable<double> Values(Func<PlotSource, List<double>> axis)
            {
                return Plots.SelectMany(axis).Where(v => !double.IsNaN(v));
            }
        }

        public class Plotter
        {
            /// <summary>
            /// Draws the plots; throws when gnuplot fails or does not finish within a minute.
            /// </summary>
            public void Plot(PlotData data, PlotOptions options)
            {
                var folder = Path.Combine(Path.GetTempPath(), "gnuplot-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var script = new StringBuilder();
                    script.AppendLine(string.Format(CultureInfo.InvariantCulture, "set terminal pngcairo size {0},{1} enhanced font ',{2}'", options.Width, options.Height, Math.Max(8, options.DPI / 8)));
                    script.AppendLine("set output '" + Escape(Path.GetFullPath(options.OutputFile)) + "'");
                    script.AppendLine("set datafile missing 'NaN'");
                    script.AppendLine("set grid");
                    AppendAxis(script, "x", options.XAxisOptions);
                    AppendAxis(script, "y", options.Y1AxisOptions);
                    if (options.CreateMirroringY2Axis)
                    {
                        AppendAxis(script, "y2", options.Y2AxisOptions);
                    }
                    options.AdditionalCommandsToInsert.ForEach(c => script.AppendLine(c));
                    var plots = new List<string>();
                    for (var i = 0; i < data.Plots.Count; i++)
                    {
                        var plot = data.Plots[i];
                        var file = Path.Combine(folder, "data" + i + ".txt");
                        File.WriteAllLines(file, plot.X.Zip(plot.Y, (x, y) => x.ToString("R", CultureInfo.InvariantCulture) + "\t" + y.ToString("R", CultureInfo.InvariantCulture)));
                        var color = string.IsNullOrWhiteSpace(plot.ColorCode) ? "" : " lc rgb '" + plot.ColorCode + "'";
                        plots.Add("'" + Escape(file) + "' using 1:2 with lines lw " + options.PlotLineWidth.ToString(CultureInfo.InvariantCulture) + color + " title '" + Escape(plot.Title) + "'");
                    }
                    script.AppendLine("plot " + string.Join(", ", plots));
                    var scriptFile = Path.Combine(folder, "plot.gp");
                    File.WriteAllText(scriptFile, script.ToString());
                    Run("gnuplot", scriptFile);
                }
                finally
                {
                    if (!options.LeaveTemporaryFiles)
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }

            private static void AppendAxis(StringBuilder script, string axis, AxisOptions axisOptions)
            {
                script.AppendLine("set " + axis + "label '" + Escape(axisOptions.Label) + "'");
                if (axisOptions.IsLog)
                {
                    script.AppendLine("set logscale " + axis);
                }
                if (axisOptions.UseCustomRange)
                {
                    script.AppendLine(string.Format(CultureInfo.InvariantCulture, "set {0}range [{1}:{2}]", axis, axisOptions.CustomRangeMin, axisOptions.CustomRangeMax));
                }
                if (axisOptions.CustomTicsPositions.Count > 0)
                {
                    script.AppendLine("set " + axis + "tics (" + string.Join(", ", axisOptions.CustomTicsPositions.Select(t => t.ToString(CultureInfo.InvariantCulture))) + ")");
                }
            }

            private static string Escape(string text)
            {
                return (text ?? "").Replace("'", "''");
            }

            private static void Run(string executable, string scriptFile)
            {
                var start = new ProcessStartInfo(executable, "\"" + scriptFile + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (var process = Process.Start(start))
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                        throw new TimeoutException("gnuplot did not finish within a minute.");
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("gnuplot failed: " + errors.Result);
                    }
                }
            }
        }
    }
}
