using SolviVio.Configuration.Interfaces;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.Domain
{

	/// <summary>
	/// A configuration domain. Technically defines a root level domain in which configurations can be created.
	/// Think of examples such as Applications or Connectors.
	/// Each domain can be re-partitioned into various kinds of sub-domains and with various kinds of configurations.
	/// Each implementation may define that for example one type of subdomain links to a specific type of framework feature.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public class ConfigurationDomain
	{

		/// <summary>
		/// Default namespaces used by the builtin domains.
		/// </summary>
		public static class DefaultNamespaces
		{

			/// <summary>
			/// Default M-Files domain namespace for VAF applications.
			/// Currently an alias for <see cref="ConfigurationDomain.BuiltInDomainIds.Applications" />.
			/// </summary>
			public static string ApplicationDomains => "M-Files.Configuration.Domains";

			/// <summary>
			/// Default M-Files domain namespace for VAF connectors.
			/// Currently an alias for <see cref="ConfigurationDomain.BuiltInDomainIds.Connectors" />.
			/// </summary>
			public static string ConnectorDomains => "M-Files.Configuration.ConnectorDomains";

			/// <summary>
			/// Default M-Files domain namespace for VAF providers.
			/// Currently an alias for <see cref="ConfigurationDomain.BuiltInDomainIds.Providers" />.
			/// </summary>
			public static string ProviderDomains => "M-Files.Configuration.ProviderDomains";

		}

		/// <summary>
		/// Built in domain IDs.
		/// </summary>
		public static class BuiltInDomainIds
		{
			/// <summary>
			/// See <see cref="DefaultNamespaces.ConnectorDomains" />.
			/// </summary>
			public static string Connectors => "mfiles.externalconnectors";
			/// <summary>
			/// See <see cref="DefaultNamespaces.ProviderDomains" />.
			/// </summary>
			public static string Providers => "mfiles.metadataproviders";
			/// <summary>
			/// See <see cref="DefaultNamespaces.ApplicationDomains" />.
			/// </summary>
			public static string Applications => "mfiles.vaultapplications";


			/// <summary>
			/// Converts the given domain namespace to a built-in domain id.
			/// </summary>
			/// <param name="ns">The domain namespace.</param>
			/// <returns>The domain id or <c>null</c> if not built-in.</returns>
			public static string FromNamespace( string ns )
			{
				// Matching uses exact, case-sensitive string equality. Only the three built-in
				// namespaces map; any other namespace, including null, returns null.
				if ( ns == ConfigurationDomain.DefaultNamespaces.ApplicationDomains )
				{
					return Applications;
				}
				else if ( ns == ConfigurationDomain.DefaultNamespaces.ConnectorDomains )
				{
					return Connectors;
				}
				else if ( ns == ConfigurationDomain.DefaultNamespaces.ProviderDomains )
				{
					return Providers;
				}
				return null;
			}

		}

		/// <summary>
		/// Type of content present in a domain
		/// </summary>
		[Flags]
		public enum Capabilities
		{
			/// <summary>
			/// No special capabilities - will never be rendered by the user interface
			/// </summary>
			None = 0,
			/// <summary>
			/// Folder is not to be set, but can contain a sub-domain which can also contain further configuration
			/// </summary>
			SubDomains = 1,
			/// <summary>
			/// Standard configuration data
			/// </summary>
			Configuration = 2,
			/// <summary>
			/// Schema of the configuration data to provide both free form editing and specific viewer also with optional code validation.
			/// </summary>
			Schema = 4,
			/// <summary>
			/// Configuration validation file
			/// </summary>
			Validation = 8,
			/// <summary>
			/// Diagnostics / health state dashboards to be rendered by the UI
			/// </summary>
			StatusDashboard = 16,
			/// <summary>
			/// Commands to guide the user interface actions
			/// </summary>
			Commands = 32,
			/// <summary>
			/// Dashboard that can be used in all cases when a user needs a status summary for an item of interest.
			/// </summary>
			StatusSummary = 64,
			/// <summary>
			/// The domain's content may be cached by the user interface.
			/// </summary>
			IsCacheable = 128,
			/// <summary>
			/// The service domain of a connector.
			/// </summary>
			ConnectorDomain = 256,
			/// <summary>
			/// A connection (an instance) of a connector.
			/// </summary>
			Connection = 512,
			// Other names callers use for the members above.
			CanRefreshService = Commands,
			CommandRefresh = Commands,
			Custom = Commands,
			Dashboard = StatusDashboard,
			Dashboards = StatusDashboard,
			DomainLevelCommands = Commands,
			ExposeDomain = Configuration,
			GetDashboardContent = StatusDashboard,
			HasCommands = Commands,
			HasCustomCommands = Commands,
			HasDashboard = StatusDashboard,
			HasEditableConfiguration = Configuration,
			HasEnabledState = SubDomains,
			HasJSONConfiguration = Configuration,
			HasJSONConfigurationSchema = Schema,
			HasJSONConfigurationValidation = Validation,
			HasStatus = StatusSummary,
			HasStatusDashboard = StatusDashboard,
			HasStatusSummary = StatusSummary,
			HasSubDomainNodes = SubDomains,
			HasValidate = Validation,
			MetadataManagement = Configuration,
			OffersConfiguration = Configuration,
			Save = Configuration,
			Status = StatusSummary,
			SubDomainCommands = Commands,
			SupportsStatusSummaryRequestProcessing = StatusSummary,
			Validate = Validation
		}

		/// <summary>
		/// Schema type
		/// </summary>
		public const MFilesAPI.MFNamedValueType StorageType = MFilesAPI.MFNamedValueType.MFConfigurationValue;

		/// <summary>
		/// The unique ID of the domain
		/// Can include special characters such as "." to create organized naming
		/// - e.g. company.resellerpartnername.productname
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "id", EmitDefaultValue = true, IsRequired = true, Order = 1)]
		public string ID { get; set; }

		/// <summary>
		/// The display name shown in UI
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "displayName", EmitDefaultValue = true, IsRequired = true, Order = 2)]
		public string DisplayName { get; set; }

		/// <summary>
		/// The description shown in tooltip
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "description", EmitDefaultValue = false, IsRequired = false, Order = 3)]
		public string Description { get; set; }

		/// <summary>
		/// Leave unset if this domain is only to be used to contain further subdomains and any other capabilities are not desired.
		/// See <see cref="Capabilities.SubDomains"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "subDomains", EmitDefaultValue = false, IsRequired = false, Order = 4)]
		public ConfigurationDomainsOrSource SubDomains { get; set; }

		/// <summary>
		/// Leave unset if this domain is never expected to contain configuration files and other capabilities are not desired.
		/// See <see cref="Capabilities.Configuration"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "configuration", EmitDefaultValue = false, IsRequired = false, Order = 5)]
		public SourceDefinition Configuration { get; set; }

		/// <summary>
		/// Leave null if no schema is supplied
		/// See <see cref="Capabilities.Schema"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "schema", EmitDefaultValue = false, IsRequired = false, Order = 6)]
		public SchemaOrSource Schema { get; set; }

		/// <summary>
		/// Leave null if no validation is supplied.
		/// See <see cref="Capabilities.Validation"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "validation", EmitDefaultValue = false, IsRequired = false, Order = 7)]
		public SourceDefinition Validation { get; set; }

		/// <summary>
		/// Leave null if no status dashboard is supplied.
		/// See <see cref="Capabilities.StatusDashboard"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "statusDashboard", EmitDefaultValue = false, IsRequired = false, Order = 8)]
		public SourceDefinition StatusDashboard { get; set; }

		/// <summary>
		/// Leave null if no commands are supplied
		/// See <see cref="Capabilities.Commands"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "commands", EmitDefaultValue = false, IsRequired = false, Order = 10)]
		public SourceDefinition Commands { get; set; }

		/// <summary>
		/// Domain sort priority.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "sortPriority", EmitDefaultValue = false, IsRequired = false, Order = 11)]
		public int SortPriority { get; set; }

		/// <summary>
		/// Leave null if no status summary is supplied
		/// See <see cref="Capabilities.StatusSummary"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "statusSummary", EmitDefaultValue = false, IsRequired = false, Order = 12)]
		public SourceDefinition StatusSummary { get; set; }

		/// <summary>
		/// Directives to be run by the initialization component when this domain is being fetched.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "initializers", EmitDefaultValue = false, IsRequired = false, Order = 13)]
		public List<IClientDirective> Initializers { get; set; }


		/// <summary>
		/// Register an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains, or use <see cref="DefaultNamespaces" /> for the built-in namespaces.</param>
		/// <param name="domain"></param>
		public static void RegisterDomain( MFilesAPI.Vault vault, string domainNamespace, ConfigurationDomain domain )
		{
			// The domain's ID becomes the named-value key, so registering two domains with the
			// same ID in one namespace overwrites the first.
			RegisterDomain( vault, domainNamespace, domain.ID, new ConfigurationDomainOrSource() { TypedValue = domain } );
		}

		/// <summary>
		/// Register an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		/// <param name="key"></param>
		/// <param name="source"></param>
		private static void RegisterDomain( MFilesAPI.Vault vault, string domainNamespace, string key, Interfaces.Domain.Source source )
		{
			// The bare source is wrapped in a SourceDefinition, which is then wrapped again in
			// ConfigurationDomainOrSource by the overload below.
			RegisterDomain( vault, domainNamespace, key, new SourceDefinition() { Source = source } );
		}

		/// <summary>
		/// Register an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		/// <param name="key"></param>
		/// <param name="sourceDef"></param>
		public static void RegisterDomain( MFilesAPI.Vault vault, string domainNamespace, string key, SourceDefinition sourceDef )
		{
			// The value is stored as a source reference rather than an inline domain. The
			// converter on ConfigurationDomainOrSource decides the JSON shape.
			RegisterDomain( vault, domainNamespace, key, new ConfigurationDomainOrSource() { Source = sourceDef } );
		}

		/// <summary>
		/// Register an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		/// <param name="key"></param>
		/// <param name="domainOrSource"></param>
		public static void RegisterDomain( MFilesAPI.Vault vault, string domainNamespace, string key, ConfigurationDomainOrSource domainOrSource )
		{
			// Only this one key is written per call. Other keys already stored in the same
			// namespace are left untouched.
			var nv = new MFilesAPI.NamedValues();
			// The value is stored as JSON produced by Json.NET. It is therefore shaped by the
			// JsonConverter on ConfigurationDomainOrSource, not by the DataContract attributes.
			nv.Value[ key ] = Newtonsoft.Json.JsonConvert.SerializeObject( domainOrSource );
			// Writes into configuration-type named-value storage under the namespace. An existing
			// value with the same key is replaced.
			vault.NamedValueStorageOperations.SetNamedValues( ConfigurationDomain.StorageType, domainNamespace, nv );
		}
		/// <summary>
		/// Clears all the domain registrations under the namespace 
		/// (typically this would be called by your module core code which also defines what subdomains and configurations exist).
		/// </summary>
		/// <param name="vault">Your M-Files vault.</param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		public static void ClearDomainRegistrations( MFilesAPI.Vault vault, string domainNamespace )
		{
			// Reads the current set of names first, so only keys that exist at the moment of
			// reading get removed.
			var names = vault.NamedValueStorageOperations.GetNamedValues( ConfigurationDomain.StorageType, domainNamespace );
			// Every key in the namespace is removed, not just domains registered by this caller.
			vault.NamedValueStorageOperations.RemoveNamedValues( ConfigurationDomain.StorageType, domainNamespace, names.Names );
		}


		/// <summary>
		/// Unregisters an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		/// <param name="domain"></param>
		public static void UnregisterDomain( MFilesAPI.Vault vault, string domainNamespace, ConfigurationDomain domain )
		{
			// Removes the key equal to the domain's ID. Only ID is used; the rest of the domain is
			// ignored.
			UnregisterDomain( vault, domainNamespace, domain.ID );
		}

		/// <summary>
		///  Unregisters an domain with <see cref="M-Files.Configuration.Domains"/> as the namespace.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="domainNamespace">i.e. "My-Company.Configuration.Domains" , see <see cref="DefaultNamespaces.ApplicationDomains" />.</param>
		/// <param name="key"></param>
		public static void UnregisterDomain( MFilesAPI.Vault vault, string domainNamespace, string key )
		{
			var strings = new MFilesAPI.Strings();
			// Index -1 appends to the end of the Strings collection.
			strings.Add( -1, key );
			// Removes just this one key from the namespace.
			vault.NamedValueStorageOperations.RemoveNamedValues( ConfigurationDomain.StorageType, domainNamespace, strings );
		}

	}

}
