/*
 * Connects the vault's external object type framework to Salesforce. It offers one
 * basic-authentication mode, and OpenConnection copies the username and password from supplied or
 * stored authentication data into the configuration before building a DataSourceConnection.
 * Batched refresh follows the configuration flag. An upgrade path parses legacy
 * semicolon-separated object type strings into ConfigurationRoot and, when credentials exist,
 * opens a connection to learn column types. Validation adds a picklist rule after the framework's
 * own checks.
 */
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace CyviRel.JALMETRA.Salesforce
{
    /// <summary>
    /// Implements the Salesforce external object type.
    /// </summary>
    public class DataSource : ExternalObjectTypeServiceWithAuthentication<ExternalObjectTypeConfiguration<ConfigurationRoot>>
    {
        public override string Name => "M-Files Salesforce CRM";

        public override Guid Guid => new Guid("{6C39E75C-259D-41B4-8E40-E5DEE55D342E}");

        // The framework's UserLevel names only the setup levels that need a system administrator
        // (NamedUser, SingleUser); the vault administrator level is the value after them.
        public override CyviRel.Extensibility.Framework.ExternalObjectTypes.UserLevel SetupUserLevel => (Extensibility.Framework.ExternalObjectTypes.UserLevel)2;

        public DataSource(IOperationContext operationContext, VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
        }

        /// <summary>
        /// Get supported authentication modes.
        /// </summary>
        /// <param name="config">Reference to configuration.</param>
        /// <param name="instanceId">Instance identifier, unique if multiple instances are enabled.</param>
        /// <param name="reason">Reason for authenticate.</param>
        /// <returns>Supported authentication modes and methods.</returns>
        public override CyviRel.Extensibility.Authentication.AuthenticationInfoCollection GetSupportedAuthentications(ExternalObjectTypeConfiguration<ConfigurationRoot> config, string instanceId, CyviRel.Extensibility.ExternalRepositories.AuthenticationReason reason)
        {
            // The config, instance and reason are not consulted: the result is a single
            // basic-authentication entry named by ConfigurationRoot.AuthenticationProviderName.
            var authenticationInfo = new BasicAuthenticationInfo(ConfigurationRoot.AuthenticationProviderName)
            {
            };

            return new CyviRel.Extensibility.Authentication.AuthenticationInfoCollection() { authenticationInfo };
        }

        /// <summary>
        /// Opens connection to the external data source
        /// </summary>
        /// <returns>Connection</returns>
        public override IExternalObjectTypeConnection OpenConnection(ExternalObjectTypeConfiguration<ConfigurationRoot> config, CancellationToken stopToken, AuthenticationData authenticationData = null)
        {
            try
            {
                LogManager.GetLogger<DataSource>().Info($"Opening new connection.");
                // Placeholder configurations and those without custom settings skip the credential
                // step and still get a connection.
                if (!config.PlaceholderOnly && config.CustomConfiguration != null)
                {
                    // Credentials passed by the caller win; stored authentication data is looked
                    // up by object type ID only when none are given.
                    var data = authenticationData;
                    if (data == null)
                    {
                        this.TryGetAuthenticationData(config.Declaration.ObjectTypeId.Value, out data);
                    }
                    // Both 'username' and 'password' keys must be present; missing data or a
                    // missing key raises the exception below, which the catch logs and rethrows.
                    if (data != null && data.Data != null
                        && data.Data.TryGetValue("username", out var username)
                        && data.Data.TryGetValue("password", out var password))
                    {
                        // Written into the configuration object, so the DataSourceConnection built
                        // below can read them through config.
                        config.CustomConfiguration.Username = username;
                        config.CustomConfiguration.Password = password;
                    }
                    else
                    {
                        throw new Exception("The connection isn't authenticated.\r\nPlease go to the Dashboard tab of the connection configuration and authenticate the connection.");
                    }
                }
                LogManager.GetLogger<DataSource>().Info($"Connection opened.");
                return new DataSourceConnection(config, stopToken);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger<DataSource>().Error(ex);
                // A bare throw keeps the original stack trace after the error is logged.
                throw;
            }
        }

        protected override Boolean UseBatchedRefresh(ExternalObjectTypeConfiguration<ConfigurationRoot> config)
        {
            LogManager.GetLogger<DataSource>().Debug($"Use batched refresh: {config.CustomConfiguration?.UseBatchedRefresh}.");
            // A missing custom configuration yields false instead of a null reference.
            return config.CustomConfiguration?.UseBatchedRefresh ?? false;
        }

        protected override Boolean AllowMultiValues(ExternalObjectTypeConfiguration<ConfigurationRoot> config)
        {
            return true;
        }

        /// <summary>
        /// Migrates legacy object type settings into the structured configuration:
        /// objectTypeSettings is parsed from ConnectionString (token, proxy, credentials) and
        /// connectionStringSettings from SelectStatement (type, columns, picklist, filters). Keys
        /// are matched in lower case by ParseSettings, and values are copied as written.
        /// </summary>
        protected override void UpgradeConfigFromObjectType(ObjTypeAdmin objTypeAdmin, ref ExternalObjectTypeConfiguration<ConfigurationRoot> config)
        {
            var objectTypeSettings = ParseSettings(objTypeAdmin.ConnectionString);
            if (objectTypeSettings.ContainsKey("token"))
            {
                config.CustomConfiguration.Token = objectTypeSettings["token"];
            }

            var connectionStringSettings = ParseSettings(objTypeAdmin.SelectStatement);
            if (connectionStringSettings.ContainsKey("type"))
            {
                config.CustomConfiguration.ObjectType = connectionStringSettings["type"];
            }
            if (connectionStringSettings.ContainsKey("columns"))
            {
                // Split on commas without trimming and appended to any columns already present, so
                // 'Id, Name' adds 'Id' and ' Name'.
                var columnsToFetch = connectionStringSettings["columns"].Split(',');
                foreach (var column in columnsToFetch)
                {
                    config.CustomConfiguration.ColumnsToFetch.Add(column);
                }
            }
            if (connectionStringSettings.ContainsKey("picklist"))
            {
                config.CustomConfiguration.Picklist = connectionStringSettings["picklist"];
            }
            if (connectionStringSettings.ContainsKey("includefilter"))
            {
                config.CustomConfiguration.IncludeFilter = connectionStringSettings["includefilter"];
            }
            if (connectionStringSettings.ContainsKey("excludefilter"))
            {
                config.CustomConfiguration.ExcludeFilter = connectionStringSettings["excludefilter"];
            }

            // int.Parse throws on a non-numeric port, and that exception leaves this method
            // because no catch covers this step.
            if (objectTypeSettings.ContainsKey("proxyhost") && objectTypeSettings.ContainsKey("proxyport"))
            {
                config.CustomConfiguration.ProxySettings = new ProxyConnection();
                config.CustomConfiguration.ProxySettings.Host = objectTypeSettings["proxyhost"];
                config.CustomConfiguration.ProxySettings.Port = int.Parse(objectTypeSettings["proxyport"]);
                if (objectTypeSettings.ContainsKey("proxyusername"))
                {
                    config.CustomConfiguration.ProxySettings.UserName = objectTypeSettings["proxyusername"];
                }
                if (objectTypeSettings.ContainsKey("proxypassword"))
                {
                    config.CustomConfiguration.ProxySettings.Password = objectTypeSettings["proxypassword"];
                }
                if (objectTypeSettings.ContainsKey("proxydomain"))
                {
                    config.CustomConfiguration.ProxySettings.Domain = objectTypeSettings["proxydomain"];
                }
                config.CustomConfiguration.UseProxy = true;
            }

            // With legacy credentials, a live connection is opened to learn each mapped column's
            // source type; matching is by exact name, and unmatched mappings keep their type.
            if (objectTypeSettings.ContainsKey("username") && objectTypeSettings.ContainsKey("password"))
            {
                config.CustomConfiguration.Username = objectTypeSettings["username"];
                config.CustomConfiguration.Password = objectTypeSettings["password"];

                try
                {
                    using (var connection = new DataSourceConnection(config, this.VaultApplication.StopToken))
                    {
                        connection.PrepareForDataRetrieval();
                        var columns = connection.GetAvailableColumns();

                        foreach (var mapping in config.ColumnMapping)
                        {
                            var column = columns.Find(d => d.Name == mapping.SourceColumnName);

                            if (column != null)
                            {
                                mapping.SourceType = (int)column.Type;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown, so the migrated settings stay in place
                    // and the affected source types stay unchanged.
                    LogManager.GetLogger<DataSource>().Error(ex);
                }
            }
        }

        /// <summary>
        /// Turns 'key=value;key=value' text into a dictionary: pairs split on ';', keys are
        /// lower-cased, and pairs without '=' or with non-word characters before it are dropped.
        /// Null gives an empty dictionary. The value is everything after the first '=' including
        /// leading spaces, so 'Type = Account;Columns=Id' gives type ' Account' and columns 'Id'. A
        /// key repeated in any letter case makes ToDictionary throw.
        /// </summary>
        private static IDictionary<string, string> ParseSettings(string settingsStringCanBeNull)
        {
            var pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");
            return (settingsStringCanBeNull ?? "").Split(';')
                .Select(pair => pairRegex.Match(pair))
                .Where(m => m.Success)
                .ToDictionary(
                    m => m.Groups["type"].Value.ToLower(),
                    m => m.Groups["value"].Value);
        }

        /// <summary>
        /// Lazily yields the base findings first, then adds one error when a picklist is set and
        /// any column mapping allows Insert; CustomConfiguration must be non-null by the time the
        /// base findings are used up.
        /// </summary>
        public override IEnumerable<SolviVio.Configuration.ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, ExternalObjectTypeConfiguration<ConfigurationRoot> newConfiguration)
        {
            foreach (var finding in base.RunCustomValidation(operationContext, instance, newConfiguration))
            {
                yield return finding;
            }
            if (!string.IsNullOrEmpty(newConfiguration.CustomConfiguration.Picklist))
            {
                if (newConfiguration.ColumnMapping.Any(cm =>cm.Insert))
                {
                    yield return new SolviVio.Configuration.ValidationFinding(SolviVio.Configuration.ValidationFindingType.Error, "Target Object Type", Resources.PicklistInsertAndUpdateRestricted);
                }
            }
        }
    }
}
