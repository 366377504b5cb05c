/*
 * Turns an input license string into decoded text.
 */
namespace SolviVio.Configuration
{
	public interface ILicenseDecoder
	{
		string Decode(string input);
	}
}
