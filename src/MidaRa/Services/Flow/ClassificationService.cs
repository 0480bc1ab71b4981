namespace MidaRa.Services.Flow;

using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Security;
using MidaRa.Services.License;
using MediaBrowser.Model.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

/// <summary>
/// The outcome of one live classification attempt.
/// </summary>
public enum ClassificationStatus
{
    /// <summary>The live classifier returned a sort.</summary>
    Sorted,

    /// <summary>
    /// The free tier's classification quota is spent. Genuine only when the server
    /// answered with the documented quota_exceeded code, parsed from the API itself.
    /// </summary>
    QuotaExceeded,

    /// <summary>The request failed (transport, or any non-success response without the quota code).</summary>
    Failed,
}

/// <summary>
/// The result of a classification attempt. Used and ResetsAt are the API's own
/// ledger: for Sorted they echo the classifier response; for QuotaExceeded they
/// come from the quota error body.
/// </summary>
public sealed record Classification(ClassificationStatus Status, ClassifyResponse? Response, int Used, long ResetsAt)
{
    /// <summary>
    /// A shared instance for every failure. Used and ResetsAt of 0 carry no ledger information.
    /// </summary>
    public static readonly Classification Failed = new(ClassificationStatus.Failed, null, 0, 0);
}

/// <summary>
/// Server-side client for the live media classifier at the license host. Posts one
/// LucidScan classification request (the shape LSReceiver already emits) to
/// /api/v1/lucidflow/classify and maps the response onto ClassifyResponse — the model
/// the local regex engine returns, so ClassifierPipeline treats both backends alike.
///
/// X-License-Key carries the local license and X-Server-Id pins the relayed identity.
/// </summary>
public class ClassificationService : IDisposable
{
    private const string BaseUrl = "https://api.license-host.example";
    private const string ClassifyPath = "/api/v1/lucidflow/classify";

    private readonly ILogger _logger;
    private readonly HttpClient _httpClient;

    public ClassificationService(ILogManager logManager)
    {
        _logger = logManager.GetLogger(GetType().Name);
        // A timeout surfaces as an OperationCanceledException, which the catch below maps to
        // Failed.
        _httpClient = new HttpClient(CertificatePinner.CreatePinnedHandler()) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UpdateConfiguration.UserAgent);
    }

    /// <summary>
    /// Classifies one LucidScan media request (the same JSON body LSReceiver accepts).
    /// </summary>
    public async Task<Classification> ClassifyRequest(object classifyRequest, LicenseHolder holder)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, ClassifyPath)
        {
            Content = new StringContent(JsonHelper.Serialize(classifyRequest), Encoding.UTF8, "application/json"),
        };
        // Identity headers are set per request, not as client defaults, because each call can
        // carry a different holder.
        request.Headers.Add(HmacAuthenticator.LicenseKeyHeader, holder.LicenseKey);
        request.Headers.Add(HmacAuthenticator.ServerIdHeader, holder.ServerId);

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status check, because both the success path and the
            // error path parse it.
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                ClassifyResponse? classification = JsonHelper.Deserialize<ClassifyResponse>(content);
                // A 200 whose body yields no ClassifyResponse counts as Failed, never as Sorted.
                return classification is null
                    ? Classification.Failed
                    : new Classification(ClassificationStatus.Sorted, classification, classification.Used, classification.ResetsAt);
            }

            // A body that yields no ApiError leaves error null, which falls through to Failed with
            // the bare HTTP status in the log.
            var error = JsonHelper.Deserialize<ApiError>(content);

            // A 429 without the quota code is plain throttling and must not be reported as a spent
            // quota.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && error?.Code == ApiErrorCodes.QuotaExceeded)
            {
                return new Classification(ClassificationStatus.QuotaExceeded, null, error.Used, error.ResetsAt);
            }

            // This key is separate from the transport key below, so one kind of failure does not
            // silence the other's warnings.
            if (LogThrottle.ShouldLog("classify", TimeSpan.FromMinutes(10)))
            {
                string message = !string.IsNullOrEmpty(error?.Error) ? error.Error : $"HTTP {(int)response.StatusCode}";
                _logger.Warn("LucidTop classification failed: " + message);
            }

            return Classification.Failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            if (LogThrottle.ShouldLog("classify-transport", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("LucidTop classification request error: " + ex.Message);
            }

            return Classification.Failed;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Error body convention shared with the license API: the plain reason is
    /// <c>error</c>, quota failures add <c>used</c> and <c>resets_at</c>.
    /// </summary>
    private sealed class ApiError
    {
        [JsonPropertyName("used")]
        public int Used { get; set; }

        [JsonPropertyName("resets_at")]
        public long ResetsAt { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;
    }
}
