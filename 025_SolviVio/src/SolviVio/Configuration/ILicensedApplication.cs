/*
 * Obsolete contract for setting an application license and querying its status or details,
 * optionally for a given license string.
 */
using System;
using MFilesAPI;

namespace SolviVio.Configuration
{
	[Obsolete("Moved to CyviRel.Extensibility.Framework.dll. This interface will be removed.")]
	public interface ILicensedApplication
	{
		void SetApplicationLicense(string license);

		MFApplicationLicenseStatus GetApplicationLicenseStatus(string license = null);

		string GetApplicationLicenseDetails(string license = null);
	}
}
