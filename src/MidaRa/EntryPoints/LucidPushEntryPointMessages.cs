/*
 * Supplies the fixed texts of the LucidPush entry point through parameterless methods, each
 * returning one literal. They fall into two groups. The first is plain log sentences, where texts
 * ending in ": " are prefixes that only read fully once a detail is appended. The second is dotted
 * "LucidPushEntryPoint.X" markers and sources that name one handler, snapshot step or fire path,
 * with Fire.Other for any event kind outside the four named ones. Each call returns the same text,
 * so callers may compare results or use them as stable keys.
 */
namespace MidaRa.EntryPoints;

internal static class LucidPushEntryPointMessages
{
    public static string BootstrapSkipped() => "LucidPush: plugin instance not available, events not wired";
    public static string EntryPointStarted() => "LucidPush entry point started";
    public static string RunFailed() => "LucidPush entry point failed to start";
    /// <summary>
    /// Ends in a colon and space, so a detail such as an error message is expected to follow.
    /// </summary>
    public static string LoginHandlerFailed() => "LucidPush login handler failed: ";
    public static string PlaybackStartHandlerFailed() => "LucidPush playback-start handler failed: ";
    public static string ItemAddedHandlerFailed() => "LucidPush item-added handler failed: ";
    public static string SessionSnapshotFailed() => "LucidPush session snapshot failed: ";
    public static string SessionConnectHandlerFailed() => "LucidPush session-connect handler failed: ";
    public static string FireEventFailed() => "LucidPush event fire failed: ";
    public static string MarkerAuthSucceededFailed() => "LucidPushEntryPoint.AuthenticationSucceeded";
    public static string MarkerPlaybackStartFailed() => "LucidPushEntryPoint.PlaybackStart";
    public static string MarkerItemAddedFailed() => "LucidPushEntryPoint.ItemAdded";
    public static string SourceSessionStarted() => "LucidPushEntryPoint.SessionStarted";
    public static string SourceCapabilitiesChanged() => "LucidPushEntryPoint.CapabilitiesChanged";
    public static string SourceSessionSnapshot() => "LucidPushEntryPoint.SessionSnapshot";
    public static string MarkerSnapshotTickFailed() => "LucidPushEntryPoint.SnapshotTick";
    public static string MarkerSessionConnectFailed() => "LucidPushEntryPoint.SessionConnect";
    public static string SessionConnectUserNotFound() => "LucidPush session connect: user not found";
    public static string MarkerFireUserLogin() => "LucidPushEntryPoint.Fire.UserLogin";
    public static string MarkerFirePlaybackStart() => "LucidPushEntryPoint.Fire.PlaybackStart";
    public static string MarkerFireItemAdded() => "LucidPushEntryPoint.Fire.ItemAdded";
    public static string MarkerFireSessionConnect() => "LucidPushEntryPoint.Fire.SessionConnect";
    public static string MarkerFireUnknown() => "LucidPushEntryPoint.Fire.Other";
}
