/*
 * Code-behind for a logger panel whose buttons forward to the Logger of the dataLoggerViewModel
 * found in DataContext. The buttons clear data, start a new file, open or change the saving
 * folder, and open a log viewer.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DataLogViewer
{
    /// <summary>
    /// Interaction logic for dataLoggerView.xaml
    /// </summary>
    public partial class dataLoggerView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public dataLoggerViewModel Master
        {
            // DataContext is cast on every access, so this is null without a data context and
            // throws if the data context is another type.
            get { return (dataLoggerViewModel)this.DataContext; }
        }

        /// <summary>
        /// Starts true and raises change only when the value differs.
        /// </summary>
        public bool isExtraSettingsVisible { get => _isExtraSettingsVisible; set { if (_isExtraSettingsVisible == value) return; _isExtraSettingsVisible = value; OnPropertyChanged(); } } private bool _isExtraSettingsVisible = true;

        public dataLoggerView()
        {
            InitializeComponent();
        }

        private void clearAllDataButtonClick(object sender, RoutedEventArgs e)
        {
            // This button passes true and the new-file button passes false; the two buttons differ
            // only in that flag.
            Master.Logger.startNewFile(true);
        }

        private void startNewFileButtonClick(object sender, RoutedEventArgs e)
        {
            Master.Logger.startNewFile(false);
        }

        private void openFolderButtonClick(object sender, RoutedEventArgs e)
        {
            // Any exception from the check or from opening the folder is swallowed.
            try
            {
                // The check is asked not to show a dialog, so an unusable folder just skips Process.Start,
                // which opens a folder path in the shell.
                if (this.Master.Logger.FileNameGenerator.IsfileSavingFolderValid(showDialogIfNot:false))
                    System.Diagnostics.Process.Start(Master.Logger.FileNameGenerator.RootFolder);

            }
            catch { }

        }

        private void changeFolderButtonClick(object sender, RoutedEventArgs e)
        {
            Master.Logger.FileNameGenerator.ChangeFileSavingFolder();
        }

        private void viewLogButtonClick(object sender, RoutedEventArgs e)
        {
            // Hands the current Logger to whatever delegate the view model stores in
            // OpenLogViewer.
            Master.OpenLogViewer.Invoke(Master.Logger);
        }
    }
}
