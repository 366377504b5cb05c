using SolviVio.Configuration.Logging.NLog.Resources;
using SolviVio.Configuration.Resources;
using System.Resources;

namespace SolviVio.Configuration.Logging.NLog.Resources
{
    /// <summary>
    /// An attribute used to mark classes which use configuration resources from SolviVio.Configuration.Logging.NLog.dll.
    /// </summary>
    public class UsesNLogResourceManagerAttribute : ResourceManagerProviderAttribute
    {
        /// <inheritdoc />
        public override ResourceManager ResourceManager
        {
            // Configuration text for this assembly is resolved through its own resource set rather
            // than through the shared configuration resources.
            get => ConfigurationText.ResourceManager;
        }
    }
}
