namespace MidaRa.Services.Flow;

using LiteDB;
using MidaRa.Helpers;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// One classification the plugin sent to LucidScan (movie or TV). The History record the
/// classifier UI renders — the queue between LucidScan and Jellyfin carries none of it.
/// ServerId names the source by connection id; names resolve from configuration at render
/// time and fall back to the id when the source was removed since.
/// </summary>
public class ClassificationHistoryEntry
{
    public DateTime At { get; set; }

    public string Title { get; set; } = string.Empty;

    public string MediaType { get; set; } = string.Empty;

    public int ServerId { get; set; }

    public string ServerName { get; set; } = string.Empty;

    public string RootFolder { get; set; } = string.Empty;

    public bool AutoApproved { get; set; }
}

/// <summary>
/// LiteDB-backed classification History, capped at 100 records so the dashboard stays
/// fast. Lives in the plugin's own data folder, not Jellyfin's database.
/// </summary>
public class ClassificationHistoryStore : IDisposable
{
    private const int MaxEntries = 100;

    private readonly ILogger _logger;
    private readonly LiteDatabase _db;
    private readonly ILiteCollection<Record> _history;
    private readonly object _lock = new();
    private bool _disposed;

    public ClassificationHistoryStore(ILogger logger, string dataDir)
    {
        _logger = logger;

        Directory.CreateDirectory(dataDir);

        string path = Path.Combine(dataDir, "history.db");
        // Shared mode opens and releases the file per operation, so other LiteDatabase instances
        // on the same path can work alongside this one.
        _db = new LiteDatabase($"Filename={path};Connection=shared");
        _history = _db.GetCollection<Record>("history");
        // GetRecent sorts newest-first and Append prunes oldest-first, both on AtUtc, so this
        // index backs both queries.
        _history.EnsureIndex(r => r.AtUtc);

        // Runs after the collection and index exist, because the import inserts into them.
        MigrateFromJson(dataDir);
    }

    /// <summary>
    /// The retired store — a history.json blob in the data folder —
    /// migrates once into the LiteDB file above.
    /// </summary>
    private void MigrateFromJson(string dataDir)
    {
        string jsonPath = Path.Combine(dataDir, "history.json");

        try
        {
            if (!File.Exists(jsonPath))
            {
                return;
            }

            List<ClassificationHistoryEntry>? entries = JsonHelper.Deserialize<List<ClassificationHistoryEntry>>(File.ReadAllText(jsonPath));
            // A null or empty list imports nothing, but the file is still deleted below.
            if (entries is { Count: > 0 })
            {
                lock (_lock)
                {
                    _db.BeginTrans();

                    // The retired file was recorded oldest-first.
                    foreach (ClassificationHistoryEntry entry in entries.TakeLast(MaxEntries))
                    {
                        // With the file oldest-first, TakeLast keeps the newest entries up to the
                        // cap. For example, 250 stored entries import only the last 100.
                        _history.Insert(new Record
                        {
                            AtUtc = entry.At,
                            Title = entry.Title,
                            MediaType = entry.MediaType,
                            ServerId = entry.ServerId,
                            ServerName = entry.ServerName,
                            RootFolder = entry.RootFolder,
                            AutoApproved = entry.AutoApproved,
                        });
                    }

                    _db.Commit();
                }
            }

            // Reached only after the commit. Any exception before this point leaves the json file
            // in place, so the next start tries again.
            File.Delete(jsonPath);
            _logger.Info($"Migrated {entries?.Count ?? 0} monthly upload entries into the history database");
        }
        catch (Exception ex)
        {
            _logger.Warn("Monthly upload history migration failed: " + ex.Message + ", data in legacy json left untouched");
        }
    }

    public IReadOnlyList<ClassificationHistoryEntry> GetRecent(int limit = 20)
    {
        lock (_lock)
        {
            // A negative limit is clamped to 0 and returns an empty list. Stored records are
            // mapped to the render model, so Record never leaves the class.
            return _history
                .Query()
                .OrderByDescending(r => r.AtUtc)
                .Limit(Math.Max(0, limit))
                .ToList()
                .Select(r => new ClassificationHistoryEntry
                {
                    At = r.AtUtc,
                    Title = r.Title,
                    MediaType = r.MediaType,
                    ServerId = r.ServerId,
                    ServerName = r.ServerName,
                    RootFolder = r.RootFolder,
                    AutoApproved = r.AutoApproved,
                })
                .ToList();
        }
    }

    public void Append(ClassificationHistoryEntry entry)
    {
        if (entry is null)
        {
            return;
        }

        lock (_lock)
        {
            // The insert and the pruning commit together, so readers never see more than the cap
            // once the transaction ends.
            _db.BeginTrans();
            _history.Insert(new Record
            {
                AtUtc = entry.At,
                Title = entry.Title,
                MediaType = entry.MediaType,
                ServerId = entry.ServerId,
                ServerName = entry.ServerName,
                RootFolder = entry.RootFolder,
                AutoApproved = entry.AutoApproved,
            });

            // Pruning by AtUtc means the entry just inserted is itself deleted if it is older than
            // every stored one. For example, 100 stored plus 1 gives an overflow of 1, and the
            // single oldest record is removed.
            long overflow = _history.LongCount() - MaxEntries;
            if (overflow > 0)
            {
                foreach (Record old in _history.Query().OrderBy(r => r.AtUtc).Limit((int)overflow).ToList())
                {
                    _history.Delete(old.Id);
                }
            }

            _db.Commit();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _db.BeginTrans();
            _history.DeleteAll();
            _db.Commit();
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _db?.Dispose();
    }

    /// <summary>
    /// Storage schema — distinct from the render model above. Never returned to callers.
    /// </summary>
    private class Record
    {
        /// <summary>
        /// LiteDB maps the Id property to the document _id, so every record gets a fresh Guid key.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public DateTime AtUtc { get; set; }

        public string Title { get; set; } = string.Empty;

        public string MediaType { get; set; } = string.Empty;

        public int ServerId { get; set; }

        public string ServerName { get; set; } = string.Empty;

        public string RootFolder { get; set; } = string.Empty;

        public bool AutoApproved { get; set; }
    }
}
