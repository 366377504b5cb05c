using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IObjectVersionAndProperties"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class ObjectVersionAndPropertiesLogSensitivityFilter 
		: LogSensitivityFilterBase<IObjectVersionAndProperties>
	{
		protected ILogSensitivityFilter<IObjectVersion> GetObjectVersionFilter()
			=> ResolveDelegateFilter<IObjectVersion>(() => new ObjectVersionLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
			=> this.GetObjectVersionFilter().GetSupportedCustomFlags();

		/// <inheritdoc />
		public override string FilterValueForLogging(IObjectVersionAndProperties ovap, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			// VersionData holds everything shown; the property set itself is never logged.
			if (null == ovap)
			{
				return EmptyValue;
			}

			var objectVersionFilter = GetObjectVersionFilter();
			// format passes through unchanged, so "l" gives the inner "Object:" prefix and no
			// extra one.
			return objectVersionFilter.FilterValueForLogging(ovap.VersionData, level, flags, format, formatProvider);
		}
	}
}
