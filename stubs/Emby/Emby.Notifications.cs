// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace Emby.Notifications
{
    public class NotificationRequest
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public string Url { get; set; }
    }
}
