using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static SolviVio.Configuration.Domain.ConfigurationDomain;

namespace SolviVio.Configuration.Domain.Client
{
    /// <summary>
    /// Encapsulates configuration domain operations and allow configuration from the vault side.
    /// </summary>
    public class VaultConfigurationDomainOperations
    {
        /// <summary>
        /// The built-in configuration domain VDF extension method name.
        /// </summary>
        internal const string BuiltInExtensionMethod = "CyviRel.VaultSettings.BuiltInVaultExtensionMethod";

        /// <summary>
        /// The advanced vault settings domain ID.
        /// </summary>
        internal const string AvsDomainId = "VaultSettings";

        /// <summary>
        /// The metadata card configuration domain ID.
        /// </summary>
        internal const string MdccDomainId = "MetadataCard";

        /// <summary>
        /// Gets the vault instance.
        /// </summary>
        public Vault Vault { get; }

        /// <summary>
        /// The JSON serialization settings in use.
        /// </summary>
        public JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter>
            {
                new SourceJsonConverter(),
                new ClientDirectiveJsonConverter(),
                new DomainCommandJsonConverter(),
                new CommandLocationJsonConverter()
            }
        };

        /// <summary>
        /// Initializes a new instance for the given vault.
        /// </summary>
        /// <param name="vault">The vault.</param>
        public VaultConfigurationDomainOperations(Vault vault)
        {
            // Every operation goes through the vault, so a null vault is rejected at construction
            // rather than at first use.
            if (vault == null)
                throw new ArgumentNullException("vault");
            this.Vault = vault;
        }

        /// <summary>
        /// Loads a value from JSON using the provided methods to solve source directives.
        /// </summary>
        /// <param name="sourceDef">The source definition.</param>
        /// <returns></returns>
        public virtual string LoadFromSource(SourceDefinition sourceDef)
        {
            // Only the two extension method source kinds are served; any other source type throws
            // NotSupportedException.
            if (sourceDef.Source is VaultExtensionMethodSource)
            {
                return this.LoadViaExtensionMethod((VaultExtensionMethodSource)sourceDef.Source);
            }
            else if (sourceDef.Source is ExtendedVaultExtensionMethodSource)
            {
                return this.LoadViaExtensionMethod((ExtendedVaultExtensionMethodSource)sourceDef.Source);
            }
            else
                throw new NotSupportedException($"Unsupported source type: {sourceDef.SourceType}");
        }

