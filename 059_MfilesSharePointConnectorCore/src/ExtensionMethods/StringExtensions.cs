/*
 * Offers case-insensitive string replacement through an escaped regular expression, and
 * case-insensitive ordinal equality.
 */
using System;
using System.Text.RegularExpressions;

namespace Mfiles.SharePoint.Connector.Core.ExtensionMethods
{
	public static class StringExtensions
	{
		/// <summary>
		/// The default count of -1 replaces every match. A null newValue deletes the matches.
		/// </summary>
		public static string ReplaceCaseInsensitive(this string input, string oldValue, string newValue, int count = -1)
		{
			if (oldValue == null) throw new ArgumentNullException("oldValue");
			if (input == null) throw new NullReferenceException();
			if (newValue == null) newValue = "";
			if (oldValue == "") throw new ArgumentException("String cannot be of zero length.", "oldValue");
			Regex regex = new Regex(Regex.Escape(oldValue), RegexOptions.IgnoreCase);
			// Doubling '$' makes Regex.Replace insert the replacement literally, so "$1" stays
			// "$1" and is not read as a group reference.
			string modifiedNewValue = newValue.Replace("$", "$$");
			return regex.Replace(input, modifiedNewValue, count);
		}

		public static bool EqualsCaseInsensitive(this string @this, string other)
		{
			return @this.Equals(other, StringComparison.OrdinalIgnoreCase);
		}
	}
}
