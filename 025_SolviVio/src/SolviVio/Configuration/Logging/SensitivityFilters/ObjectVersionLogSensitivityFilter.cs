using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IObjectVersion"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class ObjectVersionLogSensitivityFilter
		: LogSensitivityFilterBase<IObjectVersion>
	{
		protected ILogSensitivityFilter<IObjVer> GetObjVerFilter()
			=> ResolveDelegateFilter<IObjVer>(() => new ObjVerLogSensitivityFilter());

		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			// Title is what this filter checks itself; the ObjVer flags are added after it.
			yield return SensitivityFlag.Title;

			// Append additional handling from objver.
			foreach(var f in this.GetObjVerFilter().GetSupportedCustomFlags())
			{
				yield return f;
			}
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(IObjectVersion versionData, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			if(null == versionData)
			{
				return EmptyValue;
			}

			// Build up base output.
			var typePrefix = format?.Contains("l") == true ? "Object:" : "";

			var objVerFilter = GetObjVerFilter();

			// "l" is removed so the nested ObjVer text carries no "ObjVer:" prefix inside the
			// "Object:" one.
			var objectVersionText = objVerFilter.FilterValueForLogging(versionData.ObjVer, level, flags, format?.Replace("l", ""), formatProvider);

			// Build up title if visible..
			var title = "";
			if (CanLog(level, flags, SensitivityFlag.Title))
			{
				title = $"'{versionData.Title}'";
			}

			// Return the constructed value.
			return $"{typePrefix}{title}{objectVersionText}";
		}
	}
}
