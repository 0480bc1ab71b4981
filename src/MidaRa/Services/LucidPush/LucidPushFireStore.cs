using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LiteDB;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.LucidPush;

/// <summary>
/// LucidPush's crash-safe operational state: per-(rule,user) cooldown / fire-cap counters,
/// per-rule daily send counters, and the bounded log of recent deliveries the LucidPush
/// panel shows. Every read-modify-write runs inside a LiteDB transaction
/// (BeginTrans..Commit, rollback on exception).
///
/// State is persisted to a LiteDB file in the given directory, held open for the
/// lifetime of this object.
/// </summary>
public class LucidPushFireStore : IDisposable
{
    /// <summary>
    /// Every timestamp, cooldown comparison and day key comes from _utcNow, so an injected clock
    /// controls all time-based behaviour.
    /// </summary>
    private readonly ILogger _logger;
    private readonly LiteDatabase? _db;
    private readonly ILiteCollection<FireDoc>? _fires;
    private readonly ILiteCollection<DayCountDoc>? _dayCounts;
    private readonly object _lock = new();
    private readonly Func<DateTime> _utcNow;
    private readonly int _maxHistoryEntries;
    private bool _disposed;

    internal const int DefaultMaxHistoryEntries = 1000;

    public LucidPushFireStore(ILogger logger, string directoryPath)
        : this(logger, directoryPath, () => DateTime.UtcNow, DefaultMaxHistoryEntries) { }

    internal LucidPushFireStore(ILogger logger, string directoryPath, Func<DateTime> utcNow, int maxHistoryEntries = DefaultMaxHistoryEntries)
    {
        _logger = logger;
        _utcNow = utcNow;
        _maxHistoryEntries = maxHistoryEntries;

        Directory.CreateDirectory(directoryPath);
        var dbPath = Path.Combine(directoryPath, LucidPushDefinitions.FileName);

        var mapper = new BsonMapper();
        // Stored DateTimes are converted to UTC when read back, so LastFiredUtc and AtUtc compare
        // consistently with the UTC clock in the cooldown subtraction.
        mapper.RegisterType<DateTime>(
            dt => new BsonValue(dt),
            bson => bson.AsDateTime.ToUniversalTime());

        // Direct mode keeps one open handle on the file for the object's lifetime; Dispose
        // releases it.
        _db = new LiteDatabase($"Filename={dbPath};Connection=direct", mapper);
        _fires = _db.GetCollection<FireDoc>(LucidPushDefinitions.CollectionFires, BsonAutoId.ObjectId);
        _dayCounts = _db.GetCollection<DayCountDoc>(LucidPushDefinitions.CollectionDayCounts, BsonAutoId.ObjectId);
        // The RuleId indexes back the DeleteMany filters in DeleteRuleData.
        _fires.EnsureIndex(f => f.RuleId);
        _dayCounts.EnsureIndex(f => f.RuleId);

        // History collection lives on the same database file. AtUtc is what
        // GetHistoryPage sorts on, so it gets its own index.
        History.EnsureIndex(h => h.AtUtc);
    }

    /// <summary>
    /// Composite document Id; for example ("r1", "u7") becomes "r1|u7". Fire docs use the user key
    /// as the second part, and day-count docs use the day string.
    /// </summary>
    private static string BuildId(string ruleId, string key) => ruleId + "|" + key;

    private ILiteCollection<HistoryDoc> History => _db!.GetCollection<HistoryDoc>(LucidPushDefinitions.CollectionHistory, BsonAutoId.ObjectId);

