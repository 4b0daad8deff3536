using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// A Topas3 curve file. Text, one item per line, ';' starts a comment, numbers use '.' and are separated
    /// by spaces or tabs:
    /// <code>
    /// Stage=2
    /// Motors=0 1
    /// [Interaction SIG-HE-AIR]
    /// Offsets=0 0.5
    /// 1300 800 10.25 3.5       (output wavelength, input wavelength, one position per motor)
    /// </code>
    /// </summary>
    public class Topas3Curve
    {
        /// <summary>
        /// Stage of the device the curve belongs to; device index is 3 - stageIndex.
        /// </summary>
        public int stageIndex;

        /// <summary>
        /// 0-based motor indexes, in the order of each point's positions.
        /// </summary>
        public int[] MotorIndexes { get; set; } = new int[0];

        public List<Topas3CurveInteraction> Interactions { get; } = new List<Topas3CurveInteraction>();

        public static Topas3Curve Parse(string path)
        {
            var curve = new Topas3Curve();
            Topas3CurveInteraction current = null;
            int lineNumber = 0;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                var line = rawLine.Split(';')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[Interaction", StringComparison.OrdinalIgnoreCase) && line.EndsWith("]"))
                {
                    current = new Topas3CurveInteraction { InteractionName = line.Substring(12, line.Length - 13).Trim(), Offsets = new double[curve.MotorIndexes.Length] };
                    curve.Interactions.Add(current);
                    continue;
                }
                int eq = line.IndexOf('=');
                string key = eq > 0 ? line.Substring(0, eq).Trim() : null;
                string value = eq > 0 ? line.Substring(eq + 1) : line;
                if (key == "Stage")
                {
                    curve.stageIndex = int.Parse(value.Trim(), CultureInfo.InvariantCulture);
                }
                else if (key == "Motors")
                {
                    curve.MotorIndexes = Numbers(value).Select(d => (int)d).ToArray();
                }
                else if (key == "Offsets" && current != null)
                {
                    current.Offsets = Numbers(value);
                }
                else if (key == null && current != null)
                {
                    var n = Numbers(value);
                    if (n.Length != curve.MotorIndexes.Length + 2)
                    {
                        throw new FormatException($"{path}:{lineNumber}: expected {curve.MotorIndexes.Length + 2} numbers");
                    }
                    current.Points.Add(new Topas3CurvePoint { OutputWavelength = n[0], InputWavelength = n[1], Positions = n.Skip(2).ToArray() });
                }
                else
                {
                    throw new FormatException($"{path}:{lineNumber}: unexpected line '{line}'");
                }
            }
            return curve;
        }

        private static double[] Numbers(string text)
        {
            return text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(d => double.Parse(d, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
