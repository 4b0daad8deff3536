/*
 * Chart surface control that gives its graph0 a YScaleWithoutOutliers viewport manager on
 * creation.
 */
using System.Windows.Controls;

namespace DataLogViewer
{
    public partial class singleSurfaceA : UserControl
    {
        public singleSurfaceA()
        {
            InitializeComponent();
            graph0.ViewportManager = new ScichartV6Helpers.YScaleWithoutOutliers();
        }
    }
}
