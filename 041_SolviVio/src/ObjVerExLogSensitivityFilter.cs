/*
 * Formats an ObjVerEx for logging by converting it to a lookup and handing it to the lookup
 * sensitivity filter, which also supplies the supported custom flags. A null object gives
 * EmptyValue.
 */
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.SensitivityFilters;
using System;
using System.Collections.Generic;

public class ObjVerExLogSensitivityFilter : LogSensitivityFilterBase<ObjVerEx>
{
	protected ILogSensitivityFilter<ILookup> GetLookupFilter() => ResolveDelegateFilter(() => new LookupLogSensitivityFilter());

	/// <inheritdoc />
	public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags() => GetLookupFilter().GetSupportedCustomFlags();

	/// <inheritdoc />
	public override string FilterValueForLogging(ObjVerEx objVerEx, LogSensitivity level,
		IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
	{
		if (objVerEx == null)
			return EmptyValue;
		// Any lowercase "l" anywhere in the format string adds the prefix. A null format adds
		// none.
		var objVerStringPart = format?.Contains("l") == true ? "ObjVer:" : "";
		// An empty format is passed on, so the lookup filter gets no format options. The level,
		// flags and provider pass through unchanged.
		var valueStringPart = this.GetLookupFilter().FilterValueForLogging(objVerEx.ToLookup(), level, flags, "", formatProvider);
		return objVerStringPart + valueStringPart;
	}
}
