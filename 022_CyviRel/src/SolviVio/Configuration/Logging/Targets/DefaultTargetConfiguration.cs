/*
 * Describes the default NLog file target as a data-contract settings object with preset rotation
 * and advanced options. Its AsNLogTarget lets the base class build a FileTarget, then moves the
 * current and archive file paths under a directory read from process environment variables. The
 * two nested types re-declare inherited properties with new only to attach serialization order,
 * editor and security attributes. Every one of their getters and setters forwards to the base
 * member.
 */
namespace SolviVio.Configuration.Logging.Targets
{
	using SolviVio.Configuration;
	using SolviVio.Configuration.Logging.LayoutRenderers;
	using SolviVio.Configuration.Logging.LayoutRenderers.Application;
	using SolviVio.Configuration.Logging.NLog.Resources;
	using global::NLog.Targets;
	using System;
	using System.IO;

	[System.Runtime.Serialization.DataContract]
	[UsesNLogResourceManager]
	public class DefaultTargetConfiguration : FileTargetConfigurationBase
	{
		/// <summary>
		/// The ${...} tokens stay unexpanded here. When this template is returned as the fallback
		/// directory, the combined path is assigned to the FileTarget as a layout string, and NLog
		/// renders the tokens when it writes.
		/// </summary>
		internal const string DefaultFolderName = "${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}";

		internal const string DefaultFileName = "current.log";

		/// <summary>
		/// This name is checked twice: first as it stands, then with a hyphen and the upper-case
		/// application GUID appended.
		/// </summary>
		internal const string LogDirectoryEnvironmentVariable = "MFAPPLOGDIR";

		public DefaultTargetConfiguration()
		{
			// The constructor fills every section so that a freshly created instance can build a
			// working target without any stored configuration.
			this.Name = ConfigurationText.NLog_DefaultTarget_Name;
			this.FolderName = DefaultFolderName;
			this.FileName = DefaultFileName;
			// These literals repeat the Default* constants of FileRotationConfiguration below.
			// Changing a default means changing both places. 10_485_760 bytes is 10 × 1024 × 1024.
			this.FileRotation = new FileRotationConfiguration()
			{
				ArchiveType = FileTargetConfigurationBase.FileArchiveType.Day,
				ArchiveAboveSize = 10_485_760,
				MaximumArchiveFiles = 20,
				MaximumArchiveDays = 7,
				Numbering = FileTargetConfigurationBase.NumberingType.DateAndSequence
			};
			this.Advanced = new AdvancedConfiguration();
		}

		public override string TypeName => "Default";

		/// <summary>
		/// Name is hidden from the editor and left out of serialization, so it always comes from
		/// the constructor's localized text.
		/// </summary>
		[SolviVio.Configuration.JsonConfEditor(Hidden = true)]
		[System.Runtime.Serialization.IgnoreDataMember]
		public new string Name
		{
			get => base.Name;
			set => base.Name = value;
		}

		[System.Runtime.Serialization.DataMember(Order = 1002)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "$$NLog_Targets_FileTarget_FileRotation_Label",
			HelpText = "$$NLog_Targets_FileTarget_FileRotation_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		[SolviVio.Configuration.Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin,
			ViewBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public new FileRotationConfiguration FileRotation
		{
			// The as cast yields null when the base holds a rotation object that is not this
			// nested type. AsNLogTarget reads it through ?. for that reason.
			get => base.FileRotation as FileRotationConfiguration;
			set => base.FileRotation = value;
		}


		/// <summary>
		/// Order int.MaxValue places Advanced after every other serialized member.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = int.MaxValue)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		[SolviVio.Configuration.Security(
			ChangeBy = SecurityAttribute.UserLevel.ElevatedDeveloper,
			ViewBy = SecurityAttribute.UserLevel.ElevatedDeveloper
		)]
		public new AdvancedConfiguration Advanced
		{
			get => base.Advanced as AdvancedConfiguration;
			set => base.Advanced = value;
		}

