using VAFLogging = SolviVio.Configuration.Logging.NLog.Resources.ConfigurationText;
using SolviVio.Configuration.Logging.ExtensionMethods;
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Targets;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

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
	public abstract class FileTargetConfigurationBase
		: NLogLogTargetConfigurationBase
	{
		/// <summary>
		/// The day, hour and minute patterns keep NLog's own defaults, so archives named here sort
		/// the same way NLog would name them.
		/// </summary>
		internal const string DefaultArchiveDateFormat = "yyyyMMdd"; // Consistent with NLog.
		internal const string DefaultArchiveDateFormatHour = "yyyyMMddHH"; // Consistent with NLog.
		internal const string DefaultArchiveDateFormatMinute = "yyyyMMddHHmm"; // Consistent with NLog.
		/// <summary>
		/// Month and year have no NLog counterpart here, so these are chosen to truncate the same
		/// pattern. For example, "yyyyMM" keeps six digits of "yyyyMMdd".
		/// </summary>
		internal const string DefaultArchiveDateFormatMonth = "yyyyMM";
		internal const string DefaultArchiveDateFormatYear = "yyyy";

		/// <summary>
		/// File rotation behaviors.
		/// </summary>
		public FileRotationConfiguration FileRotation { get; set; }
			= new FileRotationConfiguration();

		/// <summary>
		/// Initializes a new instance of <see cref="FileTargetConfigurationBase"/>
		/// </summary>
		public FileTargetConfigurationBase()
			: base()
		{
			// The constructor sets these again after the property initializer has run. A derived
			// constructor runs after this one and may replace them with its own nested types.
			this.FileRotation = new FileRotationConfiguration();
			// Advanced has no initializer, so without this line it would be whatever the base
			// constructor left. AsNLogTarget still guards with ?. in case it is set to null later.
			this.Advanced = new AdvancedConfiguration();
		}


		/// <summary>
		/// The folder path where the log files should be written.
		/// Supports NLog layout renderers.
		/// Defaults to "${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}/"
		/// </summary>
		public string FolderName { get; set; }

		/// <summary>
		/// File name to write.
		/// Supports NLog layout renderers.
		/// Defaults to "current.log"
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// Advanced log configuration settings.
		/// </summary>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(
			Label = "$$" + nameof(VAFLogging.CyviRel_VaultApplications_Logging_Advanced_Label),
			HelpText = "$$" + nameof(VAFLogging.CyviRel_VaultApplications_Logging_Advanced_HelpText),
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[SolviVio.Configuration.Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new AdvancedConfiguration Advanced { get => base.Advanced as AdvancedConfiguration; set => base.Advanced = value; }

		/// <summary>
		/// Converts this object into the appropriate NLog object.
		/// </summary>
		/// <returns>The NLog equivalent object.</returns>
		/// <remarks>
		/// No need to call <see cref="ApplyLogLevels(Target, MFLoggerLogLevels)"/> in this method.
		/// It will be called for you after this method.
		/// </remarks>
		public override Target AsNLogTarget()
		{
			// Every setting falls back to a default when FileRotation or Advanced is null, because
			// deserialization or callers may leave either one unset. Path.Combine throws if
			// FolderName or FileName is null, so both must be set before this call.
			var fileTarget = new FileTarget()
			{
				Name = this.Name,
				Layout = UnescapeNewLinesAndTabs(this.Advanced?.Layout, DefaultLayout),
				KeepFileOpen = this.Advanced?.KeepFileOpen ?? true,
				ConcurrentWrites = this.Advanced?.ConcurrentWrites ?? true,

				// This is saved as simply the setting, which should be relative unless an absolute path is configured.
				FileName = System.IO.Path.Combine(this.FolderName, this.FileName),

				ArchiveEvery = this.FileRotation?.ArchiveType.ToNLogArchivePeriod() ?? FileTargetConfigurationBase.FileArchiveType.None.ToNLogArchivePeriod(),
				ArchiveFileName = System.IO.Path.Combine(string.IsNullOrWhiteSpace(this.FileRotation?.FolderName) ? this.FolderName : this.FileRotation.FolderName, this.FileRotation?.FileName ?? FileRotationConfiguration.DefaultArchiveFileName),
				ArchiveNumbering = this.FileRotation?.Numbering.ToNLogNumberingMode() ?? NumberingType.Date.ToNLogNumberingMode(),
				ArchiveDateFormat = string.IsNullOrWhiteSpace(this.FileRotation?.CustomDateFormatString) ? GetDefaultArchiveDateFormat(this.FileRotation?.ArchiveType ?? FileArchiveType.Day) : this.FileRotation.CustomDateFormatString,
				MaxArchiveFiles = this.FileRotation?.MaximumArchiveFiles ?? 0,
				MaxArchiveDays = this.FileRotation?.MaximumArchiveDays ?? 7,
				ArchiveAboveSize = this.FileRotation?.ArchiveAboveSize ?? FileRotationConfiguration.DefaultArchiveAboveSize,
			};

			// Log levels are applied by the caller after this returns, not here.
			return fileTarget;
		}

		/// <summary>
		/// Gets the default archive date format string for a given <see cref="FileArchiveType"/>.
		/// </summary>
		internal static string GetDefaultArchiveDateFormat() => GetDefaultArchiveDateFormat(FileTargetConfigurationBase.FileArchiveType.Day);

		/// <summary>
		/// Gets the default archive date format string for a given <see cref="FileArchiveType"/>.
		/// </summary>
		/// <param name="archiveType">The <see cref="FileArchiveType"/> to get the value for. Use <see cref="FileArchiveType.Day"/> for the default.</param>
		/// <returns>A <see cref="string"/> that defines the NLog date format for the desired archive type.</returns>
		internal static string GetDefaultArchiveDateFormat(FileArchiveType archiveType)
		{
			// The hour and minute patterns add two and four digits to the day pattern, so each
			// archive period gets a distinct name.
			switch (archiveType)
			{
				case FileArchiveType.Hour:
					return DefaultArchiveDateFormatHour;
				case FileArchiveType.Minute:
					return DefaultArchiveDateFormatMinute;
				case FileArchiveType.Month:
					return DefaultArchiveDateFormatMonth;
				case FileArchiveType.Year:
					return DefaultArchiveDateFormatYear;
				// None, Day and any unknown value all use the day pattern. AsNLogTarget relies on
				// this when FileRotation is null.
				default:
					return DefaultArchiveDateFormat;
			}
		}

		/// <inheritdoc />
		public override IEnumerable<ValidationFinding> GetValidationFindings()
		{
			// A null sequence from the base class is treated as empty, so this iterator never
			// throws on it.
			foreach (var finding in base.GetValidationFindings() ?? new ValidationFinding[0])
				yield return finding;

			// A missing folder only raises a warning; validation goes on to report everything else
			// as well.
			if (string.IsNullOrWhiteSpace(this.FolderName))
			{
				yield return new ValidationFinding(ValidationFindingType.Warning, this.GetType().FullName + ".FolderName", Findings.FolderNameNotConfigured);
			}

			// C# does not allow yield return inside a try block that has a catch clause. The
			// finding is therefore captured here and yielded after the try ends.
			ValidationFinding invalidFolderNameFinding = null;
			try
			{
				// The instance is created only to see whether the path parses. Any exception,
				// including one for a null or empty path, counts as an invalid folder name. An
				// empty folder can therefore produce both folder warnings.
				new DirectoryInfo(this.FolderName);
			}
			catch
			{
				// The catch swallows every exception type, so the finding does not say why the
				// path was rejected.
				invalidFolderNameFinding = new ValidationFinding(ValidationFindingType.Warning, this.GetType().FullName + ".FolderName", Findings.FolderNameInvalid);
				
			}
			if (null != invalidFolderNameFinding)
				yield return invalidFolderNameFinding;

			// This check does not try to parse the file name; it only tests for null or
			// whitespace.
			if (string.IsNullOrWhiteSpace(this.FileName))
			{
				yield return new ValidationFinding(ValidationFindingType.Warning, this.GetType().FullName + ".FileName", Findings.FileNameNotConfigured);
			}

			// A null FileRotation adds no findings, since rotation is then treated as inactive.
			foreach (var finding in this.FileRotation?.GetValidationFindings() ?? new ValidationFinding[0])
				yield return finding;

			// This is reached only after every finding has been yielded. Callers that stop
			// enumerating early skip the later checks.
			yield break;
		}

		/// <summary>
		/// Advanced configuration items for <see cref="FileTargetConfigurationBase"/>.
		/// </summary>
		[DataContract]
		public class AdvancedConfiguration
			: NLogLogTargetConfigurationBase.AdvancedConfiguration
		{
			/// <summary>
			/// Keeps logging file open instead of opening and closing it on each logging event.
			/// </summary>
			/// <value>Defaults to <c>true</c>.</value>
			/// <remarks>
			/// This makes logging substantially faster but keep a <c>lock</c> on the file while
			/// logging. Set this to <c>true</c> if you want to archive the log files while
			/// the system is running.
			/// <para>This is a performance-enhancing feature.</para>
			/// </remarks>
			public bool KeepFileOpen { get; set; } = true;

			/// <summary>
			/// Enables concurrent write from multiple instances of the application.
			/// </summary>
			/// <value>Defaults to <c>false</c>.</value>
			/// <remarks>
			/// Performance is better if you turn this off.
			/// </remarks>
			public bool ConcurrentWrites { get; set; } = false;
		}

        /// <summary>
		/// File rotation behavior and configuration.
		/// </summary>
		[DataContract]
		public class FileRotationConfiguration
		{
			/// <summary>
			/// The default value for <see cref="FileRotationConfiguration.ArchiveAboveSize"/>
			/// </summary>
			internal const long DefaultArchiveAboveSize = -1;
			/// <summary>
			/// The default value for <see cref="MaximumArchiveFiles"/>
			/// </summary>
			internal const int DefaultMaximumArchiveFiles = 0;
			/// <summary>
			/// The default value for <see cref="MaximumArchiveDays"/>
			/// </summary>
			internal const int DefaultMaximumArchiveDays = 7;
			/// <summary>
			/// The default value for <see cref="FileTargetConfigurationBase.FileName"/> in the context of <see cref="FileRotation"/> archiving.
			/// </summary>
			internal const string DefaultArchiveFileName = "{#}.log";

			/// <summary>
			/// Maximum file size that the arcive trigger kicks in for.
			/// </summary>
			/// <value>Set to <c>-1</c> to disable this.</value>
			/// <remarks>
			/// <para>Defaults to <c>-1</c></para>
			/// <para>WARNING: Anything less than zero (e.g. -1 is default) will disable
			/// this option and archives will be created every day regardless of the
			/// size of the log file.</para>
			/// </remarks>
			public long ArchiveAboveSize
			{
				get => this.archiveAboveSize;
                // Any value below -1 is clamped to -1, which disables size-based archiving. For
                // example, -5 becomes -1, while 0 and 1048576 are stored unchanged.
                set => this.archiveAboveSize = value < DefaultArchiveAboveSize ? DefaultArchiveAboveSize : value;
			}
			/// <summary>
			/// The backing field starts at the disabled value, so size-based archiving is off until
			/// it is set.
			/// </summary>
			private long archiveAboveSize = DefaultArchiveAboveSize;

			/// <summary>
			/// The type of file archiving that is performed on the log file by this application.
			/// </summary>
			public FileArchiveType ArchiveType { get; set; } = FileArchiveType.None;

			/// <summary>
			/// Folder path where archived log files should be written to.
			/// Supports NLog layout renderers.
			/// Defaults to "${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}/"
			/// </summary>
			public string FolderName { get; set; }

			/// <summary>
			/// File name of archived log files to write to.
			/// Supports NLog layout renderers.
			/// Defaults to "{#}.log"
			/// </summary>
			public string FileName { get; set; } = DefaultArchiveFileName;

			/// <summary>
			/// Numbering method to use for rotated, archived files.
			/// </summary>
			/// <value>
			/// Defaults to <see cref="NumberingType.Date"/> to match NLog&apos;s default.
			/// </value>
			public NumberingType Numbering { get; set; } = NumberingType.Date;

			/// <summary>
			/// The date format to use in the <see cref="FileName"/>, if <see cref="FileArchiveType.Day"/> or <see cref="NumberingType.Date"/> archiving are enabled.
			/// </summary>
			/// <value>
			/// <para>
			/// When <c>null</c>, this defaults to "yyyyMMdd" for <see cref="FileArchiveType.Day"/>,
			/// to match NLog's configuration.
			/// </para>
			/// </value>
			public string CustomDateFormatString { get; set; }

			/// <summary>
			/// Defines whether old files are deleted after archive rotation. 
			/// If set to non-zero, the log files are deleted above this level.
			/// </summary>
			/// <value>Defaults to 0 - i.e. no maximum limit.</value>
			public int MaximumArchiveFiles
			{
				get => this.maximumArchiveFiles;
                // Negative counts are clamped to 0, which means no limit. For example, -3 becomes
                // 0.
                set => this.maximumArchiveFiles = value < DefaultMaximumArchiveFiles ? DefaultMaximumArchiveFiles : value;
			}
			/// <summary>
			/// Because of this default and the clamp in the setter, the stored value is never below
			/// zero.
			/// </summary>
			private int maximumArchiveFiles = DefaultMaximumArchiveFiles;

			/// <summary>
			/// Removes old archive files exceeding the limit.
			/// </summary>
			/// <value>Zero to disable.</value>
			public int MaximumArchiveDays
			{
				get => this.maximumArchiveDays;
                // This uses the same clamping as MaximumArchiveFiles, but the default is 7 days
                // rather than 0. For example, -2 becomes 0, which disables day-based cleanup.
                set => this.maximumArchiveDays = value < 0 ? 0 : value;
			}
			/// <summary>
			/// New instances keep seven days of archives unless told otherwise.
			/// </summary>
			private int maximumArchiveDays = DefaultMaximumArchiveDays;

			/// <summary>
			/// Matches a {###} placeholder in a filename.
			/// </summary>
			protected readonly Regex ValidFilenamePattern = new Regex(@"\{\#*?\}", RegexOptions.Compiled);

			/// <summary>
			/// Gets the value of <see cref="ValidFilenamePattern"/>'s <see cref="Regex.IsMatch(string)"/> on <see cref="FileName"/>.
			/// by default which checks for the characters <c>{ and }</c> with <c>#</c> characters between. E.g. <c>{##}</c>.
			/// If fulfilled, the <see cref="NumberingType.Rolling"/> value will work as expected.
			/// </summary>
			protected virtual bool IsValidFilename() => this.ValidFilenamePattern.IsMatch(this.FileName);

			/// <summary>
			/// Validates <see cref="FileRotationConfiguration"/>.
			/// </summary>
			public virtual IEnumerable<ValidationFinding> GetValidationFindings()
			{
				// Don't validate, we're not active.
				if (this.ArchiveType == FileArchiveType.None)
					yield break;

				// The pattern matches braces with zero or more '#' characters inside them, so "{}"
				// and "{###}" both pass. The default "{#}.log" passes, while "archive.log" is
				// reported as an error. A null FileName throws from Regex.IsMatch.
				if (!this.IsValidFilename())
				{
					// This is an Error rather than a Warning because rotation needs a numbering
					// placeholder in the archive name.
					yield return new ValidationFinding(ValidationFindingType.Error, this.GetType().FullName + ".FileName", Findings.FileRotation_FileNameNotConfigured);
				}

				// The MaximumArchiveFiles setter clamps values to zero or more, so this reads the
				// clamped value.
				if (this.MaximumArchiveFiles < 0)
				{
					// The count is formatted into the localized message, and the finding is filed
					// under the FileName key.
					yield return new ValidationFinding(ValidationFindingType.Warning, this.GetType().FullName + ".FileName", string.Format(Findings.FileRotation_MaximumArchiveFilesLessThanZero, this.MaximumArchiveFiles));
				}
			}

		}

		/// <inheritdoc />
		[UsesNLogResourceManager]
		public enum NumberingType
		{
			/// <inheritdoc cref="ArchiveNumberingMode.Date" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Date_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Date_HelpText))]
			Date = (int)ArchiveNumberingMode.Date,

			/// <inheritdoc cref="ArchiveNumberingMode.Rolling" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Rolling_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Rolling_HelpText))]
			Rolling = (int)ArchiveNumberingMode.Rolling,

			/// <inheritdoc cref="ArchiveNumberingMode.Sequence" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Sequence_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_Sequence_HelpText))]
			Sequence = (int)ArchiveNumberingMode.Sequence,

			/// <inheritdoc cref="ArchiveNumberingMode.DateAndSequence" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_DateAndSequence_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_NumberingType_DateAndSequence_HelpText))]
			DateAndSequence = (int)ArchiveNumberingMode.DateAndSequence,
		}

		/// <inheritdoc />
		[UsesNLogResourceManager]
		public enum FileArchiveType
		{
			/// <inheritdoc cref="FileArchivePeriod.None" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_None_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_None_HelpText))]
			None = (int)FileArchivePeriod.None,

			/// <inheritdoc cref="FileArchivePeriod.Year" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Yearly_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Yearly_HelpText))]
			Year = (int)FileArchivePeriod.Year,

			/// <inheritdoc cref="FileArchivePeriod.Month" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Monthly_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Monthly_HelpText))]
			Month = (int)FileArchivePeriod.Month,

			/// <inheritdoc cref="FileArchivePeriod.Day" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Daily_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Daily_HelpText))]
			Day = (int)FileArchivePeriod.Day,

			/// <inheritdoc cref="FileArchivePeriod.Hour" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Hourly_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_Hourly_HelpText))]
			Hour = (int)FileArchivePeriod.Hour,

			/// <inheritdoc cref="FileArchivePeriod.Minute" />
			[JsonConfEditor(
				Label = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_EveryMinute_Label),
				HelpText = "$$" + nameof(VAFLogging.NLog_FileTarget_FileArchiveType_EveryMinute_HelpText))]
			Minute = (int)FileArchivePeriod.Minute,
		}
	}
}
