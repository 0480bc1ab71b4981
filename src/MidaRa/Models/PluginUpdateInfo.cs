/*
 * Data holder for an update check: the local and remote version strings, whether an update exists,
 * the assembly path and an optional SHA-256 hash.
 */
namespace MidaRa.Models
{
    /// <summary>The result of an update check.</summary>
    public class PluginUpdateInfo
    {
        public string LocalVersion { get; set; } = string.Empty;
        public string RemoteVersion { get; set; } = string.Empty;
        public bool HasUpdate { get; set; }
        public string AssemblyPath { get; set; } = string.Empty;
        public string? Sha256Hash { get; set; }
    }
}
