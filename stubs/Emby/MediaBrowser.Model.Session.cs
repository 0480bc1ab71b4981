// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Session
{
    public class MessageCommand
    {
        public string Header { get; set; }
        public string Text { get; set; }
        public long? TimeoutMs { get; set; }
    }

    public class GeneralCommand
    {
        public string Name { get; set; }
    }
}
