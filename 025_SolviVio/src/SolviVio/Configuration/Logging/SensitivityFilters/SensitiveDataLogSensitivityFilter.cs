using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="SensitiveData"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class SensitiveDataLogSensitivityFilter
		: LogSensitivityFilterBase<SensitiveData>
	{
		/// <inheritdoc />
		public override string FilterValueForLogging(SensitiveData data, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if (null == data)
			{
				return EmptyValue;
			}

			// Each SensitiveData carries its own required flags and Any or All behaviour.
			if(CanLog(level, flags, data.FlagBehavior, data.Flags.ToArray()))
			{
				return $"{data.Value}";
			}
			else
			{
				return RedactedValue;
			}
		}
	}
}
