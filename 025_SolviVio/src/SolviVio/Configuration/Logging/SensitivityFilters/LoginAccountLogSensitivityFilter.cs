/*
 * Sensitivity filter for ILoginAccount values. It writes the account name only when CanLog allows
 * the AccountName flag for the given level and flags, and otherwise writes the redacted marker.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
    public class LoginAccountLogSensitivityFilter : LogSensitivityFilterBase<ILoginAccount>
    {
        public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
        {
            yield return SensitivityFlag.AccountName;
        }

        public override string FilterValueForLogging(ILoginAccount account, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
        {
            // A null account renders as EmptyValue, before any format handling.
            if (account == null)
                return EmptyValue;

            // Any format containing 'l', such as {0:l}, adds a "Login:" prefix; a null format or
            // any other format adds nothing.
            var prefixFormat = (format != null && format.Contains('l')) ? "Login:" : "";
            var loginFormat = CanLog(level, flags, SensitivityFlag.AccountName) ? account.AccountName : RedactedValue;
            return prefixFormat + loginFormat;
        }
    }
}
