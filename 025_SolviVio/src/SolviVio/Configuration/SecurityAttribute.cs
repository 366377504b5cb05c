using MFilesAPI;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Defines right to change and read a configuration field.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    [DataContract]
    public class SecurityAttribute : Attribute, ISchemaMemberControlAttribute
    {
        /// <summary>
        /// The user level need to change the field.
        /// </summary>
        /// <remarks>
        /// If <see cref="ViewBy"/> was not set, it will be set to <see cref="ChangeBy" /> to ensure read security as well.
        /// </remarks>
        [DataMember(EmitDefaultValue = false)]
        public UserLevel ChangeBy { get; set; }

        /// <summary>
        /// The user level need to read the field.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public UserLevel ViewBy
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the field contains a password: UI tries to apply separate editing box and text will be replaced with <see cref="Password" /> before saving.
        /// On loading, the process should check whether the user has rights to view and if so, load from the vault's encrypted storage.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsPassword { get; set; }

        /// <summary>
        /// Initializes a <see cref="SecurityAttribute" />.
        /// </summary>
        public SecurityAttribute()
        {
            // Defaults to system-admin-only change. ViewBy stays Undefined so that, when the
            // schema is built, it inherits ChangeBy.
            ChangeBy = UserLevel.SystemAdmin;
            ViewBy = UserLevel.Undefined;
            IsPassword = false;
        }

        /// <summary>
        /// Determines whether to include the member / field on read access.
        /// </summary>
        /// <param name="member">Member the feature is attached to.</param>
        /// <returns></returns>
        public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext)
        {
            // at runtime we don't need to generate schema
            if (configurationRequestContext == null)
                return true;

            // This changes the attribute instance itself, so the inherited ViewBy persists on
            // later calls.
            if (ViewBy == UserLevel.Undefined)
                ViewBy = ChangeBy;

            // A member is hidden when the user's level is lower than the view requirement;
            // a Nobody requirement hides it from every user.
            if (ResolveUserLevel(configurationRequestContext) < ViewBy)
                return false;

            return true;
        }

        /// <summary>
        /// Checks what <see cref="UserLevel"/> the context implies for a user,
        /// by checking its permissions on the <see cref="IConfigurationRequestContext.Vault" />..
        /// </summary>
        /// <param name="operationContext"></param>
        /// <returns></returns>
        public static UserLevel ResolveUserLevel(IConfigurationRequestContext operationContext)
        {
            // A null context resolves to Undefined, which both Assert methods reject.
            if (operationContext != null)
            {
                var userId = operationContext.CurrentUserID;

                // Add as a system admin if the vault is logged in by
                // - task queue processor (-102)
                // - event handler (-104)
                // - network node task processing (0).
                if (userId == 0
                    || userId == -102
                    || userId == -104)
                    return UserLevel.SystemAdmin;

                // The extended context already carries the accounts, so no vault lookups are
                // needed.
                if (operationContext is IConfigurationRequestContextEx criteria)
                {
                    // System admins can read and write all fields
                    if (criteria.LoginAccount.ServerRoles.HasFlag(MFLoginServerRole.MFLoginServerRoleAdministrator))
                        return UserLevel.SystemAdmin;

                    // Vault admins can read and write fields they have been granted access for
                    if (criteria.UserAccount.VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleAdministrator))
                        return UserLevel.VaultAdmin;

                    return UserLevel.User;
                }
                else
                {
                    var vault = operationContext.Vault;

                    // System admins can read and write all fields
                    if (AccountHelper.GetLoginAccountOfUser(vault, userId, operationContext.ResolveLoginAccount)
                        .ServerRoles.HasFlag(MFLoginServerRole.MFLoginServerRoleAdministrator)
                        )
                        return UserLevel.SystemAdmin;

                    // Vault admins can read and write fields they have been granted access for
                    if (vault.UserOperations
                            .GetUserAccount(userId)
                            .VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleAdministrator))
                        return UserLevel.VaultAdmin;

                    return UserLevel.User;
                }
            }
            return UserLevel.Undefined;
        }

        /// <summary>
        /// Asserts that the user has high enough rights to access the configuration.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <exception cref="UnauthorizedAccessException">The context user level is not sufficient.</exception>
        public static void AssertUserIsSystemAdmin(IConfigurationRequestContext operationContext)
        {
            if (ResolveUserLevel(operationContext) != UserLevel.SystemAdmin)
                throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Asserts that the user has high enough rights to access the configuration.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <exception cref="UnauthorizedAccessException">The context user level is not sufficient.</exception>
        public static void AssertUserIsAdmin(IConfigurationRequestContext operationContext)
        {
            var userLevel = ResolveUserLevel(operationContext);
            // SystemAdmin and VaultAdmin pass; User, Undefined and Nobody throw.
            if(userLevel != UserLevel.SystemAdmin && userLevel != UserLevel.VaultAdmin)
                throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// User levels available in M-Files.
        /// </summary>
        public enum UserLevel
        {
            /// <summary>
            /// User level has not been set.
            /// </summary>
            Undefined = 0,
            /// <summary>
            /// Standard user.
            /// </summary>
            User = 1 << 0,
            /// <summary>
            /// Standard user with vault administrator rights <see cref="MFilesAPI.MFUserAccountVaultRole.MFUserAccountVaultRoleAdministrator" />.
            /// </summary>
            VaultAdmin = 1 << 1,
            /// <summary>
            /// Standard user with system administrator rights <see cref="MFilesAPI.MFLoginServerRole.MFLoginServerRoleAdministrator" />.
            /// </summary>
            SystemAdmin = 1 << 2,
            /// <summary>
            /// Not a user - this functionality is disabled.
            /// </summary>
            Nobody = 1 << 3,
            // Other names callers use for the members above.
            ADMIN = VaultAdmin,
            Admin = VaultAdmin,
            Administrator = VaultAdmin,
            Configuration = VaultAdmin,
            ConfigurationChanger = VaultAdmin,
            ElevatedDeveloper = SystemAdmin,
            Operator = VaultAdmin,
            Owner = SystemAdmin,
            PrivilegedUser = VaultAdmin,
            RepoManager = VaultAdmin,
            RepositorySession = SystemAdmin,
            SysAdmin = SystemAdmin,
            System = SystemAdmin,
            SystemAdministrator = SystemAdmin,
            UserLevelAdvanced = VaultAdmin,
            UserLevelNormal = User,
            UserLevelSysAdmin = SystemAdmin,
            UserWithValidPermissions = VaultAdmin,
            VAFAdministrator = SystemAdmin,
            VaultAdministrator = VaultAdmin,
            VaultSetup = VaultAdmin
        }
    }
}
