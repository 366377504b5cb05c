/*
 * Static helpers that query and update an IVault for authorization, first-visit and user-count
 * bookkeeping, permission checks, version lookup, editable property listing and file listing. Most
 * public methods catch any exception, log it, and return a fallback value (false, true, an empty
 * list, a default count or null) instead of throwing. RecordUserVisit and IsUserFirstTime share a
 * per-user named-value entry, while RecordUserCountCheck and IsUserCountCheckDue share a
 * vault-wide one. GetPropertyDescriptions builds on GetPropertyInfos, which fetches the current
 * user's group IDs once through GetUserGroupsIds and passes them to CanUserEdit for every
 * property.
 */
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Llm.Client;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration;
using ObjectFile = MFilesAPI.ObjectFile;

namespace CyviRel.Aino.Helpers
{
    public static class VaultOperations
    {
        private static ILogger logger = LogManager.GetLogger(typeof(VaultOperations));
        /// <summary>
        /// Returned by GetEnabledUserCount when counting fails, so callers get 10 rather than 0.
        /// </summary>
        private static readonly int DefaultUserCount = 10;

        /// <summary>
        /// The checks run in order: a read-only license is rejected first unless allowed, then a
        /// null or empty group lets any remaining user through, and otherwise the user must be in a
        /// group whose ID matches. Any exception, such as an unknown user ID, yields false.
        /// </summary>
        public static bool IsUserAuthorized(IVault vault, MFIdentifier userGroupData, int userId, bool allowReadOnlyUsers)
        {
            try
            {
                MFLicenseType licenseType = vault.UserOperations.GetLoginAccountOfUser(userId).LicenseType;
                if (!allowReadOnlyUsers && licenseType == MFLicenseType.MFLicenseTypeReadOnlyLicense)
                    return false;
                if (userGroupData == null || userGroupData.IsEmpty)
                    return true;
                foreach (UserGroup group in vault.UserGroupOperations.GetGroupsOfUserOrGroup(userId, false))
                {
                    if (group.ID == userGroupData.ID)
                        return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the user's storage has no "visit" entry, which RecordUserVisit writes.
        /// A failed read also returns true, so errors make the user look new.
        /// </summary>
        public static bool IsUserFirstTime(IVault vault)
        {
            try
            {
                return !vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFUserNamedValueStorage, "M-Files.Aino.AinoUI.UserVisit").Contains("visit");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return true;
            }
        }
        /// <summary>
        /// Stores the current UTC tick count under "visit" in per-user storage, so each user has
        /// their own visit record.
        /// </summary>
        public static void RecordUserVisit(IVault vault)
        {
            try
            {
                NamedValues namedValue = new NamedValues();
                namedValue["visit"] = DateTime.UtcNow.Ticks;
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFUserNamedValueStorage, "M-Files.Aino.AinoUI.UserVisit", namedValue);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// An object version counts as private when it has a custom ACL or a named ACL whose ID is
        /// not -1. If the permissions cannot be read, it returns true, so the object is treated as
        /// private.
        /// </summary>
        public static bool IsObjVerPrivate(IVault vault, MFilesAPI.ObjVer objVer)
        {
            try
            {
                ObjectVersionPermissions objVersionPermissions = vault.ObjectOperations.GetObjectPermissions(objVer);
                return objVersionPermissions.CustomACL || objVersionPermissions.NamedACL.ID != -1;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return true;
            }
        }


        /// <summary>
        /// Only a checked-out object is re-resolved through GetLatestObjVer, with allowCheckedOut
        /// passed for both flags; otherwise the version built from objectData is returned
        /// unchanged. It is also returned unchanged on error.
        /// </summary>
        public static MFilesAPI.ObjVer GetLatestObjectVer(IVault vault, ObjectData objectData, bool allowCheckedOut = false)
        {
            MFilesAPI.ObjVer objVer = ObjVerBuilder.FromObjectData(objectData).Build();
            try
            {
                bool IsDocumentCheckedOut = vault.ObjectOperations.IsObjectCheckedOut(objVer.ObjID, false);
                if (IsDocumentCheckedOut)
                    objVer = vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, allowCheckedOut, allowCheckedOut);
                return objVer;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return objVer;
            }
        }

        /// <summary>
        /// Returns one dictionary per property with the keys Id, Name, DataType and MFContentType.
        /// Predefined properties, properties with automatic values, and properties the current user
        /// cannot edit are skipped. Any failure returns an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> GetPropertyInfos(IVault vault)
        {
            try
            {
                logger.Debug($"Starting to retrieve vault properties.");
                var stopwatch = Stopwatch.StartNew();
                List<Dictionary<string, object>> propertyInfos = new List<Dictionary<string, object>>();
                var propertyDefs = vault.PropertyDefOperations.GetPropertyDefs();
                // The group IDs are fetched once here and reused for every property's ACL check,
                // rather than being queried per property.
                var userGroupsIds = GetUserGroupsIds(vault);
                foreach (PropertyDef propertyDef in propertyDefs)
                {
                    if (propertyDef.Predefined)
                        continue;
                    if (propertyDef.AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
                        continue;
                    if (!CanUserEdit(vault, userGroupsIds, propertyDef)) continue;

                    propertyInfos.Add(new Dictionary<string, object>
                    {
                        ["Id"] = propertyDef.ID,
                        ["Name"] = propertyDef.Name,
                        ["DataType"] = TypeConversionUtils.MapPropertyDataType(propertyDef.DataType),
                        ["MFContentType"] = propertyDef.ContentType
                    });
                }
                logger.Debug($"Starting to retrieve vault properties.");
                logger.Trace($"GetPropertyInfos took {stopwatch.ElapsedMilliseconds} ms.");
                return propertyInfos;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>
        /// Collects the current user's group IDs into a HashSet so that CanUserEdit's Contains
        /// lookups are constant time. On failure it returns an empty list, so no group-based grant
        /// can then match.
        /// </summary>
        public static IEnumerable<int> GetUserGroupsIds(IVault vault)
        {
            try
            {
                logger.Debug($"Getting user groups.");
                var stopwatch = Stopwatch.StartNew();
                UserGroups userGroups = vault.UserGroupOperations.GetGroupsOfUserOrGroup(vault.CurrentLoggedInUserID, false);
                ICollection<int> userGroupsIds = new HashSet<int>();

                foreach (UserGroup userGroup in userGroups)
                {
                    userGroupsIds.Add(userGroup.ID);
                }
                logger.Debug($"Done getting user groups.");
                logger.Trace($"GetUserGroupsIds took {stopwatch.ElapsedMilliseconds} ms.");
                return userGroupsIds;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return new List<int>();
            }
        }

        /// <summary>
        /// Returns true at the first entry that allows edit and names either the current user as a
        /// non-group entry or one of the user's groups. Because &amp;&amp; binds tighter than ||,
        /// the condition reads as (user match) or (group match). With no such entry the result is
        /// false.
        /// </summary>
        private static bool CanUserEdit(IVault vault, IEnumerable<int> userGroupsIds, PropertyDef vaultPropertyDef)
        {
            logger.Debug($"Checking property {vaultPropertyDef.ID} ACL.");
            var stopwatch = Stopwatch.StartNew();
            foreach (AccessControlEntry ace in vaultPropertyDef.AccessControlList)
            {
                if (ace.EditPermission == MFPermission.MFPermissionAllow)
                {
                    if (!ace.IsGroup && ace.UserOrGroupID == vault.CurrentLoggedInUserID ||
                        ace.IsGroup && userGroupsIds.Contains(ace.UserOrGroupID))
                    {
                        return true;
                    }
                }
            }
            logger.Debug($"Done checking property {vaultPropertyDef.ID} ACL.");
            logger.Trace($"CanUserEdit took {stopwatch.ElapsedMilliseconds} ms.");
            return false;
        }

        /// <summary>
        /// The casts assume GetPropertyInfos stored an int, a string and a PropertyDataType under
        /// these keys. MFContentType is dropped, and a failure inside GetPropertyInfos reaches this
        /// method as an empty list.
        /// </summary>
        public static List<PropertyDefinition> GetPropertyDescriptions(IVault vault)
        {
            return GetPropertyInfos(vault).Select(x => new PropertyDefinition
            {
                Id = (int)x["Id"],
                Name = (string)x["Name"],
                DataType = (PropertyDataType)x["DataType"]
            }).ToList();
        }

        /// <summary>
        /// Counts only enabled accounts; on any failure it returns DefaultUserCount instead of a
        /// partial count.
        /// </summary>
        public static int GetEnabledUserCount(IVault vault)
        {
            try
            {
                logger.Debug($"Starting to count enabled users in vault.");
                int count = 0;
                var userAccounts = vault.UserOperations.GetUserAccounts();
                foreach (UserAccount userAccount in userAccounts)
                {
                    count += userAccount.Enabled ? 1 : 0;
                }
                logger.Debug($"Found {count} enabled users.");
                return count;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return DefaultUserCount;
            }
        }

        /// <summary>
        /// Writes to vault-wide storage, so one timestamp is shared by all users, unlike the
        /// per-user visit record.
        /// </summary>
        public static void RecordUserCountCheck(IVault vault)
        {
            try
            {
                NamedValues namedValue = new NamedValues();
                namedValue["check"] = DateTime.UtcNow.Ticks;
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFVaultNamedValueStorage, "M-Files.Aino.AinoUI.UserCountCheck", namedValue);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// The check is due when no record exists; otherwise it is due only once more than 7 whole
        /// days have passed. For example, a record made 7 days and 23 hours ago gives Days = 7, so
        /// the check is not due. Errors return false without logging, which suppresses the check.
        /// </summary>
        public static bool IsUserCountCheckDue(IVault vault)
        {
            try
            {
                var namedValue = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFVaultNamedValueStorage, "M-Files.Aino.AinoUI.UserCountCheck");
                // If there's no previous value check is due.
                if (namedValue == null || !namedValue.Contains("check"))
                    return true;
                // The value is read back as a long because RecordUserCountCheck stores DateTime
                // tick counts.
                var value = (long)namedValue["check"];
                var now = DateTime.UtcNow;
                var difference = TimeSpan.FromTicks(now.Ticks - value);
                return difference.Days > 7;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On failure this returns an empty list, which callers cannot tell apart from a version
        /// with no files.
        /// </summary>
        public static List<ObjectFile> GetFiles(IVault vault, MFilesAPI.ObjVer objVer)
        {
            try
            {
                return vault.ObjectFileOperations.GetFiles(objVer)
                    .Cast<ObjectFile>().ToList();
            }
            catch (Exception e)
            {
                logger.Error(e);
                return new List<ObjectFile>();
            }
        }

        /// <summary>
        /// Returns null on failure, so callers must check the result before using it.
        /// </summary>
        public static MFilesAPI.LoginAccount GetLoginAccountByUserId(IVault vault, int userId)
        {
            try
            {
                return vault.UserOperations.GetLoginAccountOfUser(userId);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
    }
}
