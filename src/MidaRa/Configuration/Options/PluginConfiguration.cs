/*
 * Holds the plugin's stored settings, grouped by feature: search (TMDB, indexing, type filters and
 * priorities), Seerr connection and display text, LucidTop home sections and recommendation
 * weights, LucidPush and LucidFlow. Defaults come from property initializers. Where a DefaultValue
 * attribute appears, it only records the same value as metadata. Home sections are modeled twice:
 * VirtualSectionItem uses the local VirtualSectionTypeOption enum, while VirtualSectionConfig uses
 * VirtualSectionType from the Enums namespace. Each type seeds its own default list. TMDB keys and
 * Seerr addresses appear in several classes as separate properties, and nothing here keeps them in
 * sync.
 */
using System.Collections.Generic;
using MidaRa.Models;
using MediaBrowser.Model.Plugins;
using MidaRa.Configuration.Enums;
using System.ComponentModel;

namespace MidaRa.Configuration.Options
{
    // LucidSearch-TMDB Options
    public class LucidSearchTmdbUI
    {
        /// <summary>
        /// One of three separate TmdbApiKey properties (see MidaRaGeneralUI and LucidTopGeneralUI);
        /// these classes do not link them.
        /// </summary>
        public string TmdbApiKey { get; set; } = string.Empty;
        public bool EnableTmdbTitles { get; set; } = false;
        /// <summary>
        /// Free-form string; no list format is enforced here.
        /// </summary>
        public string ExtraTranslationLanguages { get; set; } = string.Empty;
    }

    // LucidSearch-General Settings
    public class MidaRaGeneralUI
    {
        public bool EnableLucidSearch { get; set; }
        public bool EnableLucidTop { get; set; }
        public bool EnableLucidFlow { get; set; }
        public bool EnableLucidPush { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string TmdbApiKey { get; set; } = string.Empty;
    }

    // LucidSearch-Indexing Settings
    public class MidaRaIndexingUI
    {
        /// <summary>
        /// Both indexing switches default to on.
        /// </summary>
        public bool EnableIndexingAtStartup { get; set; } = true;
        public bool EnableRealtimeIndexing { get; set; } = true;
    }

    // LucidSearch-Type Filters + Priorities
    public class MidaRaTypeFiltersUI
    {
        /// <summary>
        /// All seven type filters default to true, so a fresh configuration includes every listed
        /// type.
        /// </summary>
        public bool EnableMovies { get; set; } = true;
        public bool EnableSeries { get; set; } = true;
        public bool EnableEpisodes { get; set; } = true;
        public bool EnableSeasons { get; set; } = true;
        public bool EnablePersons { get; set; } = true;
        public bool EnableBoxSets { get; set; } = true;
        public bool EnableStudios { get; set; } = true;

        /// <summary>
        /// Same default as SeerrOptions.MaxResults, but the two are separate settings.
        /// </summary>
        public int MaxSearchResults { get; set; } = 10;
        public int MinimumRelevancePercent { get; set; } = 0;

        /// <summary>
        /// Defaults rank Movie and Series at 6, Person at 4 and the other four types at 2; the
        /// comparison direction is set by the consuming code.
        /// </summary>
        public int MoviePriority { get; set; } = 6;
        public int SeriesPriority { get; set; } = 6;
        public int EpisodePriority { get; set; } = 2;
        public int SeasonPriority { get; set; } = 2;
        public int PersonPriority { get; set; } = 4;
        public int BoxSetPriority { get; set; } = 2;
        public int StudioPriority { get; set; } = 2;
    }

    ///<summary> Holds seerr settings/options.</summary>
    public class SeerrStyleOptions
    {
        /// <summary>
        /// DefaultValue does not assign anything; the initializer sets the value, so both must be
        /// changed together.
        /// </summary>
        [DefaultValue(true)]
        public bool EnableLogoOverlay { get; set; } = true;

        [DefaultValue("")]
        public string StatusIconsPath { get; set; } = string.Empty;

        // Logo overlay dimensions and placement
        [DefaultValue(15)]
        public int LogoSize { get; set; } = 15;

        [DefaultValue(IconAlignment.TopRight)]
        public IconAlignment OverlayAlignment { get; set; } = IconAlignment.TopRight;

        [DefaultValue(2)]
        public int EdgePadding { get; set; } = 2; // Distance from poster border

        // Logo overlay appearance
        [DefaultValue(90)]
        public int LogoOpacity { get; set; } = 90;

        /// <summary>
        /// Shares the default of 90 with LogoOpacity; they are independent settings.
        /// </summary>
        [DefaultValue(90)]
        public int PosterQuality { get; set; } = 90;

        // Requestable section text
        [DefaultValue("Requestable")]
        public string RequestableTitle { get; set; } = "Requestable";

        /// <summary>
        /// Each status has a DtoOverview sentence and a short Notification label; both default to
        /// plain English text.
        /// </summary>
        [DefaultValue("Select the heart to request this title.")]
        public string RequestableDtoOverview { get; set; } = "Select the heart to request this title.";

