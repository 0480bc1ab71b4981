// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint : IDisposable
    {
        void Run();
    }
}
