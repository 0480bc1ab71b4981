// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Configuration
{
    public class UserConfiguration
    {
        public string[] LatestItemsExcludes { get; set; } = Array.Empty<string>();
        public string[] MyMediaExcludes { get; set; } = Array.Empty<string>();
    }
}