    /// <summary>Records a completed delivery in the LucidPush panel's history, trimming
    /// the oldest entries past the cap.</summary>
    public void RecordDelivery(
        string ruleId, string ruleName,
        long userInternalId, string userName,
        string title, int sessionCount)
    {
        lock (_lock)
        {
            _db!.BeginTrans();
            try
            {
                History.Insert(new HistoryDoc
                {
                    AtUtc = _utcNow(),
                    RuleId = ruleId,
                    RuleName = ruleName,
                    UserInternalId = userInternalId,
                    UserName = userName,
                    Title = title,
                    SessionCount = sessionCount,
                });

                // Usually 1 right after an insert once the cap is reached. With a cap of 1000 and
                // 1003 rows, the 3 oldest are removed.
                var excess = History.Count() - _maxHistoryEntries;
                if (excess > 0)
                {
                    // Only the oldest excess entries are fetched and deleted.
                    foreach (var doomed in History.Query().OrderBy(h => h.AtUtc).Limit(excess).ToList())
                    {
                        History.Delete(doomed.Id);
                    }
                }

                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// One page of the delivery history: the total entry count (before paging) plus
    /// the page slice, newest first. OrderByDescending + Skip + Limit lets LiteDB do
    /// the paging.
    /// </summary>
    public (long Total, List<HistoryDoc> Items) GetHistoryPage(int skip, int take)
    {
        lock (_lock)
        {
            // Total and page are read under the same lock, so no write through this object can
            // land between them.
            var total = History.LongCount();
            var items = History.Query()
                .OrderByDescending(h => h.AtUtc)
                .Skip(skip)
                .Limit(take)
                .ToList();
            return (total, items);
        }
    }

    /// <summary>Clears the history log.</summary>
    public void ClearHistory()
    {
        lock (_lock)
        {
            _db!.BeginTrans();
            History.DeleteAll();
            _db.Commit();
        }
    }

    // -------------------------------------------------------------------
    // Enforcement state. Each operation is a LiteDB transaction (BeginTrans..Commit,
    // rollback on exception); `_lock` serializes callers of this object around it.
    // -------------------------------------------------------------------

    private class FireDoc
    {
        public string Id { get; set; } = string.Empty;
        public string RuleId { get; set; } = string.Empty;
        public string UserKey { get; set; } = string.Empty;
        public int Count { get; set; }
        public DateTime LastFiredUtc { get; set; }
    }

    private class DayCountDoc
    {
        public string Id { get; set; } = string.Empty;
        public string RuleId { get; set; } = string.Empty;
        public string Day { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>One row in LucidPush's in-panel delivery history, stored in the same
    /// database file as the fire counters.</summary>
    public class HistoryDoc
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime AtUtc { get; set; }
        public string RuleId { get; set; } = string.Empty;
        public string RuleName { get; set; } = string.Empty;
        public long UserInternalId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public int SessionCount { get; set; }
    }

    /// <summary>
    /// Transactionally checks the per-(rule,user) fire-cap/cooldown and, only if it
    /// passes, reserves a fire: increments the count, stamps LastFiredUtc = now.
    ///
    /// Returns <c>false</c> (nothing written) when <paramref name="maxFiresPerUser"/>
    /// is &gt; 0 and the user has already reached it; or when
    /// <paramref name="cooldownMinutes"/> is &gt; 0 and the last fire was within the
    /// window (now - LastFiredUtc &lt; cooldown). Otherwise returns <c>true</c> and
    /// <paramref name="previousLastFiredUtc"/> carries the LastFiredUtc that was
    /// replaced, so a caller that ends up recording no delivery can undo the
    /// reservation with <see cref="RefundFire"/>.
    ///
    /// When <paramref name="maxFiresPerUser"/> is &lt;=0 or <paramref name="cooldownMinutes"/>
    /// is &lt;=0, that limit is not enforced.
    /// </summary>
    public bool TryReserveFire(string ruleId, string userKey, int cooldownMinutes, int maxFiresPerUser, out DateTime previousLastFiredUtc)
    {
        // Captured once so the cooldown test and the new LastFiredUtc stamp use the same instant.
        var now = _utcNow();
        // Defined on every path. MinValue also serves as the "never fired" marker that the
        // cooldown check skips.
        previousLastFiredUtc = DateTime.MinValue;
        lock (_lock)
        {
            _db!.BeginTrans();
            try
            {
                var current = _fires!.FindById(BuildId(ruleId, userKey));

                // A user with no doc yet is never capped; their first reservation creates the doc
                // with Count 1.
                if (maxFiresPerUser > 0 && current != null && current.Count >= maxFiresPerUser)
                {
                    // Reject paths roll back the opened transaction, so nothing is written.
                    _db.Rollback();
                    return false;
                }

                if (cooldownMinutes > 0 && current != null)
                {
                    var lastFired = current.LastFiredUtc;
                    // With a 60-minute cooldown, a fire 45 minutes ago is rejected, while one
                    // exactly 60 minutes ago passes. MinValue, left by refunding a first fire,
                    // skips the check.
                    if (lastFired != DateTime.MinValue && (now - lastFired) < TimeSpan.FromMinutes(cooldownMinutes))
                    {
                        _db.Rollback();
                        return false;
                    }
                }

                previousLastFiredUtc = current?.LastFiredUtc ?? DateTime.MinValue;

                var doc = current ?? new FireDoc { Id = BuildId(ruleId, userKey), RuleId = ruleId, UserKey = userKey };
                doc.Count++;
                doc.LastFiredUtc = now;
                _fires.Upsert(doc);
                _db.Commit();
                return true;
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Transactionally undoes a reservation made by <see cref="TryReserveFire"/>.
    /// Decrements the count (floored at 0) and restores <paramref name="previousLastFiredUtc"/>
    /// — the LastFiredUtc TryReserveFire replaced — so the cooldown is not consumed by an
    /// attempt that fired nobody.
    /// </summary>
    public void RefundFire(string ruleId, string userKey, DateTime previousLastFiredUtc)
    {
        lock (_lock)
        {
            _db!.BeginTrans();
            try
            {
                var doc = _fires!.FindById(BuildId(ruleId, userKey));
                // If the doc was removed in the meantime (for example by DeleteRuleData), the
                // refund does nothing but still commits.
                if (doc != null)
                {
                    doc.Count = Math.Max(0, doc.Count - 1);
                    // Restoring MinValue after a refunded first fire returns the user to the
                    // "never fired" state for cooldown purposes.
                    doc.LastFiredUtc = previousLastFiredUtc;
                    _fires.Upsert(doc);
                }
                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Transactionally checks the per-rule daily delivery cap (keyed on the date of the
    /// store's UTC clock) and, only if it passes, reserves a delivery: increments today's count.
    ///
    /// Returns <c>false</c> (nothing written) when <paramref name="maxSendsPerDay"/> is &gt; 0
    /// and today's count has already reached it. When <paramref name="maxSendsPerDay"/> is &lt;=0
    /// the cap is not enforced.
    ///
    /// <paramref name="day"/> carries the date key used, so a caller that ends up undoing the
    /// reservation can pass the exact same key to <see cref="RefundDailySend"/>; it is set on
    /// both the success and the cap-hit return paths.
    /// </summary>
    public bool TryReserveDailySend(string ruleId, int maxSendsPerDay, out string day)
    {
        var now = _utcNow();
        // The invariant culture keeps the key format independent of the server's culture;
        // RefundDailySend must receive this exact string.
        day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            _db!.BeginTrans();
            try
            {
                // A new doc exists only in memory until the Upsert; the cap-hit path never
                // persists it.
                var current = _dayCounts!.FindById(BuildId(ruleId, day)) ?? new DayCountDoc { Id = BuildId(ruleId, day), RuleId = ruleId, Day = day };

                // With a cap of 5, a count of 5 is rejected, while a count of 4 passes and becomes
                // 5.
                if (maxSendsPerDay > 0 && current.Count >= maxSendsPerDay)
                {
                    _db.Rollback();
                    return false;
                }

                current.Count++;
                _dayCounts.Upsert(current);
                _db.Commit();
                return true;
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Transactionally undoes a <see cref="TryReserveDailySend"/> reservation. Decrements the
    /// count, floored at 0 — keyed by <paramref name="day"/> (the exact key handed back by
    /// TryReserveDailySend), not recomputed, so it refunds the same day the reservation hit
    /// even if the date has since rolled over.
    /// </summary>
    public void RefundDailySend(string ruleId, string day)
    {
        lock (_lock)
        {
            _db!.BeginTrans();
            try
            {
                var current = _dayCounts!.FindById(BuildId(ruleId, day));
                if (current != null)
                {
                    // The floor keeps a refund with no matching reservation from going below 0.
                    current.Count = Math.Max(0, current.Count - 1);
                    _dayCounts.Upsert(current);
                }
                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Removes every fire and daily-count doc belonging to <paramref name="ruleId"/>, so a
    /// deleted rule's state does not linger.
    /// </summary>
    public void DeleteRuleData(string ruleId)
    {
        lock (_lock)
        {
            _db!.BeginTrans();
            // Only enforcement state is removed; history rows for the rule are kept.
            _fires!.DeleteMany(f => f.RuleId == ruleId);
            _dayCounts!.DeleteMany(f => f.RuleId == ruleId);
            _db.Commit();
            _logger.Info("[LucidPush] Fire store: deleted state for rule");
        }
    }

    /// <summary>No-op — every write is already committed to the LiteDB file.</summary>
    public void Flush()
    {
    }

    /// <summary>Closes the LiteDB instance.</summary>
    public void Dispose()
    {
        // Repeated Dispose calls close the database only once.
        if (_disposed) return;
        _disposed = true;
        _db?.Dispose();
    }
}
