using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
    /// <summary>
    /// Provides an implementation of <see cref="ILogSensitivityFilter{T}"/> which redacts <see cref="IUserAccount"/> type data.
    /// 
    /// See also <see cref="LogSensitivityFilterBase"/> for other considerations regarding sensitivity levels.
    /// </summary>
    public class UserAccountLogSensitivityFilter
        : LogSensitivityFilterBase<IUserAccount>
    {
        /// <inheritdoc />
        public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
        {
            yield return SensitivityFlag.AccountName;
        }

        /// <inheritdoc />
        public override string FilterValueForLogging(IUserAccount account, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
        {
            if(null == account)
            {
                return EmptyValue;
            }

            // Uses a char overload of Contains where the other filters pass a string; both test
            // for "l".
            var typePrefix = format?.Contains('l') == true ? "User:" : "";
            var displayText = CanLog(level, flags, SensitivityFlag.AccountName)
                ? $"'{account.LoginName}'"
                : "";

            // The account ID is always shown, so a hidden login name still leaves an identifiable
            // entry.
            return $"{typePrefix}{displayText}({account.ID.ToString()})";
        }
    }
}
