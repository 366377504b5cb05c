using MFilesAPI;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
    /// <summary>
    /// Each kind has an explicit byte value from 0 to 3, so reordering the members leaves their
    /// stored numbers unchanged.
    /// </summary>
    public enum ReportType : byte
    {
        MainReport = 0,
        ErrorRepot = 1,
        ActionLogReport = 2,
        RetryObjectsReport = 3
    }
}
