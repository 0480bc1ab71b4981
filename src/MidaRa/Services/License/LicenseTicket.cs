namespace MidaRa.Services.License;

using MidaRa.Configuration;
using MidaRa.Helpers;
using MidaRa.Security;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

/// <summary>Per-tier feature limits; -1 means unlimited.</summary>
public sealed class LicenseLimits
{
    /// <summary>
    /// AllowedSections compares LucidTopRows against this sentinel before applying the count cap.
    /// </summary>
    public const int Unlimited = -1;

    /// <summary>Relay requests per period; -1 = unlimited, 0 = off (Free).</summary>
    [JsonPropertyName("seerr_requests")]
    public int SeerrRequests { get; set; }

    /// <summary>
    /// LucidFlow sorts per period; -1 = unlimited, 0 = off (Free). A sort is one scanned
    /// folder — the v2 classification unit, however many entries the request carries
    /// (five for a typical show folder).
    /// </summary>
    [JsonPropertyName("flow_sorts")]
    public int FlowSorts { get; set; }

    /// <summary>
    /// Virtual rows this server may have; -1 = unlimited, 0 = off.
    /// Counts the recommendations row. The server enforces both ends: the create caps
    /// bind the row as created, and at lapse it keeps serving the instance's oldest
    /// enabled custom rows up to the cap — the racks stay full and swap back on recovery.
    /// </summary>
    [JsonPropertyName("lucidtop_rows")]
    public int LucidTopRows { get; set; }

    /// <summary>
    /// Whether the tier includes the recommendations virtual row. When true it is free
    /// on every telemetry plan — an income-features-only cost — so the server keeps
    /// serving it after expiry (its rows do run through Seerr, which holds at lapse).
    /// </summary>
    [JsonPropertyName("lucidtop_reco")]
    public bool LucidTopReco { get; set; }

    /// <summary>
    /// Whether the owner's server is allowed to auto-update. Ceiling-only: the owner's
    /// config switch is the gate; the ticket never forces an install.
    /// </summary>
    [JsonPropertyName("autoupdate")]
    public bool AutoUpdate { get; set; }
}

/// <summary>
/// Per-period counters. Each ledger is limited independently against its tier limit and
/// resets together at the period boundary.
/// </summary>
public sealed class LicenseUsage
{
    /// <summary>Relay requests this period (attempts count from the first instance).</summary>
    [JsonPropertyName("seerr_requests")]
    public int SeerrRequests { get; set; }

    /// <summary>LucidFlow sorts this period (one per scanned folder).</summary>
    [JsonPropertyName("flow_sorts")]
    public int FlowSorts { get; set; }
}

/// <summary>
/// The signed ticket the license API issues from POST /api/v1/validate: the server's
/// identity, plan and usage, fresh as of IssuedAt. A ticket is accepted only after
/// the verifier confirms the license host's signature over the raw body AND the
/// payload's server_id and key_id match this install. Rights are derived from the cached
/// ticket.
/// </summary>
public sealed class LicenseTicket
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; set; } = string.Empty;

    /// <summary>
    /// Read compares this exactly against KeyIdFor(holder.LicenseKey). That value is lowercase hex,
    /// so differently cased hex is rejected.
    /// </summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; set; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    /// <summary>Tier identifier; empty for a signed lapsed response.</summary>
    [JsonPropertyName("tier_id")]
    public string TierId { get; set; } = string.Empty;

    /// <summary>Tier display name; empty for a signed lapsed response.</summary>
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    /// <summary>
    /// The initializer remains when the field is absent from the JSON, so a parsed ticket has
    /// zeroed limits rather than null.
    /// </summary>
    [JsonPropertyName("limits")]
    public LicenseLimits Limits { get; set; } = new();

    /// <summary>
    /// As with Limits, an absent usage field leaves zero counters instead of null.
    /// </summary>
    [JsonPropertyName("usage")]
    public LicenseUsage Usage { get; set; } = new();

    /// <summary>The available per-server install slots across this instance's licenses.</summary>
    [JsonPropertyName("max_servers")]
    public int MaxServers { get; set; }

    /// <summary>The slots left in the account's current quota window; -1 = unlimited.</summary>
    [JsonPropertyName("remaining_servers")]
    public int RemainingServers { get; set; }

    /// <summary>When the server quota window opens again (Unix seconds), or 0.</summary>
    [JsonPropertyName("resets_at")]
    public long ResetsAt { get; set; }

    /// <summary>The billing period the usage counters belong to.</summary>
    [JsonPropertyName("period")]
    public string Period { get; set; } = string.Empty;

    /// <summary>When the license host signed this state (Unix seconds).</summary>
    [JsonPropertyName("issued_at")]
    public long IssuedAt { get; set; }

    /// <summary>The license host's freshness horizon (Unix seconds).</summary>
    [JsonPropertyName("expires_at")]
    public long ExpiresAt { get; set; }

    /// <summary>The ticket protocol version this build understands.</summary>
    [JsonPropertyName("v")]
    public int Version { get; set; }

    /// <summary>The validate endpoint's method; mirrored into the signed reply.</summary>
    public const string ValidateMethod = "POST";

    /// <summary>The validate endpoint's path; mirrored into the signed reply.</summary>
    public const string ValidatePath = "/api/v1/validate";

    /// <summary>Ticket protocol version 1 — the only version this build accepts.</summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// The fingerprint a ticket carries as key_id, derived the same way on both sides:
    /// lowercase hex SHA-256 of v2|license_key.
    /// </summary>
    public static string KeyIdFor(string licenseKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HmacAuthenticator.SigningVersion + licenseKey))).ToLowerInvariant();

    /// <summary>
    /// The ticket path's choke point: builds a ticket only from a reply that carries the
    /// validate URL constants and verifies clean, for this server's id and key. Deriving
    /// the trusted fields from the verified body (instead of assigning them) closes the hole
    /// where a genuine ticket could be relabeled — the signature covers the ticket's own
    /// identity and plan fields, which is what the account quota hangs on.
    /// </summary>
    public static LicenseTicket? Read(SignedReply reply, ResponseSignatureVerifier verifier, LicenseHolder holder)
    {
        // The cheap constant and empty checks run before the signature check. A signed reply from
        // any other method or path is never read as a ticket.
        if (reply.Method != ValidateMethod
            || reply.Path != ValidatePath
            || string.IsNullOrEmpty(reply.Body)
            || string.IsNullOrEmpty(reply.Signature)
            || !verifier.VerifySignature(reply))
        {
            return null;
        }

        // The body is parsed only after verification, so every field comes from the signed bytes.
        LicenseTicket? ticket = JsonHelper.Deserialize<LicenseTicket>(reply.Body);
        // The version must equal SupportedVersion exactly. A body without v deserializes to 0 and
        // is rejected.
        if (ticket is null || ticket.Version != SupportedVersion)
        {
            return null;
        }

        // The comparison is ordinal, so a case difference in server id or key id rejects the
        // ticket. This binds a genuine ticket to this install and key only.
        if (!string.Equals(ticket.ServerId, holder.ServerId, StringComparison.Ordinal)
            || !string.Equals(ticket.KeyId, KeyIdFor(holder.LicenseKey), StringComparison.Ordinal))
        {
            return null;
        }

        // Expiry is not checked here. Freshness is applied later by LicenseRights.At against
        // ExpiresAt.
        return ticket;
    }
}
