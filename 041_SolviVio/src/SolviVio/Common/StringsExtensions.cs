using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for <see cref="MFilesAPI.Strings"/>.
	/// </summary>
    public static class StringsExtensions
    {
		/// <summary>
		/// Does the list contain the given string?
		/// </summary>
		/// <param name="strings">The strings collection.</param>
		/// <param name="match">The value to match with.</param>
		/// <returns>Whether the list contained the given string.</returns>
		public static bool Contains(this Strings strings, string match)
		{
			// Comparison is ordinal and case-sensitive, so "Abc" does not match "abc". A null
			// match returns false.
			return
				strings
				.Cast<string>()
				.Any(x => x.Equals(match));
		}

		/// <summary>
		/// Removes the first instance of the exact match.
		/// </summary>
		/// <param name="strings">The strings collection.</param>
		/// <param name="value">The value to remove.</param>
		/// <returns>Index of the original item if found, otherwise -1.</returns>
		public static int Remove(this Strings strings, string value)
		{
			// The index is 1-based and is passed unchanged to the collection's own Remove.
			var index = strings.FirstIndexOf(value);

			if (index != -1)
			{
				((IStrings)strings).Remove(index);
			}

			return index;
		}

		/// <summary>
		/// Tries to remove the text given.
		/// </summary>
		/// <param name="strings">The strings collection.</param>
		/// <param name="value">The value to remove.</param>
		/// <param name="index">Index of the removed string.</param>
		/// <returns>True if found, otherwise false.</returns>
		public static bool TryRemove(this Strings strings, string value, out int index)
		{
			// -1 means nothing was removed. Any other value is the 1-based position the string had
			// before removal.
			index = strings.Remove(value);
			return index != -1;
		}

		/// <summary>
		/// Returns the index of the first item that is equal to the given string.
		/// </summary>
		/// <param name="strings">The strings collection.</param>
		/// <param name="match">The value to find.</param>
		/// <returns>Index of the original item if found, otherwise -1.</returns>
		public static int FirstIndexOf(this Strings strings, string match)
		{
			int index = 0;

			foreach (string str in (IStrings)strings)
			{
				// Incremented before the comparison, so the first item yields 1, not 0. For
				// example, matching the third string returns 3.
				index++;

				if (match == str)
				{
					return index;
				}
			}
			return -1;
		}

		/// <summary>
		/// Adds the values unique.
		/// </summary>
		/// <param name="collection">The collection.</param>
		/// <param name="collectionToAdd">The collection to add.</param>
		public static Strings AddRangeUnique(this Strings collection, Strings collectionToAdd)
		{
			foreach (string value in (IStrings)collectionToAdd)
			{
				// Duplicates already present in the target are kept. Only values from
				// collectionToAdd that are not yet in the target are appended, in their original
				// order.
				if (!collection.Contains(value))
				{
					((IStrings)collection).Add(-1, value);
				}
			}

			return collection;
		}
	}
}
