using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="ILookups"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class LookupsLogSensitivityFilter
		: LogSensitivityFilterBase<ILookups>
	{
		protected ILogSensitivityFilter<ILookup> GetLookupFilter()
			=> ResolveDelegateFilter<ILookup>(() => new LookupLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
			=> this.GetLookupFilter().GetSupportedCustomFlags();

		/// <inheritdoc />
		public override string FilterValueForLogging(ILookups input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			// Null and zero-count collections both give EmptyValue.
			if(null == input || input.Count == 0)
			{
				return EmptyValue;
			}

			var typePrefix = format?.Contains("l") == true ? "Lookups:" : "";

			var lookupFilter = GetLookupFilter();
			// The "l" is stripped so only the collection gets a prefix, not every item; other
			// format letters still pass down.
			var itemFormat = format?.Replace("l", "");
			// The projection is lazy; each lookup is formatted only when string.Join enumerates
			// it.
			var refs = input.Cast<ILookup>().Select(l => lookupFilter.FilterValueForLogging(l, level, flags, itemFormat, formatProvider));

			return typePrefix + string.Join(", ", refs);
		}
	}
}
