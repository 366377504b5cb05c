/*
 * Builds and parses SharePoint change tokens of the form "1;1;siteId;ticks;-1", where the fourth
 * field holds UTC ticks.
 */
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public static class ChangeTokenUtils
    {
        public static string ConvertTimeStampToChangeToken(DateTime time, string siteId)
        {
            // Only UTC times are accepted, so the ticks always mean UTC and round-trip through
            // ExtractDateTimeFromChangeToken.
            if (time.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The given time has to be in UTC format.");
            }

            var httpVersion = "1";
            var changeLogItemVersion = "1";

            return $"{httpVersion};{changeLogItemVersion};{siteId};{time.Ticks};-1";
        }

        public static DateTime ExtractDateTimeFromChangeToken(string changeToken)
        {
            var changeTokenItems = changeToken.Split(';');

            // Throws if the token has fewer than four fields or a non-numeric fourth field.
            var ticks = long.Parse(changeTokenItems[3]);
            return new DateTime(ticks, DateTimeKind.Utc);
        }
    }
}
