// Stands in for the members of the document server's API (namespace MFilesAPI) that the smart
// migration application calls: the policy for the source object of a migrated external object.
using System;

namespace MFilesAPI
{
	public enum MFMigrationSourceObjectPolicy
	{
		MFMigrationSourceObjectPolicyUnknown = 0,
		MFMigrationSourceObjectPolicyKeep = 1,
		MFMigrationSourceObjectPolicyDelete = 2,
		MFMigrationSourceObjectPolicyDestroy = 3
	}
}
