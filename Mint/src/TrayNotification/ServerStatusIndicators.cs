/*
 * Declares the tray notification pieces: icon kinds, server lifecycle states, and injected
 * interfaces. Through them the tray icon reads ServerState, asks the main window to exit, and
 * raises exit and server click events.
 */
using Mint.Abstractions;
using System;
using System.Reactive.Linq;

namespace Mint.TrayNotification
{
    public enum IconType
    {
        Main,
        Error
    }

    public enum ServerStatus
    {
        Started,
        Stopped,
        Stopping,
        Starting
    }

    public interface IMainWindowInjection
    {
        void ExitApplication();

        bool IsExiting { get; }
    }

    public interface INotificationIconInjection
    {
        ServerState ServerState { get; }
    }

    public interface ITrayIcon : IDisposable
    {
        void ShowBalloon(string title, string text);

        void ChangeTitle(string title);

        void ChangeIcon(IconType icon);

        event EventHandler ExitButtonClicked;
        event EventHandler ServerClicked;
    }
}
