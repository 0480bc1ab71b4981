// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;

namespace MediaBrowser.Controller.Entities.Movies
{
    public class Movie : BaseItem { }

    public class BoxSet : Folder { }
}
