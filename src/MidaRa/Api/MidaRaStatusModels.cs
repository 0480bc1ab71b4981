/*
 * Defines the request and response shapes for the plugin's HTTP endpoints under /MidaRa: a status
 * read, license verification, three connection tests, an import from Seerr, and reading and
 * clearing the LucidFlow history. Each request class is an empty marker. Its Route attribute binds
 * the path and verb, and its IReturn<T> names the response type the service framework associates
 * with it. Response classes are plain property bags. Their string properties start as string.Empty
 * and their lists as new lists, so a partly filled response serializes empties rather than nulls.
 */
using System.Collections.Generic;

namespace MidaRa.Api
{
    /// <summary>
    /// Plugin status for the dashboard.
    /// </summary>
    [MediaBrowser.Model.Services.Route("/MidaRa/Status", "GET", Summary = "Returns license, version and feature flags for the dashboard")]
    public class MidaRaStatusRequest : MediaBrowser.Model.Services.IReturn<MidaRaStatusResponse>
    {
    }

    /// <summary>
    /// Payload for GET /MidaRa/Status; any property the handler leaves unset keeps its initializer
    /// value (false, 0, empty string or empty list).
    /// </summary>
    public class MidaRaStatusResponse
    {
        public bool LicenseValid { get; set; }
        public bool AutoUpdateEnabled { get; set; }
        public bool UpdateAvailable { get; set; }

        // Per-feature enabled/licensed flags.
        public bool SearchEnabled { get; set; }
        /// <summary>
        /// Each feature has an Enabled flag here and a separate Licensed flag below; nothing in
        /// this type ties one to the other.
        /// </summary>
        public bool SeerrEnabled { get; set; }
        public bool LucidTopEnabled { get; set; }
        public bool LucidFlowEnabled { get; set; }
        public bool LucidPushEnabled { get; set; }
        public bool SearchLicensed { get; set; }
        public bool SeerrLicensed { get; set; }
        public bool LucidTopLicensed { get; set; }
        public bool LucidFlowLicensed { get; set; }
        public bool LucidPushLicensed { get; set; }

        public bool LicenseKnown { get; set; }

        public bool ServerUnreachable { get; set; }
        /// <summary>
        /// Plain long with no unit fixed here; the producer decides its meaning.
        /// </summary>
        public long UsageResetsAt { get; set; }

        /// <summary>
        /// Limit and Used are independent ints; nothing here keeps Used at or below Limit.
        /// </summary>
        public int SeerrRequestsLimit { get; set; }
        public int SeerrRequestsUsed { get; set; }

        public int FlowSortsLimit { get; set; }
        public int FlowSortsUsed { get; set; }

        public int LucidTopRows { get; set; }

        public bool LucidTopRecommendations { get; set; }

        public string TierName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string CacheToken { get; set; } = string.Empty;
        public string RemoteVersion { get; set; } = string.Empty;
        public string LicenseMessage { get; set; } = string.Empty;

        public string WebhookSecret { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so the dashboard gets [] rather than null when nothing was
        /// flagged.
        /// </summary>
        public List<string> UnreadableSettings { get; set; } = new();
    }

    /// <summary>
    /// IReturn&lt;object&gt; fixes no response type, so the body shape is whatever the handler
    /// returns.
    /// </summary>
    [MediaBrowser.Model.Services.Route("/MidaRa/VerifyLicense", "POST", Summary = "Validates the stored license key against the MidaRa backend")]
    public class MidaRaVerifyLicenseRequest : MediaBrowser.Model.Services.IReturn<object>
    {
    }

    [MediaBrowser.Model.Services.Route("/MidaRa/TestSeerr", "POST", Summary = "Pings the configured Seerr instance with stored credentials")]
    public class MidaRaTestSeerrRequest : MediaBrowser.Model.Services.IReturn<object>
    {
    }

    [MediaBrowser.Model.Services.Route("/MidaRa/TestTmdbKey", "POST", Summary = "Validates the TMDB API key shared by LucidSearch and LucidTop")]
    public class MidaRaTestTmdbRequest : MediaBrowser.Model.Services.IReturn<object>
    {
    }

    [MediaBrowser.Model.Services.Route("/MidaRa/TestFlowSeerr", "POST", Summary = "Checks the Seerr address and API key shared by Seerr and LucidFlow")]
    public class MidaRaTestFlowSeerrRequest : MediaBrowser.Model.Services.IReturn<object>
    {
    }

    /// <summary>
    /// Import of the Radarr/Sonarr server lists from Seerr.
    /// </summary>
    [MediaBrowser.Model.Services.Route("/MidaRa/ImportFlowFromSeerr", "POST", Summary = "Imports Radarr/Sonarr server lists from Seerr into LucidFlow")]
    public class MidaRaImportFlowRequest : MediaBrowser.Model.Services.IReturn<object>
    {
    }

    /// <summary>LucidFlow routing-decision history for the dashboard.</summary>
    [MediaBrowser.Model.Services.Route("/MidaRa/FlowHistory", "GET", Summary = "Recent LucidFlow routing decisions for the dashboard history feed")]
    public class MidaRaFlowHistoryRequest : MediaBrowser.Model.Services.IReturn<MidaRaFlowHistoryResponse>
    {
    }

    /// <summary>
    /// Unlike the other POST routes, this one declares a typed result, MidaRaSimpleResult.
    /// </summary>
    [MediaBrowser.Model.Services.Route("/MidaRa/ClearFlowHistory", "POST", Summary = "Clears the LucidFlow routing-decision history")]
    public class MidaRaClearFlowHistoryRequest : MediaBrowser.Model.Services.IReturn<MidaRaSimpleResult>
    {
    }

    /// <summary>
    /// Two-field outcome: a flag plus a message that defaults to empty.
    /// </summary>
    public class MidaRaSimpleResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>Import result: message plus the per-list counts.</summary>
    public class MidaRaImportResult
    {
        /// <summary>
        /// The import route declares IReturn&lt;object&gt;, so this type is not bound to it by the
        /// route declaration.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int RadarrImported { get; set; }
        public int SonarrImported { get; set; }
    }

    public class MidaRaFlowHistoryResponse
    {
        public List<MidaRaFlowHistoryItem> Entries { get; set; } = new();
    }

    public class MidaRaFlowHistoryItem
    {
        /// <summary>
        /// Kept as a string, so its date/time format is whatever the producer writes.
        /// </summary>
        public string At { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string MediaType { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public string RootFolder { get; set; } = string.Empty;
        public bool AutoApproved { get; set; }
    }
}
