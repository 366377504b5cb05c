/*
 * Converts between dotted domain names and distinguished names. Synchronization uses DownLevelToCN
 * to turn a domain into a search base, and CNToDownLevel to derive the domain prefix shown before
 * each returned DN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Synchronization.LDAP
{
    class FormatHelper
    {
        /// <summary>
        /// Converts a downlevel logon name (from pre-Windows 2000 computers) to a distinuished CN name.
        /// </summary>
        public static string DownLevelToCN(string downLevel)
        {
            // Input containing '=' is already a DN and comes back unchanged. Otherwise "ex.com"
            // builds ",dc=ex,dc=com" and the leading comma is removed; an empty input gives "dc=".
            if (downLevel.Contains("=")) return downLevel;

            string[] domains= downLevel.Split('.');
            string CN = "";
            foreach (string domain in domains)
                CN += ",dc=" + domain;

            return CN.Remove(0, 1);
        }

        /// <summary>
        /// Converts distinuished CN name to a downlevel logon name (from pre-Windows 2000 computers)
        /// </summary>
        public static string CNToDownLevel(string CN)
        {
            string downLevel = "";

            // Parts are not trimmed, so " dc=com" after a space does not match. dc parts come
            // first: "ou=Sales,dc=ex,dc=com" gives "ex.com". Without any, o= parts are kept whole
            // and joined by commas, then c= parts are tried, and with none of these it throws.
            string[] parts = CN.Split(',');
            foreach (string part in parts)
            {
                if (part.StartsWith("dc=", StringComparison.OrdinalIgnoreCase))
                    downLevel += part.Remove(0, 3) + ".";
            }
            if (downLevel.Length > 0) return downLevel.Remove(downLevel.Length - 1, 1);

            foreach (string part in parts)
            {
                if (part.StartsWith("o=", StringComparison.OrdinalIgnoreCase))
                    downLevel += part + ",";
            }
            if (downLevel.Length > 0) return downLevel.Remove(downLevel.Length - 1, 1);

            foreach (string part in parts)
            {
                if (part.StartsWith("c=", StringComparison.OrdinalIgnoreCase))
                    downLevel += part + ",";
            }
            if (downLevel.Length > 0) return downLevel.Remove(downLevel.Length - 1, 1);

            throw new Exception("No dc, o or c attribute in CN definition.");
        }
    }
}
