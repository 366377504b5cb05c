using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="ITypedValue"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class TypedValueLogSensitivityFilter
		: LogSensitivityFilterBase<ITypedValue>
	{
		protected ILogSensitivityFilter<ILookups> GetLookupsFilter()
			=> ResolveDelegateFilter<ILookups>(() => new LookupsLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
			=> GetLookupsFilter().GetSupportedCustomFlags();

		/// <inheritdoc />
		public override string FilterValueForLogging(ITypedValue typedValue, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			// All four empty forms give the same EmptyValue text.
			if (null == typedValue || null == typedValue.Value || typedValue.IsNULL() || typedValue.IsUninitialized())
			{
				return EmptyValue;
			}

			// Lookup and multi-select lookup both go through the lookups filter, so a single
			// lookup prints like a one-item list.
			if (typedValue.DataType == MFDataType.MFDatatypeLookup || typedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				// Handle lookups specifically..
				var lookupsFilter = GetLookupsFilter();
				return lookupsFilter.FilterValueForLogging(typedValue.GetValueAsLookups(), level, flags, format, formatProvider);
			}
			else if(typedValue.DataType == MFDataType.MFDatatypeText || typedValue.DataType == MFDataType.MFDatatypeMultiLineText)
			{
				// If text and cannot be logged..
				if (!CanLog(level, flags, SensitivityFlag.PropertyValueText))
				{
					// Redact the text.
					return RedactedValue;
				}
			}

			// Fallback, just the localized text.
			return typedValue.GetValueAsLocalizedText();
		}
	}
}
