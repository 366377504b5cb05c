using CyviRel.NewOutlook.VaultApplication.Data.EmailPropertyMappings;
using SolviVio.Common;
using SolviVio.Configuration;
using MFilesAPI;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace CyviRel.NewOutlook.VaultApplication.Configuration.EmailPropertyMappings
{
    /// <summary>
    /// Class to hold information about which property definitions to use for which fields
    /// </summary>
    public class EmailPropertyMapping
    {
        ///<remarks>https://learn.microsoft.com/en-us/graph/api/resources/singlevaluelegacyextendedproperty?view=graph-rest-1.0</remarks>
        public const string EmailSensitivityFieldId = "Integer 0x36";

        /// <summary>
        /// Mapping for the emails' "toField".
        /// </summary>
        /// <remarks>Accepts multiple values</remarks>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }, AllowEmpty = true)]
        [DataMember(Name = "toField", Order = 1)]
        [JsonConfEditor(
            Label = "$$EmailToField_Label",
            HelpText = "$$EmailToField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier ToField { get; set; }

        /// <summary>
        /// Mapping for the emails' "fromField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText }, AllowEmpty = true)]
        [DataMember(Name = "fromField", Order = 2)]
        [JsonConfEditor(
            Label = "$$EmailFromField_Label",
            HelpText = "$$EmailFromField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier FromField { get; set; }

        /// <summary>
        /// Mapping for the emails' "ccField".
        /// </summary>
        /// <remarks>Accepts multiple values</remarks>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }, AllowEmpty = true)]
        [DataMember(Name = "ccField", Order = 3)]
        [JsonConfEditor(
            Label = "$$EmailCcField_Label",
            HelpText = "$$EmailCcField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier CcField { get; set; }

        /// <summary>
        /// Mapping for the emails' "subjectField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText }, AllowEmpty = true)]
        [DataMember(Name = "subjectField", Order = 4)]
        [JsonConfEditor(
            Label = "$$EmailSubjectField_Label",
            HelpText = "$$EmailSubjectField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier SubjectField { get; set; }

        /// <summary>
        /// Mapping for the emails' "receivedField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeTimestamp }, AllowEmpty = true)]
        [DataMember(Name = "receivedField", Order = 5)]
        [JsonConfEditor(
            Label = "$$EmailReceivedField_Label",
            HelpText = "$$EmailReceivedField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier ReceivedField { get; set; }

        /// <summary>
        /// Mapping for the emails' "sentField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeTimestamp }, AllowEmpty = true)]
        [DataMember(Name = "sentField", Order = 6)]
        [JsonConfEditor(
            Label = "$$EmailSentField_Label",
            HelpText = "$$EmailSentField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier SentField { get; set; }

        /// <summary>
        /// Mapping for the emails' "sensitivityField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText }, AllowEmpty = true)]
        [DataMember(Name = "sensitivityField", Order = 7)]
        [JsonConfEditor(
            Label = "$$EmailSensitivityField_Label",
            HelpText = "$$EmailSensitivityField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier SensitivityField { get; set; }

        /// <summary>
        /// Mapping for the emails' "importanceField".
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText }, AllowEmpty = true)]
        [DataMember(Name = "importanceField", Order = 8)]
        [JsonConfEditor(
            Label = "$$EmailImportanceField_Label",
            HelpText = "$$EmailImportanceField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier ImportanceField { get; set; }

        /// <summary>
        /// Mapping for the email's "conversationIdField" property.
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText }, AllowEmpty = true)]
        [DataMember(Name = "conversationIdField", Order = 9)]
        [JsonConfEditor(
            Label = "$$EmailConversationIdFiled_Label",
            HelpText = "$$EmailConversationIdField_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier ConversationIdField { get; set; }

        /// <summary>
        /// Collects the property definitions
        /// </summary>
        /// <returns>The property definitions collected</returns>
        public List<FieldMapping> CollectPropertyDefinitions()
        {
            // Lists only the mapped fields, in the same order as the FieldType enum; an
            // unconfigured mapping adds nothing, so an empty configuration yields an empty list,
            // never null.
            var fieldMappings = new List<FieldMapping>();

            // Add each field's property definition only if it's not null
            if (ToField != null)
                fieldMappings.Add(new FieldMapping(FieldType.To, ToField.ID));

            if (FromField != null)
                fieldMappings.Add(new FieldMapping(FieldType.From, FromField.ID));

            if (CcField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Cc, CcField.ID));

            if (SubjectField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Subject, SubjectField.ID));

            if (ReceivedField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Received, ReceivedField.ID));

            if (SentField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Sent, SentField.ID));

            if (SensitivityField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Sensitivity, SensitivityField.ID));

            // ConversationIdField is never added here because FieldType has no member for it; it
            // is applied separately through GetConversationIdPropertyValue.
            if (ImportanceField != null)
                fieldMappings.Add(new FieldMapping(FieldType.Importance, ImportanceField.ID));

            return fieldMappings;
        }

        /// <summary>
        /// Builds the property values from the email
        /// </summary>
        /// <param name="propertyValuesBuilder">The MFPropertyValuesBuilder which holds the properties from the PV</param>
        /// <param name="message">The email as a Message object</param>
        public void BuildPropertyValues(SolviVio.Common.MFPropertyValuesBuilder propertyValuesBuilder, Message message)
        {
            // Check if ToField mapping exists and if the ToRecipients are not null
            if (ToField != null && message.ToRecipients != null)
            {
                propertyValuesBuilder.Add(ToField,
                    MFDataType.MFDatatypeMultiLineText,
                    string.Join(";", message.ToRecipients.Select(r => r.EmailAddress.Address)));
            }

            // Check if FromField mapping exists and From sender and address are not null
            if (FromField != null && message.From?.EmailAddress?.Address != null)
            {
                propertyValuesBuilder.Add(FromField,
                    MFDataType.MFDatatypeText,
                    message.From.EmailAddress.Address);
            }

            // Check if CcField mapping exists and the CcRecipients are not null
            if (CcField != null && message.CcRecipients != null)
            {
                // The same ";" join is used as for To, but an empty result is skipped, so a
                // message with no Cc recipients leaves the property untouched.
                string cced = string.Join(";", message.CcRecipients.Select(r => r.EmailAddress.Address));
                if (!string.IsNullOrEmpty(cced))
                {
                    propertyValuesBuilder.Add(CcField, MFDataType.MFDatatypeMultiLineText, cced);
                }
            }

            // Check if SubjectField mapping exists and if the subject is not null or empty
            if (SubjectField != null && !string.IsNullOrEmpty(message.Subject))
            {
                // An empty subject is skipped rather than written as an empty string, so any
                // existing value on the property is kept.
                propertyValuesBuilder.Add(SubjectField,
                    MFDataType.MFDatatypeText,
                    message.Subject);
            }

            // Check if ReceivedField mapping exists and if ReceivedDateTime is not null
            if (ReceivedField != null && message.ReceivedDateTime.HasValue)
            {
                // Only the DateTime part of the DateTimeOffset is stored; the offset is dropped,
                // so the timestamp keeps the wall-clock time as Graph returned it.
                propertyValuesBuilder.Add(ReceivedField,
                    MFDataType.MFDatatypeTimestamp,
                    message.ReceivedDateTime.Value.DateTime);
            }

            // Check if SentField mapping exists and if SentDateTime is not null
            if (SentField != null && message.SentDateTime.HasValue)
            {
                propertyValuesBuilder.Add(SentField,
                    MFDataType.MFDatatypeTimestamp,
                    message.SentDateTime.Value.DateTime);
            }

            // Check if SensitivityField mapping exists and if SingleValueExtendedProperties is not null
            if (SensitivityField != null)
            {
                // Extract the sensitivity value from SingleValueExtendedProperties based on the id
                string sensitivityValue = message.SingleValueExtendedProperties?
                    .FirstOrDefault(p => p.Id == EmailSensitivityFieldId)?
                    .Value;

                // Check for non-null and valid sensitivity value
                if (!string.IsNullOrWhiteSpace(sensitivityValue))
                {
                    // Only a non-blank converted result is written; a raw value the converter maps
                    // to blank leaves the property unset.
                    var convertedSensitivity = SensitivityFieldToString.Convert(sensitivityValue);
                    if (!string.IsNullOrWhiteSpace(convertedSensitivity))
                    {
                        propertyValuesBuilder.Add(SensitivityField,
                            MFDataType.MFDatatypeText,
                            convertedSensitivity);
                    }
                }
            }

            // Check if ImportanceField mapping exists and if Importance is not null
            if (ImportanceField != null && message.Importance.HasValue)
            {
                // The value stored is the enum member name as text, for example "High", not a
                // numeric code.
                propertyValuesBuilder.Add(ImportanceField,
                    MFDataType.MFDatatypeText,
                    message.Importance.Value.ToString());
            }
        }

        /// <summary>
        /// Creates a <see cref="PropertyValue"/> for the provided conversation guid if a 
        /// <see cref="ConversationIdField"/> mapping exists
        /// </summary>
        /// <param name="conversationGuid">Guid of the conversation</param>
        public PropertyValue GetConversationIdPropertyValue(string conversationGuid)
        {
            // Returns null when no conversation mapping is configured, so callers must check for
            // null before adding the value.
            if (ConversationIdField == null)
                return null;

            var value = new PropertyValue();
            value.PropertyDef = ConversationIdField.ID;
            // The value is set without an explicit data type, and the guid string is stored as
            // given; a null guid is passed through unchanged.
            value.Value.SetValue(MFDataType.MFDatatypeText, conversationGuid);

            return value;
        }
    }
}
