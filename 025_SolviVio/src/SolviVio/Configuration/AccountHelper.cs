/*
 * Fetches a user's login account from a vault. When the loaded vault API exposes
 * GetLoginAccountOfUserEx, it is called by reflection with the resolve option; otherwise the plain
 * GetLoginAccountOfUser call is used. ConvertResolveLoginAccount turns the local enum into the
 * API's own enum type.
 */
using System;

namespace SolviVio.Configuration
{
    public static class AccountHelper
    {
        /// <summary>
        /// Resolve options for dealing with resolving loging accounts.
        /// </summary>
        public enum ResolveLoginAccount
        {
            StartingFromVault,
            AtServerOnly
        }

        public static MFilesAPI.LoginAccount GetLoginAccountOfUser(MFilesAPI.Vault vault, int userId, ResolveLoginAccount resolveLoginAccount)
        {
            // The reflection lookup yields null when the method is absent, which selects the
            // fallback branch.
            var getLoginAccountOfUserEx = ((MFilesAPI.IVault)vault).UserOperations.GetType().GetMethod("GetLoginAccountOfUserEx");
            if (getLoginAccountOfUserEx != null)
            {
                return (MFilesAPI.LoginAccount)getLoginAccountOfUserEx.Invoke(((MFilesAPI.IVault)vault).UserOperations, new object[] { userId, ConvertResolveLoginAccount(resolveLoginAccount) });
            }
            else
            {
                // The resolve option has no effect on this path.
                return ((MFilesAPI.IVault)vault).UserOperations.GetLoginAccountOfUser(userId);
            }
        }

        private static object ConvertResolveLoginAccount(ResolveLoginAccount resolveLoginAccount)
        {
            var type = typeof(MFilesAPI.Vault).Assembly.GetType("MFilesAPI.ResolveLoginAccount");
            if (type == null)
            {
                throw new TypeLoadException("MFilesAPI.ResolveLoginAccount is not available.");
            }

            // Members are matched by number, so StartingFromVault (0) and AtServerOnly (1) map to
            // the API members with those values.
            var name = type.GetEnumName((int)resolveLoginAccount);
            if (name != null)
            {
                return Enum.Parse(type, name);
            }

            return Convert.ChangeType(0, type);
        }
    }
}
