// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Notifications
{
    public enum NotificationLevel
    {
        Normal,
        Warning,
        Error
    }
}
