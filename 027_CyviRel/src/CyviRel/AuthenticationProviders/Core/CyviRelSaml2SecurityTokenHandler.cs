/*
 * Overrides the SAML2 subject confirmation check so that it tests only the NotBefore/NotOnOrAfter
 * time window, without calling the base implementation. A warning is written to the Windows event
 * log before each rejection. ServerAuthenticationCore places it in the AD FS handler collection.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System;
namespace CyviRel.AuthenticationProviders.Core
{
    internal class CyviRelSaml2SecurityTokenHandler : Saml2SecurityTokenHandler
    {
        protected override void ValidateConfirmationData(Saml2SubjectConfirmationData confirmationData)
        {
            // A new EventLog is created on every call, and its Source must be set before
            // WriteEntry can write.
            EventLog debug = new EventLog();
            debug.Source = "M-Files";

            if (confirmationData == null)
            {
                debug.WriteEntry(
                    "Could not resolve th confirmationData.",
                     EventLogEntryType.Warning,
                     0);

                throw new Exception("confirmationData is null.");
            }

            // NotBefore and NotOnOrAfter are checked when present
            if (confirmationData.NotBefore.HasValue)
            {
                // Data is accepted only when NotBefore <= now < NotOnOrAfter; either bound may be
                // absent. For example, NotBefore 10:00 and a time now of 09:59 is rejected here.
                if (DateTime.UtcNow < confirmationData.NotBefore.Value)
                {
                    debug.WriteEntry(
                        "The authentication response is outdated.",
                         EventLogEntryType.Warning,
                         0);
                    throw new Exception("The authentication response is outdated.");
                }
            }
            if (confirmationData.NotOnOrAfter.HasValue)
            {
                // The upper bound is exclusive, so data whose NotOnOrAfter is exactly now is
                // already rejected.
                if (DateTime.UtcNow >= confirmationData.NotOnOrAfter.Value)
                {
                    debug.WriteEntry(
                        "The authentication response is outdated.",
                         EventLogEntryType.Warning,
                         0);
                    throw new Exception("The authentication response is outdated.");
                }
            }

        }


    }
}
