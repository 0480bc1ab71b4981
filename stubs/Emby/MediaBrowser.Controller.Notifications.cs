// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using Emby.Notifications;

namespace MediaBrowser.Controller.Notifications
{
    public interface INotificationManager
    {
        void SendNotification(NotificationRequest request);
    }
}
