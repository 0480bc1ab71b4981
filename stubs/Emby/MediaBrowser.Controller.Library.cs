// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Data;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;

namespace MediaBrowser.Controller.Library
{
    public interface ILibraryManager
    {
        QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query);
        BaseItem[] GetItemList(InternalItemsQuery query);
        long[] GetInternalItemIds(InternalItemsQuery query);
        IEnumerable<Guid> GetItemIds(InternalItemsQuery query);
        BaseItem GetItemById(Guid id);
        BaseItem GetItemById(long internalId);
        List<PersonInfo> GetItemPeople(InternalPeopleQuery query);
        Folder[] GetCollectionFolders(BaseItem item);
        IEnumerable<VirtualFolderInfo> GetVirtualFolders();
        Folder GetUserRootFolder();
        IDataContext GetReadDataContext(CancellationToken cancellationToken);
        long GetInternalId(string id, IDataContext context);
        event EventHandler<ItemChangeEventArgs> ItemAdded;
        event EventHandler<ItemChangeEventArgs> ItemUpdated;
        event EventHandler<ItemChangeEventArgs> ItemRemoved;
    }

    public interface IUserManager
    {
        User GetUserById(Guid id);
        QueryResult<User> GetUsers(UserQuery query);
    }

    public interface IUserDataManager
    {
        UserItemData GetUserData(User user, BaseItem item);
        UserItemData GetUserData(User user, long internalId);
        UserItemDataDto GetUserDataDto(BaseItem item, User user);
    }

    public class ItemChangeEventArgs : EventArgs
    {
        public BaseItem Item { get; set; }
        public ItemUpdateType UpdateReason { get; set; }
    }

    [Flags]
    public enum ItemUpdateType
    {
        None = 0,
        MetadataImport = 1,
        ImageUpdate = 2,
        MetadataEdit = 4
    }

    public class PlaybackProgressEventArgs : EventArgs
    {
        public BaseItem Item { get; set; }
        public string ClientName { get; set; }
        public string DeviceName { get; set; }
        public string DeviceId { get; set; }
        public SessionInfo Session { get; set; }
        public List<User> Users { get; set; } = new();
    }
}
