/*
 * Enumerations for the connector's configuration choices. The Label attributes set the text the
 * configuration editor shows for each value.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration
{
	public enum DataIntegrityProtectionMode
	{
		None,
		UseBackupFile
	}

	public enum LocationMode
	{
		[JsonConfEditor(Label = "Single location")]
		Single,
		[JsonConfEditor(Label = "Multiple locations")]
		Multiple
	}

	public enum DeleteBehavior
	{
		[JsonConfEditor(Label = "None")]
		None,
		[JsonConfEditor(Label = "Hide File")]
		HiddenFile,
		[JsonConfEditor(Label = "Destructive")]
		Destructive
	}

	public enum FolderReadAccessRule
	{
		[JsonConfEditor(Label = "Read")]
		Read,
		[JsonConfEditor(Label = "List folder / read data")]
		ListFolderContents
	}

	/// <summary>
	/// Validation uses these values: under Automatic, mixing local and remote locations gives a
	/// warning, and under NetworkCredentials, any local location gives a warning.
	/// </summary>
	public enum LocationAccessMode
	{
		[JsonConfEditor(Label = "Log in Locally")]
		LogOnLocally,
		[JsonConfEditor(Label = "Network Credentials")]
		NetworkCredentials,
		[JsonConfEditor(Label = "Automatic")]
		Automatic
	}

}
