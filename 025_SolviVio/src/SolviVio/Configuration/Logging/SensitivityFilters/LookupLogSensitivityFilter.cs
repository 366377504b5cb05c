using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="ILookup"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class LookupLogSensitivityFilter
		: LogSensitivityFilterBase<ILookup>
	{
		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			// These are every flag CanLog is asked about below; keep the list in step when adding
			// checks.
			yield return SensitivityFlag.Title;
			yield return SensitivityFlag.ExternalRepositoryId;
			yield return SensitivityFlag.DisplayId;
			yield return SensitivityFlag.UserName;
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(ILookup lookup, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			/*
			 * Note - we use string concat rather than interpolation here just as we don't 
			 * know what options we may have (i.e. if the implementer wants to specify the 
			 * format string (l) for logging, we need to handle it).
			 */
			if(null == lookup)
			{
				return EmptyValue;
			}

			// Build up base output.
			var typePrefix = format?.Contains("l") == true ? "Lookup:" : "";

			// Determine type..
			string refText;
			// Unmanaged references carry no local ID worth showing, so only the repository name
			// and a possibly redacted external ID appear.
			if(lookup.IsUnmanagedReference())
			{
				var extID = CanLog(level, flags, SensitivityFlag.ExternalRepositoryId)
					? lookup.ExternalRepositoryObjectID
					: RedactedValue;
				refText = $"ExtRepo:{lookup.ExternalRepositoryName},ExtID:{extID}";
			}
			else
			{
				// Determine identifier - must handle -2 differently, ghastly.
				if (lookup.ObjectType != -2 && lookup.Version == -1)
				{
					// No version references.
					refText = $"{lookup.ObjectType}-{lookup.Item}";
				}
				else if (lookup.ObjectType == -2 && lookup.Version != -1)
				{
					// Valuelist references.
					refText = $"{lookup.Item},Ver:{lookup.Version}";
				}
				else if (lookup.ObjectType == -2 && lookup.Version == -1)
				{
					// Deleted objects
					refText = $"{lookup.Item}";
				}
				else
				{
					// Should never happen.
					refText = $"{lookup.ObjectType}-{lookup.Item}-{lookup.Version}";
				}

				// The display ID is added only when it differs from the internal ID, e.g. Item 42
				// with DisplayID "42" adds nothing.
				if (lookup.DisplayIDAvailable)
				{
					if (lookup.DisplayID != lookup.Item.ToString()
						&& CanLog(level, flags, SensitivityFlag.DisplayId))
					{
						refText += $",ExtID:{lookup.DisplayID}";
					}
				}

				if (lookup.ObjectFlags.HasFlag(MFSpecialObjectFlag.MFSpecialObjectFlagUnmanagedReference))
				{
					refText += $",Unmanaged";
				}
			}

			var displayText = "";
			var flagsToCheck = new List<SensitivityFlag>() { SensitivityFlag.Title };
			// A user adds UserName, and the default All behaviour then requires both Title and
			// UserName under Custom.
			if (lookup.ObjectType == (int)MFBuiltInValueList.MFBuiltInValueListUsers)
			{
				flagsToCheck.Add(SensitivityFlag.UserName);
			}

			if (CanLog(level, flags, flagsToCheck.ToArray()))
			{
				displayText = $"'{lookup.GetFormattedDisplayValue(true, true, true)}'";
			}

			// Example with "l" and nothing shown: "Lookup:(0-42)".
			return $"{typePrefix}{displayText}({refText})";
		}
	}
}
