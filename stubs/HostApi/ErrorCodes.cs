// Stands in for the document server's error codes (MFilesAPI.MFError) that the code reports errors with.
namespace MFilesAPI
{
	public enum MFError
	{
		MFErrorInvalidArgument = unchecked( (int)0x80070057 )
	}
}
