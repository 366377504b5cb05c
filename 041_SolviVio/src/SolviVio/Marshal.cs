namespace SolviVio
{
	/// <summary>
	/// Releases the references to the host API's objects that the framework was handed. The host
	/// API's objects are COM objects when the document server runs the application and plain
	/// objects when it runs in the same process; only COM objects hold a reference to release.
	/// </summary>
	internal static class Marshal
	{
		/// <summary>
		/// Decrements the reference count of a COM object; returns the new count, or 0 for an object that is not a COM object.
		/// </summary>
		public static int ReleaseComObject(object o)
		{
			if (System.Runtime.InteropServices.Marshal.IsComObject(o))
				return System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
			return 0;
		}
	}
}