        [DefaultValue("Requestable")]
        public string RequestableNotification { get; set; } = "Requestable";

        // Pending status text
        [DefaultValue("Your request is waiting for approval.")]
        public string StatusPendingDtoOverview { get; set; } = "Your request is waiting for approval.";

        [DefaultValue("Pending")]
        public string StatusPendingNotification { get; set; } = "Pending";

        // Processing status text
        [DefaultValue("Your request is being processed.")]
        public string StatusProcessingDtoOverview { get; set; } = "Your request is being processed.";

        [DefaultValue("Processing")]
        public string StatusProcessingNotification { get; set; } = "Processing";

        // Partially available status text
        [DefaultValue("Some of this title is available.")]
        public string StatusPartiallyAvailableDtoOverview { get; set; } = "Some of this title is available.";

        [DefaultValue("Partially Available")]
        public string StatusPartiallyAvailableNotification { get; set; } = "Partially Available";

        // Available status text
        [DefaultValue("This title is in your library.")]
        public string StatusAvailableDtoOverview { get; set; } = "This title is in your library.";

        [DefaultValue("Available")]
        public string StatusAvailableNotification { get; set; } = "Available";

        // Request confirmation notifications
        [DefaultValue("Request")]
        public string RequestSuccessNotificationTitle { get; set; } = "Request";

        [DefaultValue("Your request was sent.")]
        public string RequestSuccessNotificationMessage { get; set; } = "Your request was sent.";

        [DefaultValue("Request")]
        public string RequestFailureNotificationTitle { get; set; } = "Request";

        [DefaultValue("Could not send your request. Please try again.")]
        public string RequestFailureNotificationMessage { get; set; } = "Could not send your request. Please try again.";
    }

    public class SeerrOptions
    {
        /// <summary>
        /// Defaults to off. Email, Password and ApiKey are all held, and none is required by this
        /// type.
        /// </summary>
        public bool Enabled { get; set; } = false;
        public string BaseUrl { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public int MaxResults { get; set; } = 10;
        public bool HideItemsWithoutPoster { get; set; } = false;
    }

    /// <summary>
    /// Disabled is the first member, so it has value 0 and is default(VirtualSectionTypeOption).
    /// The other twelve names match the section types seeded in HomeSectionsOptions.
    /// </summary>
    public enum VirtualSectionTypeOption
    {
        Disabled,
        TmdbTrendingWeekly,
        TmdbTrendingDaily,
        TmdbTrendingAllWeekly,
        TmdbTrendingAllDaily,
        TmdbTrendingTvWeekly,
        TmdbTrendingTvDaily,
        TmdbPopular,
        TmdbPopularTv,
        TmdbTopRatedMovies,
        TmdbTopRatedTv,
        UserRecommendation,
        UsersRecentlyWatched
    }

    public class VirtualSectionItem
    {
        /// <summary>
        /// Defaults to Disabled, so a new item names no section until Type is set.
        /// </summary>
        public VirtualSectionTypeOption Type { get; set; } = VirtualSectionTypeOption.Disabled;
        public bool Enabled { get; set; } = true;
        public int MaxItems { get; set; } = 20;
        public TmdbMediaTypeFilter MediaFilter { get; set; } = TmdbMediaTypeFilter.Both;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Every shipped default uses -1 for InsertPosition.
        /// </summary>
        public int InsertPosition { get; set; } = -1;
    }

    /// <summary>
    /// Adds no members; it behaves exactly like List&lt;VirtualSectionItem&gt; under its own type
    /// name.
    /// </summary>
    public class VirtualSectionItemCollection : List<VirtualSectionItem>
    {
    }

    public class VirtualSectionConfig
    {
        /// <summary>
        /// No initializer, so it takes VirtualSectionType's zero value unless set. Note that the
        /// filter property here is MediaTypeFilter, whereas VirtualSectionItem calls it
        /// MediaFilter.
        /// </summary>
        public VirtualSectionType Type { get; set; }
        public bool Enabled { get; set; } = true;
        public string DisplayName { get; set; } = string.Empty;
        public int InsertPosition { get; set; } = -1;
        public int MaxItems { get; set; } = 20;
        public TmdbMediaTypeFilter MediaTypeFilter { get; set; } = TmdbMediaTypeFilter.Both;
    }

