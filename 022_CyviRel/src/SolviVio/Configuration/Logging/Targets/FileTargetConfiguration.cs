/*
 * Defines the file log target settings that are edited, serialized and shown to vault
 * administrators, built on the shared file-target base. Each property is redeclared with `new`
 * only to attach editor, data-contract and security attributes, and every accessor forwards to the
 * base property. No state is kept here. The constructor seeds defaults: a templated folder,
 * "current.log" and daily rotation. The base class's AsNLogTarget later turns these values into an
 * NLog FileTarget, and its GetValidationFindings checks them, so both read the values set here.
 */
using VAFLogging = SolviVio.Configuration.Logging.NLog.Resources.ConfigurationText;
using SolviVio.Configuration.Logging.ExtensionMethods;
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Targets;
using System.IO;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// Configuration for the NLog file target type. Logs messages to a file.
	/// </summary>
	/// <remarks>
	/// <para><b>Logs messages to a file, with optional file rotation support</b></para>
	/// <para>
	/// Supported layout renderers: ${longdate} ${logger} ${log-context} ${level} ${message}, plus any others that are of the type that 
	/// are thread agnostic (do not depend on the Thread in which they are called).
	/// <see href="https://github.com/NLog/NLog/wiki/File-target">Wiki Documentation</see>
	/// </para>
	/// </remarks>
	[NLog.Resources.UsesNLogResourceManager]
	[DataContract]
	public class FileTargetConfiguration
		: FileTargetConfigurationBase
	{

		/// <summary>
		/// Initializes a new instance of <see cref="FileTargetConfiguration"/>
		/// </summary>
		public FileTargetConfiguration()
			: base()
		{
			// The base constructor has already run at this point and left FolderName and FileName
			// unset, so these defaults are needed. AsNLogTarget builds the live path with
			// Path.Combine(FolderName, FileName). With the defaults that gives
			// "${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}/current.log", and
			// NLog resolves the renderers at write time. Leaving either value null or blank
			// produces a Warning finding in GetValidationFindings.
			this.FolderName = DefaultFolderName;
			this.FileName = DefaultFileName;

			// This replaces the base-typed AdvancedConfiguration that the base constructor
			// created. The redeclared Advanced getter reads base.Advanced with `as
			// AdvancedConfiguration` (the nested derived type), so the stored object must be that
			// nested type or the getter returns null.
			this.Advanced = new AdvancedConfiguration();
			// This replaces the base FileRotationConfiguration for the same reason: the redeclared
			// FileRotation getter casts with `as` to the nested derived type. ArchiveType is Day
			// here, not the base's None, so rotation validation runs and FileName must match the
			// {#} pattern. The untouched default "{#}.log" matches it. FolderName stays null, so
			// AsNLogTarget writes archives into the main FolderName. CustomDateFormatString also
			// stays null, so the date format falls back to GetDefaultArchiveDateFormat(Day), which
			// returns "yyyyMMdd".
			this.FileRotation = new FileRotationConfiguration
			{
				ArchiveType = FileArchiveType.Day,

				// Default size.
				ArchiveAboveSize = FileRotationConfiguration.DefaultArchiveAboveSize,
				MaximumArchiveFiles = FileRotationConfiguration.DefaultMaximumArchiveFiles,
				MaximumArchiveDays = FileRotationConfiguration.DefaultMaximumArchiveDays,
				Numbering = FileRotationConfiguration.DefaultNumberingType,
			};
		}

		/// <inheritdoc />
		public override string TypeName { get => "File"; }

		/// <summary>
		/// This is a const so it can appear in attribute arguments. It serves as the editor
		/// default, is concatenated into the help text, and is the default for the rotation
		/// FolderName. The trailing slash does not matter to Path.Combine, which still joins it
		/// with FileName into a single path.
		/// </summary>
		internal const string DefaultFolderName = @"${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}/";
		/// <inheritdoc cref="FileTargetConfigurationBase.FolderName" />
		[DataMember(Order = 1000)]
		[JsonConfEditor(
			DefaultValue = DefaultFolderName,
			Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FolderName_Label),
			HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FolderName_HelpText)
				+ "\n\n$$DefaultValue_Label" + DefaultFolderName
				+ "\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new string FolderName { get => base.FolderName; set => base.FolderName = value; }

		/// <summary>
		/// This is a const so it can be used in the JsonConfEditor DefaultValue and in the help
		/// text concatenation. It is a bare file name with no folder part, so Path.Combine in
		/// AsNLogTarget places it under FolderName. If FolderName were set to an absolute path, the
		/// log would go there instead.
		/// </summary>
		internal const string DefaultFileName = "current.log";
		/// <inheritdoc cref="FileTargetConfigurationBase.FileName" />
		[DataMember(Order = 1001)]
		[JsonConfEditor(
			DefaultValue = DefaultFileName,
			Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileName_Label),
			HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileName_HelpText)
				+ "\n\n$$DefaultValue_Label" + DefaultFileName
				+ "\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new string FileName { get => base.FileName; set => base.FileName = value; }

		/// <summary>
		/// Additional file rotation behaviors.
		/// </summary>
		[DataMember(Order = 1002)]
		[JsonConfEditor(
			Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotation_Label),
			HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotation_HelpText),
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new FileRotationConfiguration FileRotation { get => base.FileRotation as FileRotationConfiguration; set => base.FileRotation = value; }

		/// <inheritdoc cref="FileTargetConfigurationBase.Advanced" />
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(
			Label = "$$" + nameof(VAFLogging.CyviRel_VaultApplications_Logging_Advanced_Label),
			HelpText = "$$" + nameof(VAFLogging.CyviRel_VaultApplications_Logging_Advanced_HelpText),
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new AdvancedConfiguration Advanced { get => base.Advanced as AdvancedConfiguration; set => base.Advanced = value; }

		/// <summary>
		/// Advanced configuration items for <see cref="FileTargetConfiguration"/>.
		/// </summary>
		[NLog.Resources.UsesNLogResourceManager]
		[DataContract]
		public class AdvancedConfiguration
			: FileTargetConfigurationBase.AdvancedConfiguration
		{
			/// <inheritdoc cref="NLogLogTargetConfigurationBase.AdvancedConfiguration.Layout" />
			[DataMember(Order = 0)]
			[JsonConfEditor(
				DefaultValue = "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\\r\\n}}",
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_Layout_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_Layout_HelpText)
					+ "\n\n$$DefaultValue_Label" + "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\\r\\n}}"
					+ "\n\n$$NLog_LayoutRenderers_HelpText")]
			[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
			public new string Layout { get => base.Layout; set => base.Layout = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.AdvancedConfiguration.KeepFileOpen" />
			[DataMember(Order = 1)]
			[JsonConfEditor(
				DefaultValue = true,
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_KeepFileOpen_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_KeepFileOpen_HelpText))]
			[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
			public new bool KeepFileOpen { get => base.KeepFileOpen; set => base.KeepFileOpen = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.AdvancedConfiguration.ConcurrentWrites" />
			[DataMember(Order = 2)]
			[JsonConfEditor(
				DefaultValue = false,
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_AllowConcurrentWrites_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_AllowConcurrentWrites_HelpText))]
			[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
			public new bool ConcurrentWrites { get => base.ConcurrentWrites; set => base.ConcurrentWrites = value; }
		}

		/// <summary>
		/// File rotation configuration values.
		/// </summary>
		[NLog.Resources.UsesNLogResourceManager]
		[DataContract]
		public class FileRotationConfiguration
			: FileTargetConfigurationBase.FileRotationConfiguration
		{
			/// <summary>
			/// This feeds only the Numbering editor's DefaultValue. It matches the base property
			/// initializer and the Date fallback that AsNLogTarget uses when FileRotation is null,
			/// so an unedited configuration and the editor agree. While Numbering is Date, or
			/// DateAndSequence by the "*= 'date'" ShowWhen test, the CustomDateFormatString field
			/// stays visible.
			/// </summary>
			internal const NumberingType DefaultNumberingType = NumberingType.Date;
			/// <summary>
			/// This supplies only the ArchiveType editor's DefaultValue. The constructor assigns
			/// FileArchiveType.Day directly, so changing this const alone would leave new instances
			/// on Day. With any value other than None,
			/// FileRotationConfiguration.GetValidationFindings performs its filename and
			/// archive-count checks. With None it yields nothing.
			/// </summary>
			internal const FileArchiveType DefaultArchiveType = FileArchiveType.Day;

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.ArchiveType" />
			[DataMember]
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveType_HelpText),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveType_HelpText),
				DefaultValue = DefaultArchiveType)]
			public new FileArchiveType ArchiveType { get => base.ArchiveType; set => base.ArchiveType = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.ArchiveAboveSize" />
			[DataMember]
			[JsonConfIntegerEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveAboveSize_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveAboveSize_HelpText),
				DefaultValue = DefaultArchiveAboveSize,
				Min = DefaultArchiveAboveSize,
				Hidden = false
				)]
			public new long ArchiveAboveSize { get => base.ArchiveAboveSize; set => base.ArchiveAboveSize = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.FolderName" />
			[DataMember]
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_FolderName_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_FolderName_HelpText)
					+ "\n\n$$DefaultValue_Label" + FileTargetConfiguration.DefaultFolderName
					+ "\n\n$$NLog_LayoutRenderers_HelpText",
				DefaultValue = FileTargetConfiguration.DefaultFolderName,
				Hidden = false
				)]
			public new string FolderName { get => base.FolderName; set => base.FolderName = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.FileName" />
			[DataMember]
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_FileName_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_FileName_HelpText)
					+ "\n\n$$DefaultValue_Label" + DefaultArchiveFileName
					+ "\n\n$$NLog_LayoutRenderers_HelpText",
				DefaultValue = DefaultArchiveFileName,
				Hidden = false
				)]
			public new string FileName { get => base.FileName; set => base.FileName = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.Numbering" />
			[DataMember]
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_Numbering_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_Numbering_HelpText),
				DefaultValue = DefaultNumberingType,
				Hidden = false
				)]
			public new NumberingType Numbering { get => base.Numbering; set => base.Numbering = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.CustomDateFormatString" />
			[DataMember]
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_CustomDateFormatString_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_CustomDateFormatString_HelpText),
				Hidden = true,
				ShowWhen = ".parent._children{ .key == 'Numbering' && ( !.value || .value *= 'date' ) }"
				)]
			public new string CustomDateFormatString { get => base.CustomDateFormatString; set => base.CustomDateFormatString = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.MaximumArchiveFiles" />
			[DataMember]
			[JsonConfIntegerEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveFiles_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveFiles_HelpText),
				DefaultValue = DefaultMaximumArchiveFiles,
				Min = 0,
				Hidden = false
				)]
			public new int MaximumArchiveFiles { get => base.MaximumArchiveFiles; set => base.MaximumArchiveFiles = value; }

			/// <inheritdoc cref="FileTargetConfigurationBase.FileRotationConfiguration.MaximumArchiveDays" />
			[DataMember]
			[JsonConfIntegerEditor(
				Label = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveDays_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveDays_HelpText),
				DefaultValue = DefaultMaximumArchiveDays,
				Min = 0,
				Hidden = false
				)]
			public new int MaximumArchiveDays { get => base.MaximumArchiveDays; set => base.MaximumArchiveDays = value; }
		}
	}
}
