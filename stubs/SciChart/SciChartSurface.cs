// Stand-in for SciChart (commercial WPF charting library, not served): an empty chart control for
// the viewer's XAML; it draws nothing.
using System.Windows.Controls;
using SciChart.Charting.ViewportManagers;

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
        public DefaultViewportManager ViewportManager { get; set; }
    }
}

namespace SciChart.Charting.ViewportManagers
{
    /// <summary>
    /// Base for classes that decide a chart's visible ranges; the stand-in chart never asks it.
    /// </summary>
    public class DefaultViewportManager
    {
    }
}

namespace SciChart.Charting.Visuals.Axes
{
    // The viewer imports this namespace but uses none of its types.
    internal static class NamespacePlaceholder
    {
    }
}

namespace SciChart.Charting.Visuals.RenderableSeries
{
    // The viewer imports this namespace but uses none of its types.
    internal static class NamespacePlaceholder
    {
    }
}
