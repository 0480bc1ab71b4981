namespace MidaRa.Tasks;

public partial class LucidUpdateCheckTask
{
    private const string TaskName = "Check for MidaRa updates";
    private const string TaskDescription = "Checks for a signed MidaRa update and installs it when auto-update is allowed.";
    private const string TaskKey = "MidaRaUpdateCheck";
    /// <summary>
    /// Same value as LucidTag.PluginName, grouping this task with the other MidaRa tasks.
    /// </summary>
    private const string GeneralUiCategory = "MidaRa";
}
