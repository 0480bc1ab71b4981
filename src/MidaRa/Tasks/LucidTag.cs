namespace MidaRa.Tasks;

public static class LucidTag
{
    public const string PluginName = "MidaRa";
    public const string PluginPrefix = "MidaRa: ";
    public const string TaskKeyRecommendation = "MidaRaRecommendations";
    public const string TaskKeySeerrStatusCleanup = "MidaRaSeerrStatusCleanup";
    /// <summary>
    /// Joined with a user Id to form per-user recommendation data store keys.
    /// </summary>
    public const string SectionKeyPrefixRecommendation = "recommended_";
}
