namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Environment interface.
    /// </summary>
    public interface IEnvironment
    {
        /// <summary>
        /// M-Files session (not MF transaction!) for evaluation of a environment.
        /// </summary>
        Vault Vault { get; }

        /// <summary>
        /// Identifier of the current transaction context.
        /// </summary>
        TypedValue CurrentTransactionID { get; }

        /// <summary>
        /// Identifier of the parent transaction context.
        /// </summary>
        TypedValue ParentTransactionID { get; }

        /// <summary>
        /// Identifier of the master transaction context.
        /// </summary>
        TypedValue MasterTransactionID { get; }

        /// <summary>
        /// Identifier of the activity.
        /// </summary>
        TypedValue ActivityID { get; }

        /// <summary>
        /// <see cref="ObjVer"/> structure.
        /// </summary>
        ObjVer ObjVer { get; }

        /// <summary>
        /// User identifier of the user who triggered the task.
        /// </summary>
        int CurrentUserID { get; }

        /// <summary>
        /// Object identifier.
        /// </summary>
        int DisplayID { get; }

        /// <summary>
        /// <see cref="SessionInfo"/> of the triggering user.
        /// </summary>
        SessionInfo CurrentUserSessionInfo { get; }

        /// <summary>
        /// Vault shared variables.
        /// </summary>
        NamedValues VaultSharedVariables { get; }

        /// <summary>
        /// Savepoint variables.
        /// </summary>
        NamedValues SavepointVariables { get; }

        /// <summary>
        /// Transaction variables.
        /// </summary>
        NamedValues TransactionCache { get; }

        /// <summary>
        /// Returns object class identifier.
        /// </summary>
        int GetObjectClass();
    }
}
