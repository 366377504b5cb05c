using System;

namespace SolviVio.Configuration.Logging.ExtensionMethods
{
	/// <summary>
	/// Helper extension methods for strings.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Does the <paramref name="value"/> start and end with the <paramref name="character"/>?
		/// </summary>
		/// <param name="value">Value to operate within.</param>
		/// <param name="character">Character to search for.</param>
		/// <returns><see langword="true" /> if the <paramref name="value"/> start and end with the <paramref name="character"/> <see langword="false"/> otherwise.</returns>
		public static bool IsWrappedWith(this string value, char character)
		{
			// This uses the first and last occurrences, so a single-character string such as "\""
			// counts as wrapped with '"'. A null value throws, and an empty one returns false.
			return value.IndexOf(character) == 0 && value.LastIndexOf(character) == value.Length - 1;
		}

		/// <summary>
		/// Does the <paramref name="value"/> contain the <paramref name="character"/>?
		/// </summary>
		/// <param name="value">Value to operate within.</param>
		/// <param name="character">Character to search for.</param>
		/// <returns><see langword="true" /> if the <paramref name="value"/> contains the <paramref name="character"/> <see langword="false"/> otherwise.</returns>
		public static bool ContainsChar(this string value, char character)
		{
			// Throws on null instead of returning false.
			return value.IndexOf(character) >= 0;
		}
	}
}
