using System.Collections.Generic;

namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// A named interaction of a Topas3 curve: per-motor offsets and its points.
    /// </summary>
    public class Topas3CurveInteraction
    {
        public string InteractionName { get; set; }
        public double[] Offsets { get; set; }
        public List<Topas3CurvePoint> Points { get; } = new List<Topas3CurvePoint>();
    }
}
