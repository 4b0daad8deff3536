/*
 * Writes power measurements as tab-separated text. Each interaction becomes a block of four-column
 * lines: three header lines, then per device a serial-number line followed by its points. The
 * blocks are placed side by side, row by row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PowerScanner.src.MeasurementData;
using Utils;
using Environment = System.Environment;

namespace PowerScanner.src
{
	public static class TSVHelper
	{
		public static string AllInteractionsDataToTsv(AllInteractionsPowerData data)
		{
			var interactions = data.Interactions.Select(x => InteractionDataToTsv(x)).ToList();
			if (interactions.Count == 0) return "";
			var maxRows = interactions.Max(x => x.Count);
			var lines = new List<string>();
			for (var i = 0; i < maxRows; i++)
			{
				// A block with no line at row i adds four tabs, the width of a filled cell group.
				// For example, with blocks of 5 and 3 lines, rows 3 and 4 get four empty cells for
				// the second block.
				var row = interactions.Aggregate("",
					(current, t) => current + ((t.Count > i) ? (t[i] + "\t") : "\t\t\t\t"));
				lines.Add(row);
			}
			return string.Join(Environment.NewLine, lines);
		}

		public static List<string> InteractionDataToTsv(OneInteractionData interactionData)
		{
			var returned = new List<string>
			{
				"Wavelength\tFull Power\tBackground\tPower",
				"nm\tmW\tmW\tmW",
				"\t" +
				interactionData.GivenName + "\t" + interactionData.GivenName + "\t" + interactionData.GivenName
			};

			foreach (var device in interactionData.PowerDevices)
			{
				// The serial number sits alone in a row, marking where each device block begins.
				// Its row has the four columns too, so a next interaction's columns stay aligned.
				returned.Add(device.PowerDeviceSerialNumber + "\t\t\t");
				foreach (var point in device.MeasurementPoints)
				{
					returned.Add(doubleToNiceString.ToNiceString(point.Wavelength, 5, false) + "\t" + SomePowerToString(point.Power) + "\t"
						+ SomePowerToString(point.BackgroundPower) + "\t" + SomePowerToString(point.PowerMinusBackground));
				}
			}

			return returned;
		}

		private static string SomePowerToString(double power)
		{
			// NaN gives an empty cell; otherwise up to two decimals with a dot, e.g. 1.456 becomes
			// "1.46".
			return double.IsNaN(power) ? "" : power.ToString("0.##", CultureInfo.InvariantCulture);
		}
	}
}
