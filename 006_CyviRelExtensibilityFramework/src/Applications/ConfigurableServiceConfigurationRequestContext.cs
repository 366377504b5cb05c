using SolviVio.Configuration.AdminConfigurations;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility;
using static SolviVio.Configuration.AccountHelper;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Represents a request for configuration data that is made against a configurable service.
    /// </summary>
    public class ConfigurableServiceConfigurationRequestContext : IConfigurationRequestContext
    {
        /// <summary>
        /// The current transaction's operation context "turned" to an API Vault object. Includes that user's permissions in this vault and properties of this object and of the current user can be modified.
        /// </summary>
        public MFilesAPI.Vault Vault { get; private set; }
        /// <summary>
        /// The ID of the current user.
        /// </summary>
        public int CurrentUserID { get; private set; }

        /// <summary>
        /// An action that can be used to resolve a login account.
        /// </summary>
        public virtual SolviVio.Configuration.AccountHelper.ResolveLoginAccount ResolveLoginAccount { get; protected set; }


        /// <summary>
        /// Contains the information about the current session associated to the request. That is, the information about current user's information in the current vault.
        /// </summary>
        public MFilesAPI.SessionInfo CurrentUserSessionInfo { get; private set; }

        /// <summary>
        /// Contains information about the application.
        /// </summary>
        public IApplicationContext ApplicationContext { get; private set; }

        /// <summary>
        /// Constrcuts a config request context.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="applicationContext"></param>
        public ConfigurableServiceConfigurationRequestContext(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // The vault and session are read from the transaction vault once, so a context
            // outlives neither the transaction nor its permissions.
            this.Vault = operationContext.TransactionVault;
            this.CurrentUserSessionInfo = operationContext.TransactionVault.SessionInfo;
            this.CurrentUserID = this.CurrentUserSessionInfo.UserID;
            this.ApplicationContext = applicationContext;
            // Login accounts are resolved starting from the vault.
            this.ResolveLoginAccount = SolviVio.Configuration.AccountHelper.ResolveLoginAccount.StartingFromVault;
        }
    }
}
