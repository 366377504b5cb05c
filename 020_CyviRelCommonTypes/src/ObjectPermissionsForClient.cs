/*
 * Empty class that only carries the native type mapping for client object permissions.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_ObjectPermissionsForClient")]
	public class ObjectPermissionsForClient
	{
	}
}
