using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IObjID"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class ObjIdLogSensitivityFilter
		: LogSensitivityFilterBase<IObjID>
	{
		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			yield return SensitivityFlag.ExternalRepositoryId;
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(IObjID objId, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if(null == objId)
			{
				return EmptyValue;
			}

			var typePrefix = format?.Contains("l") == true ? "ObjID:" : "";

			// Handle IDs.
			var objectVersionText = "";
			// Only unmanaged IDs hide anything; managed type and ID are always shown.
			if (objId.IsUnmanaged())
			{
				var extId = CanLog(level, flags, SensitivityFlag.ExternalRepositoryId)
					? objId.ExternalRepositoryObjectID
					: RedactedValue;
				objectVersionText = $"(Type:{objId.Type},ExtRepo:{objId.ExternalRepositoryName},ExtID:{extId})";
			}
			else
			{
				objectVersionText = $"({objId.Type}-{objId.ID})";
			}

			// Build up object type & object.
			return $"{typePrefix}{objectVersionText}";
		}
	}
}
