/*
 * Reads and writes a small SiteInformation record, stored as JSON under the key siteInformation in
 * the vault's confidential named values. The namespace is a fixed prefix followed by the
 * connection id. Reading returns null on any failure, including a missing key, an empty value or
 * bad JSON, and writing returns false instead of throwing, so callers see only success or absence.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using MFilesAPI;
using Newtonsoft.Json;

namespace Mfiles.SharePoint.Connector.Online.VaultAccess
{
    public class DataCollectorFromNvscs : IDataCollectorFromNvs
    {
        /// <summary>
        /// The connection id is appended directly after this prefix, with no separator added.
        /// </summary>
        public const string ConnectionNamespacePrefix = "M-Files.SharePointOnline.Connection.";
        private IVaultNamedValueStorageOperations _storageOperations;

        [SuppressMessage("ReSharper", "ParameterIsAssignableToParameterType")]
        public DataCollectorFromNvscs(IVaultNamedValueStorageOperations storageOperations)
        {
            // A null storage object is rejected here, so the later methods use it without null
            // checks.
            _storageOperations = storageOperations ?? throw new ArgumentNullException();
        }

        public SiteInformation ReadSiteInformation(string connectionId)
        {
            SiteInformation data = null;

            try
            {
                string nsp = string.Concat(ConnectionNamespacePrefix, connectionId);
                // A null connectionId is concatenated as an empty string, which gives the bare
                // prefix as the namespace.
                var nvs = _storageOperations.GetNamedValues(MFNamedValueType.MFConfidentialNamedValues, nsp);

                const string URL = "siteInformation";
                string stringified = null;
                if (nvs.Contains(URL))
                {
                    stringified = nvs[URL].ToString();
                }

                if (!string.IsNullOrEmpty(stringified))
                {
                    // A deserialization error is swallowed by the catch below, and the method then
                    // returns null.
                    data = JsonConvert.DeserializeObject<SiteInformation>(stringified);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }

            return data;
        }

        public bool WriteSiteInformation(string connectionId, SiteInformation siteInformation)
        {
            // Null data or an empty connection id returns false before anything is written.
            if (siteInformation == null || string.IsNullOrEmpty(connectionId)) { return false; }

            try
            {
                string serialized = JsonConvert.SerializeObject(siteInformation);
                if (string.IsNullOrEmpty(serialized)) { return false; }

                NamedValues nvs = new NamedValues();
                // The same key that ReadSiteInformation looks up.
                nvs["siteInformation"] = serialized;

                var ns = string.Concat(ConnectionNamespacePrefix, connectionId);
                _storageOperations.SetNamedValues(MFNamedValueType.MFConfidentialNamedValues, ns, nvs);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class SiteInformation
    {
        public long ItemsCount { get; set; }
    }
}
