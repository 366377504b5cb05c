using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes {
    /// <summary>
    /// Licensed variant of an external object type application.
    /// </summary>
    /// <remarks>
    /// Please see <see cref="M:LicensedVaultApplication{LicenseContent}"/> for an example although the LicenseContent stays abstract.
    /// </remarks>
    public abstract class LicensedExternalObjectTypeApplication
        : LicensedVaultApplication<LicenseContentBase>
    {

        /// <summary>
        /// Replaces the configuration manager set by the base constructor with the
        /// external-object-type manager.
        /// </summary>
        protected LicensedExternalObjectTypeApplication()
            : base()
        {
            this.ConfigurationManager = new ExternalObjectTypeConfigurationManager(this);
        }

    }
}
