namespace MidaRa.Tasks;

public partial class LucidPushScheduledTask
{
    private const string TaskName = "LucidPush scheduled rules";
    private const string TaskDescription = "Fires due Scheduled LucidPush rules and removes rules past their auto-delete age";
    private const string TaskKey = "LucidPushScheduledRules";
    /// <summary>
    /// Serves as both the logger name and the task category.
    /// </summary>
    private const string LucidPushCategory = "LucidPush";
}