        /// <summary>
        /// Writes a value to a JSON source using the provided methods.
        /// </summary>
        /// <param name="sourceDef">The source directive containing the source data.</param>
        /// <param name="value">The value that should be written to the source.</param>
        /// <returns></returns>
        public virtual string WriteToSource(SourceDefinition sourceDef, string value)
        {
            if (sourceDef.Source is VaultExtensionMethodSource)
            {
                return this.WriteViaExtensionMethod((VaultExtensionMethodSource)sourceDef.Source, value);
            }
            else if (sourceDef.Source is ExtendedVaultExtensionMethodSource)
            {
                return this.WriteViaExtendedExtensionMethod((ExtendedVaultExtensionMethodSource)sourceDef.Source, value);
            }
            else
                throw new NotSupportedException($"Unsupported source type: {sourceDef.SourceType}");
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="source">The source directive.</param>
        /// <returns></returns>
        public virtual string LoadViaExtensionMethod(VaultExtensionMethodSource source)
            => this.CallExtensionMethod(source.Read);

        /// <summary>
        /// Applies arguments to the VDF extension method call.
        /// </summary>
        /// <param name="call">The command call.</param>
        /// <param name="args">The arguments to apply.</param>
        /// <returns></returns>
        public virtual List<object> MergeExtensionMethodArgs(VaultExtensionMethodCall call, Dictionary<string, object> args = null)
        {
            // Copies the declared positional parameters so the call definition itself is never
            // mutated by argument merging. The result goes to the extension method as a JSON
            // array, one entry per position.
            var stringParams = call.Params.ToList<object>();

            // Lets deal with the extra arguments
            if (args != null && call.Map != null)
            {
                foreach (var arg in call.Map)
                {
                    var key = arg.Key;
                    var idx = arg.Value;
                    // Map entries whose key is absent from args are skipped, leaving the declared
                    // parameter at that position unchanged. Keys in args that have no map entry
                    // are ignored.
                    if (args.ContainsKey(key))
                    {
                        // Pads with empty strings up to the mapped index so the assignment below
                        // never throws. For example, with two declared params and a map entry
                        // pointing at index 4, positions 2 and 3 become "" and position 4 receives
                        // the argument.
                        while (stringParams.Count <= idx)
                            stringParams.Add("");
                        stringParams[idx] = args[key];
                    }
                }
            }

            return stringParams;
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="call">The extension method description.</param>
        /// <param name="args">Additional arguments for the call.</param>
        /// <returns></returns>
        public virtual string CallExtensionMethod(VaultExtensionMethodCall call, Dictionary<string, object> args = null)
        {
            var stringParams = this.MergeExtensionMethodArgs(call, args);

            var json = JsonConvert.SerializeObject(stringParams);

            return this.Vault
                .ExtensionMethodOperations
                .ExecuteVaultExtensionMethod(call.Method, json);
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="source">The source directive.</param>
        /// <returns></returns>
        public virtual string LoadViaExtensionMethod(ExtendedVaultExtensionMethodSource source)
            => this.CallExtensionMethod(source.Read);

        /// <summary>
        /// Applies arguments to the VDF extension method call.
        /// </summary>
        /// <param name="call">The command call.</param>
        /// <param name="args">The arguments to apply.</param>
        /// <returns></returns>
        public virtual Dictionary<string, object> MergeExtensionMethodArgs(ExtendedVaultExtensionMethodCall call, Dictionary<string, object> args = null)
        {
            // With no extra arguments the call's own Input dictionary is returned as is, not a
            // copy. Callers must not modify the result in that case.
            if (args == null)
                return call.Input;

            var input = new Dictionary<string, object>();

            foreach (var item in call.Input)
                input[item.Key] = item.Value;

            // Extra arguments are applied after the declared input, so a key present in both takes
            // the value from args.
            foreach (var item in args)
                input[item.Key] = item.Value;

            return input;
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="call">The extension method description.</param>
        /// <param name="args">Additional arguments for the call.</param>
        /// <returns></returns>
        public virtual string CallExtensionMethod(ExtendedVaultExtensionMethodCall call, Dictionary<string, object> args = null)
        {
            var mergedInput = this.MergeExtensionMethodArgs(call, args);

            return this.Vault
                        .ExtensionMethodOperations
                        .ExecuteVaultExtensionMethodEx(
                            call.ApplicationGuid,
                            call.Service,
                            call.Instance,
                            call.Method,
                            JsonConvert.SerializeObject(mergedInput));
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="source">The source directive.</param>
        /// <param name="value">The value that should be written to the source.</param>
        /// <returns></returns>
        public virtual string WriteViaExtensionMethod(VaultExtensionMethodSource source, string value)
        {
            // The value is passed under the "text" key. It only reaches the call if the write
            // call's Map assigns "text" to a parameter position; otherwise the merge step drops
            // it.
            var args = new Dictionary<string, object>
            {
                { "text", value },
            };

            return this.CallExtensionMethod(source.Write, args);
        }

        /// <summary>
        /// Calls the VDF extension method to serve the given source directive.
        /// </summary>
        /// <param name="source">The source directive.</param>
        /// <param name="value">The value that should be written to the source.</param>
        /// <returns></returns>
        public virtual string WriteViaExtendedExtensionMethod(ExtendedVaultExtensionMethodSource source, string value)
        {
            // The Input dictionary is converted to a JObject so "text" can be set without touching
            // source.Write.Input. An existing "text" entry is overwritten by the value being
            // written.
            var input = JObject.FromObject(source.Write.Input);
            input["text"] = value;

            return (string)this.Vault
                .ExtensionMethodOperations
                .ExecuteVaultExtensionMethodEx(
                            source.Write.ApplicationGuid,
                            source.Write.Service,
                            source.Write.Instance,
                            source.Write.Method,
                            input.ToString());
        }

        /// <summary>
        /// Loads the value based on the given JSON.
        /// </summary>
        /// <typeparam name="TValueType">The type of the value.</typeparam>
        /// <param name="valueOrSourceJson">The value or source JSON.</param>
        /// <returns></returns>
        public virtual TValueType LoadValueFromSourceRecurse<TValueType>(string valueOrSourceJson)
        {
            // Empty or whitespace input is rejected up front, so deserialization never sees an
            // empty document.
            if (String.IsNullOrWhiteSpace(valueOrSourceJson))
                throw new ArgumentNullException("valueOrSourceJson");

            // Deserialize the given value or source definition.
            var valueOrSource = JsonConvert.DeserializeObject<ValueOrValueSource<TValueType>>(valueOrSourceJson, this.SerializerSettings);
            return this.LoadValueFromSourceRecurse<TValueType>(valueOrSource);
        }

        /// <summary>
        /// Loads the value from a source recursively (in case a source returns a source and so on).
        /// </summary>
        /// <typeparam name="TValueType">The type of the value.</typeparam>
        /// <param name="valueOrSource">The value or source definition.</param>
        /// <returns></returns>
        public virtual TValueType LoadValueFromSourceRecurse<TValueType>(ValueOrValueSource<TValueType> valueOrSource)
        {
            if (valueOrSource == null)
                throw new ArgumentNullException("valueOrSource");

            // A source takes precedence over an inline value. The source result is parsed again as
            // a value-or-source, so a source may return another source; the chain ends only when a
            // plain value comes back, and a source that keeps returning sources never ends.
            if (valueOrSource.HasSource)
                return this.LoadValueFromSourceRecurse<TValueType>(this.LoadFromSource(valueOrSource.Source));
            else if (valueOrSource.HasValue)
                return (TValueType)valueOrSource.Value;
            else
                throw new Exception("No value or source specified.");
        }

        /// <summary>
        /// Parses a set of client directives that a configuration command can return.
        /// </summary>
        /// <param name="responseJson">The response JSON.</param>
        /// <returns></returns>
        internal ConfigurationDomainCommandResponse ParseCommandResponse(string responseJson)
        {
            // Responses that are empty or do not start with "{" are treated as carrying no
            // directives and yield an empty response. Leading whitespace before the brace also
            // lands here.
            if (string.IsNullOrWhiteSpace(responseJson) || !responseJson.StartsWith("{"))
                return new ConfigurationDomainCommandResponse();

            return JsonConvert.DeserializeObject<ConfigurationDomainCommandResponse>(responseJson, this.SerializerSettings);
        }

        /// <summary>
        /// Gets a built-in domain.
        /// </summary>
        /// <param name="domainId">The domain ID.</param>
        /// <returns></returns>
        internal virtual ConfigurationDomain GetBuiltInDomain(string domainId)
        {
            // The built-in method takes a positional array of the domain ID followed by the
            // command name, and returns a domain or a source definition that LoadDomain resolves.
            var json = this.Vault
                .ExtensionMethodOperations
                .ExecuteVaultExtensionMethod(
                        VaultConfigurationDomainOperations.BuiltInExtensionMethod,
                        JsonConvert.SerializeObject(new[]
                        {
                            domainId,
                            SolviVio.Configuration.AdminConfigurations.BuiltInDomainCommand.GetDomain.ToString()
                        }));

            return this.LoadDomain(json);
        }

        /// <summary>
        /// Gets the domain for advanced vault settings.
        /// </summary>
        /// <returns></returns>
        public virtual ConfigurationDomain GetAdvancedVaultSettingsDomain()
            => this.GetBuiltInDomain(VaultConfigurationDomainOperations.AvsDomainId);

        /// <summary>
        /// Gets the domain for metadata card configuration.
        /// </summary>
        /// <returns></returns>
        public virtual ConfigurationDomain GetMetadataCardConfigurationDomain()
            => this.GetBuiltInDomain(VaultConfigurationDomainOperations.MdccDomainId);

        /// <summary>
        /// Resolves the NVS type of a domain registration for the given domain type.
        /// </summary>
        /// <param name="type">The domain type.</param>
        /// <returns></returns>
        internal virtual MFNamedValueType GetNvsRegistrationType(ConfigurationDomainType type)
        {
            // Undefined is rejected here, while every other domain type uses the same named value type.
            // Which namespace applies is decided separately in GetNvsRegistrationNamespace.
            if (type == ConfigurationDomainType.None)
                throw new ArgumentException($"{type}", "type");
            return MFNamedValueType.MFConfigurationValue;
        }

        /// <summary>
        /// Resolves the NVS namespace for domain registration for the given domain type.
        /// </summary>
        /// <param name="type">The domain type.</param>
        /// <returns></returns>
        internal virtual string GetNvsRegistrationNamespace(ConfigurationDomainType type)
        {
            if (type == ConfigurationDomainType.Provider)
                return SolviVio.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ProviderDomains;
            if (type == ConfigurationDomainType.Connector)
                return SolviVio.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            if (type == ConfigurationDomainType.Other)
                return SolviVio.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ApplicationDomains;
            // Only Provider, Connector and Other have registration namespaces; any other type,
            // including None, throws.
            throw new ArgumentException($"No registration namespace for {type}.", "type");
        }

        /// <summary>
        /// Gets the JSON representations of all registered configuration domains.
        /// </summary>
        /// <returns>The named values.</returns>
        public virtual NamedValues GetRegisteredConfigurationDomainsJson(ConfigurationDomainType type)
        {
            return this.Vault.NamedValueStorageOperations.GetNamedValues(
                this.GetNvsRegistrationType(type),
                this.GetNvsRegistrationNamespace(type));
        }

        /// <summary>
        /// Gets all registered configuration domains.
        /// </summary>
        /// <returns></returns>
        public virtual List<ConfigurationDomain> GetRegisteredConfigurationDomains(ConfigurationDomainType type)
        {
            var list = new List<ConfigurationDomain>();

            // Get all relevant named values.
            var values = this.GetRegisteredConfigurationDomainsJson(type);

            foreach (string key in values.Names)
            {
                // Values that are not strings, or are blank, are skipped instead of failing the
                // whole listing. Domains that resolve to null are dropped as well.
                var domainJson = values[key] as string;
                if (!String.IsNullOrWhiteSpace(domainJson))
                {
                    var domain = this.LoadDomain(domainJson);
                    if (domain != null)
                        list.Add(domain);
                }
            }

            return list;
        }

        /// <summary>
        /// Loads a domain from the source or the source JSON.
        /// </summary>
        /// <param name="domainOrSourceJson">The direct domain or source JSON.</param>
        /// <returns></returns>
        public virtual ConfigurationDomain LoadDomain(string domainOrSourceJson)
            => this.LoadValueFromSourceRecurse<ConfigurationDomain>(domainOrSourceJson);

        /// <summary>
        /// Resolves the capabilities of a configuration domain.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        public virtual Capabilities ResolveDomainCapabilities(ConfigurationDomain domain)
        {
            // Each non-null source on the domain sets one flag. StatusSummary is keyed off
            // the StatusSummary property, matching the check in LoadStatusSummary.
            Capabilities domainCapabilities = Capabilities.None;

            if (domain.SubDomains != null)
                domainCapabilities |= Capabilities.SubDomains;
            if (domain.Configuration != null)
                domainCapabilities |= Capabilities.Configuration;
            if (domain.Schema != null)
                domainCapabilities |= Capabilities.Schema;
            if (domain.Validation != null)
                domainCapabilities |= Capabilities.Validation;
            if (domain.StatusDashboard != null)
                domainCapabilities |= Capabilities.StatusDashboard;
            if (domain.Commands != null)
                domainCapabilities |= Capabilities.Commands;
            if (domain.StatusSummary != null)
                domainCapabilities |= Capabilities.StatusSummary;

            return domainCapabilities;
        }

        /// <summary>
        /// Loads a domain's subdomains if any.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support subdomains.</exception>
        public virtual List<ConfigurationDomain> LoadSubDomains(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.SubDomains == null)
                throw new NotSupportedException("The domain does not support subdomains.");

            // The subdomain list may itself come from a source, and each entry may be an inline
            // domain or another source. Both levels are resolved, and entries that resolve to null
            // are omitted.
            var subDomains = this.LoadValueFromSourceRecurse(domain.SubDomains);

            var newList = new List<ConfigurationDomain>();

            foreach (var subDomain in subDomains)
            {
                var loadedSubDomain = this.LoadValueFromSourceRecurse(subDomain);
                if (loadedSubDomain != null)
                    newList.Add(loadedSubDomain);
            }

            return newList;
        }

        /// <summary>
        /// Loads a domain's configuration data.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support a configuration.</exception>
        public string LoadConfiguration(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.Configuration == null)
                throw new NotSupportedException("The domain does not support a configuration.");

            return this.LoadFromSource(domain.Configuration);
        }

        /// <summary>
        /// Saves a domain's configuration data.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support a configuration.</exception>
        public ConfigurationDomainCommandResponse SaveConfiguration(ConfigurationDomain domain, string configuration)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.Configuration == null)
                throw new NotSupportedException("The domain does not support a configuration.");

            var result = this.WriteToSource(domain.Configuration, configuration);
            return this.ParseCommandResponse(result);
        }

        /// <summary>
        /// Loads a domain's schema if any.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support a schema.</exception>
        public JsonEditor.Schema LoadSchema(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.Schema == null)
                throw new NotSupportedException("The domain does not support a schema.");

            return this.LoadValueFromSourceRecurse(domain.Schema);
        }

