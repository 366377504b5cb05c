using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Placeholders
{
	/// <summary>
	/// Defines a placeholder command.
	/// </summary>
	[DataContract]
	public class ClientPlaceholderCommand
	{
		/// <summary>
		/// Authored style constants that can be used for quickly defining which command types allow using the command.
		/// </summary>
		public static class Types
		{
			private static ICollection<PlaceholderLevelType> Wrap(params PlaceholderLevelType[] levelTypes)
			{
				// Read-only wrappers keep these shared static sets from being changed by one
				// command and seen by all others.
				return new List<PlaceholderLevelType>(levelTypes).AsReadOnly();
			}

			/// <summary>
			/// The command can be used on the simple level, e.g. {%YEAR}
			/// </summary>
			public static ICollection<PlaceholderLevelType> Simple { get; } = Wrap(PlaceholderLevelType.Simple);

			/// <summary>
			/// The command can be used on the curly level (e.g. %[%YEAR'2021']) but not on a lower level (e.g. %LENGTH(%YEAR))
			/// </summary>
			public static ICollection<PlaceholderLevelType> Digit { get; } = Wrap(PlaceholderLevelType.ComplexDigit);

			/// <summary>
			/// The command can be used on both curly level (e.g. %{class}{type}) and a lower level (e.g. %LENGTH(class))
			/// </summary>
			public static ICollection<PlaceholderLevelType> Curly { get; } = Wrap(PlaceholderLevelType.ComplexCurly);

			/// <summary>
			/// The command can be used on any complex level, e.g. %LENGTH(%%mDate) or %%mDate.
			/// </summary>
			public static ICollection<PlaceholderLevelType> Complex { get; } = Wrap
			(
				PlaceholderLevelType.ComplexDigit, 
				PlaceholderLevelType.ComplexCurly
			);
		}

		/// <summary>
		/// Authored style defintions that can be used for quickly defining which inputs are expected.
		/// </summary>
		public static class Inputs
		{
			/// <summary>
			/// Wraps the given set of input as a readonly set.
			/// </summary>
			/// <param name="inputTypes">The given inputs.</param>
			/// <returns>A readonly collection of input types wrapped from the source.</returns>
			public static ICollection<ExpansionContextType> Wrap(params ExpansionContextType[] inputTypes)
			{
				// The readonly wrapper stops shared sets from being modified through
				// ICollection.Add.
				return new List<ExpansionContextType>(inputTypes).AsReadOnly();
			}

			/// <summary>
			/// The command does not use any input.
			/// </summary>
			public static ICollection<ExpansionContextType> None { get; } = Wrap(ExpansionContextType.None);

			/// <summary>
			/// The command accepts any input.
			/// </summary>
			public static ICollection<ExpansionContextType> Any { get; } = Wrap(ExpansionContextType.Any);

			/// <summary>
			/// The command accepts an object as the input.
			/// </summary>
			public static ICollection<ExpansionContextType> Object { get; } = Wrap(ExpansionContextType.Object);

			/// <summary>
			/// The command accepts either date or timestamp as the input.
			/// </summary>
			public static ICollection<ExpansionContextType> DateOrTimestamp { get; } = Wrap(ExpansionContextType.Date, ExpansionContextType.Timestamp);

			/// <summary>
			/// The command accepts either date, time or timestamp as the input.
			/// </summary>
			public static ICollection<ExpansionContextType> DateTime { get; } = Wrap(ExpansionContextType.Date, ExpansionContextType.Time, ExpansionContextType.Timestamp);
		}

		/// <summary>
		/// Authored style constants that can be used for quickly defining the expected expansion type.
		/// </summary>
		public static class Formats
		{
			/// <summary>
			/// Default format template for suggested parameter in complex commands.
			/// </summary>
			public static string ParamOnly { get; } = "%PARAM%";

			/// <summary>
			/// Default format template for suggested simple command.
			/// </summary>
			public static string DefaultSimple { get; } = "%NAME%()";

			/// <summary>
			/// Default format template for suggested parameter in complex commands.
			/// </summary>
			public static string DefaultComplex { get; } = "%NAME%( %PARAM% )";

			/// <summary>
			/// Default format template for suggested parameter for the special commands MDCDV, MDCDS and MDCDIS.
			/// </summary>
			public static string ObjType { get; } = "%PARAM% (any property)";

			/// <summary>
			/// Default format template for suggested parameter for WORKFLOWTSP and WORKFLOWTSD.
			/// </summary>
			public static string WorkflowState { get; } = "%PARAM% (%PARENT%)";
		}

		/// <summary>
		/// The command name.
		/// </summary>
		[DataMember(Name = "command")]
		public string Command { get; set; }

		/// <summary>
		/// The command types.
		/// </summary>
		[DataMember(Name = "cmdTypes")]
		public ICollection<PlaceholderLevelType> CommandTypes { get; set; }

		/// <summary>
		/// The input types.
		/// </summary>
		[DataMember(Name = "inputTypes")]
		public ICollection<ExpansionContextType> InputTypes { get; set; }

		/// <summary>
		/// The output type. 
		/// </summary>
		[DataMember(Name = "outputType")]
		public ExpansionContextType OutputType { get; set; }

		/// <summary>
		/// The qualitative name.
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }

		/// <summary>
		/// The structure type, if relevant.
		/// </summary>
		[DataMember(Name = "structType", EmitDefaultValue = false)]
		public MFilesAPI.MFMetadataStructureItem StructureType { get; set; }

		/// <summary>
		/// Determines how the client should construct the command options.
		/// </summary>
		[DataMember(Name = "optionConstructor", EmitDefaultValue = false)]
		public ClientPlaceholderOptionConstructor OptionConstructor { get; set; }

		/// <summary>
		/// Whether the command takes real objects only or all objects present. 
		/// </summary>
		[DataMember(Name = "realObjectsOnly", EmitDefaultValue = false)]
		public bool RealObjectsOnly { get; set; }
		
		/// <summary>
		/// Whether the command suggests its options. For example custom list values for MDL.
		/// </summary>
		[DataMember(Name = "suggestOptions", EmitDefaultValue = false)]
		public bool SuggestOptions { get; set; }

		/// <summary>
		/// The name of the parameter.
		/// </summary>
		[DataMember(Name = "paramName", EmitDefaultValue = false)]
		public string ParamName { get; set; }

		/// <summary>
		/// The format how the command should be presented.
		/// </summary>
		[DataMember(Name = "labelFormat", EmitDefaultValue = false)]
		public string LabelFormat { get; set; }

		/// <summary>
		/// The default command expansion format
		/// </summary>
		[DataMember(Name = "valueFormat", EmitDefaultValue = false)]
		public string ValueFormat { get; set; }

		/// <summary>
		/// Defines whether it's possible to build up a command chain, whether the output of this command can directly be used as input for a following command.
		/// </summary>
		[DataMember(Name = "chainable", EmitDefaultValue = false)]
		public bool? Chainable { get; set; }

		/// <summary>
		/// Defines whether a command can be followed by (i.e. is the deliverer of) an alias command.
		/// </summary>
		[DataMember(Name = "canBeFollowed", EmitDefaultValue = false)]
		public bool? CanBeFollowed { get; set; }

		/// <summary>
		/// Defines whether a command can be preceded by (i.e. is the name of) an alias.
		/// </summary>
		[DataMember(Name = "canBePreceded", EmitDefaultValue = false)]
		public bool? CanBePreceded { get; set; }

		/// <summary>
		/// Defines whether the command is obsolete.
		/// </summary>
		[DataMember(Name = "obsolete", EmitDefaultValue = false)]
		public bool Obsolete { get; set; }


		/// <summary>
		/// Creates a clone of this instance.
		/// </summary>
		/// <returns>The clone.</returns>
		public ClientPlaceholderCommand Clone()
		{
			// Shallow copy: CommandTypes, InputTypes and OptionConstructor are shared with the
			// original rather than duplicated.
			return new ClientPlaceholderCommand()
			{
				Command = Command,
				CommandTypes = CommandTypes,
				InputTypes = InputTypes,
				OutputType = OutputType,
				Name = Name,
				StructureType = StructureType,
				OptionConstructor = OptionConstructor,
				RealObjectsOnly = RealObjectsOnly,
				SuggestOptions = SuggestOptions,
				ParamName = ParamName,
				LabelFormat = LabelFormat,
				ValueFormat = ValueFormat,
				Chainable = Chainable,
				CanBeFollowed = CanBeFollowed,
				CanBePreceded = CanBePreceded,
				Obsolete = Obsolete,
			};
		}

	}
}
