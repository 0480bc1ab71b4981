namespace MidaRa.Models;

/// <summary>Settings shared by the plugin's calls to its own hosts (classification, updates).</summary>
public static class UpdateConfiguration
{
    /// <summary>Product token "MidaRa/Major.Minor.Build" of the plugin assembly.</summary>
    public static string UserAgent { get; } = "MidaRa/" + typeof(UpdateConfiguration).Assembly.GetName().Version?.ToString(3);
}
