/*
 * Collects log file paths picked in a dialog into an observable list and merges them into one
 * output log. The constructor creates the three commands, which route to the dialog-driven
 * methods. Joining asks for a target path on the calling thread, then runs JoinFiles on a
 * background task that shows any exception in a message box. JoinFiles reads each distinct file
 * once to validate it and order it by start time, and checks that all files share the same series
 * names. It then re-reads the files in that order and streams their rows into a logger that writes
 * a temp file, which is finally copied over the chosen output.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Utils;

namespace DataLogViewer
{
    public class DataLogJoinerViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Paths may repeat here; JoinFiles applies Distinct, so adding the same file twice does
        /// not duplicate its data in the output.
        /// </summary>
        public ObservableCollection<string> FilesToJoin { get; } = new ObservableCollection<string>();
        public DataLogJoinerViewModel()
        {
            RegisterCommands();
        }

        private void RegisterCommands()
        {
            ShowSelectFilesDialogCommand = new RelayCommand<bool>(ShowSelectFilesDialog);
            ClearSelectedFilesCommand = new RelayCommand<bool>(ClearSelectedFiles);
            JoinSelectedFilesCommand = new RelayCommand<bool>(JoinFilesNoThrow);
        }

        private ICommand _showSelectFilesDialogCommand;

        public ICommand ShowSelectFilesDialogCommand
        {
            get { return _showSelectFilesDialogCommand; }
            private set
            {
                if (Equals(_showSelectFilesDialogCommand, value)) return;
                _showSelectFilesDialogCommand = value;
                OnPropertyChanged();
            }
        }

        public void ShowSelectFilesDialog()
        {
            var openFileDialog = new OpenFileDialog() { Filter = "logFiles|*.dat", Multiselect = true, CheckPathExists = true };
            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so both a cancel (false) and null leave the list
            // unchanged.
            if (result != true)
                return;

            if (openFileDialog.FileNames == null)
                return;

            // Selected paths are appended in dialog order and existing entries are kept, so
            // repeated selections accumulate.
            foreach (var file in openFileDialog.FileNames)
            {
                AddFile(file);
            }
        }

        public void AddFile(string file)
        {
            FilesToJoin.Add(file);
        }

        public void ClearFilesList()
        {
            FilesToJoin.Clear();
        }

        private bool _removeGapsInXAxis;

        public bool RemoveGapsInXAxis
        {
            get { return _removeGapsInXAxis; }
            set
            {
                if (_removeGapsInXAxis == value) return;
                _removeGapsInXAxis = value;
                OnPropertyChanged();
            }
        }
        private ICommand _clearSelectedFilesCommand;

        public ICommand ClearSelectedFilesCommand
        {
            get { return _clearSelectedFilesCommand; }
            private set
            {
                if (Equals(_clearSelectedFilesCommand, value)) return;
                _clearSelectedFilesCommand = value;
                OnPropertyChanged();
            }
        }

        public void ClearSelectedFiles()
        {
            ClearFilesList();
        }

        private ICommand _joinSelectedFilesCommand;

        public ICommand JoinSelectedFilesCommand
        {
            get { return _joinSelectedFilesCommand; }
            private set
            {
                if (Equals(_joinSelectedFilesCommand, value)) return;
                _joinSelectedFilesCommand = value;
                OnPropertyChanged();
            }
        }

        public void JoinFilesNoThrow()
        {
            var saveDialog = new SaveFileDialog()
            {
                Filter = "logFiles|*.dat",
                OverwritePrompt = true,
                AddExtension = true
            };
            var result = saveDialog.ShowDialog();
            // Only an explicit false stops here, unlike the check in ShowSelectFilesDialog.
            if (result == false)
                return;

            // The join runs as a task, so its errors, including the at-least-two-files check,
            // surface only as a message box with the exception text. FilesToJoin is read from that
            // task.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    JoinFiles(saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
        }

        public void JoinFiles(string outputFile)
        {
            // This counts raw entries, so two copies of one path pass here but fail the
            // distinct-valid check below.
            if (FilesToJoin.Count < 2)
                throw new ArgumentException("At least two files required to join them.");
            var reader = new DataReader();
            //read even skipping big logs
            reader.MaxNumberOfMeasurementsToReadBeforeSkipingEvertyNth = 100;
            // This first pass only needs format, emptiness, series names and Min/MaxDateTime.
            // Invalid or empty files are dropped without notice, and the rest are sorted by their
            // earliest timestamp.
            var fileData = FilesToJoin.Distinct()
                .Select(x => Tuple.Create(x, reader.readWholeFile(x)))
                .Where(x => x.Item2.FileFormatOk && !x.Item2.IsFileEmpty)
                .OrderBy(x => x.Item2.MinDateTime)
                .ToList();
            if (fileData.Count < 2)
                throw new ArgumentException("At least two different valid files required to join them.");
            // Each file's series names are joined with "_" into one key, and more than one
            // distinct key rejects the join. Example: columns A,B versus B,A give "A_B" and "B_A",
            // which is a mismatch.
            if (fileData.Select(x => string.Join("_", x.Item2.Values.Select(y => y.SeriesName))).Distinct().Count() > 1)
                throw new ArgumentException("Header lines mismatch.");

            // The earliest file's column order becomes the logger header; the check above makes it
            // match every file.
            var header = fileData.First().Item2.Values.Select(x => x.SeriesName).ToList();

            // Rows go to a unique temp file, and the output is only replaced by the final
            // File.Copy, so an exception before that point leaves the target untouched.
            var tempFileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(tempFileName));
            var logger = new dataLogger(new PseudoFileNameGenerator(tempFileName), new LastValueDataTransformer(), header);

            logger.startNewFile(false);
            // The second pass re-reads with a far higher threshold than the 100 used for
            // validation, since this pass writes the data.
            reader.MaxNumberOfMeasurementsToReadBeforeSkipingEvertyNth = 15e+6;

            var timeOffset = TimeSpan.FromSeconds(0);
            foreach (var file in fileData)
            {
                var fileRead = reader.readWholeFile(file.Item1);
                // This buffer is reused for every row of the file, and each row overwrites all
                // header.Count slots before being logged.
                var y = new double[header.Count];

                // The row count and the timestamps come from the first series, and all columns
                // share that timestamp.
                for (var i = 0; i < fileRead.Values[0].Count; i++)
                {
                    for (var j = 0; j < header.Count; j++)
                    {
                        y[j] = fileRead.Values[j].YValues[i];
                    }
                    var x = fileRead.Values[0].XValues[i];
                    if (RemoveGapsInXAxis)
                    {
                        x = x.Add(timeOffset);
                    }
                    logger.newDataArrived(x, y);
                }

                if (file != fileData.Last())
                {
                    if (RemoveGapsInXAxis)
                    {
                        var nextFile = fileData[fileData.IndexOf(file) + 1];
                        // The offset accumulates the gap to the next file's start. Example: file 1
                        // ends at 10:00 and file 2 starts at 12:00, giving an offset of −2h, so
                        // file 2 is written starting at 10:00. If file 2 ends at 14:00 and file 3
                        // starts at 15:00, the offset becomes −3h and file 3 starts at the shifted
                        // 12:00.
                        timeOffset += file.Item2.MaxDateTime - nextFile.Item2.MinDateTime;
                    }
                    else
                    {
                        //set NaN to mark end of file for any graphic
                        for (var j = 0; j < y.Length; j++)
                        {
                            y[j] = double.NaN;
                        }
                        // The NaN row is stamped 1 ms after the file's last sample and separates
                        // the files in the output; the last file gets no such row.
                        logger.newDataArrived(file.Item2.MaxDateTime.AddMilliseconds(1), y);
                    }
                }
            }

            //write output
            File.Copy(tempFileName, outputFile, true);

            // A temp file that cannot be deleted is ignored, because the output has already been
            // written.
            try
            { File.Delete(tempFileName); }
            catch
            { }
        }


    }
}
