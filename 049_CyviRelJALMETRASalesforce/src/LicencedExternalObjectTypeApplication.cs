/*
 * Abstract licensed vault application base whose constructor installs an
 * ExternalObjectTypeConfigurationManager, bound to the new instance, as its configuration manager.
 */
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration;

namespace CyviRel.JALMETRA.Salesforce
{
    /// <summary>
    /// The base class for this application.
    /// </summary>
    public abstract class LicencedExternalObjectTypeApplication : LicensedVaultApplication<LicenseContentBase>
    {
        protected LicencedExternalObjectTypeApplication() : base()
        {
            ConfigurationManager = new ExternalObjectTypeConfigurationManager(this);
        }
    }
}
