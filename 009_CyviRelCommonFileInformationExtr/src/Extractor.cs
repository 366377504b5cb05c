/*
 * Picks an extractor for a path by asking each entry of a fixed table in order, and the first
 * entry whose CanExtract accepts the file wins. CanExtract and Create repeat the same path
 * handling, so callers call CanExtract first and call Create only when it returned true.
 */
using System;
using System.IO;

namespace CyviRel.Common.FileInformationExtractor
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class Extractor
    {
        /// <summary>
        /// Holds a single email entry. Order matters, because both methods stop at the first match.
        /// </summary>
        private static readonly IExtractorInfo[] SupportedExtractors = new IExtractorInfo[]
        {
            new EmailExtractorInfo()
        };

        public static bool CanExtract(string path)
        {
            string extPath = string.Empty;
            try
            {
                extPath = Helper.EnsureLongPathPrefix(path);
            }
            catch(Exception)
            {
                // If the prefix step throws, the raw path is used as given, so the existence check
                // below still runs.
                extPath = path;
            }
            
            var file = new FileInfo(extPath);

            // A missing file throws instead of making CanExtract return false.
            if (!file.Exists)
                throw new FileNotFoundException();

            foreach(var i in SupportedExtractors)
                if (i.CanExtract(file))
                    return true;
            
            return false;
        }

        /// <summary>
        /// Takes the long-path prefix as CanExtract does, so a file that CanExtract found is found
        /// here too.
        /// </summary>
        public static IInformationExtractor Create(string path)
        {
            string extPath = string.Empty;
            try
            {
                extPath = Helper.EnsureLongPathPrefix(path);
            }
            catch(Exception)
            {
                extPath = path;
            }

            var file = new FileInfo(extPath);

            if (!file.Exists)
                throw new FileNotFoundException();

            foreach(var i in SupportedExtractors)
                if(i.CanExtract(file))
                    return i.Create(file);

            throw new NotImplementedException(
                string.Format("Extracting information from file {0} is not supported.", file.FullName));
        }
    }

}
