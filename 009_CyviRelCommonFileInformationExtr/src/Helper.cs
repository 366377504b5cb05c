using System;
using System.IO;
using Aspose.Email.Mapi;
using Aspose.Email;

namespace CyviRel.Common.FileInformationExtractor
{
    /// <summary>
    /// Combined helper class
    /// </summary>
    public static class Helper
    {       
        // DISCLAIMER, WARNING
        // The conversion function EnsureLongPathPrefix
        // provides more paths that can be handled by file access functions, but
        // these (of course) still have their limitations. 
        private const Int32 MAX_PATH = 260;

        /// <summary>
        /// EnsureLongPathPrefix
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>Path with long path prefix if it is too long for a regular path</returns>
        public static string EnsureLongPathPrefix(String path)
        {
           string result = "";
           
           // MAX_PATH counts the terminating null, so a full path of 260 characters or more needs
           // the prefix.
           if (Path.GetFullPath(path).Length >= MAX_PATH)
           {  
               if (!path.StartsWith(@"\\?\"))
               {
                  // UNC paths take the "\\?\UNC\" form: "\\server\share" becomes
                  // "\\?\UNC\server\share".
                  if (path.StartsWith(@"\\"))
                  {
                     var rest_of_path = path.Substring(@"\\".Length);
                     result = @"\\?\UNC\" + rest_of_path;
                  }
                  else
                  {
                     // The prefix is added to the path as given, so a relative path is not made
                     // absolute here.
                     result = @"\\?\" + path;
                  }
               }
               else
               {
                  result = path;
               }
           }
           else
           {
               result = path;
           }
       
           return result;
        }
    }
}
