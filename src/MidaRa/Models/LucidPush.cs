using System;
using System.Collections.Generic;
using MediaBrowser.Model.Notifications;

namespace MidaRa.Models;

/// <summary>
/// LucidPush — scheduled in-app popup notifications.
/// </summary>

public class LucidPushCondition
{
    public string Field { get; set; } = string.Empty;
    public ConditionOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;
}

public class LucidPushRule
{
    /// <summary>
    /// Defaults to a fresh 32-hex-digit id without dashes, so every rule created without an
    /// explicit id gets a distinct one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    /// <summary>"HH:mm" — UTC time of day.</summary>
    public string ScheduleTime { get; set; } = string.Empty;
    /// <summary>Comma-separated weekday names e.g. "Monday,Tuesday".</summary>
    public string ScheduleDays { get; set; } = string.Empty;

    public LucidPushTrigger Trigger { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a new rule has no conditions until some are
    /// added.
    /// </summary>
    public List<LucidPushCondition> Conditions { get; set; } = new();
    public LucidPushLogic Logic { get; set; }

    public string TitleTemplate { get; set; } = string.Empty;
    public string BodyTemplate { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public NotificationLevel Level { get; set; }
    public int PopupTimeoutMs { get; set; }

    public LucidPushTarget Target { get; set; }
    /// <summary>
    /// Both target lists start empty rather than null.
    /// </summary>
    public List<long> TargetUserIds { get; set; } = new();
    public List<string> TargetDevices { get; set; } = new();

    /// <summary>
    /// Stays at DateTime.MinValue until a creation time is assigned.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.MinValue;

    /// <summary>Minutes before this rule's per-user last-fired stamp releases.</summary>
    public int CooldownMinutes { get; set; }

    /// <summary>Lifetime cap per user (0 = unlimited).</summary>
    public int MaxFiresPerUser { get; set; }

    /// <summary>Daily cap per user (0 = unlimited).</summary>
    public int MaxFiresPerDay { get; set; }

    /// <summary>
    /// Days before this rule removes itself from the rules list (0 = never).
    /// </summary>
    public int AutoDeleteAfterDays { get; set; }
}
