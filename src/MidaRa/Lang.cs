/*
 * Holds user-facing texts as constants. The nested S class covers LucidPush API and rule messages.
 * The outer Users Recently Watched constants are the task's name, key, description and a set of
 * log fragments. Many fragments start or end with a space, a colon or a semicolon, so they only
 * read as sentences when joined around counts, names and the elapsed time.
 * UsersRecentlyWatched_TaskElapsedFormat is a numeric format string, not a message.
 */
namespace MidaRa;

public static class Lang
{
    /// <summary>
    /// Short replies and log lines of the LucidPush API and rule editor, grouped apart from the
    /// task texts below.
    /// </summary>
    public static class S
    {
        /// <summary>
        /// An empty text kept as a named constant.
        /// </summary>
        public const string Empty = "";
        /// <summary>
        /// Both unauthorized texts name the X-LucidPush-Key header a caller must send with a valid
        /// key.
        /// </summary>
        public const string UnauthorizedInvalidApiKey = "Invalid or missing X-LucidPush-Key";
        public const string UnauthorizedAdminOnly = "Administrator access required";
        public const string LucidPushApiBadKeyWarn = "LucidPush API call rejected: invalid or missing X-LucidPush-Key";
        public const string LucidPushApiNoUserWarn = "LucidPush admin call rejected: caller is not an administrator";
        public const string LucidPushNotActive = "LucidPush is not active (disabled or not licensed)";
        public const string LucidPushInvalidRequest = "Invalid request";
        public const string LucidPushApiTitleRequired = "Title is required";
        public const string LucidPushNotifyOk = "Notification sent";
        /// <summary>
        /// Separates a sent notification from one no online session received, so callers can report
        /// the two outcomes differently.
        /// </summary>
        public const string LucidPushNotifyNone = "No online session received the notification";
        public const string LucidPushApiIdRequired = "Rule Id is required";
        public const string LucidPushApiRuleNotFound = "Rule not found";
        public const string LucidPushApiFireNotApi = "Only API Push rules can be fired";
        public const string LucidPushApiFireDisabled = "Rule is disabled";
        public const string LucidPushApiFireOk = "Rule fired";
        public const string LucidPushApiFireNoSessions = "No matching device session is online";
        public const string LucidPushRuleSaved = "Rule saved";
        public const string LucidPushRuleNotFound = "Rules are not available";
        public const string LucidPushRuleDeleted = "Rule deleted";
        /// <summary>
        /// Ends with a space, so the recipient is appended after "to ".
        /// </summary>
        public const string LucidPushTestSent = "Test popup sent to ";
        public const string LucidPushHistoryCleared = "History cleared";
        public const string LucidPushRuleTriggerUnknown = "Unknown trigger";
        public const string LucidPushRuleTargetUnknown = "Unknown target";
        public const string LucidPushRuleNeedsTarget = "The rule needs a valid target";
        public const string LucidPushRuleNoDevices = "This trigger cannot be limited to devices";
        /// <summary>
        /// HH:mm means a two-digit 24-hour time, such as 07:30.
        /// </summary>
        public const string LucidPushRuleScheduleTimeInvalid = "Schedule time must be HH:mm";
        /// <summary>
        /// Days are weekday names separated by commas.
        /// </summary>
        public const string LucidPushRuleScheduleDaysInvalid = "Schedule days must be weekday names separated by commas";
    }

    public const string UsersRecentlyWatched_TaskName = "Users Recently Watched";
    public const string UsersRecentlyWatched_TaskDescription = "Builds the LucidTop \"Recently Watched\" row from every user's latest plays.";
    public const string UsersRecentlyWatched_TaskKey = "MidaRaUsersRecentlyWatched";
    public const string UsersRecentlyWatched_TaskInactive = "Users Recently Watched skipped: LucidTop is off or not licensed.";
    public const string UsersRecentlyWatched_TaskPluginUnavailable = "Users Recently Watched skipped: the plugin is not ready.";
    /// <summary>
    /// Ends in "of ", so a user name follows.
    /// </summary>
    public const string UsersRecentlyWatched_TaskUserFailed = "Users Recently Watched: could not read the plays of ";
    /// <summary>
    /// With the fragments below, a summary can be joined from counts and seconds, for example
    /// stored 40 titles from 3 users in 1.2 s.
    /// </summary>
    public const string UsersRecentlyWatched_TaskComplete = "Users Recently Watched: stored ";
    public const string UsersRecentlyWatched_TaskCollected = " titles from ";
    public const string UsersRecentlyWatched_TaskUsers = " users in ";
    public const string UsersRecentlyWatched_TaskSeconds = " s";
    /// <summary>
    /// The failure fragments add a "; n users and m titles failed" tail to that summary.
    /// </summary>
    public const string UsersRecentlyWatched_TaskUserFailures = "; ";
    public const string UsersRecentlyWatched_TaskItemFailures = " users and ";
    public const string UsersRecentlyWatched_TaskFailures = " titles failed";
    public const string UsersRecentlyWatched_TaskFullStop = ".";
    public const string UsersRecentlyWatched_TaskFirstFailure = "Users Recently Watched: ";
    public const string UsersRecentlyWatched_TaskItemsError = " title lookups failed; first error: ";
    /// <summary>
    /// "F1" gives one decimal place: 2.345 seconds prints as 2.3.
    /// </summary>
    public const string UsersRecentlyWatched_TaskElapsedFormat = "F1";
}
