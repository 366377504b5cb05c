/*
 * Parsed application license content with its status and the results of evaluating it. Both check
 * methods receive the error and info lists by ref, so results can be appended for the caller.
 */
using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Configuration
{
	public interface IApplicationLicenseContent
	{
		MFApplicationLicenseStatus LicenseStatus { get; }

		string ToString();

		bool IsFormatCorrect(Guid appGuid, ref List<string> errors, ref List<string> infos);

		bool IsConditionsOK(Vault vault, LicenseStatus serverLicenseStatus, DateTime applicationDate, ref List<string> errors, ref List<string> infos);

		bool IsEvaluated { get; set; }

		bool IsEmpty { get; set; }

		List<string> Errors { get; set; }

		List<string> Infos { get; set; }

		bool FormatError { get; set; }
	}
}
