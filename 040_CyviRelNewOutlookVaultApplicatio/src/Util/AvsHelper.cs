using MFilesAPI;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using CyviRel.NewOutlook.VaultApplication.Data;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    /// <summary>
    /// Helper class for adding CyviRel for Outlook Pro specific add-in settings.
    /// </summary>
    public static class AvsHelper
    {
        /// <summary>
        /// Outlook CORS URL
        /// </summary>
        public const string OutlookCorsUrl = "https://mail-addin.example";
        private const int SharePointAddInType = 0;
        private static ILogger Logger { get; } = LogManager.GetLogger(typeof(AvsHelper));

        /// <summary>
        /// Add CyviRel for Outlook Pro specific add-in settings.
        /// </summary>
        public static void AddAddInSettings(IVaultNamedValueStorageOperations vaultNamedValueStorageOperations)
        {
            Logger?.Info($"Starting to add CyviRel for Outlook Pro specific add-in settings.");
            NamedValues storageData = null;
            // Both the parsed settings and the raw storage values are needed, because the update
            // writes the edited array back into the same named-value set it was read from.
            JArray settings = NamedValueStorageHelper.GetCurrentAddInSettings(vaultNamedValueStorageOperations, out storageData);
            if (settings == null || storageData == null) return;

            // Returns false when the entry already holds the URL in both fields, so storage is
            // written only when something changed.
            if (!AddOutlookCorsIfNeeded(ref settings))
            {
                Logger?.Info($"Skipped add-in settings addition as the correct values were found.");
            }
            else
            {
                NamedValueStorageHelper.UpdateCurrentAddInSettings(storageData, settings, vaultNamedValueStorageOperations);
                // The state flag is set only after a successful write; when the values were
                // already present it is left as it was.
                VaultApplicationState.OutlookCorsAddInSettingsFound = true;
            }
            Logger?.Info($"Finished adding CyviRel for Outlook Pro specific add-in settings.");
        }

        /// <summary>
        /// Remove CyviRel for Outlook Pro specific add-in settings.
        /// </summary>
        public static void RemoveAddInSettings(IVaultNamedValueStorageOperations vaultNamedValueStorageOperations)
        {
            Logger?.Info($"Starting to remove CyviRel for Outlook Pro specific add-in settings.");
            NamedValues storageData = null;
            JArray settings = NamedValueStorageHelper.GetCurrentAddInSettings(vaultNamedValueStorageOperations, out storageData);
            if (settings == null || storageData == null) return;

            if (!RemoveOutlookCorsIfNeeded(settings))
            {
                Logger?.Info($"No changes done during add-in settings removal.");
            }
            else
            {
                NamedValueStorageHelper.UpdateCurrentAddInSettings(storageData, settings, vaultNamedValueStorageOperations);
                // Cleared only when something was actually removed, mirroring the add path.
                VaultApplicationState.OutlookCorsAddInSettingsFound = false;
            }
            Logger?.Info($"Finished removing CyviRel for Outlook Pro specific add-in settings.");
        }

        /// <summary>
        /// Remove SharePoint add-in settings for outlook
        /// </summary>
        /// <param name="settings">settings</param>
        /// <returns>True if values were removed</returns>
        private static bool RemoveOutlookCorsIfNeeded(JArray settings)
        {
            var removed = false;
            // Walks backwards so that RemoveAt(i) never shifts an index still to be visited. Every
            // branch breaks, so only the last SharePoint-type entry is processed.
            for (int i = settings.Count - 1; i >= 0; i--)
            {
                int addinType = -1;
                // AddInType is compared after parsing its string form, so both "0" and 0 match; a
                // missing or non-numeric type is skipped.
                if (int.TryParse(settings[i].SelectToken("AddInType")?.ToString(), out addinType) && addinType == SharePointAddInType) // 0 equal to sharepoint add-in type
                {
                    removed = RemoveOutlookSpecificValuesFromAddInSetting((JObject)settings[i]);
                    // An entry that still holds other origins in either field is kept; it is
                    // dropped only when both fields end up empty.
                    if (!String.IsNullOrEmpty(settings[i].SelectToken("CrossOriginAccess")?.ToString()))
                    {
                        // keep the entry if it still contains other values than outlook add-in
                        break;
                    }
                    else if (!String.IsNullOrEmpty((settings[i].SelectToken("AllowedCrossFrameSites"))?.ToString()))
                    {
                        // keep the entry if it still contains other values than outlook add-in
                        break;
                    }
                    else
                    {
                        // if add-in type is the SharePoint one, and only CrossOriginAccess and AllowedCrossFrameDomains are existing, remove the entry
                        settings.RemoveAt(i);
                        break;
                    }
                }
            }
            // Removing an entry that had become empty does not set this flag by itself; the flag
            // reflects only whether the URL text was found.
            return removed; // if nothing removed, no changes needed
        }

        /// <summary>
        /// Add SharePoint add-in settings for outlook
        /// </summary>
        /// <param name="addInSettings">settings</param>
        /// <returns>True if outlook specific settings found</returns>
        private static bool AddOutlookCorsIfNeeded(ref JArray addInSettings)
        {
            // -1 means no SharePoint-type entry exists, so a new one is appended instead of edited
            // in place.
            int compatibleAddInSettingIndex = -1;
            // Let's find Add-In settings
            if (FindOutlookCorsAddInSettings(addInSettings, out compatibleAddInSettingIndex))
            {
                // Outlook Cors settings exist in the Add-In settings
                return false;
            }
            else if (compatibleAddInSettingIndex != -1)
            {
                // Add-In settings found so let's update the SharePoint one in place
                UpdateSettingValue(addInSettings, compatibleAddInSettingIndex, "CrossOriginAccess", OutlookCorsUrl);
                // UpdateSettingValue appends with a comma only when the URL is missing, so a field
                // that already holds it is left unchanged.
                UpdateSettingValue(addInSettings, compatibleAddInSettingIndex, "AllowedCrossFrameSites", OutlookCorsUrl);
            }
            else
            {
                // SharePoint Add-In settings not found from the named value storage, so we add new
                JObject settingJObject = new JObject
                {
                    { "AddInType", SharePointAddInType.ToString() },
                    { "CrossOriginAccess", OutlookCorsUrl },
                    { "AllowedCrossFrameSites", OutlookCorsUrl }
                };
                addInSettings.Add(settingJObject);
            }
            return true;
        }

        /// <summary>
        /// Find Outlook CORS Add-In settings.
        /// </summary>
        /// <param name="addInSettings">Add-In settings JArray from named value storage</param>
        /// <param name="compatibleAddInSettingIndex">Index of SharePoint add-in settings</param>
        /// <returns>True if Outlook CORS Add-In settings are found from the settings</returns>
        public static bool FindOutlookCorsAddInSettings(JArray addInSettings, out int compatibleAddInSettingIndex)
        {
            compatibleAddInSettingIndex = -1;
            int i = 0;
            // OfType skips any array element that is not a JSON object, but i counts only objects,
            // so the index equals the array position only when every element is an object.
            foreach (JObject setting in addInSettings.OfType<JObject>())
            {
                int addinType = -1;
                if (int.TryParse(setting.SelectToken("AddInType")?.ToString(), out addinType) && addinType == SharePointAddInType) // 0 means SharePoint Add-In type
                {
                    var existingCorsValue = setting.SelectToken("CrossOriginAccess")?.ToString();
                    var existingFrameValue = setting.SelectToken("AllowedCrossFrameSites")?.ToString();

                    // Both fields must contain the URL. An entry with just one of them counts as
                    // compatible and is completed by the caller.
                    if (existingCorsValue?.Contains(OutlookCorsUrl) == true &&
                       existingFrameValue?.Contains(OutlookCorsUrl) == true)
                    {
                        // Add-In settings found.
                        return true;
                    }
                    // Overwritten on every match, so the last SharePoint-type entry is the one
                    // that gets updated.
                    compatibleAddInSettingIndex = i;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Remove Outlook specific values from SharePoint Add-in settings.
        /// </summary>
        /// <param name="addInSetting">Add-In settings JObject from settings JArray</param>
        /// <returns>True if values were removed</returns>
        private static bool RemoveOutlookSpecificValuesFromAddInSetting(JObject addInSetting)
        {

            // The second call is not short-circuited, so both fields are always cleaned even when
            // the first contained nothing.
            var removed = RemoveSubstringFromSetting(addInSetting, "CrossOriginAccess", OutlookCorsUrl);
            removed |= RemoveSubstringFromSetting(addInSetting, "AllowedCrossFrameSites", OutlookCorsUrl);

            return removed;
        }

        /// <summary>
        /// Update setting
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="index"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <exception cref="Exception"></exception>
        private static void UpdateSettingValue(JArray settings, int index, string key, string value)
        {
            // Indexing the array throws on an out-of-range index before this null check is
            // reached.
            if (settings is null || settings[index] is null)
            {
                throw new Exception(ErrorMessages.Avs_InvalidSettingsGiven);
            }
            else if (settings[index][key] == null || settings[index][key].ToString() == "")
            {
                settings[index][key] = value;
            }
            else if (!settings[index][key].ToString().Contains(value))
            {
                settings[index][key] = settings[index][key]?.ToString() + ',' + value;
            }
        }

        /// <summary>
        /// Remove substring from JSON setting.
        /// </summary>
        /// <param name="setting">JSON setting</param>
        /// <param name="key">Key, which value containing the substring.</param>
        /// <param name="substring">Substring to be removed.</param>
        /// <returns>True if substring was found and removed, false if not.</returns>
        private static bool RemoveSubstringFromSetting(JObject setting, string key, string substring)
        {
            var settingValue = setting.SelectToken(key)?.ToString() ?? string.Empty;
            if (settingValue.Contains(substring))
            {
                // The comma-joined forms are removed first so no stray separator remains:
                // "a,URL,b" becomes "a,b", and "URL,b" becomes "b" through the second replace.
                settingValue = settingValue.Replace("," + substring, "");
                settingValue = settingValue.Replace(substring + ",", "");
                settingValue = settingValue.Replace(substring, "");
                // The key is written back as an empty string rather than removed, which the
                // caller's IsNullOrEmpty checks treat as empty.
                setting[key] = settingValue;
                return true;
            }
            return false;
        }
    }
}
