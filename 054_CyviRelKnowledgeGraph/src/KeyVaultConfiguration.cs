/*
 * Holds the settings for an external key vault: an enabled flag, name, client id, secret and
 * tenant id. They are serialized under the DataMember names and edited with vault-administrator
 * change rights, with the secret shown as a password. Equals and GetHashCode cover all five
 * fields, while KeyEquals ignores the secret. SetDefaultsFromRegistry returns a new copy in which
 * a blank name, client id or secret is filled from the registry entries for the vault's selected
 * external key vault.
 */
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.Extensibility.Applications;
using SolviVio.Common;
using MFilesAPI;
using System;
using System.Runtime.Serialization;
using static SolviVio.Common.RegistryHelper;
using static SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.KnowledgeGraph
{
    [Serializable]
    [DataContract]
    [SolviVio.Configuration.JsonConfEditor]
    public class KeyVaultConfiguration
    {
        /// <summary>
        /// All five properties carry the same Feature attribute value.
        /// </summary>
        [DataMember(Name = "enabled")]
        [SolviVio.Configuration.JsonConfEditor(
            Label = "Enable External KeyVault",
            DefaultValue = false,
            IsRequired = true
        ), SolviVio.Configuration.Security(ChangeBy = UserLevel.VaultAdmin)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public bool Enabled { get; set; }


        [DataMember(Name = "name")]
        [SolviVio.Configuration.JsonConfEditor(
            Label = "Key Vault Name",
            HelpText = "The name of the Key Vault."
        ), SolviVio.Configuration.Security(ChangeBy = UserLevel.VaultAdmin)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public string KeyName { get; set; }

        [DataMember(Name = "clientId")]
        [SolviVio.Configuration.JsonConfEditor(
            Label = "Client ID",
            HelpText = "The Client Id for Keys."
        ), SolviVio.Configuration.Security(ChangeBy = UserLevel.VaultAdmin)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public string KeyClientId { get; set; }

        /// <summary>
        /// The secret is compared by Equals and included in GetHashCode, but KeyEquals skips it.
        /// </summary>
        [DataMember(Name = "clientSecret")]
        [SolviVio.Configuration.JsonConfEditor(
            Label = "Client Secret",
            HelpText = "The Secret for accessing the Keys."
        ), SolviVio.Configuration.Security(ChangeBy = UserLevel.VaultAdmin, IsPassword = true)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public string KeyClientSecret { get; set; }


        [DataMember(Name = "clientTenantId")]
        [SolviVio.Configuration.JsonConfEditor(
            Label = "Client Tenant ID",
            HelpText = "The Tenant Id for accessing the Keys."
        ), SolviVio.Configuration.Security(ChangeBy = UserLevel.VaultAdmin)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public string KeyTenantId { get; set; }


        /// <summary>
        /// Strings are compared ordinally with ==, so configurations that differ only in letter
        /// case are not equal. Any object that is not a KeyVaultConfiguration, including null,
        /// gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is KeyVaultConfiguration other)
            {
                return Enabled == other.Enabled &&
                    KeyClientId == other.KeyClientId &&
                    KeyClientSecret == other.KeyClientSecret &&
                    KeyName == other.KeyName &&
                    KeyTenantId == other.KeyTenantId
                    ;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as Equals but without KeyClientSecret, so two configurations that differ
        /// only in their secret count as equal here.
        /// </summary>
        public bool KeyEquals(object obj)
        {
            if (obj is KeyVaultConfiguration other)
            {
                return Enabled == other.Enabled &&
                    KeyClientId == other.KeyClientId &&
                    KeyName == other.KeyName &&
                    KeyTenantId == other.KeyTenantId
                    ;
            }
            return false;
        }

        /// <summary>
        /// Hashes exactly the fields that Equals compares, so equal configurations give equal
        /// hashes. A null string adds 0, and the repeated multiply-and-add steps may wrap around
        /// the int range.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 319373409;
            hashCode = hashCode * -1521134295 + Enabled.GetHashCode();
            hashCode = hashCode * -1521134295 + (KeyClientId?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (KeyClientSecret?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (KeyName?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (KeyTenantId?.GetHashCode() ?? 0);
            return hashCode;
        }

        /// <summary>
        /// Leaves source unchanged, and source must not be null. Name, client id and secret each
        /// come from source unless they are null, empty or whitespace, in which case the registry
        /// value is used. For example, KeyName "  " with a registry Name of "kv1" yields KeyName
        /// "kv1". The registry lookup returns an empty string when it finds nothing, so a field can
        /// still end up blank. The tenant id is never read from the registry, and a null tenant id
        /// becomes an empty string.
        /// </summary>
        public static KeyVaultConfiguration SetDefaultsFromRegistry(IApplicationContext applicationContext, KeyVaultConfiguration source)
        {


            string name;
            if (string.IsNullOrWhiteSpace(source.KeyName))
            {
                name = GetDefaultKeyNameFromRegistry(applicationContext, "Name");
            }
            else
            {
                name = source.KeyName;
            }

            string cid;

            if (string.IsNullOrWhiteSpace(source.KeyClientId))
            {
                cid = GetDefaultKeyNameFromRegistry(applicationContext, "ClientId");
            }
            else
            {
                cid = source.KeyClientId;
            }

            string secret;

            if (string.IsNullOrWhiteSpace(source.KeyClientSecret))
            {
                secret = GetDefaultKeyNameFromRegistry(applicationContext, "ClientSecret");
            }
            else
            {
                secret = source.KeyClientSecret;
            }

            return new KeyVaultConfiguration()
            {
                Enabled = source.Enabled,
                KeyName = name,
                KeyClientId = cid,
                KeyClientSecret = secret,
                KeyTenantId = source.KeyTenantId ?? ""
            };
        }

        /// <summary>
        /// Does a two-step lookup under HKEY_LOCAL_MACHINE. First it reads
        /// ExternalKeyVaultForNewEncryptionKeys from the vault-options key built from the server
        /// version display string and the vault GUID. That value names a subkey, and regKeyName is
        /// then read from the subkey.
        /// </summary>
        private static string GetDefaultKeyNameFromRegistry(IApplicationContext applicationContext, string regKeyName)
        {
            try
            {

                var serverversion = applicationContext.PermanentVault.GetServerVersionOfVault();

                var path = @"Software\Motive\M-Files\" + serverversion.Display + @"\Server\MFServer\VaultOptions\" + applicationContext.PermanentVault.GetGUID() + "\\ExternalKeyVaults";

                var valueExternalKeyVaultForNewEncryptionKeys = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryAccessFlags.Read, path, "ExternalKeyVaultForNewEncryptionKeys");

                // If no key vault is selected for new encryption keys, there are no defaults.
                if (valueExternalKeyVaultForNewEncryptionKeys == null)
                {
                    return string.Empty;
                }

                var completePath = path + @"\" + valueExternalKeyVaultForNewEncryptionKeys.GetValue();

                var value = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryAccessFlags.Read, completePath, regKeyName);

                if (value == null)
                {
                    return string.Empty;
                }

                // Returns the value's string form, whatever its registry type.
                return value.GetValue().ToString();
            }
            catch (Exception)
            {
                // Any exception during the lookup is swallowed and treated the same as a missing
                // value.
                return string.Empty;
            }
        }
    }
}
