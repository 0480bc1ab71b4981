using System.Collections.Concurrent;
using System.Security.Cryptography;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Security;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace MidaRa.Configuration
{
    /// <summary>
    /// Manages configuration for the MidaRa plugin using file-based storage.
    /// Configuration is loaded once and cached in memory for optimal performance.
    /// </summary>
    public class MidaRaOptionsFileStore
    {
        /// <summary>Returned by API config GETs in place of committed secrets. On POST, this value means “unchanged”.</summary>
        public const string SecretMask = "********";

        private readonly ILogger _logger;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IFileSystem _fileSystem;
        private readonly string _configFilePath;
        private bool _isSaving;

        /// <summary>
        /// Gets the directory path where configuration files are stored.
        /// </summary>
        public string ConfigurationDirectoryPath => Path.GetDirectoryName(_configFilePath) ?? string.Empty;

        // Lock guarding the configuration cache
        private readonly object _lock = new object();

        // Stored secrets that could not be decrypted with this installation's key.
        private readonly ConcurrentDictionary<string, byte> _unreadableSecrets =
            new(StringComparer.Ordinal);

        // System ID for encryption and key derivation
        private readonly string? _systemId;

        // In-memory configuration cache (loaded once, saved when needed)
        private MidaRaConfig? _cachedConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="MidaRaOptionsFileStore"/> class.
        /// </summary>
        /// <param name="configFilePath">The path to the configuration file.</param>
        /// <param name="jsonSerializer">The JSON serializer.</param>
        /// <param name="fileSystem">The file system interface.</param>
        /// <param name="logger">The logger for diagnostic information.</param>
        /// <param name="systemId">The system ID for encryption and key derivation (optional).</param>
        public MidaRaOptionsFileStore(
            string configFilePath,
            IJsonSerializer jsonSerializer,
            IFileSystem fileSystem,
            ILogger logger,
            string? systemId = null)
        {
            _logger = logger;
            _jsonSerializer = jsonSerializer;
            _fileSystem = fileSystem;
            _configFilePath = configFilePath;
            _systemId = systemId;

            _logger.Debug(Log.ConfigFileLocation, _configFilePath);

            // Load configuration into memory immediately
            LoadConfigurationIntoMemory();
        }

        #region In-Memory Configuration Management

        /// <summary>
        /// Loads configuration into memory once on initialization.
        /// </summary>
        private void LoadConfigurationIntoMemory()
        {
            lock (_lock)
            {
                if (_cachedConfig != null)
                {
                    return; // Already loaded
                }

                if (_fileSystem.FileExists(_configFilePath))
                {
                    try
                    {
                        using (var stream = _fileSystem.OpenRead(_configFilePath))
                        {
                            _cachedConfig = _jsonSerializer.DeserializeFromStream<MidaRaConfig>(stream);
                        }

                        // Migrate legacy settings and encrypt plaintext secrets at rest.
                        if (_cachedConfig != null)
                        {
                            // This runs while LoadConfigurationIntoMemory still holds _lock. The
                            // save it may trigger re-enters the same lock on this thread, so a
                            // save can happen from within the constructor.
                            LockdownMigrationState();
                        }
                        else
                        {
                            // A file that deserializes to null falls back to defaults, and no
                            // migration runs.
                            _cachedConfig = new MidaRaConfig();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read or parse failure falls back to defaults. The next save then
                        // overwrites the file with those defaults plus the change.
                        _logger.ErrorException(Log.ConfigReadFailed, ex, _configFilePath);
                        _cachedConfig = new MidaRaConfig();
                    }
                }
                else
                {
                    _logger.Info(Log.NoConfigFileYet);
                    _cachedConfig = new MidaRaConfig();
                }
            }
        }

        /// <summary>
        /// Saves the in-memory configuration to disk (called explicitly when needed).
        /// </summary>
        private void SaveConfigurationToDisk()
        {
            lock (_lock)
            {
                // The lock is reentrant for the owning thread, so this flag only catches nested
                // saves on the same thread, such as a save reached from inside another save. A
                // nested call returns without writing.
                if (_isSaving)
                {
                    _logger.Debug(Log.SaveAlreadyRunning);
                    return;
                }

                try
                {
                    _isSaving = true;

                    // FileOpenMode.Create truncates any existing file before the new JSON is
                    // written, so the whole cached configuration is rewritten on every save, not
                    // just the changed section.
                    using (var stream = _fileSystem.GetFileStream(_configFilePath, FileOpenMode.Create, FileAccessMode.Write, FileShareMode.Read, false))
                    {
                        _jsonSerializer.SerializeToStream(_cachedConfig, stream, new JsonSerializerOptions
                        {
                            Indent = true,
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(Log.ConfigSaveFailed, ex, _configFilePath);
                    // Rethrown so Set* callers see the failure. The in-memory change they already
                    // made stays in the cache and is written by the next successful save.
                    throw;
                }
                finally
                {
                    // Reset even when the write fails, so later saves are not blocked.
                    _isSaving = false;
                }
            }
        }

        /// <summary>
        /// Migration run on load. General.TmdbApiKey is the sole TMDB source, so any key
        /// still carried by the legacy options structs is promoted into it and cleared.
        /// Seerr credentials still carried by the legacy LucidFlow options are folded into
        /// Seerr, and plaintext secrets are encrypted at rest. Saves only when something changed.
        /// </summary>
        private void LockdownMigrationState()
        {
            var config = _cachedConfig;
            if (config == null)
            {
                return;
            }

            // The non-short-circuit `|` is deliberate: both migrations must run even when the
            // first one reports a change. With `||` the LucidFlow migration would be skipped.
            var migrated =
                MigrateTmdbApiKeyIntoSharedOptions(config)
                | MigrateLegacyLucidFlowSecrets(config);
            var encrypted = EncryptPlaintextSecrets(config.General);
            encrypted |= EncryptPlaintextSecrets(config.Seerr);
            encrypted |= EncryptPlaintextSecrets(config.LucidFlow);
            encrypted |= EncryptPlaintextSecrets(config.LucidPush);

            if (migrated || encrypted)
            {
                // A failed save here must not fail the load. The migrated and encrypted values
                // stay in memory, and the info logs below still report them.
                try
                {
                    SaveConfigurationToDisk();
                }
                catch (Exception)
                {
                    // Already logged; the loaded configuration stays in memory and is saved with the next change.
                }
            }

            if (migrated)
            {
                _logger.Info(Log.LegacySettingsMigrated);
            }

            if (encrypted)
            {
                _logger.Info(Log.PlaintextSecretsEncrypted);
            }
        }

        /// <summary>
        /// Promotes a TMDB key still carried by LucidTop/SearchTmdb into General. General wins
        /// when it already holds a value. The legacy copies are cleared.
        /// </summary>
        /// <returns>True when a legacy key was actually found and promoted (caller saves).</returns>
        private static bool MigrateTmdbApiKeyIntoSharedOptions(MidaRaConfig config)
        {
            // Order matters: a LucidTop key beats a SearchTmdb key when both are set. An existing
            // General key beats either.
            var legacyKey = new[]
            {
                config.LucidTop?.TmdbApiKey,
                config.SearchTmdb?.TmdbApiKey,
            }.FirstOrDefault(k => !string.IsNullOrEmpty(k));

            if (legacyKey == null)
            {
                return false;
            }

            config.General ??= new MidaRaGeneralUI();
            if (string.IsNullOrEmpty(config.General.TmdbApiKey))
            {
                config.General.TmdbApiKey = legacyKey;
            }

            if (config.LucidTop != null)
            {
                config.LucidTop.TmdbApiKey = string.Empty;
            }

            if (config.SearchTmdb != null)
            {
                config.SearchTmdb.TmdbApiKey = string.Empty;
            }

            // Returns true even when General already had a key and nothing was promoted. The
            // legacy copies were still cleared, so a save is still needed.
            return true;
        }

        /// <summary>
        /// Folds the Seerr credentials carried in the legacy LucidFlow options into Seerr,
        /// then clears the copies.
        /// </summary>
        /// <returns>True when legacy values were found and migrated (caller saves).</returns>
        private static bool MigrateLegacyLucidFlowSecrets(MidaRaConfig config)
        {
            var lf = config.LucidFlow;
            // Either legacy field being non-empty triggers the fold. Values already in Seerr are
            // never overwritten.
            if (lf == null || (string.IsNullOrEmpty(lf.SeerrUrl) && string.IsNullOrEmpty(lf.SeerrApiKey)))
            {
                return false;
            }

            config.Seerr ??= new SeerrOptions();
            if (string.IsNullOrEmpty(config.Seerr.BaseUrl))
            {
                config.Seerr.BaseUrl = lf.SeerrUrl;
            }

            if (string.IsNullOrEmpty(config.Seerr.ApiKey))
            {
                config.Seerr.ApiKey = lf.SeerrApiKey;
            }

            lf.SeerrUrl = string.Empty;
            lf.SeerrApiKey = string.Empty;
            return true;
        }

        #endregion

        #region General Options Management

        /// <summary>
        /// Gets the general options from in-memory storage.
        /// </summary>
        public MidaRaGeneralUI GetGeneralOptions()
        {
            LoadConfigurationIntoMemory();
            // A new object with decrypted secrets, so callers cannot alter the cached ciphertext
            // through it.
            var general = _cachedConfig!.General;
            return new MidaRaGeneralUI
            {
                LicenseKey = DecryptStoredSecret(general.LicenseKey, Log.LicenseKeySetting),
                TmdbApiKey = DecryptStoredSecret(general.TmdbApiKey, Log.TmdbApiKeySetting),
                EnableLucidSearch = general.EnableLucidSearch,
                EnableLucidTop = general.EnableLucidTop,
                EnableLucidFlow = general.EnableLucidFlow,
                EnableLucidPush = general.EnableLucidPush,
            };
        }

        /// <summary>
        /// Sets and saves the general options to in-memory storage.
        /// </summary>
        public void SetGeneralOptions(MidaRaGeneralUI options)
        {
            LoadConfigurationIntoMemory();
            // Encrypts the caller's object in place before it becomes the cache. Afterwards the
            // caller holds ciphertext, or plaintext when no system ID is set.
            EncryptPlaintextSecrets(options);
            _cachedConfig!.General = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Encrypts any still-plaintext secrets on the given General options in place.
        /// LicenseKey and TmdbApiKey are the sole sources for their features.
        /// </summary>
        /// <returns>True when at least one secret was newly encrypted (caller saves).</returns>
        private bool EncryptPlaintextSecrets(MidaRaGeneralUI options)
        {
            if (options == null)
            {
                return false;
            }

            var anyChange = false;

            if (TryEncryptPlaintext(options.LicenseKey, Log.LicenseKeySetting, out var encryptedLicenseKey))
            {
                options.LicenseKey = encryptedLicenseKey;
                anyChange = true;
            }

            if (TryEncryptPlaintext(options.TmdbApiKey, Log.TmdbApiKeySetting, out var encryptedTmdb))
            {
                options.TmdbApiKey = encryptedTmdb;
                anyChange = true;
            }

            return anyChange;
        }

        /// <summary>
        /// The TMDB key used by search/catalog code. There is no feature fallback: each `MidaRa` instance has
        /// one TMDB key owner, so secondary features receive no independent key.
        /// </summary>
        private string GetResolvedTmdbApiKey()
        {
            LoadConfigurationIntoMemory();
            // Empty when the stored key is unreadable or no system ID is set.
            return DecryptStoredSecret(_cachedConfig!.General.TmdbApiKey, Log.TmdbApiKeySetting);
        }

        #endregion

        #region Module Options Management

        /// <summary>
        /// Gets the indexing options from in-memory storage.
        /// </summary>
        public MidaRaIndexingUI GetIndexingOptions()
        {
            LoadConfigurationIntoMemory();
            // A live reference: changes made through it alter the cache but are not saved until a
            // Set* call.
            return _cachedConfig!.Indexing;
        }

        /// <summary>
        /// Sets and saves the indexing options to in-memory storage.
        /// </summary>
        public void SetIndexingOptions(MidaRaIndexingUI options)
        {
            LoadConfigurationIntoMemory();
            _cachedConfig!.Indexing = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets the type filter options from in-memory storage.
        /// </summary>
        public MidaRaTypeFiltersUI GetTypeFiltersOptions()
        {
            LoadConfigurationIntoMemory();
            return _cachedConfig!.TypeFilters;
        }

        /// <summary>
        /// Sets and saves the type filter options to in-memory storage.
        /// </summary>
        public void SetTypeFiltersOptions(MidaRaTypeFiltersUI options)
        {
            LoadConfigurationIntoMemory();
            _cachedConfig!.TypeFilters = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets LucidSearch-only options (TMDB title translations).
        /// Returns the RESOLVED TMDB key: the master key lives in General only.
        /// </summary>
        public LucidSearchTmdbUI GetSearchTmdbOptions()
        {
            // Resolve once and pass the key into the projection.
            return GetSearchTmdbOptionsProjection(GetResolvedTmdbApiKey());
        }

        /// <summary>
        /// Takes the key as a parameter so the API path can pass empty and never expose it.
        /// </summary>
        private LucidSearchTmdbUI GetSearchTmdbOptionsProjection(string resolvedTmdbKey)
        {
            LoadConfigurationIntoMemory();
            var st = _cachedConfig!.SearchTmdb ?? new LucidSearchTmdbUI();

            return new LucidSearchTmdbUI
            {
                EnableTmdbTitles = st.EnableTmdbTitles,
                ExtraTranslationLanguages = st.ExtraTranslationLanguages,
                TmdbApiKey = resolvedTmdbKey,
            };
        }

        /// <summary>
        /// Sets and saves LucidSearch-only options (TMDB title translations).
        /// The TMDB key lives in General only and is not stored here.
        /// </summary>
        public void SetSearchTmdbOptions(LucidSearchTmdbUI options)
        {
            LoadConfigurationIntoMemory();

            // TMDB master key lives in General only; do not persist a parallel copy here.
            options.TmdbApiKey = string.Empty;

            _cachedConfig!.SearchTmdb = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets the Seerr options from in-memory storage.
        /// </summary>
        public SeerrOptions GetSeerrOptions()
        {
            LoadConfigurationIntoMemory();
            var seerr = _cachedConfig!.Seerr;
            return new SeerrOptions
            {
                BaseUrl = seerr.BaseUrl,
                Email = seerr.Email,
                Password = DecryptStoredSecret(seerr.Password, Log.SeerrPasswordSetting),
                ApiKey = DecryptStoredSecret(seerr.ApiKey, Log.SeerrApiKeySetting),
                MaxResults = seerr.MaxResults,
                HideItemsWithoutPoster = seerr.HideItemsWithoutPoster,
                Enabled = seerr.Enabled,
            };
        }

        /// <summary>
        /// Sets and saves the Seerr options to in-memory storage.
        /// </summary>
        public void SetSeerrOptions(SeerrOptions options)
        {
            LoadConfigurationIntoMemory();
            EncryptPlaintextSecrets(options);
            _cachedConfig!.Seerr = options;
            SaveConfigurationToDisk();
            // Skipped if the save throws.
            Plugin.Instance?.ReloadSeerrClient();
        }

        /// <summary>
        /// Gets the Seerr style options from in-memory storage.
        /// </summary>
        public SeerrStyleOptions GetSeerrStyleOptions()
        {
            LoadConfigurationIntoMemory();
            return _cachedConfig!.SeerrStyleOptions;
        }

        /// <summary>
        /// Sets and saves the Seerr style options to in-memory storage.
        /// </summary>
        public void SetSeerrStyleOptions(SeerrStyleOptions options)
        {
            LoadConfigurationIntoMemory();
            _cachedConfig!.SeerrStyleOptions = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets LucidTop General options. Returns only the LucidTop fields and the RESOLVED
        /// TMDB key.
        /// </summary>
        public LucidTopGeneralUI GetLucidTopOptions()
        {
            // Resolve once and pass the key into the projection.
            return GetLucidTopOptionsProjection(GetResolvedTmdbApiKey());
        }

        private LucidTopGeneralUI GetLucidTopOptionsProjection(string resolvedTmdbKey)
        {
            LoadConfigurationIntoMemory();
            var lt = _cachedConfig!.LucidTop;

            // Only return LucidTop fields, pass through TmdbApiKey from effective
            return new LucidTopGeneralUI
            {
                EnableTmdbPlaylists = lt.EnableTmdbPlaylists,
                TmdbApiKey = resolvedTmdbKey,
                TmdbLanguage = LanguageCodeHelper.NormalizeTmdbLanguage(lt.TmdbLanguage),
                TmdbMaxPages = lt.TmdbMaxPages,
                SkipDisabledUsers = lt.SkipDisabledUsers,
                SkipUsersWithoutPlayback = lt.SkipUsersWithoutPlayback,
                RecoGenreWeight = lt.RecoGenreWeight,
                RecoDirectorWeight = lt.RecoDirectorWeight,
                RecoActorWeight = lt.RecoActorWeight,
                RecoStudioWeight = lt.RecoStudioWeight,
                RecoTagWeight = lt.RecoTagWeight,
                RecoWriterWeight = lt.RecoWriterWeight,
                RecoProducerWeight = lt.RecoProducerWeight,
            };
        }

        /// <summary>
        /// Sets and saves LucidTop General options. The TMDB key lives in General only
        /// and is not stored here.
        /// </summary>
        public void SetLucidTopOptions(LucidTopGeneralUI options)
        {
            LoadConfigurationIntoMemory();

            // TMDB master key lives in General only; do not persist a parallel copy here.
            options.TmdbApiKey = string.Empty;

            _cachedConfig!.LucidTop = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets LucidFlow options from in-memory storage.
        /// </summary>
        public LucidFlowOptions GetLucidFlowOptions()
        {
            LoadConfigurationIntoMemory();
            var lf = _cachedConfig!.LucidFlow;

            var plainSecret = DecryptStoredSecret(lf.WebhookSecret, Log.WebhookSecretSetting);

            // Auto-generate webhook secret if empty (first admin access)
            if (string.IsNullOrEmpty(plainSecret))
            {
                // Generate a random 64-character hex string
                var bytes = new byte[32];
                // 32 random bytes become 64 uppercase hex characters.
                RandomNumberGenerator.Fill(bytes);
                plainSecret = Convert.ToHexString(bytes);

                // Persist the generated secret, encrypted at rest.
                lf.WebhookSecret = plainSecret;
                EncryptPlaintextSecrets(lf);
                SaveConfigurationToDisk();
                _logger.Info(Log.WebhookSecretGenerated);
            }

            // LucidFlow reads its Seerr credentials from the canonical Seerr options.
            var seerr = GetSeerrOptions();

            return new LucidFlowOptions
            {
                SeerrUrl = (seerr.BaseUrl ?? string.Empty).Trim().TrimEnd('/'),
                SeerrApiKey = seerr.ApiKey,
                WebhookSecret = plainSecret,
                RadarrServers = lf.RadarrServers,
                SonarrServers = lf.SonarrServers,
            };
        }

        /// <summary>
        /// Sets and saves LucidFlow options to in-memory storage.
        /// Seerr URL and API key live in Seerr options, not LucidFlow.
        /// </summary>
        public void SetLucidFlowOptions(LucidFlowOptions options)
        {
            LoadConfigurationIntoMemory();
            // Only these fields are copied, so any SeerrUrl or SeerrApiKey on the input is
            // dropped. Seerr credentials are owned by the Seerr options.
            var lf = new LucidFlowOptions
            {
                WebhookSecret = options.WebhookSecret,
                RadarrServers = options.RadarrServers,
                SonarrServers = options.SonarrServers,
            };

            EncryptPlaintextSecrets(lf);
            _cachedConfig!.LucidFlow = lf;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets LucidPush options from in-memory storage.
        /// </summary>
        public LucidPushOptions GetLucidPushOptions()
        {
            LoadConfigurationIntoMemory();
            var lp = _cachedConfig!.LucidPush;

            var plainApiKey = DecryptStoredSecret(lp.ApiKey, Log.LucidPushApiKeySetting);

            var result = new LucidPushOptions
            {
                ApiKey = plainApiKey,
                Rules = new List<Models.LucidPushRule>(lp.Rules),
            };

            // As with the webhook secret, an undecryptable key also reads as empty and is
            // regenerated.
            if (string.IsNullOrEmpty(result.ApiKey))
            {
                var bytes = new byte[32];
                RandomNumberGenerator.Fill(bytes);
                var generated = Convert.ToHexString(bytes);
                result.ApiKey = generated;
                // The cache receives a new object whose key is encrypted in place. The returned
                // result keeps the plaintext.
                SetLucidPushOptions(new LucidPushOptions { ApiKey = generated, Rules = new List<Models.LucidPushRule>(result.Rules) });
                _logger.Info(Log.LucidPushApiKeyGenerated);
            }

            return result;
        }

        /// <summary>
        /// Sets and saves LucidPush options to in-memory storage.
        /// </summary>
        public void SetLucidPushOptions(LucidPushOptions options)
        {
            LoadConfigurationIntoMemory();
            EncryptPlaintextSecrets(options);
            _cachedConfig!.LucidPush = options;
            SaveConfigurationToDisk();
        }

        /// <summary>
        /// Gets Home Sections options from in-memory storage.
        /// </summary>
        public Options.HomeSectionsOptions GetHomeSectionsOptions()
        {
            LoadConfigurationIntoMemory();
            return _cachedConfig!.HomeSections;
        }

        /// <summary>
        /// Sets and saves Home Sections options to in-memory storage.
        /// </summary>
        public void SetHomeSectionsOptions(Options.HomeSectionsOptions options)
        {
            LoadConfigurationIntoMemory();
            _cachedConfig!.HomeSections = options;
            SaveConfigurationToDisk();
        }

        #endregion

        #region API Configuration Management

        /// <summary>
        /// Clears the in-memory configuration cache.
        /// </summary>
        public void ClearCache()
        {
            lock (_lock)
            {
                // The next access reloads from disk and runs the load-time migration again.
                _cachedConfig = null;
            }
        }

        /// <summary>
        /// Gets the complete configuration for admin API access with sensitive fields masked.
        /// </summary>
        public MidaRaConfig GetConfigForApi()
        {
            LoadConfigurationIntoMemory();
            var source = _cachedConfig!;

            // The TMDB key is passed as empty into both projections, so it only appears, masked,
            // under General. Sections taken from source are live references to the cache. Reading
            // LucidFlow or LucidPush here can generate and persist a secret.
            return new MidaRaConfig
            {
                General = MaskGeneralSecrets(GetGeneralOptions()),
                Indexing = source.Indexing,
                TypeFilters = source.TypeFilters,
                SearchTmdb = GetSearchTmdbOptionsProjection(string.Empty),
                Seerr = MaskSeerrSecrets(GetSeerrOptions()),
                SeerrStyleOptions = source.SeerrStyleOptions,
                LucidTop = GetLucidTopOptionsProjection(string.Empty),
                LucidTopSections = source.LucidTopSections,
                LucidFlow = MaskLucidFlowSecrets(GetLucidFlowOptions()),
                LucidPush = MaskLucidPushSecrets(GetLucidPushOptions()),
                HomeSections = source.HomeSections,
            };
        }

        /// <summary>
        /// Saves the complete configuration from admin API. This bypasses the
        /// standard Options/Get/Set pattern and provides direct access to save all
        /// configuration sections at once.
        /// </summary>
        public void SaveConfig(MidaRaConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(Log.ConfigParameter);
            }

            // Restore "unchanged" (masked or empty) secrets, run the legacy migrations and
            // encrypt plaintext secrets before persisting.
            NormalizeOwnerFields(config);
            MigrateTmdbApiKeyIntoSharedOptions(config);
            MigrateLegacyLucidFlowSecrets(config);
            // NormalizeOwnerFields has already guaranteed that LucidTop is non-null here.
            config.LucidTop.TmdbLanguage = LanguageCodeHelper.NormalizeTmdbLanguage(config.LucidTop.TmdbLanguage);
            EncryptPlaintextSecrets(config.General);
            EncryptPlaintextSecrets(config.Seerr);
            EncryptPlaintextSecrets(config.LucidFlow);
            EncryptPlaintextSecrets(config.LucidPush);
            // Runs outside _lock, on the caller's object, before that object becomes the cache.
            MigrateVirtualSections(config);

            // Overwrite the entire cached config with the new config
            lock (_lock)
            {
                _cachedConfig = config;
                SaveConfigurationToDisk();
            }
        }

        /// <summary>
        /// Backward-compat migration: when LucidTopSections is present, map it onto HomeSections.
        /// Disable any HomeSections entry whose VirtualSectionType is absent from LucidTopSections.
        /// Runs on every SaveConfig.
        /// </summary>
        private void MigrateVirtualSections(MidaRaConfig config)
        {
            // Without LucidTopSections, HomeSections is left exactly as submitted.
            var topItems = config?.LucidTopSections?.Sections;
            if (topItems == null)
            {
                return;
            }

            // Ensure HomeSections exists.
            config!.HomeSections ??= new Options.HomeSectionsOptions();
            var homeSections = config.HomeSections;
            homeSections.Sections ??= new List<Options.VirtualSectionConfig>();

            var typesWithItems = new HashSet<MidaRa.Models.VirtualSectionType>();
            foreach (var item in topItems)
            {
                var t = MapType(item.Type);
                if (t.HasValue)
                {
                    typesWithItems.Add(t.Value);
                }
            }

            // Types without any item are switched off first. Listed types then get their Enabled
            // value from their item in the next loop.
            foreach (var cfg in homeSections.Sections)
            {
                if (!typesWithItems.Contains(cfg.Type))
                {
                    cfg.Enabled = false;
                }
            }

            var translatedTypes = new HashSet<MidaRa.Models.VirtualSectionType>();
            foreach (var item in topItems)
            {
                var vst = MapType(item.Type);
                if (vst is null)
                {
                    continue;
                }

                // Only the first item of each type is applied. Later duplicates of the same type
                // are ignored.
                if (!translatedTypes.Add(vst.Value))
                {
                    continue;
                }

                var existingCfg = homeSections.Sections.FirstOrDefault(c => c.Type == vst.Value);
                if (existingCfg is null)
                {
                    existingCfg = new Options.VirtualSectionConfig { Type = vst.Value };
                    homeSections.Sections.Add(existingCfg);
                }

                existingCfg.Enabled = item.Enabled;
                existingCfg.MaxItems = item.MaxItems;
                existingCfg.MediaTypeFilter = item.MediaFilter;
                existingCfg.InsertPosition = item.InsertPosition;
                // A blank display name keeps the existing one.
                if (!string.IsNullOrWhiteSpace(item.DisplayName))
                {
                    existingCfg.DisplayName = item.DisplayName;
                }
            }

            // Preserve the editor's Dashboard tab order by reordering the Sections list.
            // Sections whose type is not listed keep their relative order at the end.
            var dashboardOrder = topItems
                .Select(i => MapType(i.Type))
                .Where(t => t is not null)
                .Select(t => t!.Value)
                .Distinct()
                .ToList();
            // OrderBy is stable, so unlisted types keep their relative order at the end. Example:
            // order [B, A] applied to [A, C, B] gives [B, A, C].
            homeSections.Sections = homeSections.Sections
                .OrderBy(c => { var i = dashboardOrder.IndexOf(c.Type); return i >= 0 ? i : int.MaxValue; })
                .ToList();
        }

        #endregion

        #region Secret encryption at rest

        private bool EncryptPlaintextSecrets(SeerrOptions? options)
        {
            if (options == null)
            {
                return false;
            }

            var anyChange = false;
            if (TryEncryptPlaintext(options.Password, Log.SeerrPasswordSetting, out var encryptedPassword))
            {
                options.Password = encryptedPassword;
                anyChange = true;
            }

            if (TryEncryptPlaintext(options.ApiKey, Log.SeerrApiKeySetting, out var encryptedApiKey))
            {
                options.ApiKey = encryptedApiKey;
                anyChange = true;
            }

            return anyChange;
        }

        private bool EncryptPlaintextSecrets(LucidFlowOptions? options)
        {
            if (options == null)
            {
                return false;
            }

            if (TryEncryptPlaintext(options.WebhookSecret, Log.WebhookSecretSetting, out var encrypted))
            {
                options.WebhookSecret = encrypted;
                return true;
            }

            return false;
        }

        private bool EncryptPlaintextSecrets(LucidPushOptions? options)
        {
            if (options == null)
            {
                return false;
            }

            if (TryEncryptPlaintext(options.ApiKey, Log.LucidPushApiKeySetting, out var encrypted))
            {
                options.ApiKey = encrypted;
                return true;
            }

            return false;
        }

        private bool TryEncryptPlaintext(string? value, string secretName, out string ciphertext)
        {
            ciphertext = value ?? string.Empty;
            // Nothing is encrypted when the value is empty, already encrypted, or no system ID is
            // set. The out value is then the input, with null turned into empty.
            if (string.IsNullOrEmpty(value) || ConfigEncryption.IsEncrypted(value) || string.IsNullOrEmpty(_systemId))
            {
                return false;
            }

            try
            {
                var key = ConfigEncryption.DeriveKey(_systemId);
                ciphertext = ConfigEncryption.Encrypt(value, key);
                // A value that was just encrypted with this installation's key is readable, so the
                // unreadable flag is cleared.
                _unreadableSecrets.TryRemove(secretName, out _);
                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorException(Log.SecretEncryptFailed, ex, secretName);
                return false;
            }
        }

        /// <summary>Names of stored secrets that could not be decrypted with this installation's key.</summary>
        public IReadOnlyList<string> UnreadableSecrets =>
            _unreadableSecrets.Keys.OrderBy(static s => s, StringComparer.Ordinal).ToList();

        private string DecryptStoredSecret(string? value, string secretName)
        {
            // Plaintext passes through unchanged and counts as readable.
            if (!ConfigEncryption.IsEncrypted(value))
            {
                _unreadableSecrets.TryRemove(secretName, out _);
                return value ?? string.Empty;
            }

            if (string.IsNullOrEmpty(_systemId))
            {
                // The secret is flagged and read as empty. The log is throttled to once per hour
                // per secret name.
                _unreadableSecrets[secretName] = 0;
                if (LogThrottle.ShouldLog("secret.skip.no_systemid." + secretName, TimeSpan.FromHours(1)))
                {
                    _logger.Error(Log.SecretNeedsServerId, secretName);
                }

                return string.Empty;
            }

            try
            {
                var key = ConfigEncryption.DeriveKey(_systemId);
                var decrypted = ConfigEncryption.Decrypt(value, key);
                _unreadableSecrets.TryRemove(secretName, out _);
                return decrypted;
            }
            catch (Exception ex)
            {
                // Same handling for a key mismatch or corrupt ciphertext: flagged, logged at most
                // hourly, and read as empty.
                _unreadableSecrets[secretName] = 0;
                if (LogThrottle.ShouldLog("secret.unreadable." + secretName, TimeSpan.FromHours(1)))
                {
                    _logger.Warn(Log.SecretDecryptFailed, secretName, ex.Message);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Encrypts a plaintext secret for override storage in user-scope options. Public so
        /// per-feature option handlers that hold sensitive values (LicenseKey, TMDB key,
        /// Seerr ApiKey) can re-encrypt the effective value before persisting to the
        /// user-scope override file. Idempotent: for already-encrypted inputs returns the
        /// input unchanged. Returns the encrypted string on success, or the original value
        /// if encryption is impossible (no system ID, empty input, or encryption failure).
        /// </summary>
        public string EncryptForStorage(string? plaintext, string secretName)
        {
            // Already-encrypted input is returned unchanged, because TryEncryptPlaintext skips it.
            return TryEncryptPlaintext(plaintext, secretName, out var encrypted) ? encrypted : plaintext!;
        }

        /// <summary>
        /// Decrypts a stored secret value for in-process consumption. Tolerates legacy plaintext
        /// (returns as-is when not encrypted). Empty input returns empty. Symmetric counterpart
        /// to <see cref="EncryptForStorage"/>. Should be used by display-handlers that need the
        /// effective plaintext secret in memory but the resulting plaintext MUST NOT be persisted.
        /// </summary>
        public string DecryptFromStorage(string? storedValue, string secretName)
        {
            return DecryptStoredSecret(storedValue, secretName);
        }

        private void NormalizeOwnerFields(MidaRaConfig config)
        {
            // These getters return decrypted values, which PreserveSecret copies as plaintext and
            // SaveConfig re-encrypts. GetLucidFlowOptions and GetLucidPushOptions may generate and
            // save a new secret here, before the submitted config is applied.
            var general = GetGeneralOptions();
            var seerr = GetSeerrOptions();
            var searchTmdb = GetSearchTmdbOptions();
            var lucidFlow = GetLucidFlowOptions();
            var lucidPush = GetLucidPushOptions();
            // Captured before the `??=` below replaces null. Only a request without a SearchTmdb
            // section keeps the current title settings. A submitted section is taken as it is.
            var seedSearchFeatureTmdb = config.SearchTmdb == null;

            config.General ??= new MidaRaGeneralUI();
            config.Seerr ??= new SeerrOptions();
            config.LucidTop ??= new LucidTopGeneralUI();
            config.SearchTmdb ??= new LucidSearchTmdbUI();
            config.LucidFlow ??= new LucidFlowOptions();
            config.LucidPush ??= new LucidPushOptions();

            if (seedSearchFeatureTmdb)
            {
                config.SearchTmdb.EnableTmdbTitles = searchTmdb.EnableTmdbTitles;
                config.SearchTmdb.ExtraTranslationLanguages = searchTmdb.ExtraTranslationLanguages;
            }

            config.General.LicenseKey = PreserveSecret(config.General.LicenseKey, general.LicenseKey);
            config.General.TmdbApiKey = PreserveSecret(config.General.TmdbApiKey, general.TmdbApiKey);
            config.Seerr.Password = PreserveSecret(config.Seerr.Password, seerr.Password);
            config.Seerr.ApiKey = PreserveSecret(config.Seerr.ApiKey, seerr.ApiKey);
            config.LucidFlow.WebhookSecret = PreserveSecret(config.LucidFlow.WebhookSecret, lucidFlow.WebhookSecret);
            config.LucidPush.ApiKey = PreserveSecret(config.LucidPush.ApiKey, lucidPush.ApiKey);
        }

        private static string PreserveSecret(string? submitted, string existing)
        {
            // A null, empty, or exact-mask submission keeps the existing secret, so this path
            // cannot clear a secret. For example, "********" keeps the stored key, while "abc"
            // replaces it.
            return string.IsNullOrEmpty(submitted) || string.Equals(submitted, SecretMask, StringComparison.Ordinal)
                ? existing
                : submitted;
        }

        /// <summary>Response values are a mask marker, not the secret.</summary>
        private static string MaskSecret(string value)
        {
            // An unset secret stays empty rather than masked, so the UI can tell "not configured"
            // from "configured".
            return string.IsNullOrEmpty(value) ? string.Empty : SecretMask;
        }

        private static MidaRaGeneralUI MaskGeneralSecrets(MidaRaGeneralUI options)
        {
            return new MidaRaGeneralUI
            {
                LicenseKey = MaskSecret(options.LicenseKey),
                TmdbApiKey = MaskSecret(options.TmdbApiKey),
                EnableLucidSearch = options.EnableLucidSearch,
                EnableLucidTop = options.EnableLucidTop,
                EnableLucidFlow = options.EnableLucidFlow,
                EnableLucidPush = options.EnableLucidPush,
            };
        }

        private static SeerrOptions MaskSeerrSecrets(SeerrOptions options)
        {
            return new SeerrOptions
            {
                BaseUrl = options.BaseUrl,
                Email = options.Email,
                Password = MaskSecret(options.Password),
                ApiKey = MaskSecret(options.ApiKey),
                MaxResults = options.MaxResults,
                HideItemsWithoutPoster = options.HideItemsWithoutPoster,
                Enabled = options.Enabled,
            };
        }

        private static LucidFlowOptions MaskLucidFlowSecrets(LucidFlowOptions options)
        {
            return new LucidFlowOptions
            {
                WebhookSecret = MaskSecret(options.WebhookSecret),
                RadarrServers = options.RadarrServers, // Pass through the servers list
                SonarrServers = options.SonarrServers,
            };
        }

        private static LucidPushOptions MaskLucidPushSecrets(LucidPushOptions options)
        {
            return new LucidPushOptions
            {
                ApiKey = MaskSecret(options.ApiKey),
                Rules = options.Rules,
            };
        }

        /// <summary>
        /// Maps the UI's section-type selection to the internal vocabulary.
        /// null for <see cref="Configuration.Options.VirtualSectionTypeOption.Disabled"/>.
        /// </summary>
        internal static MidaRa.Models.VirtualSectionType? MapType(
            Configuration.Options.VirtualSectionTypeOption t)
        {
            // The cast maps by numeric value, so every member other than Disabled must share its
            // number with the same VirtualSectionType member.
            return t switch
            {
                Configuration.Options.VirtualSectionTypeOption.Disabled => null,
                _ => (MidaRa.Models.VirtualSectionType)t,
            };
        }

        #endregion
    }
}
