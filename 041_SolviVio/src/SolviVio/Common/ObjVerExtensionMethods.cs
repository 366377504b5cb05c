namespace SolviVio.Common
{
    /// <summary>
    /// Extension methods for <see cref="MFilesAPI.ObjVer"/>.
    /// </summary>
    public static class ObjVerExtensionMethods
    {
        /// <summary>
        /// Converts the object version to a string, with defined format when <paramref name="parsable"/> is true.
        /// </summary>
        /// <param name="objVer">The object version.</param>
        /// <param name="parsable">Whether to produce a parsable format (eg. <code>(100-21-0)</code>).</param>
        /// <returns>A string representing the object version.</returns>
        public static string ToString(this MFilesAPI.ObjVer objVer, bool parsable)
        {
            if (!parsable)
            {
                return objVer.ToString();
            }
            else
            {
                // For example type 0, ID 21, version 3 gives "(0-21-3)".
                return $"({objVer.Type}-{objVer.ID}-{objVer.Version})";
            }
        }
    }
}
