// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Data
{
    public interface IDataContext : IDisposable
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }
}
