namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Contains pre-knit context variable names
    /// </summary>
    public static class LogContextKeys
    {
        /// <summary>
        /// Short name of the VAF application
        /// </summary>
        public const string ApplicationName = "application-name";

        /// <summary>
        /// Version of the VAF application
        /// </summary>
        public const string ApplicationVersion = "application-version";

        /// <summary>
        /// <see cref="System.Guid"/> of the application.
        /// </summary>
        public const string ApplicationGuid = "application-guid";

        /// <summary>
        /// <see cref="System.Guid"/> of the M-Files server.
        /// </summary>
        public const string ServerGuid = "server-guid";

        /// <summary>
        /// <see cref="System.Guid"/> of the M-Files vault.
        /// </summary>
        public const string VaultGuid = "vault-guid";

        /// <summary>
        /// Name of the M-Files vault.
        /// </summary>
        public const string VaultName = "vault-name";

        /// <summary>
        /// The activity context id (<see cref="System.Guid.ToString()"/>)
        /// </summary>
        public const string ActivityId = "mf-activity";

        /// <summary>
        /// <see cref="System.Guid"/> of the master transaction of the call.
        /// </summary>
        public const string TransactionMaster = "mf-trans-master";

        /// <summary>
        /// <see cref="System.Guid"/> of the parent transaction of the call.
        /// </summary>
        public const string TransactionParent = "mf-trans-parent";

        /// <summary>
        /// <see cref="System.Guid"/> of the current transaction of the call.
        /// </summary>
        public const string TransactionCurrent = "mf-trans-current";

        /// <summary>
        /// <see cref="System.Guid"/> of the current user, if known.
        /// </summary>
        public const string UserCurrent = "mf-user-current";

        /// <summary>
        /// The session ID of the user, if known.
        /// </summary>
        public const string UserSession = "mf-user-session";

        /// <summary>
        /// <see cref="MFilesAPI.ObjVer"/> if known.
        /// </summary>
        public const string ObjVer = "mf-objver";

        /// <summary>
        /// <see cref="MFilesAPI.ObjectVersion.ObjectID"/> of the object, if
        /// known (and <see cref="ObjVer"/> is not provided).
        /// </summary>
        public const string ObjID = "mf-objid";

        /// <summary>
        /// Short name of the event handler, if known.
        /// </summary>
        public const string EventHandler = "mf-event-handler";

        /// <summary>
        /// Short name of the property definition, if known.
        /// </summary>
        public const string PropertyDef = "mf-prop-def";

        /// <summary>
        /// The current workflow state, if known.
        /// </summary>
        public const string State = "mf-state";

        /// <summary>
        /// The next workflow state name, if known.
        /// </summary>
        public const string NextState = "mf-next-state";

        /// <summary>
        /// The transition name, if known.
        /// </summary>
        public const string Transition = "mf-transition";

        /// <summary>
        /// The current user, if known.
        /// </summary>
        public const string User = "mf-user";
    }
}
