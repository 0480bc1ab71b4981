// Stand-in for Emby Server's library, user, user-data and DTO services (ILibraryManager, IUserManager,
// IUserDataManager, IDtoService): an in-memory snapshot of library.json with Emby's query and access rules.
using System.Text.Json;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Data;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Users;

namespace EmbyHost;

public class LibraryFile
{
    public List<LibraryDef> Libraries { get; set; } = new();
    public List<UserDef> Users { get; set; } = new();
    public List<JsonElement> Items { get; set; } = new();
    public List<UserDataDef> UserData { get; set; } = new();
}

public record LibraryDef(string Id, long InternalId, string Name, string[] Locations);
public record UserDef(string Id, long InternalId, string Name, string Password, UserPolicy Policy, UserConfiguration Configuration);
public record PersonDef(string Name, PersonType Type);

public class ItemDef
{
    public string Type { get; set; }
    public string Id { get; set; }
    public long InternalId { get; set; }
    public long ParentId { get; set; }
    public long SeriesId { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string SeriesName { get; set; }
    public Dictionary<string, string> ProviderIds { get; set; }
    public string[] Genres { get; set; }
    public string[] Studios { get; set; }
    public string[] Tags { get; set; }
    public int? ProductionYear { get; set; }
    public int? IndexNumber { get; set; }
    public DateTimeOffset? PremiereDate { get; set; }
    public DateTimeOffset? DateCreated { get; set; }
    public float? CommunityRating { get; set; }
    public string OfficialRating { get; set; }
    public long? RunTimeTicks { get; set; }
    public bool IsVirtualItem { get; set; }
    public ExtraType? ExtraType { get; set; }
    public string ExternalId { get; set; }
    public List<PersonDef> People { get; set; } = new();
    public string Image { get; set; }
}

public class UserDataDef : UserItemData
{
    public string UserId { get; set; }
    public JsonElement ItemId { get; set; }
}

/// <summary>A library ("collection folder") of the file.</summary>
public class CollectionFolder : Folder
{
    public string[] Locations { get; set; } = Array.Empty<string>();
}

/// <summary>The user root folder: its lists run the query over the whole library.</summary>
public class UserRootFolder : Folder
{
    private readonly LibraryManager _library;
    public UserRootFolder(LibraryManager library) { _library = library; Id = new Guid("e9d5b1b5a2a14f7f9a43d1b9c1b0f001"); InternalId = 1; Name = "Media Folders"; }
    public override BaseItem[] GetItemList(InternalItemsQuery query) => _library.GetItemList(query);
    public override IEnumerable<long> GetItemIdList(InternalItemsQuery query, IDataContext context, CancellationToken cancellationToken) => _library.GetInternalItemIds(query);
}

/// <summary>One immutable reading of the library file.</summary>
public sealed class Snapshot
{
    public BaseItem[] Items;
    public CollectionFolder[] Libraries;
    public readonly Dictionary<long, BaseItem> ById = new();
    public readonly Dictionary<Guid, BaseItem> ByGuid = new();
    public readonly Dictionary<long, ItemDef> Defs = new();
    public readonly Dictionary<Guid, string> Raw = new();
    public readonly Dictionary<long, long[]> Ancestors = new();
    public readonly Dictionary<long, List<BaseItem>> MediaUnder = new();
}

public sealed class LibraryManager : ILibraryManager
{
    private static readonly Dictionary<string, Type> ItemTypes = typeof(BaseItem).Assembly.GetTypes()
        .Where(t => typeof(BaseItem).IsAssignableFrom(t)).ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> Ratings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["G"] = 1, ["TV-Y"] = 1, ["TV-G"] = 1, ["PG"] = 5, ["TV-PG"] = 5, ["TV-Y7"] = 5,
        ["PG-13"] = 7, ["TV-14"] = 7, ["R"] = 9, ["TV-MA"] = 9, ["NC-17"] = 10,
    };

    private readonly Host _host;
    private volatile Snapshot _snap;

    public LibraryManager(Host host, LibraryFile file)
    {
        _host = host;
        RootFolder = new UserRootFolder(this);
        _snap = Build(file);
    }

    public Snapshot Current => _snap;
    public UserRootFolder RootFolder { get; }
    public event EventHandler<ItemChangeEventArgs> ItemAdded, ItemUpdated, ItemRemoved;

