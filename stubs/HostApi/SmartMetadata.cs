// Stands in for the document server's API members that the metadata suggestion application and its
// gRPC conversion call (namespace MFilesAPI): the version a lookup points at, in its extended form.
namespace MFilesAPI
{
	public partial class Lookup
	{
		/// <summary>The version the lookup points at; the latest when the lookup names no version.</summary>
		public ObjVerVersion VersionEx => new ObjVerVersion { Version = Version, Type = Version < 0 ? MFObjVerVersionType.MFObjVerVersionTypeLatest : MFObjVerVersionType.MFObjVerVersionTypeSpecific };
	}
}
