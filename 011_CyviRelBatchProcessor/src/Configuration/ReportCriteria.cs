/*
 * Configures how the execution report is stored in the vault: the class and named ACL it is saved
 * with, whether object titles are hidden, and hidden upload and retry settings.
 * RunCustomValidation rejects a configuration that lacks the class or the ACL, and IsEquivalent
 * compares two configurations.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Configuration
{
    [DataContract, Serializable]
    [JsonConfEditor]
    public class ReportCriteria
    {
        [DataMember(Name = "hidePii", IsRequired = false, Order = 2)]
        [JsonConfEditor(Label = "Hide PII on Execution Report", 
                        Hidden = false, 
                        HelpText = "As some objects in the execution report might contain PII in their name or title, this option determines whether to show the object with just its ID and type or with its full title.",
                        DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool HidePii { get; set; } = false;

        /// <summary>
        /// Returns false when the report class is set and differs, or when HidePii or the NACL
        /// ID differs. Every other combination counts as equivalent.
        /// </summary>
        public bool IsEquivalent(ReportCriteria compareTo)
        {
            // An empty ReportClass on this instance skips the class check, so the comparison is
            // not symmetric: A with an empty class against B with a class set is equivalent, but B
            // against A is not. compareTo must not be null.
            if (!this.ReportClass.IsEmpty && !this.ReportClass.Equals(compareTo.ReportClass))
            {
                return false;
            }

            // The null-conditional reads make two configurations that both lack an ACL object
            // compare equal on this test.
            if (this.HidePii != compareTo.HidePii
               || this.NamedAclData?.ID != compareTo.NamedAclData?.ID)
            {
                return false;
            }

            return true;
        }

        public static IEnumerable<ValidationFinding> RunCustomValidation(ReportCriteria newConfiguration)
        {
            // Both checks run independently, so a configuration missing both class and ACL gets
            // two errors, and a complete one gets an empty list. newConfiguration itself must not
            // be null.
            List<ValidationFinding> validationResults = new List<ValidationFinding>();

            if (null == newConfiguration.NamedAclData
                || newConfiguration.NamedAclData.IsEmpty)
            {
                validationResults.Add(new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration",
                    "M-Files NACL for Report",
                    "Configuration",
                    $"Please specify a named access control list for the report.",
                    null));
            }

            if (null == newConfiguration.ReportClass
                || newConfiguration.ReportClass.IsEmpty)
            {
                validationResults.Add(new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration",
                    "Object Class for Report",
                    "Configuration",
                    $"Please specify a class for the report.",
                    null));
            }

            return validationResults;
        }

        [DataMember(Name = "reportClass")]
        [JsonConfEditor(Label = "Object Class for Report", TypeEditor = "options", IsRequired = true,
            HelpText = "The object class to use for the migration report when it's saved to the vault.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier ReportClass { get; set; } = new MFIdentifier();

        [DataMember(Name = "nacl")]
        [JsonConfEditor(Label = "M-Files NACL for Report", IsRequired = true,
            HelpText = "The M-Files NACL (named access control list) to use for the migration report when it's saved to the vault.")]
        [MFNamedACL(Required = true, AllowEmpty = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier NamedAclData { get; set; } = new MFIdentifier();

        /// <summary>
        /// 1048576 bytes is 1024 * 1024, one MiB.
        /// </summary>
        [DataMember(Name = "uploadBatchSizeInBytes")]
        [JsonConfEditor(DefaultValue = 1048576, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public long UploadBatchSizeInBytes { get; set; } = 1048576;

        [DataMember(Name = "reportRetryIntervalSec")]
        [JsonConfEditor(DefaultValue = 30, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public int ReportRetryIntervalSec { get; set; } = 30;
    }
}