        /// <summary>
        /// Validates a domain's data.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support validation.</exception>
        public List<ValidationFinding> Validate(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.Validation == null)
                throw new NotSupportedException("The domain does not support validation.");

            // Deserialized without SerializerSettings, so the custom converters are not applied to
            // findings.
            return JsonConvert.DeserializeObject<List<ValidationFinding>>(this.LoadFromSource(domain.Validation));
        }

        /// <summary>
        /// Validates a domain's data.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <param name="configuration">The configuration to validate.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support validation.</exception>
        public List<ValidationFinding> Validate(ConfigurationDomain domain, string configuration)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            // Validation of supplied text needs real content; blank configuration is rejected
            // before any call is made.
            if (string.IsNullOrWhiteSpace(configuration))
                throw new ArgumentNullException("configuration");

            if (domain.Validation == null)
                throw new NotSupportedException("The domain does not support validation.");

            var args = new Dictionary<string, object>
            {
                { "text", configuration },
            };

            string result;

            if (domain.Validation.Source is VaultExtensionMethodSource)
            {
                var source = (VaultExtensionMethodSource)domain.Validation.Source;

                // The configuration text is sent through the Read call with a "text" argument. For
                // a positional call it only arrives if Read's Map assigns "text" a position; for
                // an extended call it is merged into Input.
                result = this.CallExtensionMethod(source.Read, args);
            }
            else if (domain.Validation.Source is ExtendedVaultExtensionMethodSource)
            {
                var source = (ExtendedVaultExtensionMethodSource)domain.Validation.Source;

                result = this.CallExtensionMethod(source.Read, args);
            }
            else
                throw new NotSupportedException($"Unsupported source type: {domain.Validation.SourceType}");

            return JsonConvert.DeserializeObject<List<ValidationFinding>>(result);
        }

        /// <summary>
        /// Loads a domain's status dashboard.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support a status dashboard.</exception>
        public string LoadStatusDashboard(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.StatusDashboard == null)
                throw new NotSupportedException("The domain does not support a status dashboard.");

            return this.LoadFromSource(domain.StatusDashboard);
        }

        /// <summary>
        /// Loads a domain's commands.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support commands.</exception>
        public List<IConfigurationDomainCommand> LoadCommands(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.Commands == null)
                throw new NotSupportedException("The domain does not support commands.");

            // Commands are polymorphic, so the converters in SerializerSettings are needed to pick
            // a concrete command type.
            return JsonConvert.DeserializeObject<List<IConfigurationDomainCommand>>(this.LoadFromSource(domain.Commands), this.SerializerSettings);
        }

        /// <summary>
        /// Loads a domain's status summary.
        /// </summary>
        /// <param name="domain">The configuration domain.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        /// <exception cref="System.NotSupportedException">The domain does not support a status summary.</exception>
        public DomainStatusSummary LoadStatusSummary(ConfigurationDomain domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

            if (domain.StatusSummary == null)
                throw new NotSupportedException("The domain does not support a status summary.");

            return JsonConvert.DeserializeObject<DomainStatusSummary>(this.LoadFromSource(domain.StatusSummary));
        }

        /// <summary>
        /// Executes the given configuration command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        public ConfigurationDomainCommandResponse ExecuteCommand(IConfigurationDomainCommand command)
        {
            // A command is executed as a read of its extension method source. Whatever string
            // comes back is parsed as directives, and non-object output yields an empty response.
            var result = this.LoadFromSource(command.ExtensionMethod);

            return this.ParseCommandResponse(result);
        }
    }
}
