/*
 * Formats a value list item for logging by handing its object identity to an IObjID filter, then
 * adding its display ID and quoted name only when the sensitivity checks allow. The filter is
 * taken from the factory registrations, or is a new ObjIdLogSensitivityFilter if none is
 * registered. The "l" format character adds the "VLI:" prefix here and is removed before
 * delegating, so the nested filter adds no prefix of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IValueListItem"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class ValueListItemLogSensitivityFilter
		: LogSensitivityFilterBase<IValueListItem>
	{
		protected ILogSensitivityFilter<IObjID> GetObjIdFilter()
			=> ResolveDelegateFilter<IObjID>(() => new ObjIdLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			yield return SensitivityFlag.Title;
			yield return SensitivityFlag.DisplayId;
			yield return SensitivityFlag.UserName;

			foreach(var f in this.GetObjIdFilter().GetSupportedCustomFlags())
			{
				yield return f;
			}
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(IValueListItem vli, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if(null == vli)
			{
				return EmptyValue;
			}

			var typePrefix = format?.Contains("l") == true ? "VLI:" : "";

			// The delegate returns "(Type-ID)", or the external-repository form with ExtID
			// redacted unless ExternalRepositoryId may be logged.
			var objectVersionText = GetObjIdFilter().FilterValueForLogging(vli.ObjID, level, flags, format?.Replace("l", ""), formatProvider);

			if (vli.DisplayIDAvailable)
			{
				// A display ID equal to the numeric ID adds nothing: ID 12 with DisplayID "12" is
				// skipped.
				if (vli.DisplayID != vli.ID.ToString()
					&& CanLog(level, flags, SensitivityFlag.DisplayId))
				{
					objectVersionText += $",DisplayID:{vli.DisplayID}";
				}
			}

			var displayText = "";
			var flagsToCheck = new List<SensitivityFlag>() { SensitivityFlag.Title };
			// Under Custom, the default All behaviour then requires both Title and UserName for
			// this value list, while Minimum still shows the name.
			if (vli.ValueListID == 6)
			{
				flagsToCheck.Add(SensitivityFlag.UserName);
			}

			if (CanLog(level, flags, flagsToCheck.ToArray()))
			{
				displayText = $"'{vli.Name}'";
			}

			return $"{typePrefix}{displayText}{objectVersionText}";
		}
	}
}
