using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IObjVer"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class ObjVerLogSensitivityFilter
		: LogSensitivityFilterBase<IObjVer>
	{
		protected ILogSensitivityFilter<IObjID> GetObjIdFilter()
			=> ResolveDelegateFilter<IObjID>(() => new ObjIdLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			yield return SensitivityFlag.ExternalRepositoryId;
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(IObjVer objVer, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if (null == objVer)
			{
				return EmptyValue;
			}

			var typePrefix = format?.Contains("l") == true ? "ObjVer:" : "";

			// Build up object version id.
			var objectVersionText = "";
			// Unmanaged objects go through the ObjID filter so the external ID redaction lives in
			// one place, and no version is shown for them.
			if (objVer.ObjID.IsUnmanaged())
			{
				// This overload has no formatProvider, so the provider given here is not passed
				// on.
				objectVersionText = GetObjIdFilter().FilterValueForLogging(objVer.ObjID, level, flags, format?.Replace("l", ""));
			}
			else
			{
				objectVersionText = $"({objVer.Type}-{objVer.ID}-{objVer.Version})";
			}

			// Return the constructed value.
			return $"{typePrefix}{objectVersionText}";
		}
	}
}
