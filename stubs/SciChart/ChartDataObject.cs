// Stand-in for SciChart (commercial WPF charting library, not served): the rollover readout a
// chart fills under the cursor. Nothing renders here, so the list stays as it is set.
using System;
using System.Collections.Generic;

namespace SciChart.Charting.Model.ChartData
{
    public class ChartDataObject
    {
        public List<SeriesInfo> SeriesInfo { get; set; } = new List<SeriesInfo>();
    }

    public class SeriesInfo
    {
        public IComparable XValue { get; set; }
    }
}
