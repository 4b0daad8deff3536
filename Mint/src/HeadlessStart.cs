using System;
using System.Globalization;
using System.IO;
using System.Threading;
using CommandLine;
using Microsoft.ApplicationInsights.Extensibility;
using Mint.ApplicationRelated.Logging;
using Serilog;
using Serilog.Events;

namespace Mint
{
    /// <summary>
    /// Console start without WPF: what MainWindow does with --autostart, until Ctrl+C or the end of
    /// standard input.
    /// </summary>
    internal static class HeadlessStart
    {
        private static readonly ManualResetEventSlim Stop = new ManualResetEventSlim();

        /// <summary>
        /// True when the process runs the server without the WPF shell (this console start, or a
        /// host that prepared the process the same way).
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// The log file of this run (the file sink's path).
        /// </summary>
        public static CaptureFilePathHook LogFile { get; } = new CaptureFilePathHook();

        /// <summary>
        /// Ends the console start: the server is stopped with its state saved and the process exits.
        /// </summary>
        public static void RequestStop() => Stop.Set();

        /// <summary>
        /// What the process needs before the server starts: invariant culture, telemetry off when
        /// Configuration/DoNotTrack exists, and enough pool threads (under Mono each REST host keeps
        /// pool threads waiting for requests; with the default minimum the pool grows so slowly
        /// that the start waits about 30 s for the REST services to answer).
        /// </summary>
        internal static void PrepareProcess()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            TelemetryConfiguration.Active.DisableTelemetry = File.Exists(Path.Combine(ApplicationFolders.ConfigurationFolder, "DoNotTrack"));
            ThreadPool.GetMinThreads(out _, out var completionPortThreads);
            ThreadPool.SetMinThreads(200, completionPortThreads);
            IsRunning = true;
        }

        public static int Main(string[] args)
        {
            PrepareProcess();
            var parameters = new CommandLineParameters();
            Parser.Default.ParseArguments<CommandLineParameters>(args).WithParsed(p => parameters = p);
            ApplicationFolders.ConfigurationFolderOption = parameters.ConfigurationFolder;
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(Path.Combine(ApplicationFolders.LogsFolder, "log_.txt"), LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, hooks: LogFile)
                .WriteTo.Console(LogEventLevel.Information, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                RequestStop();
            };
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                RequestStop();
            }) { IsBackground = true }.Start();

            var server = MintServer.Default;
            if (parameters.AutoStart)
                server.MainAsNewTask().Wait();
            Stop.Wait();
            server.Dispose();
            Log.CloseAndFlush();
            return 0;
        }
    }
}