    private static Snapshot Build(LibraryFile file)
    {
        var s = new Snapshot
        {
            Libraries = file.Libraries.Select(l => new CollectionFolder
            {
                Id = Guid.Parse(l.Id), InternalId = l.InternalId, Name = l.Name, Path = l.Locations?.FirstOrDefault(),
                Locations = l.Locations ?? Array.Empty<string>(),
            }).ToArray(),
        };
        var items = new List<BaseItem>();
        foreach (var element in file.Items)
        {
            var d = element.Deserialize<ItemDef>(Json.Options);
            if (d.Type == null || !ItemTypes.TryGetValue(d.Type, out var type))
                throw new InvalidDataException($"library item {d.Id}: unknown Type '{d.Type}'");
            var item = (BaseItem)Activator.CreateInstance(type);
            item.Id = Guid.Parse(d.Id);
            item.InternalId = d.InternalId;
            item.Name = d.Name;
            item.Path = d.Path;
            item.ParentId = d.ParentId;
            item.SeriesId = d.SeriesId;
            item.IndexNumber = d.IndexNumber;
            item.ProviderIds = new Dictionary<string, string>(d.ProviderIds ?? new(), StringComparer.OrdinalIgnoreCase);
            item.Genres = d.Genres ?? Array.Empty<string>();
            item.Studios = d.Studios ?? Array.Empty<string>();
            item.Tags = d.Tags ?? Array.Empty<string>();
            item.ProductionYear = d.ProductionYear;
            item.PremiereDate = d.PremiereDate;
            item.DateCreated = d.DateCreated ?? DateTimeOffset.UnixEpoch;
            item.CommunityRating = d.CommunityRating;
            item.OfficialRating = d.OfficialRating;
            item.RunTimeTicks = d.RunTimeTicks;
            item.IsVirtualItem = d.IsVirtualItem;
            item.ExtraType = d.ExtraType;
            item.ExternalId = d.ExternalId;
            item.HasPathProtocol = !string.IsNullOrEmpty(d.Path);
            // Only Movie and Episode count as media here. Other types that Emby treats as media,
            // such as audio, get no MediaType. They also never enter MediaUnder, so they don't
            // count towards a folder's played state or unplayed count.
            item.IsMedia = type.Name is "Movie" or "Episode";
            item.SupportsPeople = item is not IItemByName;
            if (item is Episode episode) episode.SeriesName = d.SeriesName;
            items.Add(item);
            s.Defs[item.InternalId] = d;
            s.Raw[item.Id] = element.GetRawText();
        }

        s.Items = items.OrderBy(i => i.InternalId).ToArray();
        foreach (var item in s.Libraries.Concat<BaseItem>(s.Items))
        {
            s.ById[item.InternalId] = item;
            s.ByGuid[item.Id] = item;
        }

        foreach (var item in s.Items)
        {
            var chain = new List<long>();
            for (var p = item.ParentId; p != 0 && !chain.Contains(p); p = s.ById.TryGetValue(p, out var parent) ? parent.ParentId : 0)
                chain.Add(p);
            s.Ancestors[item.InternalId] = chain.ToArray();
            if (item.IsMedia)
                foreach (var a in chain)
                    (s.MediaUnder.TryGetValue(a, out var list) ? list : s.MediaUnder[a] = new()).Add(item);
        }

        return s;
    }

    /// <summary>Re-reads the file; raises ItemAdded (+ ItemUpdated MetadataImport), ItemUpdated (MetadataEdit), ItemRemoved.</summary>
    public (int Added, int Updated, int Removed) Refresh(LibraryFile file)
    {
        var old = _snap;
        var fresh = Build(file);
        _snap = fresh;
        var added = fresh.Items.Where(i => !old.ByGuid.ContainsKey(i.Id)).ToList();
        var updated = fresh.Items.Where(i => old.Raw.TryGetValue(i.Id, out var raw) && raw != fresh.Raw[i.Id]).ToList();
        var removed = old.Items.Where(i => !fresh.ByGuid.ContainsKey(i.Id)).ToList();
        foreach (var item in added)
        {
            Raise(ItemAdded, new ItemChangeEventArgs { Item = item, UpdateReason = ItemUpdateType.None });
            Raise(ItemUpdated, new ItemChangeEventArgs { Item = item, UpdateReason = ItemUpdateType.MetadataImport });
        }

        foreach (var item in updated)
            Raise(ItemUpdated, new ItemChangeEventArgs { Item = item, UpdateReason = ItemUpdateType.MetadataEdit });
        foreach (var item in removed)
            Raise(ItemRemoved, new ItemChangeEventArgs { Item = item, UpdateReason = ItemUpdateType.None });
        return (added.Count, updated.Count, removed.Count);
    }

    private void Raise(EventHandler<ItemChangeEventArgs> handler, ItemChangeEventArgs args) => _host.Raise(handler, this, args);

