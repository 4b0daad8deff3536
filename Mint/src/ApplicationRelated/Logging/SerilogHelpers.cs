/*
 * Sends Serilog output to a daily log file, a WPF RichTextBox console and Application Insights,
 * and forwards Trace messages into Serilog. The static RichTextBox is created when Default is
 * constructed, and SetupSerilog passes that box and FilePathHook to the logger. Each text change
 * in the box is counted so the console can be wiped periodically.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.ApplicationInsights.Extensibility;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Sinks.RichTextBox.Themes;

namespace Mint.ApplicationRelated.Logging
{
    public class SerilogHelpers : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SerilogHelpers()
        {
            // The box is static, so each construction replaces it; Default builds the one the
            // console sink writes to.
            RichTextBox = new RichTextBox
                {Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 68, 68))};
            RichTextBox.TextChanged += RichTextBox_TextChanged;
            RichTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            RichTextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        private void RichTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This counts TextChanged events, not log lines. With a limit of 2000, the 2001st
            // change clears the box and resets the count to 0.
            consoleEntryCount++;

            if (consoleEntryCount > maxTextEntryCount)
            {
                consoleEntryCount = 0;
                RichTextBox.Document.Blocks.Clear();
                // Information-level or higher, so this warning is written back into the
                // just-cleared box.
                Log.Warning(
                    "Console was cleared due to excessive log entry count. Previous detailed logs can be found in the logs folder");
            }

            if (AutoScroll)
            {
                RichTextBox.ScrollToEnd();
            }
        }

        public static RichTextBox RichTextBox { get; private set; }

        public static void SetupSerilog()
        {
            // The file receives every level, rolls daily, is capped at 1073741824 bytes (1 GiB)
            // per file and keeps 31 files. The box shows only Information and above.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(
                    ApplicationFolders.SerilogLogsFile,
                    LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1073741824L,
                    //1GB
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    hooks: FilePathHook,
                    retainedFileCountLimit: 31
                )
                .WriteTo.RichTextBox(
                    RichTextBox,
                    restrictedToMinimumLevel: LogEventLevel.Information,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    theme: RichTextBoxConsoleTheme.Colored
                )
                .WriteTo.ApplicationInsights(
                    TelemetryConfiguration.Active,
                    TelemetryConverter.Traces
                )
                .CreateLogger();

            TraceListenerToSerilog serilog = new TraceListenerToSerilog();
            Trace.Listeners.Add(serilog);
            Trace.Flush();
        }

        /// <summary>
        /// Read on every text change; false leaves the scroll position where the user put it.
        /// </summary>
        public static bool AutoScroll { get; set; } = true;
        private static int consoleEntryCount = 0;
        private static int maxTextEntryCount = 2000;
        public static CaptureFilePathHook FilePathHook { get; } = new CaptureFilePathHook();
        /// <summary>
        /// Declared last, so the counters and FilePathHook are already initialised when its
        /// constructor runs.
        /// </summary>
        public static SerilogHelpers Default { get; } = new SerilogHelpers();
    }
}
