namespace MidaRa.Services.LucidPush;

/// <summary>
/// Fixed names for the LucidPush database file and its collections.
/// </summary>
public static class LucidPushDefinitions
{
    public const string FileName = "lucidpush.db";
    public const string CollectionFires = "fires";
    public const string CollectionDayCounts = "day_counts";
    public const string CollectionHistory = "history";
}
