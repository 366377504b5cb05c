/*
 * Decides whether an M-Files object version duplicates content already seen. It joins the text of
 * the object's files, takes an MD5 digest and splits it into two 64-bit numbers through
 * HashUtilities.ConvertHash. That pair is checked first against checksum groups already recorded
 * in MigrationInstanceState during this run, then against the vault's own checksum search. Dry
 * runs record into CheckSums and VaultCheckSums, while real migrations record into
 * MigrationCheckSums and VaultMigrationCheckSums. In the migration sets each entry carries a bool
 * that MigrationInstanceModel.AddMigratedObjID later sets to true. A true result means no
 * duplicate was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    public static class DuplicateUtilities
    {
        /*
         * Check to see if file is duplicated;
         * false means there is a duplicate
         */
        public static bool PassesDuplicateCheck(ObjectVersionAndProperties ovap, MigrationConfiguration migrationConfiguration, MigrationInstanceState state, bool isDryRunning)
        {
            // When duplicate skipping is off, the object passes at once and nothing is read,
            // hashed or recorded in the state.
            if (!migrationConfiguration.SkipDuplicates)
                return true;
            string objectData = GetFileContents(ovap, state.Vault);
            return DelegateDuplicateCheck(objectData, state, ovap.ObjVer.ObjID, isDryRunning);
        }

        public static bool DelegateDuplicateCheck(string objectData, MigrationInstanceState state, ObjID objId, bool isDryRunning)
        {
            // ASCII encoding replaces each non-ASCII character with '?', so texts that differ only
            // in such characters give the same digest.
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(objectData);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hashBytes = md5.ComputeHash(data);
                var hashString = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // Two uppercase hex digits per byte turn the 16-byte MD5 digest into the
                    // 32-character string that ConvertHash expects.
                    hashString.Append(hashBytes[i].ToString("X2"));
                }
                // The digest becomes the low/high pair used both as the dictionary key and as the
                // vault search value. Because the two checks below are joined with &&, an object
                // that fails the in-run check never reaches the vault search or its groups.
                HashUtilities.ConvertHash(hashString.ToString(), out long low, out long high);

                // return false if there is a duplicate
                return PassesExternalRepositoryDuplicateCheck(state, objId, low, high, isDryRunning) && PassesVaultDuplicateCheck(state, objId, low, high, isDryRunning);

            }
        }

        /*
         * Read file content from Paths
         */
        public static string GetFileContents(ObjectVersionAndProperties ovap, Vault vault)
        {
            ObjectFiles objectFiles = ovap.VersionData.Files;
            // An object with no files yields an empty string, so all such objects hash alike and
            // fall into one group.
            string objectData = "";
            if (objectFiles != null)
            {
                foreach (ObjectFile of in objectFiles)
                {
                    // Each file's text is appended in file order with no separator, so the
                    // checksum depends on that order.
                    var fileText = vault.ObjectFileOperations.GetTextContentForFile(ovap.ObjVer, of.FileVer);
                    objectData += fileText;
                }
            }

            return objectData;
        }

        private static bool PassesExternalRepositoryDuplicateCheck(MigrationInstanceState state, ObjID objId, long low, long high, bool isDryRunning)
        {
            // The (low, high) tuple is the group key. The first object with a given checksum
            // creates the group and passes; each later object is added to the group and fails.
            var lh = Tuple.Create(low, high);
            if (isDryRunning)
            {
                if (state.CheckSums.ContainsKey(lh))
                {
                    state.CheckSums[lh].Add(objId);
                    return false;
                }
                state.CheckSums.Add(Tuple.Create(low, high), new HashSet<ObjID>() { objId });
            }
            else
            {
                if (state.MigrationCheckSums.ContainsKey(lh))
                {
                    // In migration runs each member starts flagged false, and AddMigratedObjID
                    // flips it to true once that object is migrated.
                    state.MigrationCheckSums[lh].Add(Tuple.Create(objId, false));
                    return false;
                }
                state.MigrationCheckSums.Add(Tuple.Create(low, high), new HashSet<Tuple<ObjID, bool>> { Tuple.Create(objId, false) });
            }
            return true;
        }

        private static bool PassesVaultDuplicateCheck(MigrationInstanceState state, ObjID objId, long low, long high, bool isDryRunning)
        {
            ObjIDs matchingObjIDs = state.Vault.ObjectFileOperations
                .FindFilesByChecksumWithNumericalDigests(low, high, true);
            var lh = Tuple.Create(low, high);
            if (isDryRunning)
            {
                foreach (ObjID match in matchingObjIDs)
                {
                    // Only matches other than the object itself are grouped. Each match adds both
                    // IDs to the set, so a set of n IDs later counts as n-1 duplicates.
                    if (objId != match)
                    {
                        if (state.VaultCheckSums.ContainsKey(lh))
                        {
                            state.VaultCheckSums[lh].Add(match);
                            state.VaultCheckSums[lh].Add(objId);
                        }
                        else
                        {
                            state.VaultCheckSums.Add(lh, new HashSet<ObjID>() {objId, match});
                        }
                    }
                }
                // The result follows the raw match count, so any vault hit makes this return
                // false, even one equal to objId.
                if (matchingObjIDs.Count > 0)
                {
                    return false;
                }
            }
            else
            {
                foreach (ObjID match in matchingObjIDs)
                {
                    if (objId != match)
                    {
                        if (state.VaultMigrationCheckSums.ContainsKey(lh))
                        {
                            state.VaultMigrationCheckSums[lh].Add(Tuple.Create(match, false));
                            state.VaultMigrationCheckSums[lh].Add(Tuple.Create(objId, false));
                        }
                        else
                        {
                            state.VaultMigrationCheckSums.Add(lh, new HashSet<Tuple<ObjID, bool>>() {Tuple.Create(match, false), Tuple.Create(objId, false)});
                        }
                    }
                }

                if (matchingObjIDs.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }
    }

}
