/*
 * Holds a classification result naming the chosen server instance, root folder, approval flag and
 * a used/limit quota with a reset value, plus settings records for Radarr and Sonarr servers.
 */
using System.Text.Json.Serialization;

namespace MidaRa.Models;

public class ClassifyResponse
{
    [JsonPropertyName("instance_name")]
    public string? InstanceName { get; set; }
    /// <summary>
    /// The JSON key server_id binds to ServerID despite the different casing.
    /// </summary>
    [JsonPropertyName("server_id")]
    public int ServerID { get; set; }
    [JsonPropertyName("root_folder")]
    public string? RootFolder { get; set; }
    [JsonPropertyName("auto_approve")]
    public bool AutoApprove { get; set; }
    [JsonPropertyName("used")]
    public int Used { get; set; }
    [JsonPropertyName("limit")]
    public int Limit { get; set; }
    [JsonPropertyName("resets_at")]
    public long ResetsAt { get; set; }
}

public class RadarrServer
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RootFolder { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a server record created without this value auto-approves.
    /// </summary>
    public bool AutoApprove { get; set; } = true;
}

public class SonarrServer
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RootFolder { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool AutoApprove { get; set; } = true;
}
