// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Data;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Users;

namespace MediaBrowser.Controller.Entities
{
    public class BaseItem
    {
        public Guid Id { get; set; }
        public long InternalId { get; set; }
        public string Name { get; set; }
        public string OriginalTitle { get; set; }
        public string Path { get; set; }
        public string[] Genres { get; set; } = Array.Empty<string>();
        public string[] Studios { get; set; } = Array.Empty<string>();
        public string[] Tags { get; set; } = Array.Empty<string>();
        public int? ProductionYear { get; set; }
        public string OfficialRating { get; set; }
        public long? RunTimeTicks { get; set; }
        public float? CommunityRating { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset? PremiereDate { get; set; }
        public long ParentId { get; set; }
        public long SeriesId { get; set; }
        public int? IndexNumber { get; set; }
        public bool IsVirtualItem { get; set; }
        public ExtraType? ExtraType { get; set; }
        public string ExternalId { get; set; }
        /// <summary>
        /// HasPathProtocol, IsMedia and SupportsPeople are plain settable values here; in Emby they
        /// are read-only and follow from the item's path or its type.
        /// </summary>
        public bool HasPathProtocol { get; set; }
        public bool IsMedia { get; set; }
        public bool SupportsPeople { get; set; }
        public Dictionary<string, string> ProviderIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public class Folder : BaseItem
    {
        /// <summary>
        /// GetItemList and GetItemIdList return no items here whatever the query; in Emby a folder
        /// answers them with the library items under it that match the query.
        /// </summary>
        public virtual BaseItem[] GetItemList(InternalItemsQuery query) => Array.Empty<BaseItem>();
        public virtual IEnumerable<long> GetItemIdList(InternalItemsQuery query, IDataContext context, CancellationToken cancellationToken) => Array.Empty<long>();
        public string GetClientId() => Id.ToString("N");
    }

    public class User
    {
        public Guid Id { get; set; }
        public long InternalId { get; set; }
        public string Name { get; set; }
        public UserPolicy Policy { get; set; } = new();
        public UserConfiguration Configuration { get; set; } = new();
    }

    public class UserItemData
    {
        public bool Played { get; set; }
        public bool IsFavorite { get; set; }
        public long PlaybackPositionTicks { get; set; }
        public int PlayCount { get; set; }
        public DateTimeOffset? LastPlayedDate { get; set; }
        public double? Rating { get; set; }
        public bool HideFromResume { get; set; }
    }

    public class InternalItemsQuery
    {
        public InternalItemsQuery() { }
        public InternalItemsQuery(User user) { User = user; }
        public User User { get; set; }
        public bool Recursive { get; set; }
        public string[] IncludeItemTypes { get; set; } = Array.Empty<string>();
        public long[] ItemIds { get; set; } = Array.Empty<long>();
        public long[] AncestorIds { get; set; } = Array.Empty<long>();
        public BaseItem Parent { get; set; }
        public bool? IsPlayed { get; set; }
        public bool? IsFavorite { get; set; }
        public bool? IsResumable { get; set; }
        public bool? IsVirtualItem { get; set; }
        public DateTimeOffset? MinPremiereDate { get; set; }
        public (string, SortOrder)[] OrderBy { get; set; } = Array.Empty<(string, SortOrder)>();
        public int? StartIndex { get; set; }
        public int? Limit { get; set; }
        public bool EnableTotalRecordCount { get; set; } = true;
        public bool GroupByPresentationUniqueKey { get; set; }
        public bool GroupBySeriesPresentationUniqueKey { get; set; }
        public bool WasSearched { get; set; }
    }

    public class InternalPeopleQuery
    {
        public long[] ItemIds { get; set; } = Array.Empty<long>();
        public PersonType[] PersonTypes { get; set; } = Array.Empty<PersonType>();
    }

    public class PersonInfo
    {
        public string Name { get; set; }
        public PersonType Type { get; set; }
        public long ItemId { get; set; }
    }

    public interface IItemByName { }

    public class Person : BaseItem, IItemByName { }

    public class Studio : BaseItem, IItemByName { }
}
