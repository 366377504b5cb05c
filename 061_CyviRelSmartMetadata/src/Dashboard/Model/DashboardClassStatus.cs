/*
 * Wraps a classifier class status for the dashboard by copying every metric from the source. It
 * also parses a numeric class id from the text after the label's last semicolon.
 * IsLowAccuracyClass flags classes whose F-measure falls under a fixed threshold.
 */
using CyviRel.ServerBackends.ClassifierClient;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    public class DashboardClassStatus : ClassStatus
    {
        public int ClassId { get; set; }

        public static double ModerateThreshold { get; } = 0.75;

        public DashboardClassStatus(ClassStatus source)
        {
            ClassLabel = source.ClassLabel;
            ClassId = ExtractClassId(source.ClassLabel);
            FalseNegatives = source.FalseNegatives;
            FalsePositives = source.FalsePositives;
            FMeasure = source.FMeasure;
            Precision = source.Precision;
            Recall = source.Recall;
            TrueNegatives = source.TrueNegatives;
            TruePositives = source.TruePositives;
            IsJunk = source.IsJunk;
        }

        /// <summary>
        /// Is low accuracy. Use <see cref="ModerateThreshold"/> as a threshold for low accuracy.
        /// </summary>
        /// <returns>True if the class has low accuracy.</returns>
        public bool IsLowAccuracyClass()
        {
            // The comparison is strict, so an F-measure of exactly 0.75 does not count as low.
            return FMeasure < ModerateThreshold;
        }

        /// <summary>
        /// "Invoice;12" yields 12 and "a;b;7" yields 7, while a label without ';' yields -1. A
        /// non-numeric or empty suffix such as "X;" makes int.Parse throw FormatException, which
        /// fails the constructor.
        /// </summary>
        private int ExtractClassId(string classLabel)
        {
            if (classLabel.LastIndexOf(';') == -1)
                return -1;
            return int.Parse(classLabel.Substring(classLabel.LastIndexOf(';') + 1));
        }

    }
}
