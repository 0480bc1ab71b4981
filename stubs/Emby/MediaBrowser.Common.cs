// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string DataPath { get; }
        string PluginsPath { get; }
        string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Common.Plugins
{
    using MediaBrowser.Common.Configuration;

    public abstract class BasePlugin<TConfigurationType> where TConfigurationType : BasePluginConfiguration, new()
    {
        private TConfigurationType _configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            ApplicationPaths = applicationPaths;
            XmlSerializer = xmlSerializer;
        }

        protected IApplicationPaths ApplicationPaths { get; }
        protected IXmlSerializer XmlSerializer { get; }
        public abstract string Name { get; }
        public virtual string Description => string.Empty;
        public virtual Guid Id { get; } = Guid.Empty;
        public Version Version => GetType().Assembly.GetName().Version;
        public string AssemblyFilePath => GetType().Assembly.Location;
        public Type ConfigurationType => typeof(TConfigurationType);
        /// <summary>
        /// Here Configuration starts as a new default object on first read, and UpdateConfiguration
        /// only keeps the given object in memory; Emby loads the configuration from the plug-in's
        /// XML file and saves it there on update.
        /// </summary>
        public virtual TConfigurationType Configuration => _configuration ??= new TConfigurationType();
        public virtual void UpdateConfiguration(BasePluginConfiguration configuration) => _configuration = (TConfigurationType)configuration;
    }
}

namespace MediaBrowser.Common.Extensions
{
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException() { }
        public ResourceNotFoundException(string message) : base(message) { }
    }
}

namespace MediaBrowser.Common.Net
{
    public static class HttpHeaders { }
}
