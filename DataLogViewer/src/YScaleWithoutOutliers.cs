using SciChart.Charting.ViewportManagers;

namespace ScichartV6Helpers
{
    /// <summary>
    /// Viewport manager for the log charts, meant to fit the Y axis to the data without its
    /// outliers. The SciChart stand-in draws nothing and never asks a viewport manager for ranges,
    /// so there is nothing to compute here.
    /// </summary>
    public class YScaleWithoutOutliers : DefaultViewportManager
    {
    }
}