		/// <summary>
		/// The base builds and configures the target first. Only the two file paths are then
		/// replaced, so every other base setting survives.
		/// </summary>
		public override Target AsNLogTarget()
		{
			var target = base.AsNLogTarget() as FileTarget;

			// The result must be a FileTarget, because FileName and ArchiveFileName are set on it
			// below. Any other type raises InvalidOperationException.
			if (null == target) throw new System.InvalidOperationException(
				string.Format(
					Exceptions.FileTargetDidNotReturnCorrectType,
					(target as Target)?.GetType()?.FullName ?? "null"
				)
			);

			// A null, empty or whitespace FileName falls back to current.log. For example, with
			// neither environment variable set, the path becomes DefaultFolderName combined with
			// current.log.
			target.FileName = System.IO.Path.Combine(
				GetDefaultTargetLoggingDirectory(),
				!string.IsNullOrWhiteSpace(this.FileName) ? this.FileName : DefaultFileName
			);

			// The archive name defaults to {#}.log, where {#} is NLog's archive-number
			// placeholder. The same default applies when FileRotation is null, since the ?. then
			// yields null.
			target.ArchiveFileName = System.IO.Path.Combine(
				GetDefaultTargetLoggingDirectory(),
				!string.IsNullOrWhiteSpace(this.FileRotation?.FileName) ? this.FileRotation.FileName : "{#}.log"
			);

			return target;

		}

		/// <summary>
		/// The directory is resolved in this order: MFAPPLOGDIR, then MFAPPLOGDIR-&lt;application
		/// GUID&gt;, then the DefaultFolderName template. Only the process-level environment is
		/// read. AsNLogTarget calls this once per path, so both calls see the environment as it is
		/// at that moment.
		/// </summary>
		internal static string GetDefaultTargetLoggingDirectory()
		{
			var folderPath = System.Environment.GetEnvironmentVariable(
				LogDirectoryEnvironmentVariable,
				System.EnvironmentVariableTarget.Process
			);

			// A whitespace-only value counts as unset, so resolution moves on to the next step.
			if (!string.IsNullOrWhiteSpace(folderPath)) return folderPath;

			// The GUID is formatted with "D" (hyphenated, no braces) and upper-cased. When
			// ApplicationDefinition.Guid is null, Guid.Empty is formatted the same way, so a name
			// is always built.
			folderPath = System.Environment.GetEnvironmentVariable(
				$"{LogDirectoryEnvironmentVariable}-{ApplicationDefinition.Guid?.ToString("D").ToUpper() ?? System.Guid.Empty.ToString("D").ToUpper()}",
				System.EnvironmentVariableTarget.Process
			);

			if (!string.IsNullOrWhiteSpace(folderPath)) return folderPath;

			return DefaultFolderName;

		}

		[System.Runtime.Serialization.DataContract]
		[UsesNLogResourceManager]
		new public class AdvancedConfiguration : FileTargetConfigurationBase.AdvancedConfiguration
		{
			/// <summary>
			/// The layout text appears twice, as DefaultValue and inside HelpText. Keep the two
			/// copies identical when changing it. Fields are tab-separated, and exception details
			/// follow on a new line only when an exception is present.
			/// </summary>
			[System.Runtime.Serialization.DataMember(Order = 0)]
			[SolviVio.Configuration.JsonConfEditor(
				DefaultValue = "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\\r\\n}}",
				Label = "$$NLog_Targets_DefaultTarget_Layout_Label",
				HelpText = "$$NLog_Targets_DefaultTarget_Layout_HelpText\n\n$$DefaultValue_Label" + "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\\r\\n}}" + "\n\n$$NLog_LayoutRenderers_HelpText"
			)]
			[SolviVio.Configuration.Security(
				ChangeBy = SecurityAttribute.UserLevel.ElevatedDeveloper,
				ViewBy = SecurityAttribute.UserLevel.ElevatedDeveloper
			)]
			new public string Layout
			{
				get => base.Layout;
				set => base.Layout = value;
			}

			/// <summary>
			/// KeepFileOpen and ConcurrentWrites are limited to SystemAdmin, while Layout needs
			/// ElevatedDeveloper.
			/// </summary>
			[System.Runtime.Serialization.DataMember(Order = 1)]
			[SolviVio.Configuration.JsonConfEditor(
				DefaultValue = true,
				Label = "$$NLog_Targets_FileTarget_KeepFileOpen_Label",
				HelpText = "$$NLog_Targets_FileTarget_KeepFileOpen_HelpText"
			)]
			[SolviVio.Configuration.Security(
				ChangeBy = SecurityAttribute.UserLevel.SystemAdmin,
				ViewBy = SecurityAttribute.UserLevel.SystemAdmin
			)]
			new public bool KeepFileOpen
			{
				get => base.KeepFileOpen;
				set => base.KeepFileOpen = value;
			}

			[System.Runtime.Serialization.DataMember(Order = 2)]
			[SolviVio.Configuration.JsonConfEditor(
				DefaultValue = false,
				Label = "$$NLog_Targets_FileTarget_AllowConcurrentWrites_Label",
				HelpText = "$$NLog_Targets_FileTarget_AllowConcurrentWrites_HelpText"
			)]
			[SolviVio.Configuration.Security(
				ChangeBy = SecurityAttribute.UserLevel.SystemAdmin,
				ViewBy = SecurityAttribute.UserLevel.SystemAdmin
			)]
			new public bool ConcurrentWrites
			{
				get => base.ConcurrentWrites;
				set => base.ConcurrentWrites = value;
			}

		}

