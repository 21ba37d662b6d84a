// Stand-in for the tray icon library Hardcodet.NotifyIcon.Wpf (namespace
// Hardcodet.Wpf.TaskbarNotification; the package is not served by the registry). A thin shim over
// its served fork H.NotifyIcon.Wpf 2.4.1: TaskbarIcon inherits everything the program uses
// (IconSource, ToolTipText, ContextMenu, ShowCustomBalloon, CloseBalloon, ResetBalloonCloseTimer,
// AddBalloonClosingHandler, GetParentTaskbarIcon, the BalloonShowing/BalloonClosing routed events,
// ForceCreate, Dispose) and adds the classic ShowBalloonTip.
namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Icon of a standard balloon; the values are those of H.NotifyIcon.Core.NotificationIcon.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// Shows a standard balloon (a shell notification) with title, text and icon.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (H.NotifyIcon.Core.NotificationIcon)symbol);
        }
    }
}
