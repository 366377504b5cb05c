using System.Text;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for the byte[] type.
	/// </summary>
	public static class ByteExtensions
	{
		/// <summary>
		/// The bytes as UTF-8 text, the encoding the directives are stored in.
		/// </summary>
		public static string AsString(this byte[] bytes)
		{
			return bytes.AsString(Encoding.UTF8);
		}

		/// <summary>
		/// Gets a string presentation of the given bytes.
		/// </summary>
		/// <param name="bytes">Bytes.</param>
		/// <param name="encoding">Wanted string encoding.</param>
		/// <returns>Resulting string.</returns>
		public static string AsString(this byte[] bytes, Encoding encoding)
		{
			// No null check; the encoding's own GetString rules apply.
			return encoding.GetString(bytes);
		}
	}
}