		[System.Runtime.Serialization.DataContract]
		[UsesNLogResourceManager]
		new public class FileRotationConfiguration : FileTargetConfigurationBase.FileRotationConfiguration
		{
			/// <summary>
			/// These constants feed the editor DefaultValue attributes below. The constructor's
			/// FileRotation initializer uses matching literals.
			/// </summary>
			internal const FileTargetConfigurationBase.FileArchiveType DefaultArchiveType = FileTargetConfigurationBase.FileArchiveType.Day;

			internal const long DefaultArchiveAboveSize = 10_485_760;

			internal const int DefaultMaximumArchiveFiles = 20;

			internal const int DefaultMaximumArchiveDays = 7;

			internal const FileTargetConfigurationBase.NumberingType DefaultNumberingType = FileTargetConfigurationBase.NumberingType.DateAndSequence;

			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveType_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveType_HelpText",
				DefaultValue = DefaultArchiveType
			)]
			new public FileArchiveType ArchiveType
			{
				get => base.ArchiveType;
				set => base.ArchiveType = value;
			}

			/// <summary>
			/// The editor allows values down to -1 here, while the archive count and day limits
			/// below stop at 0.
			/// </summary>
			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfIntegerEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveAboveSize_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_ArchiveAboveSize_HelpText",
				DefaultValue = DefaultArchiveAboveSize,
				Min = -1,
				Hidden = false
			)]
			new public long ArchiveAboveSize
			{
				get => base.ArchiveAboveSize;
				set => base.ArchiveAboveSize = value;
			}

			/// <summary>
			/// The editor default {#}.log matches the fallback used in AsNLogTarget when this value
			/// is blank.
			/// </summary>
			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_FileName_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_FileName_HelpText\n\n$$DefaultValue_Label{#}.log\n\n$$NLog_LayoutRenderers_HelpText",
				DefaultValue = "{#}.log",
				Hidden = false
			)]
			new public string FileName
			{
				get => base.FileName;
				set => base.FileName = value;
			}

			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_Numbering_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_Numbering_HelpText",
				DefaultValue = DefaultNumberingType,
				Hidden = false
			)]
			new public NumberingType Numbering
			{
				get => base.Numbering;
				set => base.Numbering = value;
			}

			/// <summary>
			/// Visibility depends on the sibling Numbering value through ShowWhen. The field stays
			/// hidden for other numbering choices.
			/// </summary>
			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_CustomDateFormatString_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_CustomDateFormatString_HelpText",
				Hidden = true,
				ShowWhen = ".parent._children{ .key == 'Numbering' && ( !.value || .value *= 'date' ) }"
			)]
			new public string CustomDateFormatString
			{
				get => base.CustomDateFormatString;
				set => base.CustomDateFormatString = value;
			}

			/// <summary>
			/// The editor minimum is 0. The constructor sets 20.
			/// </summary>
			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfIntegerEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveFiles_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveFiles_HelpText",
				DefaultValue = DefaultMaximumArchiveFiles,
				Min = 0,
				Hidden = false
			)]
			new public int MaximumArchiveFiles
			{
				get => base.MaximumArchiveFiles;
				set => base.MaximumArchiveFiles = value;
			}

			/// <summary>
			/// The editor minimum is 0. The constructor sets 7.
			/// </summary>
			[System.Runtime.Serialization.DataMember]
			[SolviVio.Configuration.JsonConfIntegerEditor(
				Label = "$$NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveDays_Label",
				HelpText = "$$NLog_Targets_FileTarget_FileRotationConfiguration_MaxArchiveDays_HelpText",
				DefaultValue = DefaultMaximumArchiveDays,
				Min = 0,
				Hidden = false
			)]
			new public int MaximumArchiveDays
			{
				get => base.MaximumArchiveDays;
				set => base.MaximumArchiveDays = value;
			}
		}
	}
}
