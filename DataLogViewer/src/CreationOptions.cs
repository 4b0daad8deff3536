using System;

namespace DataLogViewer
{
    /// <summary>
    /// What DataLogViewerGUIAVM is built with: the file to show, how many charts to stack (1 to
    /// 999), how often the file is polled for changes, and an optional logger that reports when
    /// it moves to a new file.
    /// </summary>
    public class CreationOptions
    {
        public int MaxNumberOfCharts { get; set; } = 1;

        public TimeSpan FileWatchPeriod { get; set; } = TimeSpan.FromSeconds(1);

        public string FilePath { get; set; }

        public IOutputFileNotifier FileChangedNotifier { get; set; }

        public bool IsFileWatchEnabled { get; set; } = true;
    }
}