    public string ImagePath(BaseItem item)
    {
        var image = _snap.Defs.TryGetValue(item.InternalId, out var d) ? d.Image : null;
        var path = string.IsNullOrEmpty(image) ? null : System.IO.Path.Combine(_host.LibraryDirectory, image);
        return path != null && File.Exists(path) ? path : null;
    }

    public IReadOnlyList<PersonDef> People(BaseItem item) =>
        _snap.Defs.TryGetValue(item.InternalId, out var d) ? d.People ?? new() : new List<PersonDef>();

    /// <summary>An item by Guid (any spelling) or internal id, as sent in a URL; null when unknown.</summary>
    public BaseItem Find(string id) =>
        Guid.TryParse(id, out var g) ? GetItemById(g)
        : long.TryParse(id, out var n) ? GetItemById(n) : null;

    // ---- access rules ----
    public bool CanSee(User user, BaseItem item)
    {
        if (user == null || item is IItemByName || item is UserRootFolder) return true;
        var s = _snap;
        var chain = s.Ancestors.TryGetValue(item.InternalId, out var a) ? a : Array.Empty<long>();
        var p = user.Policy ?? new UserPolicy();
        var library = s.Libraries.FirstOrDefault(l => l.InternalId == item.InternalId || chain.Contains(l.InternalId));
        if (library != null && !p.EnableAllFolders && !(p.EnabledFolders ?? Array.Empty<string>()).Any(f => SameGuid(f, library.Id)))
            return false;
        if ((p.ExcludedSubFolders?.Length ?? 0) > 0 && chain.Append(item.InternalId)
                .Any(id => s.ById.TryGetValue(id, out var f) && p.ExcludedSubFolders.Any(x => SameGuid(x, f.Id))))
            return false;
        var series = item.SeriesId != 0 && s.ById.TryGetValue(item.SeriesId, out var se) ? se : null;
        var tags = item.Tags.Concat(series?.Tags ?? Array.Empty<string>()).ToArray();
        if ((p.BlockedTags ?? Array.Empty<string>()).Any(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
            return false;
        if (p.IsTagBlockingModeInclusive && !(p.IncludeTags ?? Array.Empty<string>()).Any(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
            return false;
        var rating = item.OfficialRating ?? series?.OfficialRating;
        return p.MaxParentalRating is not int max || rating == null || !Ratings.TryGetValue(rating, out var r) || r <= max;
    }

    private static bool SameGuid(string text, Guid id) => Guid.TryParse(text, out var g) && g == id;

    private UserItemData Data(User user, BaseItem item) => _host.UserData.GetUserData(user, item);

    public bool IsPlayed(User user, BaseItem item) =>
        item is Folder && _snap.MediaUnder.TryGetValue(item.InternalId, out var media)
            ? media.All(m => Data(user, m).Played)
            : Data(user, item).Played;

    public int? UnplayedCount(User user, BaseItem item) =>
        item is Folder ? (_snap.MediaUnder.GetValueOrDefault(item.InternalId) ?? new()).Count(m => !Data(user, m).Played) : null;

    // ---- queries ----
    public List<BaseItem> Query(InternalItemsQuery q, out int total)
    {
        // Only the query filters tested below have any effect; every other filter of
        // InternalItemsQuery is ignored here, so such a query matches more items than it would in
        // Emby.
        var s = _snap;
        var u = q.User;
        IEnumerable<BaseItem> items = s.Items;
        if (q.IncludeItemTypes?.Length > 0)
            items = items.Where(i => q.IncludeItemTypes.Contains(i.GetType().Name, StringComparer.OrdinalIgnoreCase));
        if (q.ItemIds?.Length > 0)
            items = items.Where(i => q.ItemIds.Contains(i.InternalId));
        if (q.AncestorIds?.Length > 0)
            items = items.Where(i => s.Ancestors[i.InternalId].Any(q.AncestorIds.Contains));
        if (q.Parent != null && q.Parent is not UserRootFolder)
            items = q.Recursive ? items.Where(i => s.Ancestors[i.InternalId].Contains(q.Parent.InternalId)) : items.Where(i => i.ParentId == q.Parent.InternalId);
        if (q.IsVirtualItem is bool isVirtual)
            items = items.Where(i => i.IsVirtualItem == isVirtual);
        if (q.MinPremiereDate is { } min)
            items = items.Where(i => i.PremiereDate >= min);
        if (u != null)
            items = items.Where(i => CanSee(u, i));
        if (q.IsFavorite is bool favorite)
            items = items.Where(i => Data(u, i).IsFavorite == favorite);
        if (q.IsPlayed is bool played)
            items = items.Where(i => IsPlayed(u, i) == played);
        if (q.IsResumable is bool resumable)
            items = items.Where(i => Data(u, i) is var d && (d.PlaybackPositionTicks > 0 && !d.Played) == resumable);

        // Only the first sort key is used, and only DatePlayed and DateCreated are understood. Any
        // other key, such as a name sort, leaves the items in InternalId order, while Emby sorts
        // by every key given.
        var (sortBy, order) = q.OrderBy?.FirstOrDefault() ?? default;
        Func<BaseItem, DateTimeOffset?> key = sortBy switch
        {
            ItemSortBy.DatePlayed => i => Data(u, i).LastPlayedDate,
            "DateCreated" => i => i.DateCreated,
            _ => null,
        };
        if (key != null)
            items = order == SortOrder.Descending
                ? items.OrderBy(i => key(i) == null).ThenByDescending(key)
                : items.OrderBy(i => key(i) == null).ThenBy(key);
        if (q.GroupBySeriesPresentationUniqueKey)
        {
            var seen = new HashSet<long>();
            items = items.Where(i => i is not Episode || seen.Add(i.SeriesId));
        }

        var list = items.ToList();
        total = list.Count;
        return list.Skip(Math.Max(0, q.StartIndex ?? 0)).Take(q.Limit ?? int.MaxValue).ToList();
    }

    public QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query)
    {
        var items = Query(query, out var total);
        return new QueryResult<BaseItem> { Items = items.ToArray(), TotalRecordCount = total };
    }

    public BaseItem[] GetItemList(InternalItemsQuery query) => Query(query, out _).ToArray();
    public long[] GetInternalItemIds(InternalItemsQuery query) => Query(query, out _).Select(i => i.InternalId).ToArray();
    public IEnumerable<Guid> GetItemIds(InternalItemsQuery query) => Query(query, out _).Select(i => i.Id).ToList();
    public BaseItem GetItemById(Guid id) => _snap.ByGuid.GetValueOrDefault(id);
    public BaseItem GetItemById(long internalId) => _snap.ById.GetValueOrDefault(internalId);
    public long GetInternalId(string id, IDataContext context) => Guid.TryParse(id, out var g) ? GetItemById(g)?.InternalId ?? 0 : 0;
    public Folder GetUserRootFolder() => RootFolder;
    /// <summary>
    /// Each call gets a fresh context whose transaction methods do nothing, because there is no
    /// database behind this stub.
    /// </summary>
    public IDataContext GetReadDataContext(CancellationToken cancellationToken) => new DataContext();

    public List<PersonInfo> GetItemPeople(InternalPeopleQuery query) =>
        (query.ItemIds ?? Array.Empty<long>()).Select(GetItemById).Where(i => i != null)
            .SelectMany(i => People(i).Where(p => !(query.PersonTypes?.Length > 0) || query.PersonTypes.Contains(p.Type))
                .Select(p => new PersonInfo { Name = p.Name, Type = p.Type, ItemId = i.InternalId }))
            .ToList();

    public Folder[] GetCollectionFolders(BaseItem item)
    {
        var chain = _snap.Ancestors.GetValueOrDefault(item.InternalId) ?? Array.Empty<long>();
        return _snap.Libraries.Where(l => chain.Contains(l.InternalId) || l.Locations.Any(loc =>
            item.Path != null && (item.Path == loc || item.Path.StartsWith(loc.TrimEnd('/') + "/", StringComparison.Ordinal)))).ToArray<Folder>();
    }

    public IEnumerable<VirtualFolderInfo> GetVirtualFolders() => _snap.Libraries
        .Select(l => new VirtualFolderInfo { Name = l.Name, ItemId = l.Id.ToString("N"), Locations = l.Locations }).ToList();

    private sealed class DataContext : IDataContext
    {
        public void BeginTransaction() { }
        public void CommitTransaction() { }
        public void RollbackTransaction() { }
        public void Dispose() { }
    }
}

public sealed class UserManager : IUserManager
{
    private readonly List<User> _users = new();
    private readonly Dictionary<Guid, string> _passwords = new();

    public UserManager(LibraryFile file)
    {
        foreach (var d in file.Users)
        {
            var policy = d.Policy ?? new UserPolicy();
            var configuration = d.Configuration ?? new UserConfiguration();
            policy.EnabledFolders = N(policy.EnabledFolders);
            configuration.LatestItemsExcludes = N(configuration.LatestItemsExcludes);
            configuration.MyMediaExcludes = N(configuration.MyMediaExcludes);
            var user = new User { Id = Guid.Parse(d.Id), InternalId = d.InternalId, Name = d.Name, Policy = policy, Configuration = configuration };
            _users.Add(user);
            _passwords[user.Id] = d.Password ?? "";
        }
    }

    private static string[] N(string[] ids) =>
        (ids ?? Array.Empty<string>()).Select(i => Guid.TryParse(i, out var g) ? g.ToString("N") : i).ToArray();

    public IReadOnlyList<User> All => _users;
    public User GetUserById(Guid id) => _users.FirstOrDefault(u => u.Id == id);
    /// <summary>
    /// The query is ignored, so every user comes back, disabled ones included, and paging is not
    /// applied. Emby filters and pages by the query.
    /// </summary>
    public QueryResult<User> GetUsers(UserQuery query) => new() { Items = _users.ToArray(), TotalRecordCount = _users.Count };
    public bool HasPassword(User user) => _passwords.GetValueOrDefault(user.Id) is { Length: > 0 };

    /// <summary>The enabled user with this name and password, or null.</summary>
    public User Authenticate(string name, string password)
    {
        var user = _users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        return user != null && !user.Policy.IsDisabled && _passwords[user.Id] == (password ?? "") ? user : null;
    }
}

public sealed class UserDataManager : IUserDataManager
{
    private readonly Dictionary<(Guid, long), UserItemData> _data = new();
    private readonly Host _host;

    public UserDataManager(Host host, LibraryFile file, LibraryManager library)
    {
        _host = host;
        foreach (var d in file.UserData)
        {
            var item = d.ItemId.ValueKind == JsonValueKind.Number ? library.GetItemById(d.ItemId.GetInt64()) : library.Find(d.ItemId.GetString());
            if (item == null) throw new InvalidDataException($"user data: unknown item {d.ItemId}");
            _data[(Guid.Parse(d.UserId), item.InternalId)] = new UserItemData
            {
                Played = d.Played, IsFavorite = d.IsFavorite, PlaybackPositionTicks = d.PlaybackPositionTicks, PlayCount = d.PlayCount,
                LastPlayedDate = d.LastPlayedDate, Rating = d.Rating, HideFromResume = d.HideFromResume,
            };
        }
    }

    public UserItemData GetUserData(User user, BaseItem item) => GetUserData(user, item?.InternalId ?? 0);

    public UserItemData GetUserData(User user, long internalId)
    {
        lock (_data)
            return user != null && _data.TryGetValue((user.Id, internalId), out var d) ? d : new UserItemData();
    }

    /// <summary>Changes (and stores) the user's record for the item.</summary>
    public void Update(User user, BaseItem item, Action<UserItemData> change)
    {
        lock (_data)
        {
            if (!_data.TryGetValue((user.Id, item.InternalId), out var d))
                _data[(user.Id, item.InternalId)] = d = new UserItemData();
            change(d);
        }
    }

    public UserItemDataDto GetUserDataDto(BaseItem item, User user)
    {
        var d = GetUserData(user, item);
        return new UserItemDataDto
        {
            IsFavorite = d.IsFavorite, Played = _host.Library.IsPlayed(user, item), Key = item.Id.ToString("N"),
            UnplayedItemCount = _host.Library.UnplayedCount(user, item),
        };
    }
}

public sealed class DtoService : IDtoService
{
    private readonly Host _host;
    public DtoService(Host host) => _host = host;

    public BaseItemDto[] GetBaseItemDtos(BaseItem[] items, DtoOptions options, User user) =>
        items.Select(i => GetDto(i, options, user)).ToArray();

    public BaseItemDto GetDto(BaseItem item, DtoOptions options, User user)
    {
        // Only a handful of fields are filled, and options.Fields is never read, so fields a
        // client asks for, such as overview, genres or people, are absent. Emby adds the requested
        // fields.
        var dto = new BaseItemDto
        {
            Id = item.Id.ToString("N"), Name = item.Name, Type = item.GetType().Name, MediaType = item.IsMedia ? "Video" : null,
            ServerId = _host.AppHost.SystemId, ProductionYear = item.ProductionYear,
        };
        if (_host.Library.ImagePath(item) is { } image)
        {
            dto.ImageTags[ImageType.Primary] = File.GetLastWriteTimeUtc(image).Ticks.ToString("x");
            // The aspect ratio is fixed at 2/3 for every image. Emby derives it from the image
            // itself.
            dto.PrimaryImageAspectRatio = 2.0 / 3;
        }

        if (options?.EnableUserData == true && user != null)
            dto.UserData = _host.UserData.GetUserDataDto(item, user);
        return dto;
    }
}
