using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using MFilesAPI;

// ReSharper disable once CheckNamespace
namespace CyviRel.Extensibility.GroundLink
{
    /// <summary>
    /// Attempt made to configure a file source to store its settings to an alternative vault, even if this feature is not supported.
    /// <para>
    /// This exception can only occur in ConfigureStorageSettings, not in Initialize.
    /// </para>
    /// </summary>
    public class AlternateVaultConfigurableNotSupportedException : Exception
    {
        /// <summary>
        /// <para>Constructor</para>
        /// </summary>
        public AlternateVaultConfigurableNotSupportedException()
            : base("The object does not support storing its configuration in an alternate vault.")
        {
        }
    }

    /// <summary>
    /// This exception is raised when a service registered to MFilesAPI.ServerApplication.ServiceAvailable
    /// event becomes unavailable unexpectedly.
    /// </summary>
    [Serializable]
    public class ServiceDisconnectedException : Exception
    {
        /// <summary>
        /// The location where the disconnection error was thrown
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The name of the disconnected service.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// The GUID of the disconnected service
        /// </summary>
        public Guid? ServiceGuid { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="location">The place where the problem occured</param>
        /// <param name="serviceName">Name of the service, if known. May be null.</param>
        /// <param name="serviceGuid">GUID of the service, if known. May be null.</param>
        /// <param name="message">A custom message for this exception</param>
        public ServiceDisconnectedException(string location, string serviceName, Guid? serviceGuid, string message = null)
            : base(message)
        {
            // The message passed to base is not what callers see; the Message override always
            // formats its text from these three fields.
            this.Location = location;
            this.ServiceName = serviceName;
            this.ServiceGuid = serviceGuid;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceDisconnectedException()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public ServiceDisconnectedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ServiceDisconnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ServiceDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key names here must match those written in GetObjectData, or deserialization
            // throws.
            this.Location = (string)info.GetValue("location", typeof(string));
            this.ServiceName = (string)info.GetValue("name", typeof(string));
            // Stored with declared type Guid; a null ServiceGuid comes back as null through the
            // nullable cast.
            this.ServiceGuid = (Guid?)info.GetValue("guid", typeof(Guid));
        }

        /// <summary>
        /// Implementation of serialization.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first so the base serialization constructor finds its own
            // fields.
            base.GetObjectData(info, context);
            info.AddValue("location", Location, typeof(string));
            info.AddValue("name", ServiceName);
            // The declared type must stay Guid to match the read in the serialization constructor.
            info.AddValue("guid", ServiceGuid, typeof(Guid));
        }

        /// <summary>
        /// Custom error message.
        /// </summary>
        public override string Message
        {
            get
            {
                // Missing fields are shown as "Unknown" or "?" so formatting never fails on a
                // null.
                return string.Format(CultureInfo.CurrentCulture,
                    ErrorStrings.GroundLink_ServiceDisconnected,
                    ServiceName ?? "Unknown",
                    ServiceGuid?.ToString() ?? "?",
                    Location ?? "Unknown"
                );
            }
        }
    }


    /// <summary>
    /// Class for testing for vault access rights.
    /// <para>
    /// To use this class, request a new instance every time you need to check the rights.
    /// When checking for new rights (e.g. after a login event) use a new instance!
    /// </para>
    /// </summary>
    public class VaultAccessChecker
    {
        /// <summary>
        /// Used when the context supplies its own resolver; otherwise sessionInfo is used. Exactly
        /// one of the two is set.
        /// </summary>
        private IVaultAccessResolver accessResolver;

        /// <summary>
        /// Captured once at construction, so a new checker is needed after the session changes.
        /// </summary>
        private SessionInfo sessionInfo;

        /// <summary>
        /// The operation context.
        /// </summary>
        public IOperationContext OperationContext { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="operationContext"></param>
        public VaultAccessChecker(IOperationContext operationContext)
        {
            // Checked early because both the resolver cast and the session fallback depend on the
            // context.
            if (operationContext == null)
                throw new ArgumentNullException("operationContext");
            this.OperationContext = operationContext;
            // A resolver on the context takes precedence, and TransactionVault is then not touched
            // at all.
            this.accessResolver = operationContext as IVaultAccessResolver;
            if (this.accessResolver == null)
            {
                this.sessionInfo = this.OperationContext.TransactionVault.SessionInfo;
            }
        }

        /// <summary>
        /// Check for rights to the current vault.
        /// </summary>
        /// <param name="desiredVaultAccess"></param>
        /// <returns>true if the user has the desired access to the vault, false otherwise.</returns>
        public bool CheckVaultAccess(MFVaultAccess desiredVaultAccess)
        {
            // Resolver first, to match how the constructor chose between the two.
            if (this.accessResolver != null)
                return this.accessResolver.CheckVaultAccess(desiredVaultAccess);

            return this.sessionInfo.CheckVaultAccess(desiredVaultAccess);
        }
    }
}
