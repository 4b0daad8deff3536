/*
 * Main window of the WPF app, bound to the shared MintServer instance, which it starts and stops
 * from its buttons. A tray icon controller is created with the window and the server, and on
 * auto-start the server runs at once while the window goes to the tray. Window close, logoff and
 * system shutdown all end in ExitApplication, which disposes the server and tray and shuts the
 * application down once.
 */
using Mint.TrayNotification;
using PropertyChanged;
using Serilog;
using System;
using System.Diagnostics;
using System.Windows;
using Topas4Server;

namespace Mint
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, IMainWindowInjection, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Property change event raised by PropertyChanged.Fody. The raising calls are woven into IL at compile time.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Reads MintServer.Default on every access, so the window holds no instance of its own;
        /// ExitApplication still disposes this shared one.
        /// </summary>
        internal MintServer Server { get => MintServer.Default; }

        public bool IsExiting
        {
            get => isExiting;
            set
            {
                // Assigning the same value again is ignored.
                if (isExiting == value)
                    return;
                isExiting = value;
            }
        }
        private bool isExiting = false;

        private TrayIconController TrayContoller { get; }

        /// <summary>
        /// Main window C-tor. 
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = Server; // Datacontext to main server. Ugly, but seems to work.
            this.WindowState = WindowState.Normal;

            // Static event, so the handler is removed in ExitApplication; a new delegate over the
            // same method and target compares equal and unsubscribes it.
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SessionEnding);

            
            TrayContoller = new TrayIconController(this, this, this.Server);

            // On auto-start the server starts in the background, tray notifications are paused for
            // 10 seconds and the window enters tray mode.
            if (App.CommandLineParams.AutoStart)
            {
                this.Server.MainAsNewTask();
                TrayContoller?.PauseNotifications(TimeSpan.FromSeconds(10));
                TrayContoller?.EnterTrayMode();
            }
        }

        /// <summary>
        /// Routine handler of Windows Shutdown event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            if (e.Reason == Microsoft.Win32.SessionEndReasons.SystemShutdown || e.Reason == Microsoft.Win32.SessionEndReasons.Logoff)
                ExitApplication();
        }

        private void HandleMainButtonClick(object sender, RoutedEventArgs e)
        {
            Server.MainAsNewTask();
        }

        private void HandleOpenLogsFolderButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure here is logged, not thrown.
                Process.Start(ApplicationFolders.SerilogFolder);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to open logs folder. It might still be empty. {error}.", ex.Message);
            }
        }

        public void ExitApplication()
        {
            // Invoke runs the block synchronously on the UI thread, so calls from the
            // session-ending event or the Closed handler run there one at a time.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Shutdown closes this window, which raises Closed and calls back in; this flag
                // turns that second call into a no-op.
                if (IsExiting)
                    return;
                IsExiting = true;
                Log.Information("Application is closing.");
                this.Server.Dispose();
                TrayContoller?.Dispose();
                Microsoft.Win32.SystemEvents.SessionEnding -= new Microsoft.Win32.SessionEndingEventHandler(SessionEnding);
                Application.Current.Shutdown();
            });
        }

        private void HandleMainWindowClosed(object sender, EventArgs e)
        {
            ExitApplication();
        }

        private void EvmeViaLogoButtonClick(object sender, RoutedEventArgs e)
        {
            HelpView helpWindow = new HelpView();
            helpWindow.AcivateAndShowSection(HelpView.HelpSections.About);
        }

        private void HandleStopButtonClick(object sender, RoutedEventArgs e)
        {
            Server.StopAll(true);
        }

        private void HandleRestartButtonClick(object sender, RoutedEventArgs e)
        {
            // Restart stops all first, then starts the main task again.
            Server.StopAll(true);
            Server.MainAsNewTask();
        }
    }
}
