/*
 * Runs the WPF application's startup and shutdown. When Application_Startup handles the Startup
 * event, base.OnStartup runs it first: it stores the arguments, logs unhandled exceptions, sets
 * the invariant culture, builds telemetry and Serilog, and parses the command line. OnStartup then
 * stops a second copy of the same executable, hands off to a ready update, or else opens the main
 * window and starts background update checks and telemetry cleanup. OnExit cancels the shared
 * shutdown token, then flushes and disposes telemetry. Exiting and the named wait handle carry the
 * single-instance result between the two startup paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows;
using autoUpdater;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using CommandLine;
using Mint.ApplicationRelated.Logging;
using PostSharp.Patterns.Diagnostics;
using Serilog;
using Utils.Telemetry;

namespace Mint
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once this instance has decided to quit, either because another copy is running or
        /// because an update was launched; OnStartup checks it so nothing further is set up.
        /// </summary>
        private bool Exiting;
        public static TelemetryClient Telemetry { get; private set; }
        private ITelemetryChannel TelemetryChannel { get; set; }
        private TelemetryInitializer TelemetrySetup { get; set; }
        /// <summary>
        /// Start is called from OnStartup and Close from OnExit; the attribute keeps the PostSharp
        /// logging aspect off both.
        /// </summary>
        [Log(AttributeExclude = true)]
        public void Start()
        {
            
        }
        [Log(AttributeExclude = true)]
        public void Close()
        {
            
        }
        /// <summary>
        /// Must run before OnStartup finishes, because OnStartup uses TelemetrySetup for cleanup
        /// and OnExit disposes TelemetryChannel.
        /// </summary>
        private void SetupTelemetry()
        {
            TelemetrySetup = new Mint.Telemetry.TelemetrySetup();
            TelemetryChannel = TelemetrySetup.SetupTelemetryForRelease();
            
            TelemetryProcessorChainBuilder builder = TelemetryConfiguration.Active.TelemetryProcessorChainBuilder;
            // Puts TelemetryJunkFilter at the head of the active configuration's processor chain,
            // so every item is offered to it before the rest of the chain; Build applies the
            // chain.
            builder.Use(next => new TelemetryJunkFilter(next));
            builder.Build();
            
            Telemetry = new TelemetryClient();
            // An empty marker file named DoNotTrack in the configuration folder is enough to
            // switch telemetry off; the client still exists, so calls on it need no null checks.
            TelemetryConfiguration.Active.DisableTelemetry = File.Exists(Path.Combine(ApplicationFolders.ConfigurationFolder, "DoNotTrack"));
        }
        
        protected override void OnExit(ExitEventArgs e)
        {
            AppShutdownCTS?.Cancel();
            base.OnExit(e);
            
            if (Telemetry != null)
            {
                Close();
                // Reports the process lifetime in minutes; a process started 90 seconds ago
                // reports 1.5.
                Telemetry.TrackMetric("AppRuntime", (DateTime.UtcNow-Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalMinutes);
                Telemetry.Flush();
            }
            
            ApplicationInsightsWeaver.Logger.Client.Flush();
            
            // Null-conditional because OnExit can run after a duplicate-instance exit, before
            // telemetry was ever set up.
            TelemetryChannel?.Dispose();
            TelemetryConfiguration.Active.Dispose();
        }
        
        public static string[] Args { get; private set; }
        public static string ThisRunTracelogFile { get; private set; }
        /// <summary>
        /// Cancelled in OnExit and on duplicate-instance exit; its token is handed to the update
        /// checks and the telemetry cleanup.
        /// </summary>
        private static CancellationTokenSource AppShutdownCTS { get; set; }
        internal static autoUpdaterAttached AutoUpdater { get; set; }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The second ExitIfAlreadyRunning call returns false at once when the handle already
            // exists, so Exiting is what carries a duplicate-instance result from
            // Application_Startup into this method.
            if (ExitIfAlreadyRunning() || Exiting) return;
            
            Start();
            AppShutdownCTS = new CancellationTokenSource();
           
            AutoUpdater = new autoUpdaterAttached("http://proxy.example:32100/Proxy/Beta1/Topas4Server", 
                "https://releases.example/updatesxmls/apps/Topas4Server/update.xml", Args);
            
            bool DoNotUpdateFileExists = File.Exists(Path.Combine(ApplicationFolders.ConfigurationFolder, "DoNotUpdate"));
            // An update that is ready is launched unless a DoNotUpdate marker file exists; this
            // instance then shuts down without opening a window.
            if (AutoUpdater.isUpdateReady && !DoNotUpdateFileExists)
            {
                AutoUpdater.launchLocalUpdate();
                Exiting = true;
                this.Shutdown();
                return;
            }
            if (Exiting) return;
            
            // From here on, requests for any assembly whose name contains Topas4Lib are answered
            // with Topas4Server.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            
            // StartupUri is set here, not in markup, so the main window opens only once the
            // duplicate and update checks have passed.
            StartupUri = new Uri("Code\\MainWindow.xaml", UriKind.Relative);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            
            AutoUpdater.startRegularUpdateChecks(30, AppShutdownCTS.Token);
            
            // Relies on SetupTelemetry having already assigned TelemetrySetup.
            TelemetrySetup.DeleteOldTelemetryDataIfOverSize(AppShutdownCTS.Token);
        }

        private static object SingleInstanceLock { get; } = new object();
        public static CommandLineParameters CommandLineParams { get; set; } = new CommandLineParameters();
        private static EventWaitHandle SingleInstancePerExecutableHandle = null;

        /// <summary>
        /// Creates a named manual-reset event whose name is built from the executable's full path.
        /// Copies started from another folder get a different name, so they can run side by side; a
        /// copy from the same path finds the event already created and shuts down.
        /// </summary>
        private bool ExitIfAlreadyRunning()
        {
            lock (SingleInstanceLock)
            {
                // A handle kept from an earlier call means the check already ran in this process,
                // so the result is not repeated here.
                if (SingleInstancePerExecutableHandle != null) return false;
                string name = "";
                bool created = false;
                try
                {
                    // Keeps only letters and digits, so a path such as C:\App\Mint.exe becomes
                    // CAppMintexe, a name with no backslashes.
                    name = new String(Process.GetCurrentProcess().MainModule.FileName.Where(x => Char.IsLetterOrDigit(x)).ToArray());
                    SingleInstancePerExecutableHandle = new EventWaitHandle(false, EventResetMode.ManualReset, name, out created);
                }
                catch
                {
                    // Any failure to read the path or create the event counts as another instance
                    // running, so this copy exits.
                    created = false;
                }

                if (!created)
                {
                    AppShutdownCTS?.Cancel();
                    Exiting = true;
                    Shutdown();
                    return true;
                }

                return false;
            }
        }
        
         private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.Contains("Topas4Lib"))
            {
                return Assembly.Load("Topas4Server");
            }
            // Returning null leaves every other assembly to normal resolution.
            return null;
        }
        
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Args = e.Args; 
            
            var appdir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var libdir = Path.Combine(appdir, "lib");
            // Points the debugging symbol path at the lib folder next to the entry assembly.
            Environment.SetEnvironmentVariable("_NT_SYMBOL_PATH", libdir);

            // Logs the exception and flushes both telemetry clients so queued data is sent before
            // the process ends.
            AppDomain.CurrentDomain.UnhandledException += (exceptionSender, eventArgs) =>
            {
                Exception exception = (Exception)eventArgs.ExceptionObject;

                Log.Warning("UnhandledException caught. Check detailed logs for more info. {exMessage}:", exception.Message);
                Log.Debug("Exception: {exStackTrace}", exception.StackTrace);
                Log.Debug("Exception: {exSource}", exception.Source);
                Log.Debug("Exception: {exTargetSite}", exception.TargetSite);

                ApplicationInsightsWeaver.Logger.Client.Flush();
                Telemetry?.Flush();
            };
            
            if (ExitIfAlreadyRunning()) return;
            
            try
            {
                // Threads created after this point format numbers and dates with the invariant
                // culture.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            }
            catch
            {
                // ignored
            }

            SetupTelemetry();
            SerilogHelpers.SetupSerilog();
            LogApplicationInitInfo();


           // If parsing fails, CommandLineParams keeps its default instance and
           // ConfigurationFolderOption stays null, so the default folder is used.
           CommandLine.Parser.Default.ParseArguments<CommandLineParameters>(Args)
                .WithParsed<CommandLineParameters>(d =>
                {
                    CommandLineParams = d;
                    ApplicationFolders.ConfigurationFolderOption = d.ConfigurationFolder;
                });
        }

        private void LogApplicationInitInfo()
        {
            Log.Debug("Application arguments:");
            
            foreach (string arg in Args)
                Log.Debug(arg);
                
            string pathOfApplication = Process.GetCurrentProcess().MainModule.FileName;
            string version = FileVersionInfo.GetVersionInfo(pathOfApplication).FileVersion;
            Log.Debug("Application {exe} version: {version}.", pathOfApplication, version);
            Log.Information("Application started. Version: {version}", version);
        }
    }
}
