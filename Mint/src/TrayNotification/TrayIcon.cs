/*
 * Wraps a WinForms NotifyIcon, created visible with the application icon and a context menu
 * holding a single Exit item, and turns its clicks into the two events. Callers then set its
 * tooltip, icon and balloon, and Dispose removes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Mint.TrayNotification
{
    /// <summary>
    /// The notification-area icon, with an Exit item in its menu; clicking the icon raises
    /// ServerClicked.
    /// </summary>
    internal class TrayIcon : ITrayIcon
    {
        private readonly NotifyIcon Icon;

        public event EventHandler ExitButtonClicked;
        public event EventHandler ServerClicked;

        public TrayIcon()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, (s, e) => ExitButtonClicked?.Invoke(this, EventArgs.Empty));
            Icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            // Only the left button raises ServerClicked; the right button is left to the context
            // menu.
            Icon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ServerClicked?.Invoke(this, EventArgs.Empty);
            };
        }

        public void ShowBalloon(string title, string text)
        {
            Icon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
        }

        /// <summary>
        /// The tray tooltip holds at most 63 characters.
        /// </summary>
        public void ChangeTitle(string title)
        {
            // For a 70-character title the first 63 characters are kept; shorter titles pass
            // unchanged.
            Icon.Text = title.Length > 63 ? title.Substring(0, 63) : title;
        }

        public void ChangeIcon(IconType icon)
        {
            // Any value other than Error shows the application icon.
            Icon.Icon = icon == IconType.Error ? SystemIcons.Error : SystemIcons.Application;
        }

        public void Dispose()
        {
            // Hiding first takes the icon out of the notification area before the NotifyIcon is
            // released.
            Icon.Visible = false;
            Icon.Dispose();
        }
    }
}
