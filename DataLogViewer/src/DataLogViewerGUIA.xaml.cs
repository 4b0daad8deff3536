/*
 * Builds a chart panel with one singleSurfaceA per surface view model of the given
 * DataLogViewerGUIAVM, each placed in its own row of graphsGrid. Every row height comes from a
 * MultiBinding over all surfaces' Show flags plus graphsGridAvailableHeight, which SizeChanged
 * keeps equal to the control's height minus the controls panel. Showing or hiding any surface, or
 * resizing the control, therefore re-sizes every row. Loading, reloading and dropped files are
 * handed to the view model.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Globalization;
using System.Windows.Data;
using SciChart.Charting.Model.DataSeries;

namespace DataLogViewer
{
    public partial class DataLogViewerGUIA : UserControl, INotifyPropertyChanged
    {
        #region notify
        new public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so setters can call this
        /// with no argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region prop
        int NumberOfSurfaces;
        private DataLogViewerGUIAVM _Master;
        public DataLogViewerGUIAVM Master { get => _Master; private set { if (Equals(_Master, value)) return; _Master = value; OnPropertyChanged(); } }
        #endregion

        public DataLogViewerGUIA(DataLogViewerGUIAVM viewModel)
        {
            InitializeComponent();
            // Master must be set before createSurfaces runs, because that method reads
            // Master.SurfaceVms[i] for each surface's DataContext.
            Master = viewModel;
            // The surface count is read once here; rows and surfaces are not rebuilt if SurfaceVms
            // later changes size.
            NumberOfSurfaces = viewModel.SurfaceVms.Count;
            createRows(graphsGrid, NumberOfSurfaces);
            createSurfaces(graphsGrid, NumberOfSurfaces);
        }

        /// <summary>
        /// Creates one surface per row of the grid.
        /// </summary>
        /// <param name="grid">The grid that receives the surfaces.</param>
        /// <param name="howMany">
        /// Number of surfaces to create.
        /// </param>
        private void createSurfaces(Grid grid, int howMany)
        {
            // Surfaces start in row 0, so surface i lands in row i, one of the rows createRows
            // made.
            const int rowAfterMainGraph = 0;

            for (int i = 0; i < howMany; i++)
            {
                singleSurfaceA surface = new singleSurfaceA();
                surface.DataContext = Master.SurfaceVms[i];
                grid.Children.Add(surface);
                Grid.SetColumn(surface, 0);
                Grid.SetRow(surface, rowAfterMainGraph + i);
            }
        }

        private void createRows(Grid grid, int howMany)
        {
            for (int i = 0; i < howMany; i++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                grid.RowDefinitions.Add(rowDefinition);
                MultiBinding heightBinding = createBindingForRowHeight(howMany, i);
                rowDefinition.SetBinding(RowDefinition.HeightProperty, heightBinding);
            }
        }

        /// <summary>
        /// Creates the binding that sizes a row from the visibility of all surfaces and the available height.
        /// </summary>
        /// <param name="totalSurfaces">
        /// Number of surfaces in the grid.
        /// </param>
        private MultiBinding createBindingForRowHeight(int totalSurfaces, int myIndex)
        {
            MultiBinding mp = new MultiBinding();
            mp.Converter = new Utils.collapsibleRowHeightConverterAdvanced();
            mp.Mode = BindingMode.OneWay;
            // Used when any source cannot be resolved, giving the row a height of 0.
            mp.FallbackValue = 0;
            // The parameter is the row index followed by " 0"; for index 2 it is "2 0".
            mp.ConverterParameter = myIndex.ToString(CultureInfo.InvariantCulture) + " 0";

            // The paths resolve against the inherited data context, so the converter receives all
            // Show values first, in surface order, and the height last; with 3 surfaces it gets 4
            // values.
            for (int i = 0; i < totalSurfaces; i++)
            {
                Binding showBinding = new Binding("SurfaceVms[" + i.ToString() + "].Show");
                showBinding.Mode = BindingMode.OneWay;
                mp.Bindings.Add(showBinding);
            }

            Binding availableHeightBinding = new Binding("graphsGridAvailableHeight");
            availableHeightBinding.Mode = BindingMode.OneWay;
            // Reads graphsGridAvailableHeight from the nearest enclosing UserControl.
            availableHeightBinding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(UserControl), 1);
            mp.Bindings.Add(availableHeightBinding);

            return mp;
        }

        #region ctrlHeight
        private double _ctrHeight;
        #endregion
        /// <summary>
        /// Change is raised only when the value differs, so every row-height binding re-evaluates
        /// only on real resizes.
        /// </summary>
        public double graphsGridAvailableHeight { get => _ctrHeight; set { if (_ctrHeight == value) return; _ctrHeight = value; OnPropertyChanged(); } }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, a 600-tall control with an 80-tall controls panel leaves 520 for the
            // rows.
            graphsGridAvailableHeight = this.ActualHeight - this.controlsWrapPanel.ActualHeight;
        }

        private void loadFileButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Multiselect = false;

            // A cancelled dialog loads nothing.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var selected = openFileDialog.FileName;
                Master.LoadNewFile(selected, true);
            }

        }

        private void reloadFileButtonClick(object sender, RoutedEventArgs e)
        {
            Master.ReloadCurrentFile();
            // Only surfaces that already have a data series are rescaled to fit the reloaded data.
            // An exception from one surface is swallowed so the others still rescale.
            foreach (var surfaceVm in Master.SurfaceVms.Where(d => d.GraphDataSeries != null))
            {
                try
                {
                    surfaceVm.GraphDataSeries.InvalidateParentSurface(RangeMode.ZoomToFit, true);
                }
                catch { }
            }
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                string file = files.FirstOrDefault();
                // When several files are dropped, the warning is shown and the first file is still
                // loaded.
                if (files.Length > 1)
                    MessageBox.Show("One file at at a time!");
                Master.LoadNewFile(file, true);
            }
        }
    }
}
