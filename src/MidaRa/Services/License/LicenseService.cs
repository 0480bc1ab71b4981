/*
 * Holds the verified license ticket and talks to the license host over an HttpClient. Start
 * installs a previously stored signed reply, then validates in the background. ValidateAsync posts
 * the key, verifies the signed reply, writes it to disk and installs the ticket through Accept.
 * Every feature flag is derived from that ticket by LicenseRights at the moment it is read. The
 * reserve, count and refund calls meter request usage against the same host, sending the license
 * key and the server id.
 */
namespace MidaRa.Services.License;

using MediaBrowser.Model.Logging;
using MidaRa.Helpers;
using MidaRa.Security;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Validates the license key with the license host and keeps the verified <see cref="LicenseTicket"/>.
/// A ticket is installed only through <see cref="Accept"/>, after <see cref="LicenseTicket.Read"/> verified it.
/// </summary>
public sealed class LicenseService : IDisposable
{
    private const string BaseUrl = "https://api.license-host.example";
    private const string ReservePath = "/api/v1/seerr/reserve";
    private const string CountPath = "/api/v1/seerr/count";
    private const string RefundPath = "/api/v1/seerr/refund";
    private const string TicketFileName = "MidaRa.license.json";

    private readonly LicenseEnvironment _env;
    private readonly ILogger _logger;
    private readonly HttpClient _client;
    private readonly ResponseSignatureVerifier _verifier;
    /// <summary>
    /// Volatile references, so background validation and request threads see the latest ticket and
    /// check. GetStatus and ReserveSeerrRequestAsync copy the ticket into a local first, so they
    /// work from one snapshot.
    /// </summary>
    private volatile LicenseTicket? _ticket;
    private volatile LicenseCheck? _lastCheck;
    /// <summary>
    /// A locally recorded usage count that GetStatus prefers over the ticket's. Accept clears it.
    /// </summary>
    private int? _flowSortsUsed;

    public LicenseService(LicenseEnvironment env, ILogger logger, HttpClient? client = null, ResponseSignatureVerifier? verifier = null)
    {
        _env = env;
        _logger = logger;
        _verifier = verifier ?? new ResponseSignatureVerifier(logger, null);
        // The optional client and verifier let callers inject their own. The default client uses a
        // certificate-pinned handler with a 15-second timeout, and Dispose disposes whichever
        // client is held.
        _client = client ?? new HttpClient(CertificatePinner.CreatePinnedHandler()) { Timeout = TimeSpan.FromSeconds(15) };
    }

    public event EventHandler? LicenseChanged;

    /// <summary>
    /// Recomputed from the current ticket and clock on every read, so rights can change with time
    /// without a new check.
    /// </summary>
    public LicenseRights Rights => LicenseRights.At(_ticket, DateTimeOffset.UtcNow);

    /// <summary>
    /// A fresh ticket with an empty tier, which PullAsync reports as lapsed, is not valid.
    /// </summary>
    public bool IsValid => Rights.IsFresh && !string.IsNullOrEmpty(_ticket?.Tier);

    public string TierName => Rights.TierName;

    public string? LastErrorMessage => IsValid ? null : _lastCheck?.Message;

    public bool IsSearchEnabled => Rights.Search;

    public bool IsSeerrEnabled => Rights.Seerr;

    public bool IsLucidTopEnabled => Rights.LucidTop;

    public bool IsLucidFlowEnabled => Rights.LucidFlow;

    public bool IsLucidPushEnabled => Rights.Push;

    public bool IsAutoUpdateEnabled => Rights.AutoUpdate;

    private string TicketPath => Path.Combine(_env.ConfigurationDirectory, TicketFileName);

