namespace SolviVio.Configuration.Interfaces.Domain
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Describes a command that can be executed on a domain.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ConfigurationDomainCommand : IConfigurationDomainCommand
	{
		/// <summary>
		/// Gets or sets the command identifier for this command.
		/// </summary>
		/// <remarks>
		/// The ID must be unique within both the domain (i.e. there's only one command - whatever its type - using a given ID)
		/// and within the application (i.e. two commands cannot use the same ID even if they are within different domains).
		/// </remarks>
		[DataMember(Name = "id", EmitDefaultValue = true, IsRequired = false, Order = 1)]
		public string ID { get; set; }

		/// <summary>
		/// Gets or sets the display name of this command.
		/// </summary>
		[DataMember(Name = "displayName", EmitDefaultValue=false, IsRequired=false, Order=2)]
        public string DisplayName { get; set; }

		/// <summary>
		/// Gets or sets the help text providing details about this command.
		/// </summary>
		[DataMember(Name = "helpText", EmitDefaultValue = false, IsRequired = false, Order = 3)]
		public string HelpText { get; set; }

		/// <summary>
		/// Gets or sets a reference to the method invoked when the command is executed.
		/// The default value is targetted to the OnExecuteConfigurationDomainCommand method.
		/// </summary>
		[DataMember(Name = "extensionMethod", EmitDefaultValue=true, IsRequired = false, Order = 4)]
		public MethodSourceDefinition ExtensionMethod { get; set; }

		/// <summary>
		/// A list of command locations to show this command.
		/// </summary>
		[DataMember(Name = "locations", EmitDefaultValue = false, IsRequired = false, Order = 5)]
		public List<ICommandLocation> Locations { get; set; }

		/// <summary>
		/// A message to confirm before running the command.
		/// </summary>
		[DataMember(Name = "confirmMessage", EmitDefaultValue = false, IsRequired = false, Order = 6)]
		public string ConfirmMessage { get; set; }

		/// <summary>
		/// A message to confirm in cases where the operation cannot continue as is, and changes must be saved before this operation can be run.
		/// </summary>
		[DataMember(Name = "changesPendingConfirmMessage", EmitDefaultValue = false, IsRequired = false, Order = 7)]
		public string ChangesPendingConfirmMessage { get; set; }

		/// <summary>
		/// Set the message to show in cases where the operation cannot continue as is, and changes must be saved before this operation can be run.
		/// </summary>
		/// <param name="changesPendingConfirmMessage">The message with the HTML part format as required by the clients, or null if no specifically formatted message should be provided.</param>
		/// <param name="legacyConfirmMessage">A message to show in legacy clients - note a message must be set for all legacy clients or neither client will show the message.</param>
		public void SetPendingConfirmMessage(string changesPendingConfirmMessage, string legacyConfirmMessage)
		{
			// Both messages are overwritten on every call, so passing null for either clears any
			// value set earlier.
			this.ChangesPendingConfirmMessage = changesPendingConfirmMessage;
			// The legacy message goes into ConfirmMessage, which is also the general confirmation
			// shown before running. Setting it here replaces any earlier confirm text.
			this.ConfirmMessage = legacyConfirmMessage;
		}
		
		/// <summary>
		/// If true, the execution of the client operation command on the server will start in actual server, but be carried on in the background,
		/// and the client will wait for the server operation to complete before displaying any updates which may be pending.
		/// </summary>
		[DataMember(Name="blocking", EmitDefaultValue = false, IsRequired = false, Order = 8)]
		public bool Blocking { get; set; }

		/// <summary>
		/// If true, exceptions thrown from the command execution are exposed in the client application.
		/// </summary>
		/// <remarks>
		/// Exceptions thrown from OnExecuteConfigurationDomainCommand are automatically captured by the VAF auxillary system
		/// and are automatically exposed to the client application.
		/// CommandContainer.ConfigurationContextMenu commands are always exposed.
		/// </remarks>
		[DataMember(Name="exposeErrors", EmitDefaultValue = false, IsRequired = false, Order = 9)]
		public bool ExposeErrors { get; set; }
		
	}

	/// <summary>
	/// Describes a configuration domain method.
	/// </summary>
	[Serializable]
	[DataContract]
	public class MethodSourceDefinition : SourceDefinition
	{
		/// <summary>
		/// Gets or sets the default <see cref="SourceDefinition.Source">source</see> for this definition.
		/// </summary>
		/// <exception cref="ArgumentException">If the value does not represent a IMethodSource</exception>
		[DataMember(Name = "source")]
		public override Source Source
		{
			get
			{
				return base.Source;
			}
			set
			{
				// A null value also fails this type test, so the source of a method definition can
				// never be set to null through this property.
				if (!(value is IMethodSource))
				{
					// The base constructor assigns Source through this override. As a result, new
					// MethodSourceDefinition(null) throws here. It also throws when an
					// IMethodSource implementation is not a Source, because the "as" cast yields
					// null.
					throw new ArgumentException("value");
				}
				// The value is stored only in the base field, so the base getter and SourceType
				// see the same object.
				base.Source = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodSourceDefinition"/> class.
		/// </summary>
		public MethodSourceDefinition()
			: base()
		{
			// No additional actions
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodSourceDefinition"/> class.
		/// </summary>
		/// <param name="methodSource">The method source object.</param>
		public MethodSourceDefinition(IMethodSource methodSource)
			: base(methodSource as Source)
		{
			// No additional actions
		}
	}

	/// <summary>
	/// Describes a source used to define a domain element (such as a data function, a command etc.).
	/// </summary>
	[Serializable]
	[DataContract]
	public abstract class Source
	{
		/// <summary>
		/// Gets the name of this type.
		/// </summary>
		public abstract string TypeName { get; }
	}

	/// <summary>
	/// Defines a source for a configuration domain element (such as a <see cref="ConfigurationDataFunctionDefinition">data function</see>,
	/// <see cref="ConfigurationDomainCommand">command</see> etc.)
	/// </summary>
	[Serializable]
	[DataContract]
	public class SourceDefinition
	{
		/// <summary>
		/// The source.
		/// </summary>
		protected Source source;

		/// <summary>
		/// Gets the type of the source defined.
		/// </summary>
		[DataMember(Name = "sourceType")]
		public virtual string SourceType
		{
			get
			{
				// An empty string is returned instead of null when no source is set. This means
				// the sourceType member always has a string value.
				if (this.Source == null)
				{
					return "";
				}
				else
				{
					// The type name comes from the concrete Source subclass. For a
					// MethodSourceDefinition, that is always an IMethodSource implementation.
					return this.Source.TypeName;
				}
			}
		}

		/// <summary>
		/// Gets or sets the default source for this definition.
		/// </summary>
		[DataMember(Name="source")]
		public virtual Source Source
		{
			// Both this property and the MethodSourceDefinition override are named "source" in the
			// contract. Derived classes validate in their override and then store through this
			// accessor.
			get { return this.source; }
			set { this.source = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SourceDefinition"/> class.
		/// </summary>
		public SourceDefinition()
		{
			// No other actions
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SourceDefinition"/> class.
		/// </summary>
		/// <param name="source">The source.</param>
		public SourceDefinition(Source source)
		{
			// This is a virtual call from a constructor, so it runs any override of the Source
			// setter. That override's validation applies during construction, before the derived
			// constructor body runs.
			this.Source = source;
		}
	}
}
