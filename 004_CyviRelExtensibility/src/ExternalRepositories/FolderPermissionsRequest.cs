/*
 * Permissions request for folders that adds nothing to PermissionsRequest.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	[Serializable]
	public class FolderPermissionsRequest : PermissionsRequest
	{
	}
}
