/*
 * Serves as the plugin's root object. The constructor publishes Instance, opens the JSON options
 * store and starts the licence service, then builds the eager services and the Seerr client. The
 * search engine, update service and Seerr status tracker are created lazily under _lock.
 * Configuration reads go through the options store, whose cache is cleared when the file's write
 * time changes. Shutdown is gated on three conditions: no active references, the LucidPush entry
 * point disposed and the library entry point disposed. Whichever call meets them last disposes the
 * shared services, once.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Indexing;
using MidaRa.Models;
using MidaRa.Search;
using MidaRa.Services.Flow;
using MidaRa.Services.License;
using MidaRa.Services.LucidPush;
using MidaRa.Services.Recommendations;
using MidaRa.Services.Seerr;
using MidaRa.Services.Tmdb;
using MidaRa.Services.Update;
using MidaRa.Services.VirtualSections;

namespace MidaRa
{
    /// <summary>The MidaRa plug-in: owns the options store, the licence service and the shared services.</summary>
    public class Plugin : BasePlugin<MidaRaConfig>
    {
        /// <summary>
        /// Guards lazy creation of the search engine, update service and Seerr status tracker, and
        /// the swap of SeerrClient.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IApplicationPaths _applicationPaths;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IServerApplicationHost _appHost;
        private readonly ILogManager _logManager;
        private readonly MidaRaOptionsFileStore _store;
        private readonly string _configFilePath;
        private readonly string _dataDir;
        /// <summary>
        /// The file's last write time in UTC when last seen; DateTime.MinValue while no file
        /// exists.
        /// </summary>
        private DateTime _configFileTime;
        private UpdateService? _updateService;
        private SeerrStatusTracker? _seerrStatusTracker;
        private ISearchEngine? _searchEngine;
        private VirtualSectionDataStore? _virtualSectionDataStore;
        private LucidPushEngine? _lucidPushEngine;
        /// <summary>
        /// The Int32 header of the index file, or 0 when the file is missing or unreadable.
        /// </summary>
        private int _shardSchemaVersion;
        /// <summary>
        /// The count of in-flight users of the plugin; shutdown waits until it is zero.
        /// </summary>
        private int _activeReferences;
        private bool _pushEntryPointGone;
        private bool _libraryEntryPointGone;
        /// <summary>
        /// 0 or 1, flipped with Interlocked.Exchange so the disposal block runs only once.
        /// </summary>
        private int _shutDown;

        public Plugin(
            IApplicationPaths applicationPaths,
            IXmlSerializer xmlSerializer,
            ILogManager logManager,
            IJsonSerializer jsonSerializer,
            IFileSystem fileSystem,
            IServerApplicationHost appHost)
            : base(applicationPaths, xmlSerializer)
        {
            // Set first, so a later-constructed plugin replaces an earlier one as Instance.
            Instance = this;
            _applicationPaths = applicationPaths;
            _jsonSerializer = jsonSerializer;
            _appHost = appHost;
            _logManager = logManager;
            Logger = logManager.GetLogger("MidaRa");
            ServerId = appHost.SystemId;
            _dataDir = Path.Combine(applicationPaths.DataPath, "MidaRa");

            // Creates the configurations directory before the options store is given a path inside
            // it.
            Directory.CreateDirectory(applicationPaths.PluginConfigurationsPath);
            _configFilePath = Path.Combine(applicationPaths.PluginConfigurationsPath, "MidaRa.json");
            _store = new MidaRaOptionsFileStore(_configFilePath, jsonSerializer, fileSystem, GetLogger("MidaRa.Config"), ServerId);
            // Records the current write time, so the first RefreshConfigurationIfStale does not
            // clear a cache that was just loaded.
            _configFileTime = ConfigFileTime();

            // The licence key is read through a delegate, so each read sees the current General
            // options rather than the key at construction.
            LicenseManager = new LicenseService(
                new LicenseEnvironment(ServerId ?? string.Empty, _store.ConfigurationDirectoryPath, () => _store.GetGeneralOptions().LicenseKey),
                GetLogger("MidaRa.License"));
            LicenseManager.Start();

            FlowSeerrService = new FlowSeerrService(logManager);
            ClassificationService = new ClassificationService(logManager);
            ClassificationHistoryStore = new ClassificationHistoryStore(GetLogger("LucidFlow"), Path.Combine(_dataDir, "LucidFlow"));
            TmdbApiService = new TmdbApiService(GetLogger("MidaRa.Tmdb"));
            TmdbTitleResolver = new TmdbTitleResolver(GetLogger("MidaRa.TmdbTitles"));
            // Runs after _store exists, because it reads the Seerr options from the store.
            ReloadSeerrClient();

            Logger.Info("MidaRa {0} loaded", Version);
        }

        public static Plugin? Instance { get; private set; }

        public override Guid Id => new Guid("93bd698a-6372-44cb-96f5-df9f27eb608d");

        public override string Name => "MidaRa";

        public override string Description => "Search, home rows, Seerr requests, LucidFlow and LucidPush for Emby.";

        public string? ServerId { get; }

        public ILogger Logger { get; }

        public ILibraryManager? LibraryManager { get; set; }

        public LicenseService? LicenseManager { get; }

        public PluginUpdateInfo? CachedUpdateInfo { get; set; }

        public SeerrClient? SeerrClient { get; private set; }

        public FlowSeerrService? FlowSeerrService { get; }

        public ClassificationService? ClassificationService { get; }

        public ClassificationHistoryStore? ClassificationHistoryStore { get; }

        public TmdbApiService? TmdbApiService { get; }

        public TmdbTitleResolver TmdbTitleResolver { get; }

        public RecommendationEngine? RecommendationEngine { get; private set; }

        public VirtualSectionDataStore? VirtualSectionDataStore => _virtualSectionDataStore;

        public LucidPushEngine? LucidPushEngine => _lucidPushEngine;

        /// <summary>The search engine, built and loaded on first access.</summary>
        public ISearchEngine SearchEngine
        {
            get
            {
                lock (_lock)
                {
                    // The first access constructs the engine, which reads the index from disk
                    // while _lock is held; later calls return the same instance until
                    // OnLibraryChangedEntryPointDisposed clears it.
                    return _searchEngine ??= new SearchEngineManager(GetLogger("MidaRa.Search"), Path.Combine(_dataDir, "index"));
                }
            }
        }

        /// <summary>The search engine if it has been built; never builds it.</summary>
        public ISearchEngine? LoadedSearchEngine => _searchEngine;

        /// <summary>
        /// Served by the options store instead of the base class's stored configuration.
        /// </summary>
        public override MidaRaConfig Configuration => _store.GetConfigForApi();

        /// <summary>
        /// Throws InvalidCastException for any type other than MidaRaConfig.
        /// </summary>
        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            _store.SaveConfig((MidaRaConfig)configuration);
            // Rebuilds the Seerr client from the new options, then records the new write time so
            // the plugin's own save is not later taken for an outside edit.
            ReloadSeerrClient();
            _configFileTime = ConfigFileTime();
        }

        public ILogger GetLogger(string name) => _logManager.GetLogger(name);

        /// <summary>
        /// Any resolve exception becomes null, so callers must check for null.
        /// </summary>
        public T? Resolve<T>() where T : class
        {
            try
            {
                return _appHost.Resolve<T>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public MidaRaOptionsFileStore GetOptionsStore() => _store;

        public MidaRaGeneralUI GetGeneralOptions() => _store.GetGeneralOptions();

        public MidaRaIndexingUI GetIndexingOptions() => _store.GetIndexingOptions();

        public MidaRaTypeFiltersUI GetTypeFiltersOptions() => _store.GetTypeFiltersOptions();

        public LucidSearchTmdbUI GetSearchTmdbOptions() => _store.GetSearchTmdbOptions();

        public SeerrOptions GetSeerrOptions() => _store.GetSeerrOptions();

        public SeerrStyleOptions GetSeerrStyleOptions() => _store.GetSeerrStyleOptions();

        /// <summary>Reloads the options when the file changed on disk since it was last seen.</summary>
        public void RefreshConfigurationIfStale()
        {
            // A missing file gives MinValue, so deleting the file also counts as a change.
            var time = ConfigFileTime();
            if (time != _configFileTime)
            {
                _configFileTime = time;
                // Clears the store's cache and does not reload immediately.
                _store.ClearCache();
            }
        }

        public UpdateService? GetUpdateService()
        {
            lock (_lock)
            {
                return _updateService ??= new UpdateService(_appHost, _jsonSerializer, _applicationPaths, GetLogger("MidaRa.Update"));
            }
        }

        public SeerrStatusTracker? GetSeerrStatusTracker()
        {
            lock (_lock)
            {
                try
                {
                    // On failure the field stays null, so the next call tries again, and the error
                    // is logged at most once every 10 minutes.
                    return _seerrStatusTracker ??= new SeerrStatusTracker(GetLogger("Seerr"), _dataDir);
                }
                catch (Exception ex)
                {
                    if (LogThrottle.ShouldLog("plugin.seerr-status-tracker"))
                    {
                        Logger.ErrorException("The Seerr status tracker could not be opened", ex);
                    }

                    return null;
                }
            }
        }

        /// <summary>Builds the Seerr client from the Seerr options, swaps it in and disposes the old one.</summary>
        public void ReloadSeerrClient()
        {
            var options = GetSeerrOptions();
            SeerrClient? client = null;
            // A client is built only when Seerr is enabled and all four values are non-empty;
            // otherwise null replaces the current client, so disabling Seerr drops it.
            if (options.Enabled
                && !string.IsNullOrEmpty(options.BaseUrl) && !string.IsNullOrEmpty(options.Email)
                && !string.IsNullOrEmpty(options.Password) && !string.IsNullOrEmpty(options.ApiKey))
            {
                try
                {
                    client = new SeerrClient(options.BaseUrl, options.Email, options.Password, options.ApiKey, GetLogger("Seerr"));
                }
                catch (Exception ex)
                {
                    // A constructor failure is logged and the client stays null.
                    Logger.ErrorException("The Seerr client could not be created", ex);
                }
            }

            SeerrClient? old;
            // The swap happens under the lock, but the old client is disposed after leaving it, so
            // disposal does not hold up other lock users.
            lock (_lock)
            {
                old = SeerrClient;
                SeerrClient = client;
            }

            old?.Dispose();
        }

        /// <summary>Keeps the first store handed in; a later one is disposed.</summary>
        public void SetVirtualSectionDataStore(VirtualSectionDataStore store)
        {
            // CompareExchange installs the store only if none is set and returns the previous
            // value; passing the already-kept instance again disposes nothing.
            var kept = Interlocked.CompareExchange(ref _virtualSectionDataStore, store, null);
            if (kept != null && kept != store)
            {
                store.Dispose();
            }
        }

        /// <summary>
        /// Plain replacement: a previous engine is not disposed.
        /// </summary>
        public void SetRecommendationEngine(RecommendationEngine engine) => RecommendationEngine = engine;

        /// <summary>Keeps the first engine handed in; a later one is disposed.</summary>
        public void SetLucidPushEngine(LucidPushEngine engine)
        {
            var kept = Interlocked.CompareExchange(ref _lucidPushEngine, engine, null);
            if (kept != null && kept != engine)
            {
                engine.Dispose();
            }
        }

        /// <summary>Reads the search index file's format header; builds nothing.</summary>
        public void RefreshShardSchemaVersionCache()
        {
            // Lives under _dataDir/index, the same directory SearchEngine uses.
            var file = Path.Combine(_dataDir, "index", Resources.StringConstants.MetadataCacheFileName());
            try
            {
                if (!File.Exists(file))
                {
                    _shardSchemaVersion = 0;
                    return;
                }

                using var reader = new BinaryReader(File.OpenRead(file));
                // BinaryReader reads little-endian; a file shorter than 4 bytes throws
                // EndOfStreamException, which the catch turns into 0.
                _shardSchemaVersion = reader.ReadInt32();
            }
            catch (Exception ex)
            {
                _shardSchemaVersion = 0;
                Logger.Debug("The search index header could not be read: {0}", ex.Message);
            }
        }

        public void IncrementActiveReferences() => Interlocked.Increment(ref _activeReferences);

        /// <summary>
        /// The decrement comes before the check, so the last release can trigger shutdown here.
        /// </summary>
        public void DecrementActiveReferences()
        {
            Interlocked.Decrement(ref _activeReferences);
            CheckShutdown();
        }

        /// <summary>The LucidPush entry point is gone: its engine is disposed.</summary>
        public void OnLucidPushEntryPointDisposed()
        {
            // Exchanging to null before disposing means only one caller gets the engine to
            // dispose.
            Interlocked.Exchange(ref _lucidPushEngine, null)?.Dispose();
            _pushEntryPointGone = true;
            CheckShutdown();
        }

        /// <summary>The search entry point is gone: the engine is saved and dropped.</summary>
        public void OnLibraryChangedEntryPointDisposed()
        {
            ISearchEngine? engine;
            // Takes and clears the engine under the lock; a later SearchEngine access would build
            // a new one.
            lock (_lock)
            {
                engine = _searchEngine;
                _searchEngine = null;
            }

            if (engine != null)
            {
                try
                {
                    // Blocks until the save finishes, so the index is written before the engine is
                    // disposed.
                    engine.ForceSaveToDiskAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("The search index could not be saved", ex);
                }

                (engine as IDisposable)?.Dispose();
                // LibraryManager is cleared only when an engine existed.
                LibraryManager = null;
            }

            _libraryEntryPointGone = true;
            CheckShutdown();
        }

        private void CheckShutdown()
        {
            // Leaves unless the reference count is zero and both entry points are gone; the
            // Exchange then lets only the first caller past.
            if (Volatile.Read(ref _activeReferences) > 0 || !_pushEntryPointGone || !_libraryEntryPointGone
                || Interlocked.Exchange(ref _shutDown, 1) == 1)
            {
                return;
            }

            // The search engine and LucidPush engine are absent here; their entry-point callbacks
            // dispose them. Null entries are skipped by the as-cast.
            object?[] shared =
            {
                _virtualSectionDataStore, _seerrStatusTracker, SeerrClient,
                FlowSeerrService, ClassificationService, ClassificationHistoryStore,
                _updateService, TmdbApiService, LicenseManager,
            };
            foreach (var service in shared)
            {
                try
                {
                    (service as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    // service is non-null here, because Dispose was only called on a non-null
                    // value.
                    Logger.ErrorException("Could not dispose {0}", ex, service!.GetType().Name);
                }
            }

            Logger.Info("MidaRa shut down");
        }

        /// <summary>
        /// MinValue stands for no file, so creating the file later registers as a change.
        /// </summary>
        private DateTime ConfigFileTime() =>
            File.Exists(_configFilePath) ? File.GetLastWriteTimeUtc(_configFilePath) : DateTime.MinValue;
    }
}