    /// <summary>Re-verifies the stored reply, then runs one check in the background.</summary>
    public void Start()
    {
        // Runs synchronously first, so a stored ticket grants rights before the network check,
        // which may then replace it.
        LoadStoredTicket();
        // Start returns at once. Failures, including an exception from writing the ticket file,
        // only reach the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await ValidateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("License check at start-up failed", ex);
            }
        });
    }

    public async Task<LicenseCheck> ValidateAsync()
    {
        var holder = Holder();
        var check = holder is null
            ? new LicenseCheck(LicenseCheckStatus.NoKey, null, "No license key entered.")
            : await PullAsync(holder).ConfigureAwait(false);
        // Only a missing key clears the ticket. An unreachable or rejected check keeps the ticket
        // accepted earlier, and LicenseRights goes on judging it by time.
        if (holder is null)
        {
            _ticket = null;
        }

        _lastCheck = check;
        _logger.Info("License check: {0}. {1}", check.Status, check.Message);
        // Raised after every check, whatever its result.
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return check;
    }

    /// <summary>The one way a ticket is installed; the verified path and tests hand it in here.</summary>
    internal void Accept(LicenseTicket ticket)
    {
        // Cleared before the swap, so a count recorded for the old ticket does not hide the new
        // ticket's usage.
        _flowSortsUsed = null;
        _ticket = ticket;
    }

    public LicenseStatus GetStatus()
    {
        // Read once, so tier, limits and usage all come from the same ticket even if a check
        // replaces it meanwhile.
        var ticket = _ticket;
        var rights = LicenseRights.At(ticket, DateTimeOffset.UtcNow);
        var check = _lastCheck;
        return new LicenseStatus
        {
            TierId = ticket?.TierId ?? string.Empty,
            TierName = rights.TierName,
            Limits = ticket?.Limits ?? new LicenseLimits(),
            Usage = new LicenseUsage
            {
                SeerrRequests = ticket?.Usage.SeerrRequests ?? 0,
                FlowSorts = _flowSortsUsed ?? ticket?.Usage.FlowSorts ?? 0,
            },
            ResetsAt = ticket?.ResetsAt ?? 0,
            HasTicket = rights.HasTicket,
            IsFresh = rights.IsFresh,
            Message = check?.Message ?? string.Empty,
            ServerUnreachable = check?.Status == LicenseCheckStatus.Unreachable,
        };
    }

    /// <summary>
    /// Sets the FlowSorts figure that GetStatus reports instead of the ticket's. After
    /// RecordFlowSortsUsed(5) with a ticket reporting 3, the status shows 5 until the next Accept.
    /// </summary>
    public void RecordFlowSortsUsed(int used) => _flowSortsUsed = used;

    public async Task<Reservation> ReserveSeerrRequestAsync(CancellationToken ct)
    {
        var ticket = _ticket;
        var holder = Holder();
        // With no right, no ticket or no key, the result is Unavailable and the host is not
        // contacted.
        if (!LicenseRights.At(ticket, DateTimeOffset.UtcNow).Seerr || ticket is null || holder is null)
        {
            return Reservation.Unavailable;
        }

        var limit = ticket.Limits.SeerrRequests;
        // Unlimited plans return Unmetered without a network call.
        if (limit == LicenseLimits.Unlimited)
        {
            return Reservation.Unmetered;
        }

        // A limit of zero is denied locally, reporting the ticket's usage and reset time.
        if (limit == 0)
        {
            return new Reservation(ReservationStatus.Denied, string.Empty, ticket.Usage.SeerrRequests, 0, ticket.ResetsAt);
        }

        try
        {
            using var response = await PostAsync(ReservePath, holder, "nonce", NewNonce(), ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The reply's signature is checked over method, path and body before anything in it is
            // used. An unverified reply counts as Unavailable.
            if (!_verifier.Verify(response, "POST", ReservePath, body))
            {
                return Reservation.Unavailable;
            }

            var reply = JsonHelper.Deserialize<ReservationReply>(body);
            // Only HTTP 200 with a reservation id is accepted. The used, limit and reset values
            // come from the host.
            if (response.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(reply?.ReservationId))
            {
                return new Reservation(ReservationStatus.Accepted, reply.ReservationId, reply.Used, reply.Limit, reply.ResetsAt);
            }

            // HTTP 429 with error quota_exceeded is a definite denial. Any other status or body
            // falls through to Unavailable.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && reply?.Error == "quota_exceeded")
            {
                return new Reservation(ReservationStatus.Denied, string.Empty, reply.Used, reply.Limit, reply.ResetsAt);
            }
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation through ct, are logged and give Unavailable; they
            // do not propagate.
            _logger.Warn("Seerr request reservation failed: {0}", ex.Message);
        }

        return Reservation.Unavailable;
    }

    public void CountUnmeteredSeerrRequestInBackground()
    {
        var holder = Holder();
        if (holder is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The reply is disposed without its status being checked. Only a thrown exception
                // is logged.
                using var response = await PostAsync(CountPath, holder, "nonce", NewNonce(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not count the Seerr request: {0}", ex.Message);
            }
        });
    }

    public void RefundInBackground(Reservation reservation)
    {
        var holder = Holder();
        // A reservation with an empty id, such as a Denied result built by
        // ReserveSeerrRequestAsync, has nothing to refund.
        if (string.IsNullOrEmpty(reservation.ReservationId) || holder is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // Makes up to RefundRetryDelays.Count + 1 attempts. With delays of 1 s and 5 s it
            // tries, waits 1 s, tries, waits 5 s, tries once more, then gives up.
            for (var attempt = 0; attempt <= _env.RefundRetryDelays.Count; attempt++)
            {
                try
                {
                    // Passes CancellationToken.None, so refunds keep retrying after the caller's
                    // request has ended. PostAsync builds a new request message for every attempt.
                    using var response = await PostAsync(RefundPath, holder, "reservation_id", reservation.ReservationId, CancellationToken.None).ConfigureAwait(false);
                    // A non-success status retries without a log line. Only exceptions are logged
                    // per attempt.
                    if (response.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Seerr request refund attempt {0} failed: {1}", attempt + 1, ex.Message);
                }

                if (attempt < _env.RefundRetryDelays.Count)
                {
                    await Task.Delay(_env.RefundRetryDelays[attempt]).ConfigureAwait(false);
                }
            }
        });
    }

    public void Dispose() => _client.Dispose();

    private async Task<LicenseCheck> PullAsync(LicenseHolder holder)
    {
        HttpResponseMessage response;
        try
        {
            // Timeouts and cancellation surface as OperationCanceledException and are reported as
            // Unreachable, like network errors.
            response = await PostAsync(LicenseTicket.ValidatePath, holder, "nonce", NewNonce(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new LicenseCheck(LicenseCheckStatus.Unreachable, null, string.Format("The license server could not be reached ({0})", ex.Message));
        }

        using (response)
        {
            // Any status other than 200 is a rejection, and the current ticket is left as it is.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new LicenseCheck(LicenseCheckStatus.Rejected, null, string.Format("The license server refused the key (HTTP {0})", (int)response.StatusCode));
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The signature and timestamp headers are bundled with the body into a SignedReply. If
            // those headers are missing, there is no reply to verify.
            var reply = ResponseSignatureVerifier.TryReadSignature(response, out var signature, out var timestamp)
                ? new SignedReply(LicenseTicket.ValidateMethod, LicenseTicket.ValidatePath, body, signature, timestamp)
                : null;
            var ticket = reply is null ? null : LicenseTicket.Read(reply, _verifier, holder);
            if (ticket is null)
            {
                return new LicenseCheck(LicenseCheckStatus.Rejected, null, "The license server's reply could not be verified");
            }

            // The whole signed reply is stored, not only the ticket, so LoadStoredTicket can
            // verify it again at start-up. A failed write throws before Accept runs.
            File.WriteAllText(TicketPath, JsonHelper.Serialize(reply!));
            Accept(ticket);
            // An empty tier is still accepted, but reported as Lapsed.
            return string.IsNullOrEmpty(ticket.Tier)
                ? new LicenseCheck(LicenseCheckStatus.Lapsed, reply, "The license has lapsed.")
                : new LicenseCheck(LicenseCheckStatus.Valid, reply, "License valid — tier: " + ticket.Tier);
        }
    }

    private void LoadStoredTicket()
    {
        var holder = Holder();
        // Without a key or a stored file there is nothing to verify, and no ticket is installed.
        if (holder is null || !File.Exists(TicketPath))
        {
            return;
        }

        try
        {
            var reply = JsonHelper.Deserialize<SignedReply>(File.ReadAllText(TicketPath));
            // Checked again through LicenseTicket.Read with the current holder. Any failure leaves
            // the ticket unset and is only logged.
            var ticket = reply is null ? null : LicenseTicket.Read(reply, _verifier, holder);
            if (ticket is null)
            {
                _logger.Warn("The stored license ticket did not verify; it is ignored");
                return;
            }

            Accept(ticket);
        }
        catch (Exception ex)
        {
            _logger.ErrorException("Could not read the stored license ticket", ex);
        }
    }

    private LicenseHolder? Holder()
    {
        // The key is read on every call, so a changed or removed key applies to the next request
        // without a restart.
        var key = _env.ReadLicenseKey();
        return string.IsNullOrEmpty(key) ? null : new LicenseHolder(_env.ServerId, key);
    }

    private Task<HttpResponseMessage> PostAsync(string path, LicenseHolder holder, string name, string value, CancellationToken ct)
    {
        // Every body carries the server id, the key id, one caller-chosen field (a nonce or a
        // reservation id) and the supported version.
        var payload = new Dictionary<string, object>
        {
            ["server_id"] = holder.ServerId,
            ["key_id"] = LicenseTicket.KeyIdFor(holder.LicenseKey),
            [name] = value,
            ["v"] = LicenseTicket.SupportedVersion,
        };
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(JsonHelper.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        // The key and the server id also go into the headers named by HmacAuthenticator.
        request.Headers.Add(HmacAuthenticator.LicenseKeyHeader, holder.LicenseKey);
        request.Headers.Add(HmacAuthenticator.ServerIdHeader, holder.ServerId);
        return _client.SendAsync(request, ct);
    }

    /// <summary>
    /// 16 random bytes, written as 32 lowercase hex characters.
    /// </summary>
    private static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Snake-case JSON fields of a reservation reply. Missing fields read as empty strings or zero.
    /// </summary>
    private sealed class ReservationReply
    {
        [JsonPropertyName("reservation_id")]
        public string ReservationId { get; set; } = string.Empty;

        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("used")]
        public int Used { get; set; }

        [JsonPropertyName("limit")]
        public int Limit { get; set; }

        [JsonPropertyName("resets_at")]
        public long ResetsAt { get; set; }
    }
}
