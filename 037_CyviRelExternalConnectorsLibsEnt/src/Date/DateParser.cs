/*
 * Turns matched date text into other text forms, a loose English date into month-day-year order
 * and a written Finnish date into day.month.year, using only splits, substring tests and fixed
 * positions.
 */
namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Date
{
	public static class DateParser
	{
		/// <summary>
		/// Takes the first three non-empty space-separated tokens as day, month and year, drops one
		/// trailing comma from the month and ignores any further tokens, so 3rd March, 2020 becomes
		/// March 3rd 2020.
		/// </summary>
		public static string ParseLooseUsDate(string source)
		{
			string day = "";
			string month = "";
			string year = "";
			source = source.Trim();
			foreach (string part in source.Split(' '))
			{
				if (string.IsNullOrWhiteSpace(part))
				{
					continue;
				}
				if (string.IsNullOrEmpty(day))
				{
					day = part;
					continue;
				}
				if (string.IsNullOrEmpty(month))
				{
					month = part;
					if (month.EndsWith(","))
					{
						month = month.Substring(0, month.Length - 1);
					}
					continue;
				}
				if (string.IsNullOrEmpty(year))
				{
					year = part;
				}
			}
			return month + " " + day + " " + year;
		}
		/// <summary>
		/// Needs at least four characters: the day is whatever precedes a space or dot within the
		/// first three characters, and the year is the last four, so 5. toukokuuta 2021 gives
		/// 5.5.2021.
		/// </summary>
		public static string ParseWrittenFinnishDate(string source)
		{
			int length = source.Length;
			string source2 = source.ToLower();
			string day = "";
			for (int i = 0; i < 3; i++)
			{
				if (source2[i].Equals(' ') || source2[i].Equals('.'))
				{
					day = source2.Substring(0, i);
					break;
				}
			}
			// Month 1 is the fallback whenever no later stem is found, which covers tammi.
			string month = "1";
			if (source2.Contains("helmi"))
			{
				month = "2";
			}
			else if (source2.Contains("maalis"))
			{
				month = "3";
			}
			else if (source2.Contains("huhti"))
			{
				month = "4";
			}
			else if (source2.Contains("touko"))
			{
				month = "5";
			}
			else if (source2.Contains("kesä"))
			{
				month = "6";
			}
			else if (source2.Contains("heinä"))
			{
				month = "7";
			}
			else if (source2.Contains("elo"))
			{
				month = "8";
			}
			else if (source2.Contains("syys"))
			{
				month = "9";
			}
			else if (source2.Contains("loka"))
			{
				month = "10";
			}
			else if (source2.Contains("marras"))
			{
				month = "11";
			}
			else if (source2.Contains("joulu"))
			{
				month = "12";
			}
			string year = source2.Substring(length - 4, 4);
			return day + "." + month + "." + year;
		}
	}
}
