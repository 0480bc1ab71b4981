/*
 * Shared string constants for the section store, its legacy JSON file, log lines and argument
 * errors. The store file name and the connection string are each split into a prefix and a suffix,
 * so a full value is built by putting a name or a path between the two.
 */
namespace MidaRa
{
    public static class Constants
    {
        public const string StoreFileNamePrefix = "virtual_sections";
        public const string StoreFileNameSuffix = ".db";
        public const string ConnectionStringFilenamePrefix = "Filename=";
        public const string ConnectionStringConfigSuffix = ";Connection=shared";
        public const string CollectionName = "sections";
        public const string LegacyFileName = "virtual_sections.json";
        public const string LogPrefix = "[VirtualSections]";
        public const string GridPrefix = "grid";
        public const string GridKeySeparator = ":";
        public const string ArgKeyError = "A section key is required.";
        /// <summary>
        /// Defined from LucidTag's constant rather than as its own literal, so the two prefixes
        /// cannot drift apart.
        /// </summary>
        public const string UserRecommendationsPrefix = Tasks.LucidTag.SectionKeyPrefixRecommendation;

        /// <summary>
        /// Member names and string values differ: TmdbPopular holds "popularMovies" and
        /// TmdbTrendingWeekly holds "trendingWeekly". The value, not the member name, is the key
        /// text.
        /// </summary>
        public static class LegacyStoreKeys
        {
            public const string TmdbTrendingWeekly = "trendingWeekly";
            public const string TmdbTrendingDaily = "trendingDaily";
            public const string TmdbPopular = "popularMovies";
            public const string TmdbTrendingAllWeekly = "trendingAllWeekly";
            public const string TmdbTrendingAllDaily = "trendingAllDaily";
            public const string TmdbTrendingTvWeekly = "trendingTvWeekly";
            public const string TmdbTrendingTvDaily = "trendingTvDaily";
            public const string TmdbPopularTv = "popularTv";
            public const string TmdbTopRatedMovies = "topRatedMovies";
            public const string TmdbTopRatedTv = "topRatedTv";
            public const string RecentlyWatched = "recentlyWatched";
        }
    }
}
