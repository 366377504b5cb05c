using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Diagnostics;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// Configuration of one instance of the sample service: a named folder the instance watches.
	/// </summary>
	[DataContract]
	public class SampleConfiguration : IInstanceConfiguration
	{
		[DataMember( Name = "enabled" )]
		[JsonConfEditor( Label = "Enabled", DefaultValue = false )]
		public bool Enabled { get; set; }

		[DataMember( Name = "displayName" )]
		[JsonConfEditor( Label = "Name", DefaultValue = "<New Configuration>" )]
		public string DisplayName { get; set; } = "<New Configuration>";

		[DataMember( Name = "description" )]
		public string Description { get; set; } = "";

		[DataMember( Name = "folder" )]
		[JsonConfEditor( Label = "Folder", HelpText = "The folder this instance watches." )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.SystemAdmin )]
		public string Folder { get; set; } = "";
	}

	/// <summary>
	/// A small multi-instance service on the framework's own base: its configurations live in the
	/// vault's named-value storage, one per instance; an instance must name a folder that exists.
	/// </summary>
	public class SampleService : MultiInstanceConfigurableService<SampleConfiguration>
	{
		public SampleService( IOperationContext operationContext, VaultApplication vaultApplication )
			: base( operationContext, vaultApplication ) { }

		public override string Name => "Sample service";

		public override Guid Guid => new Guid( "5b1c0a43-6f6a-4d0e-9a57-8d3f2f3c1e01" );

		public override IEnumerable<ValidationFinding> RunCustomValidation( IOperationContext operationContext, string instance, SampleConfiguration newConfiguration )
		{
			foreach( var finding in base.RunCustomValidation( operationContext, instance, newConfiguration ) )
				yield return finding;
			if( !string.IsNullOrEmpty( newConfiguration.Folder ) && !Directory.Exists( newConfiguration.Folder ) )
				yield return new ValidationFinding( ValidationFindingType.Error, instance, "folder", "Folder", "The folder does not exist: " + newConfiguration.Folder );
		}
	}

	/// <summary>
	/// The sample application: one configurable service.
	/// </summary>
	public class SampleApplication : VaultApplication
	{
		private readonly List<IService> services = new List<IService>();

		public override IEnumerable<IService> Services => this.services;

		protected override void CreateServices( IOperationContext operationContext )
		{
			this.services.Clear();
			this.services.Add( new SampleService( operationContext, this ) );
			this.services.Add( new SampleConnectorService( operationContext, this ) );
			this.services.Add( new SampleIntelligenceService( operationContext, this ) );
			this.services.Add( new SampleIndexerService() );

			// Diagnostics (logging settings, log download) bind to the logging manager, as in the applications.
			LogManager.Current = new NLogLogManager();
			this.Diagnostics = new VaultApplicationDiagnostics<NLogLoggingConfiguration>( operationContext, this );
		}
	}
}

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// The sample application behind the licence check: it runs its services only with a valid
	/// licence, and no licence key is held here, so every licence is refused.
	/// </summary>
	public class SampleLicensedApplication : LicensedVaultApplication<LicenseContentBase>
	{
		private readonly List<IService> services = new List<IService>();

		public override IEnumerable<IService> Services => this.services;

		protected override void CreateServices( IOperationContext operationContext )
		{
			this.services.Clear();
			this.services.Add( new SampleService( operationContext, this ) );
		}
	}
}

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// The sample data source application: external object types need the framework's external
	/// object type application, whose configuration manager keeps the vault's object types in step.
	/// </summary>
	public class SampleDataSourceApplication : CyviRel.Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeApplication
	{
		private readonly List<IService> services = new List<IService>();

		public override IEnumerable<IService> Services => this.services;

		protected override void CreateServices( IOperationContext operationContext )
		{
			this.services.Clear();
			this.services.Add( new SampleObjectTypeService( operationContext, this ) );
		}
	}
}
