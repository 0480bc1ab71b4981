/*
 * Collects the fixed log texts and setting names used by MidaRaOptionsFileStore, as compile-time
 * constants. Entries with {0} or {1} are composite format strings, so the caller must pass as many
 * arguments as there are placeholders. The setting names use a Section.Property form to name the
 * secret a message refers to.
 */
namespace MidaRa.Configuration
{
    /// <summary>Log texts and secret names of <see cref="MidaRaOptionsFileStore"/>.</summary>
    internal static class Log
    {
        internal const string ConfigFileLocation = "MidaRa configuration file: {0}";
        internal const string ConfigReadFailed = "Could not read the MidaRa configuration from {0}; defaults are used";
        internal const string NoConfigFileYet = "No MidaRa configuration file yet; defaults are used";
        internal const string SaveAlreadyRunning = "A MidaRa configuration save is already running; skipped";
        internal const string ConfigSaveFailed = "Could not save the MidaRa configuration to {0}";
        internal const string LegacySettingsMigrated = "Legacy MidaRa settings migrated (TMDB key to General, Seerr credentials to Seerr)";
        internal const string PlaintextSecretsEncrypted = "Plain-text MidaRa secrets are now stored encrypted";
        internal const string WebhookSecretGenerated = "LucidFlow webhook secret generated";
        internal const string LucidPushApiKeyGenerated = "LucidPush API key generated";
        /// <summary>
        /// {0} takes the setting name, such as one of the *Setting constants below.
        /// </summary>
        internal const string SecretEncryptFailed = "Could not encrypt the setting {0}; it is kept unencrypted";
        internal const string SecretNeedsServerId = "The setting {0} is encrypted but the server id is unknown; it cannot be read";
        /// <summary>
        /// This text has two placeholders: the setting name and a detail shown in parentheses.
        /// </summary>
        internal const string SecretDecryptFailed = "The setting {0} could not be decrypted with this server's key ({1}); enter it again";
        /// <summary>
        /// These names are texts to print, not keys looked up in the file.
        /// </summary>
        internal const string LicenseKeySetting = "General.LicenseKey";
        internal const string TmdbApiKeySetting = "General.TmdbApiKey";
        internal const string SeerrPasswordSetting = "Seerr.Password";
        internal const string SeerrApiKeySetting = "Seerr.ApiKey";
        internal const string WebhookSecretSetting = "LucidFlow.WebhookSecret";
        internal const string LucidPushApiKeySetting = "LucidPush.ApiKey";
        internal const string ConfigParameter = "config";
    }
}
