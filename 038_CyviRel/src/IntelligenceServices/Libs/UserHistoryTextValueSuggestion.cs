/*
 * Holds the suggestion records that HistoryExtractor tallies and scores. The abstract base keeps
 * the latest date, the occurrence count and the score. A new record starts with frequency 1 and
 * confidence 0 until AssignConfidence sets its score. The text variant carries an unlocalized
 * string and the reference variant an ObjID. Each converts itself into the matching metadata
 * suggestion type, passing on the caller's type and trusted flag together with its own confidence.
 */
using SolviVio.Configuration;
using MFilesAPI;
using System;

namespace CyviRel.IntelligenceServices.Libs
{
    public abstract class UserHistorySuggestion
    {
        /// <summary>
        /// Frequency defaults to 1 because a record is created on the first sighting of its value;
        /// UpdateSuggestion adds to it afterwards.
        /// </summary>
        public UserHistorySuggestion(DateTime initialRecencyDate,  int initialFrequency = 1)
        {
            RecencyDate = initialRecencyDate;
            Frequency = initialFrequency;
            Confidence = 0;
        }
        public DateTime RecencyDate { get; set; }
        public int Frequency { get; set; }
        public double Confidence { get; set; }

        public abstract string GetStringValue();

        /// <summary>
        /// Subclasses decide which metadata suggestion type they produce; the confidence passed on
        /// is whatever AssignConfidence last set.
        /// </summary>
        public abstract CyviRel.Extensibility.IntelligenceServices.MetadataSuggestion ConvertToMetadataSuggestion(string type, bool trusted);
    }

    // capable of processing any text value suggestion
    public class UserHistoryTextValueSuggestion : UserHistorySuggestion
    {
        public string DisplayValue { get; private set; }

        public UserHistoryTextValueSuggestion(string displayValue, DateTime initialRecencyDate, int initialFrequency = 1) : base(initialRecencyDate, initialFrequency)
        {
            DisplayValue = displayValue;
        }
        
        public override string GetStringValue()
        {
            return DisplayValue;
        }

        public override CyviRel.Extensibility.IntelligenceServices.MetadataSuggestion ConvertToMetadataSuggestion(string type, bool trusted)
        {
            return new CyviRel.Extensibility.IntelligenceServices.TextValueMetadataSuggestion(type, DisplayValue, Confidence, trusted);
        }
    }

    // Only supports Vault lookups (i.e. external repository lookups are not supported)
    // any lookup value suggestion
    public class UserHistoryVaultReferenceSuggestion : UserHistorySuggestion
    {
        public ObjID ObjId { get; private set; }
        public UserHistoryVaultReferenceSuggestion(ObjID objId, DateTime initialRecencyDate, int initialFrequency = 1) : base(initialRecencyDate, initialFrequency)        {
            this.ObjId = objId;
        }

        public override string GetStringValue()
        {
            // A missing ObjID yields the literal text "null"; otherwise the ObjID is returned as
            // JSON.
            return ObjId == null ? "null" : ObjId.ToJSON();
        }

        public override CyviRel.Extensibility.IntelligenceServices.MetadataSuggestion ConvertToMetadataSuggestion(string type, bool trusted)
        {
            return new CyviRel.Extensibility.IntelligenceServices.VaultReferenceMetadataSuggestion(type, ObjId, Confidence, trusted);
        }
    }
}