    public class HomeSectionsOptions
    {
        /// <summary>
        /// Seeds twelve sections, one per section type. Only the first three (Top Picks, Trending
        /// This Week, Popular Movies) are enabled, and their values match LucidTopSectionsUI's
        /// three defaults. MaxItems is 20 or 30. Sections without a MediaTypeFilter keep Both.
        /// </summary>
        public List<VirtualSectionConfig> Sections { get; set; } = new()
        {
            new() {
                    Type = VirtualSectionType.UserRecommendation,
                    Enabled = true,
                    DisplayName = "Top Picks for You",
                    InsertPosition = -1,
                    MaxItems = 20
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingAllWeekly,
                    Enabled = true,
                    DisplayName = "Trending This Week",
                    InsertPosition = -1,
                    MaxItems = 30
                },
                new()
                {
                    Type = VirtualSectionType.TmdbPopular,
                    Enabled = true,
                    DisplayName = "Popular Movies",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Movies
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingWeekly,
                    Enabled = false,
                    DisplayName = "Trending Movies This Week",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Movies
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingDaily,
                    Enabled = false,
                    DisplayName = "Trending Movies Today",
                    InsertPosition = -1,
                    MaxItems = 20,
                    MediaTypeFilter = TmdbMediaTypeFilter.Movies
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingAllDaily,
                    Enabled = false,
                    DisplayName = "Trending Today",
                    InsertPosition = -1,
                    MaxItems = 20
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingTvWeekly,
                    Enabled = false,
                    DisplayName = "Trending TV Shows This Week",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Series
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTrendingTvDaily,
                    Enabled = false,
                    DisplayName = "Trending TV Shows Today",
                    InsertPosition = -1,
                    MaxItems = 20,
                    MediaTypeFilter = TmdbMediaTypeFilter.Series
                },
                new()
                {
                    Type = VirtualSectionType.TmdbPopularTv,
                    Enabled = false,
                    DisplayName = "Popular TV Shows",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Series
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTopRatedMovies,
                    Enabled = false,
                    DisplayName = "Top Rated Movies",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Movies
                },
                new()
                {
                    Type = VirtualSectionType.TmdbTopRatedTv,
                    Enabled = false,
                    DisplayName = "Top Rated TV Shows",
                    InsertPosition = -1,
                    MaxItems = 30,
                    MediaTypeFilter = TmdbMediaTypeFilter.Series
                },
                new()
                {
                    Type = VirtualSectionType.UsersRecentlyWatched,
                    Enabled = false,
                    DisplayName = "Recently Watched",
                    InsertPosition = -1,
                    MaxItems = 30
                }
        };
    }

    public class LucidTopGeneralUI
    {
        public bool EnableTmdbPlaylists { get; set; } = true;
        public string TmdbApiKey { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to a language-region tag of the form en-US.
        /// </summary>
        public string TmdbLanguage { get; set; } = "en-US";
        /// <summary>
        /// Default of 10.
        /// </summary>
        public int TmdbMaxPages { get; set; } = 10;
        /// <summary>
        /// Both user-skip options default to true.
        /// </summary>
        public bool SkipDisabledUsers { get; set; } = true;
        public bool SkipUsersWithoutPlayback { get; set; } = true;

        // Recommendation engine weights
        public int RecoGenreWeight { get; set; } = 45;
        public int RecoDirectorWeight { get; set; } = 25;
        public int RecoActorWeight { get; set; } = 20;
        public int RecoStudioWeight { get; set; } = 10;
        public int RecoTagWeight { get; set; } = 8;
        public int RecoWriterWeight { get; set; } = 8;
        public int RecoProducerWeight { get; set; } = 5;
    }

    public class LucidTopSectionsUI
    {
        /// <summary>
        /// Seeds only the three enabled sections, matching the first three entries of
        /// HomeSectionsOptions.Sections.
        /// </summary>
        public VirtualSectionItemCollection Sections { get; set; } = new()
        {
            new VirtualSectionItem { Type = VirtualSectionTypeOption.UserRecommendation, Enabled = true, MaxItems = 20, MediaFilter = TmdbMediaTypeFilter.Both, DisplayName = "Top Picks for You", InsertPosition = -1 },
            new VirtualSectionItem { Type = VirtualSectionTypeOption.TmdbTrendingAllWeekly, Enabled = true, MaxItems = 30, MediaFilter = TmdbMediaTypeFilter.Both, DisplayName = "Trending This Week", InsertPosition = -1 },
            new VirtualSectionItem { Type = VirtualSectionTypeOption.TmdbPopular, Enabled = true, MaxItems = 30, MediaFilter = TmdbMediaTypeFilter.Movies, DisplayName = "Popular Movies", InsertPosition = -1 },
        };
    }

    public class LucidPushOptions
    {
        public string ApiKey { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, so no push rules exist until configured.
        /// </summary>
        public List<LucidPushRule> Rules { get; set; } = new();
    }

    public class LucidFlowOptions
    {
        /// <summary>
        /// Kept apart from SeerrOptions.BaseUrl and ApiKey; this class does not copy or compare
        /// them.
        /// </summary>
        public string SeerrUrl { get; set; } = string.Empty;
        public string SeerrApiKey { get; set; } = string.Empty;
        public string WebhookSecret { get; set; } = string.Empty;
        /// <summary>
        /// Both server lists start empty.
        /// </summary>
        public List<RadarrServer> RadarrServers { get; set; } = new();
        public List<SonarrServer> SonarrServers { get; set; } = new();
        /// <summary>
        /// A const belongs to the type rather than an instance, so serializing the options does not
        /// store it, and changing it requires a rebuild.
        /// </summary>
        public const string BaseUrl = "https://api.pluginbackend.example";
    }
}
