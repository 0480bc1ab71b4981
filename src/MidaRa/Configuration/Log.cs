namespace MidaRa.Configuration
{
    /// <summary>Log texts and secret names of <see cref="MidaRaOptionsFileStore"/>.</summary>
    internal static class Log
    {
        internal const string _7abe11ef = "MidaRa configuration file: {0}";
        internal const string _f273b0dd = "Could not read the MidaRa configuration from {0}; defaults are used";
        internal const string _6120e907 = "No MidaRa configuration file yet; defaults are used";
        internal const string _0e337d78 = "A MidaRa configuration save is already running; skipped";
        internal const string _d23adfed = "Could not save the MidaRa configuration to {0}";
        internal const string _0f006f9d = "Legacy MidaRa settings migrated (TMDB key to General, Seerr credentials to Seerr)";
        internal const string _7574f68c = "Plain-text MidaRa secrets are now stored encrypted";
        internal const string _a4d4b92f = "LucidFlow webhook secret generated";
        internal const string _da7ab5d9 = "LucidPush API key generated";
        internal const string _ceb4c87c = "Could not encrypt the setting {0}; it is kept unencrypted";
        internal const string _5bded962 = "The setting {0} is encrypted but the server id is unknown; it cannot be read";
        internal const string _4686c229 = "The setting {0} could not be decrypted with this server's key ({1}); enter it again";
        internal const string _081f2b15 = "General.LicenseKey";
        internal const string _0a246144 = "General.TmdbApiKey";
        internal const string _c564a601 = "Seerr.Password";
        internal const string _19f38f41 = "Seerr.ApiKey";
        internal const string _27e286ce = "LucidFlow.WebhookSecret";
        internal const string _e30cbf26 = "LucidPush.ApiKey";
        internal const string _b7a2bb2c = "config";
    }
}
