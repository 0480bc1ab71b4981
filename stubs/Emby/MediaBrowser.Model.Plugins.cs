// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration { }
}
