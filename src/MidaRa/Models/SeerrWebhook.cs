/*
 * Binds the POST body of the /LucidFlow/Webhook route, which is marked unauthenticated, into a
 * notification type, media type, TMDB id, request id and a list of extras. Each property carries
 * both a DataMember and a JsonPropertyName with the same snake_case key, so either serializer maps
 * it the same way.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using System.Text.Json.Serialization;

namespace MidaRa.Models;

[Route("/LucidFlow/Webhook", "POST", Summary = "Receives webhooks from Seerr")]
[Unauthenticated]
[DataContract]
public class WebhookRequest : SeerrWebhook, IReturnVoid
{
}

[DataContract]
public class SeerrWebhook
{
    [DataMember(Name = "notification_type")]
    [JsonPropertyName("notification_type")]
    public string? NotificationType { get; set; }

    [DataMember(Name = "media")]
    [JsonPropertyName("media")]
    public WebhookMedia? Media { get; set; }

    [DataMember(Name = "request")]
    [JsonPropertyName("request")]
    public WebhookRequestInfo? Request { get; set; }

    [DataMember(Name = "extra")]
    [JsonPropertyName("extra")]
    public List<WebhookExtra>? Extra { get; set; }
}

[DataContract]
public class WebhookMedia
{
    [DataMember(Name = "media_type")]
    [JsonPropertyName("media_type")]
    public string? MediaType { get; set; }

    /// <summary>
    /// The TMDB id arrives as a string, not a number, so it needs parsing before numeric use.
    /// </summary>
    [DataMember(Name = "tmdbId")]
    [JsonPropertyName("tmdbId")]
    public string? TmdbId { get; set; }
}

[DataContract]
public class WebhookRequestInfo
{
    [DataMember(Name = "request_id")]
    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }
}

/// <summary>
/// Declares no members, so each extra entry binds as an empty object and its content is dropped.
/// </summary>
[DataContract]
public class WebhookExtra
{
}
