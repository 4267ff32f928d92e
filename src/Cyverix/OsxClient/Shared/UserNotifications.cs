/*
 * Shows a macOS user notification with a title and body text by scheduling a newly built
 * notification on the user's default notification center.
 */
using Foundation;
using Shared.Client.Implementations;

namespace Cyverix.OsxClient.Shared
{
    internal class UserNotifications
    {
        public void ScheduleNotification(string title, string informativeText)
        {
            NSUserNotification notification = new NSUserNotification();
            notification.Title = title;
            notification.InformativeText = informativeText;
            NSUserNotificationCenter.DefaultUserNotificationCenter.ScheduleNotification(notification);
        }
    }
}
