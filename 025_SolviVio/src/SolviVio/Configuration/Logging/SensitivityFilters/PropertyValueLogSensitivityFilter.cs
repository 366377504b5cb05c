using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IPropertyValue"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class PropertyValueLogSensitivityFilter
		: LogSensitivityFilterBase<IPropertyValue>
	{
		protected ILogSensitivityFilter<ITypedValue> GetTypedValueFilter()
			=> ResolveDelegateFilter<ITypedValue>(() => new TypedValueLogSensitivityFilter());

        /// <inheritdoc />
        public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
			=> GetTypedValueFilter().GetSupportedCustomFlags();
		

		/// <inheritdoc />
		public override string FilterValueForLogging(IPropertyValue propVal, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if(null == propVal)
			{
				return EmptyValue;
			}
            // The property definition ID is always shown; only the value is filtered.
            var typedValFilter = GetTypedValueFilter();
			var valueText = typedValFilter.FilterValueForLogging(propVal.Value, level, flags, format, formatProvider);

			// Return the value.
			return $"Property {propVal.PropertyDef} = {valueText}";
		}
	}
}
