using System;
using System.Runtime.InteropServices;
namespace CyviRel.Common.FileInformationExtractor
{
    /// <summary>
    /// Interface for file information extractor plugins.
    /// </summary> 
    [
    System.Runtime.InteropServices.Guid("57C8F549-DFA2-5499-840A-BFF82D44F1CA"),
    ComVisible(true) 
    ]
    public interface IMFFileInformationExtractor 
    {
        /// <summary>
        /// Returns null for unsupported file types and throws for a missing file.
        /// </summary>
        IMFFileInformation ExtractFromFile(string pathToFile);
    }
}
