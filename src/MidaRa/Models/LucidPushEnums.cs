/*
 * Enumerations for push rules: the events that trigger a push, who receives it, how conditions
 * combine, the comparison operators, and the value types a condition field can have.
 */
namespace MidaRa.Models;

public enum LucidPushTrigger { UserLogin, PlaybackStart, ItemAdded, Scheduled, ApiPush, SessionConnect, PlaybackStop, DeviceInactive, ItemDownloaded, SubtitleDownloaded }

public enum LucidPushTarget { AllUsers, SpecificUsers, TriggeringUser, Devices }

public enum LucidPushLogic { And, Or }

public enum ConditionOperator { Equals, NotEquals, Contains, NotContains, StartsWith, EndsWith, In, NotIn, Matches, GreaterThan, LessThan, GreaterOrEqual, LessOrEqual, IsTrue, IsFalse }

public enum ConditionFieldType { String, Number, Bool, Date, StringList }
