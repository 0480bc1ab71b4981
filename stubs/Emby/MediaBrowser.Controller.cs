// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Controller
{
    public interface IServerApplicationHost
    {
        string Name { get; }
        Version ApplicationVersion { get; }
        string SystemId { get; }
        void NotifyPendingRestart();
        T Resolve<T>();
    }
}
