/*
 * Defines two serializable configuration sections: a folder location made of an identity and a
 * path, and the data-integrity settings for file uploads. Attributes set the serialized names and
 * the editor's labels, help and defaults. The property initializers match the DefaultValue
 * attributes.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration
{
	public class LocationConfiguration
	{
		/// <summary>
		/// ConfigurationValidator requires identities to be non-blank, free of surrounding
		/// whitespace, path characters and separators, and unique ignoring case. An existing path
		/// also cannot be given a different identity.
		/// </summary>
		[DataMember(Name = "identity", IsRequired = false)]
		[JsonConfEditor(
			Label = "Identity",
			HelpText = "A unique name that identifies this folder location in the clients, and constitutes part of the identity of the objects in this location.\n" +
					   "\nImportant: You can't change this value after saving. However, you can remove the location, save the configuration, " +
					   "and add the location again with a new identity. " +
					   "Note that if you do this after you have taken the connection into use, the repository must be re-indexed and the connections to all promoted objects in " +
					   "this location are lost.")]
		public string Identity { get; set; }

		/// <summary>
		/// In Multiple mode, duplicate paths are detected ignoring case and trailing separators.
		/// Locations on different hosts produce a validation warning, not an error.
		/// </summary>
		[DataMember(Name = "path", IsRequired = false)]
		[JsonConfEditor(
			Label = "Path",
			HelpText = "The absolute path to the folder.\n" +
			           "\n" +
			           "Important: All the locations in one connection must reside on the same computer.")]
		public string Path { get; set; }
	}

	[DataContract]
	[JsonConfEditor]
	public class DataIntegrityProtection
	{ 
		[DataMember(Name = "protectionMode", IsRequired = false)]
		[JsonConfEditor(
			Label = "Protection Mode",
			HelpText =  "Defines whether data integrity is protected in case of interrupted file uploads.\n" +
						"\n" + 
						"None: File uploads are executed without any protection for data integrity.\n" +
						"UseBackupFile: A backup file is created before each file upload. The backup file is removed automatically when the upload operation is completed successfully.",
			DefaultValue = DataIntegrityProtectionMode.UseBackupFile)]
		public DataIntegrityProtectionMode ProtectionMode { get; set; } = DataIntegrityProtectionMode.UseBackupFile;

		/// <summary>
		/// The editor shows the prefix only when protectionMode is UseBackupFile and limits it to
		/// 10 characters. Only in that mode does validation reject an empty prefix or one with
		/// invalid file-name characters.
		/// </summary>
		[DataMember(Name = "backupFilePrefix", IsRequired = false)]
		[TextEditor(
			Label = "Backup File Prefix",
			HelpText = "The prefix to add at the start of the names of backup files. By entering an underscore character, for example, the backup file of \"abc.txt\" would be \"_abc.txt\".",
			ShowWhen = ".parent._children{.key == 'protectionMode' && .value == 'UseBackupFile' }",
			DefaultValue = "~mf~",
			MaxLength = 10)]
		public string BackupFilePrefix { get; set; } = "~mf~";
	}
}
