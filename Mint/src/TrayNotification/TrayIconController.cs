/*
 * Keeps the tray icon in step with the server and the main window. The constructor wires the Exit
 * item to MainWindow.ExitApplication, icon clicks to LeaveTrayMode and minimising the window to
 * EnterTrayMode. It then starts a one-second DispatcherTimer whose ticks run Update on the thread
 * that created the controller. Update reads Server.ServerState, refreshes tooltip and icon, and
 * compares status and failure count with the previous tick to decide on a balloon.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Mint.TrayNotification
{
    /// <summary>
    /// Shows the server state in the tray icon once a second and tells the user, by a balloon,
    /// when the status changes or failures are added (unless paused). Minimising the window hides
    /// it in the tray; clicking the icon brings it back.
    /// </summary>
    internal class TrayIconController : IDisposable
    {
        private readonly IMainWindowInjection MainWindow;
        private readonly Window Window;
        private readonly INotificationIconInjection Server;
        private readonly ITrayIcon Icon = new TrayIcon();
        private readonly DispatcherTimer Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Null until the first successful Update, so the first state read always counts as a
        /// change.
        /// </summary>
        private ServerStatus? LastStatus;
        /// <summary>
        /// Only a rise counts: going from 2 to 3 failures shows a balloon and 3 to 1 does not, but
        /// 1 is stored, so a later 2 shows again.
        /// </summary>
        private int LastFailuresCount;
        private DateTime NotificationsPausedUntil = DateTime.MinValue;

        public TrayIconController(IMainWindowInjection mainWindow, Window window, INotificationIconInjection server)
        {
            MainWindow = mainWindow;
            Window = window;
            Server = server;
            Icon.ExitButtonClicked += (s, e) => MainWindow.ExitApplication();
            Icon.ServerClicked += (s, e) => LeaveTrayMode();
            Window.StateChanged += (s, e) =>
            {
                if (Window.WindowState == WindowState.Minimized)
                    EnterTrayMode();
            };
            Timer.Tick += (s, e) => Update();
            Timer.Start();
        }

        public void PauseNotifications(TimeSpan time)
        {
            // Each call replaces the earlier pause, so a shorter pause can end an earlier, longer
            // one.
            NotificationsPausedUntil = DateTime.UtcNow + time;
        }

        public void EnterTrayMode()
        {
            Window.ShowInTaskbar = false;
            Window.Hide();
        }

        public void LeaveTrayMode()
        {
            Window.ShowInTaskbar = true;
            Window.Show();
            // The window was minimised when it went to the tray, so it is restored to Normal after
            // showing.
            Window.WindowState = WindowState.Normal;
            Window.Activate();
        }

        private void Update()
        {
            ServerState state;
            try
            {
                state = Server.ServerState;
            }
            catch (NullReferenceException)
            {
                return; // the configuration is not loaded yet
            }
            Icon.ChangeTitle(state.SerialNumber + ": " + state.Status);
            Icon.ChangeIcon(state.HasFatalFailure || state.FailuresCount > 0 ? IconType.Error : IconType.Main);
            var changed = state.Status != LastStatus || state.FailuresCount > LastFailuresCount;
            LastStatus = state.Status;
            LastFailuresCount = state.FailuresCount;
            // Pausing or exiting only suppresses the balloon. The tooltip, icon and stored status
            // and count are still updated, so a change during a pause is never shown later.
            if (changed && DateTime.UtcNow >= NotificationsPausedUntil && !MainWindow.IsExiting)
            {
                Icon.ShowBalloon(state.SerialNumber, "Server " + state.Status + (state.FailuresCount > 0 ? ", failures: " + state.FailuresCount : ""));
            }
        }

        public void Dispose()
        {
            Timer.Stop();
            Icon.Dispose();
        }
    }
}
