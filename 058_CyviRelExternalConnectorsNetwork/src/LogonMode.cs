/*
 * Two logon choices that share names with LocationAccessMode values, without Automatic.
 */
namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	public enum LogonMode
	{
		LogOnLocally,
		NetworkCredentials,
	}

}
