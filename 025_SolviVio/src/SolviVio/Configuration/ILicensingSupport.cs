/*
 * Groups a raw license string, its parsed content of type LicenseType and the decoder used with
 * it.
 */
namespace SolviVio.Configuration
{
	public interface ILicensingSupport<LicenseType> where LicenseType : class, IApplicationLicenseContent
	{
		string RawLicense { get; set; }

		LicenseType License { get; set; }

		ILicenseDecoder Decoder { get; set; }
	}
}
