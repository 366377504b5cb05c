using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="MFIdentifier"/> type data.
	/// 
	/// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
	/// </summary>
	public class MFIdentifierLogSensitivityFilter
		: LogSensitivityFilterBase<MFIdentifier>
	{
		/// <inheritdoc />
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			yield return SensitivityFlag.Alias;
		}

		/// <inheritdoc />
		public override string FilterValueForLogging(MFIdentifier mfRef, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			/*
			 * Note - we use string concat rather than interpolation here just as we don't 
			 * know what options we may have (i.e. if the implementer wants to specify the 
			 * format string (l) for logging, we need to handle it).
			 */
			if (null == mfRef)
			{
				return EmptyValue;
			}

			// Build up base output.
			var typePrefix = "";
			// Looked up once because it feeds both the prefix and the value-list check.
			var unresolvedType = mfRef.GetUnresolvedType();
			if (format?.Contains("l") == true)
			{
				typePrefix = $"{unresolvedType?.Name ?? "Unknown-Structure"}:";
			}

			// Build up type reference.
			var realRef = "";
			if(mfRef.IsResolved)
			{
				// Value list items need the list ID too, since the item ID alone is ambiguous,
				// e.g. "(12-5)".
				if(unresolvedType == typeof(ValueListItem))
				{
					realRef += $"({mfRef.ValueList}-{mfRef.ID})";
				}
				else
				{
					realRef += $"{mfRef.ID}";
				}
			}
			else
			{
				realRef += "<unresolved>";
			}

			// Build up alias.
			var alias = "";
			// Aliases appear when unresolved, or when "r" asks for them alongside a resolved ID.
			if(false == mfRef.IsResolved || format?.Contains("r") == true)
			{
				if(!string.IsNullOrEmpty(mfRef.Alias))
				{
					var showAlias = false;

					// Specifically only redact aliases if they are IDs.
					if(mfRef.IsGuid)
					{
						// Always show guids.
						showAlias = true;
					}
					else if (mfRef.IsObjID)
					{
						// Only show objIDs while unresolved.
						showAlias = !mfRef.IsResolved;
					}
					else
					{
						// Nothing yet resolved, or a named reference - redact accordingly.
						showAlias = CanLog(level, flags, SensitivityFlag.Alias);
					}

					// Build up the visible alias..
					if(showAlias)
					{
						alias = $",{mfRef.Alias}";
					}
				}
				else if(false == mfRef.IsResolved)
				{
					// See if we can show unresolved ID.
					if(mfRef.UnsafeID.HasValue)
					{
						// Without an alias, an unresolved reference may still expose its raw ID,
						// e.g. "<unresolved>,17".
						alias = $",{mfRef.UnsafeID}";
					}
				}
			}
			
			// Return the constructed value.
			return $"{typePrefix}{realRef}{alias}";
		}
	}
}
