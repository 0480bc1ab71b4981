// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;

namespace MediaBrowser.Controller.Entities.TV
{
    public class Series : Folder { }

    public class Season : Folder { }

    public class Episode : BaseItem
    {
        public string SeriesName { get; set; }
    }
}
