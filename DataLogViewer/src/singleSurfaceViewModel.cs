/*
 * Per-chart view model for one plotted series that holds its data series, color, visibility and
 * rollover info and raises change notifications for bindings. The x visible range and the file
 * data are not stored here. They are read and written through delegates passed to the constructor,
 * so several instances can share one range held by their owner. When the owner changes that shared
 * state, it calls NotifySharedXVisibleRangeChanged or NotifyDataChanged so each instance's
 * bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;

namespace DataLogViewer
{
    /// <summary>
    /// allows x axis to be synced accres plots.
    /// </summary>
    public class singleSurfaceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These delegates are set once by the constructor and called on every read or write of
        /// SharedXVisibleRange and FileData.
        /// </summary>
        private readonly Func<IRange> GetSharedRange;
        private readonly Action<IRange> SetSharedRange;
        private readonly Func<DataReaderFileReadResult> GetData;

        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ChartDataObject _rolloverInfo = new ChartDataObject();

        public ChartDataObject RolloverInfo
        {
            get { return _rolloverInfo; }
            set
            {
                if (Equals(_rolloverInfo, value)) return;
                _rolloverInfo = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Nothing is cached; each read calls the delegate, and bindings refresh only after
        /// NotifyDataChanged.
        /// </summary>
        public DataReaderFileReadResult FileData => GetData();

        private bool _show = true;
        private XyDataSeries<DateTime, double> _graphDataSeries;
        /// <summary>
        /// This default is replaced by the color passed to the constructor.
        /// </summary>
        private Color _graphColor = Color.FromRgb(255, 128, 0);

        public singleSurfaceViewModel(Func<IRange> getSharedRange, Action<IRange> setSharedRange, Func<DataReaderFileReadResult> getData, Color color)
        {
            GetSharedRange = getSharedRange;
            SetSharedRange = setSharedRange;
            GetData = getData;
            GraphColor = color;
        }

        /// <summary>
        /// Raises the notification without calling SetSharedRange, for when the shared range was
        /// changed elsewhere.
        /// </summary>
        public void NotifySharedXVisibleRangeChanged()
        {
            OnPropertyChanged(nameof(SharedXVisibleRange));
        }

        public void NotifyDataChanged()
        {
            OnPropertyChanged(nameof(FileData));
        }

        public bool Show
        {
            get { return _show; }
            set
            {
                if (_show == value) return;
                _show = value;
                OnPropertyChanged();
            }
        }

        public XyDataSeries<DateTime, double> GraphDataSeries
        {
            get { return _graphDataSeries; }
            set
            {
                // Name is derived from this series, so its notification is raised along with this
                // property's.
                if (Equals(GraphDataSeries, value)) return;
                _graphDataSeries = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged();
            }
        }
        public Color GraphColor {
            get { return _graphColor; }
            private set
            {
                if (Color.Equals(_graphColor, value)) return;
                _graphColor = value;
                OnPropertyChanged();
            }
        }

        public IRange SharedXVisibleRange
        {
            get
            {
                return GetSharedRange();
            }
            set
            {
                // The value is compared with the current shared range, so an equal value neither
                // updates the owner nor notifies. Other instances sharing the range refresh only
                // if the owner notifies them.
                if (Equals(SharedXVisibleRange, value)) return;
                SetSharedRange(value);
                OnPropertyChanged();
            }
        }

        public string Name
        {
            get
            {
                // A missing series or a blank series name yields an empty string, so a binding
                // never receives null.
                if (GraphDataSeries == null || string.IsNullOrWhiteSpace(GraphDataSeries.SeriesName))
                    return "";
                return GraphDataSeries.SeriesName;
            }
        }

    }
}
