// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Querying
{
    public class QueryResult<T>
    {
        public T[] Items { get; set; } = Array.Empty<T>();
        public int TotalRecordCount { get; set; }
    }

    public class UserQuery { }

    public static class ItemSortBy
    {
        public const string DatePlayed = "DatePlayed";
    }

    public enum ItemFields
    {
        Genres,
        Overview,
        People,
        ProviderIds,
        Studios,
        Tags,
        PremiereDate,
        ProductionYear,
        CommunityRating,
        OfficialRating,
        DateCreated,
        Path,
        PrimaryImageAspectRatio,
        BasicSyncInfo,
        CanDelete
    }
}
