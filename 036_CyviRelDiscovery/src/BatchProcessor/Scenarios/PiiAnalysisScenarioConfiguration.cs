/*
 * Describes the settings of the PII analysis scenario: nested settings for the built-in detectors
 * (national identification numbers, credit cards, IBANs), custom phrase-rule categories, an
 * optional condition expression deciding when a document counts as significant, and three vault
 * properties that receive the results. Each nested configuration, list and identifier is created
 * by its initializer, so a new instance has no null members and no custom categories.
 * MFPropertyDef restricts the indicator property to Boolean definitions and the description and
 * value properties to multi-line text. Every member requires SystemAdmin to change, and
 * TriggerWorkflow and the condition expression are hidden in the editor.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
	/// <summary>
	/// DataContract serialization writes members by ascending Order and by Name within an Order, so
	/// this type serializes bankAccountConfiguration, creditCardConfiguration and
	/// ninPersonConfiguration (40), then customCategories (48), customConditionalBoolExpression
	/// (49), isSignificantBooleanPropertyId (50), piiEvidencePropertyDefId and
	/// piiValuePropertyDefId (55) and triggerWorkflow (60). The three members at 40 omit
	/// IsRequired, but DataMember defaults it to false.
	/// </summary>
	[Serializable]
	[DataContract]
	public class PiiAnalysisScenarioConfiguration
	{

		/// <summary>
		/// Specifies the configuration for National Identification Numbers for Persons (NIN) or similar.
		/// </summary>
		[DataMember(Name = "ninPersonConfiguration", Order = 40)]
		[JsonConfEditor(
			Label = "National Identification Number (for Persons)",
			HelpText = "Checks if National Identification Numbers (NIN) or similar for persons are present.\r\nThe supported national identification number schemas are listed in the M-Files Information Extractor documentation."

		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public NinConfiguration NinPersonConfiguration { get; set; } = new NinConfiguration();

		/// <summary>
		/// Specifies the configurations for Credit Card.
		/// </summary>
		[DataMember(Name = "creditCardConfiguration", Order = 40)]
		[JsonConfEditor(
			Label = "Credit Card Number",
			HelpText = "Checks if credit card numbers are present.\r\nThe supported credit card number schemas are listed in the M-Files Information Extractor documentation."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public CreditCardConfiguration CreditCardConfiguration { get; set; } = new CreditCardConfiguration();

		/// <summary>
		/// Specifies the configuration for Bank Account.
		/// </summary>
		[DataMember(Name = "bankAccountConfiguration", Order = 40)]
		[JsonConfEditor(
			Label = "International Bank Account Number (IBAN)",
			HelpText = "Checks if International Bank Account Numbers (IBAN) are present.\r\nThe supported IBAN schemas are listed in the M-Files Information Extractor documentation."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public BankAccountConfiguration BankAccountConfiguration { get; set; } = new BankAccountConfiguration();

		/// <summary>
		/// Each entry adds a phrase-rule category whose found-data label can be referenced in
		/// CustomConditionalBoolExpression; unlike that expression, this list is visible in the
		/// editor. It is empty by default.
		/// </summary>
		[DataMember(Name = "customCategories", Order = 48)]
		[JsonConfEditor(
			Label = "Custom PII Categories",
			ChildName = "Category",
			HelpText = "Custom PII data categories are specified as phrase rules.",
			Hidden = false
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public List<PiiAnalysisEvidenceCategory> CustomCategories { get; set; } = new List<PiiAnalysisEvidenceCategory>();


		/// <summary>
		/// The help text defines the grammar: whitespace joins labels with And, semicolons join
		/// them with Or, and And binds tighter. Example: "NIN; IBAN CUSTOMERCODE" reads as NIN or
		/// (IBAN and CUSTOMERCODE). The help text also states that leaving it empty means an Or
		/// over all enabled categories, such as NIN; CREDIT.
		/// </summary>
		[DataMember(Name = "customConditionalBoolExpression", Order = 49)]
		[JsonConfEditor(
			Label = "Custom Condition Expression",
			DefaultValue = "",
			HelpText = @"A simple, custom condition expression string, such as ""NIN; CREDIT; IBAN FILLEDINVOICE"" or ""NIN; IBAN CUSTOMERCODE"".
By default, a document is considered significant if some PII data from an enabled category is found. For example, the document is considered significant if NIN or CREDIT is detected.
When a single piece of content of PII data is not enough, you can add a simple, custom condition expression to decide significance.The simple expression format supports two kinds of connectives: ""And"" (encoded using whitespace), and ""Or"" (encoded using semicolon, ;). If you leave the expression empty, all the enabled PII data is searched for, connected with ""Or""s (for example as in NIN; CREDIT).
The custom condition expression is particularly useful with custom PII data categories. For example, suppose you have added a custom category with the label of found PII data ""FILLEDINVOICE"", which identifies filled-in invoices based on the invoice templates sent out by your company. Clearly this kind of category is case-specific but might include two phrase rules. For example, one identifies the company boilerplate description and another some filled in customer information field.
Now, a suitable custom condition expression might be the following NIN; CREDIT; IBAN FILLEDINVOICE. This means that a document is significant if it includes person identification information (NIN) or credit card information (CREDIT), or it is a bank account and a filled-in company invoice (IBAN and FILLEDINVOICE), and not an empty invoice template.
Note that the built-in rule for bank accounts (for detecting IBAN) is by default disabled. This is because when applied alone, it might yield lots of incorrectly identified significant documents (""false positives""). This happens when the repository includes lots of company's own invoice templates or similar, which in fact do not include personally identifiable information.",
			Hidden = true
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public string CustomConditionalBoolExpression { get; set; } = "";


		/// <summary>
		/// Specifies if the document is significant PII.
		/// </summary>
		[DataMember(Name = "isSignificantBooleanPropertyId", IsRequired = false, Order = 50)]
		[JsonConfEditor(
			Label = "Target Property (Indicator)",
			DefaultValue = null,
			HelpText = @"Use this property to indicate whether the document contains personally identifiable information (PII). The data type of the target property must be ""Boolean (yes/no)""."
		)]
		[MFPropertyDef(
			AllowEmpty = true,
			Required = false,
			Datatypes = new MFilesAPI.MFDataType[]
			{
				MFilesAPI.MFDataType.MFDatatypeBoolean
			}
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier IsSignificantBooleanPropertyId { get; set; } = new MFIdentifier();



		/// <summary>
		/// Specifies the property which accepts the evidence.
		/// </summary>
		[DataMember(Name = "piiEvidencePropertyDefId", IsRequired = false, Order = 55)]
		[JsonConfEditor(
			Label = "Target Property (Description)",
			TypeEditor = "MFPropertyDefReference",
			HelpText = @"Use this property to provide a description of the type of personally identifiable information (PII) found by the service. Use ""Text (multi-line)"" as the data type of the target property to make sure that all the found types of PII are shown on the metadata card."
		)]
		[MFPropertyDef(
			AllowEmpty = true,
			Required = false,
			Datatypes = new MFilesAPI.MFDataType[]
			{
				MFilesAPI.MFDataType.MFDatatypeMultiLineText
			}
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier PiiEvidencePropertyDefId { get; set; } = new MFIdentifier();

		/// <summary>
		/// Specifies the property which accepts the evidence value.
		/// </summary>
		[DataMember(Name = "piiValuePropertyDefId", IsRequired = false, Order = 55)]
		[JsonConfEditor(
			Label = "Target Property (Value)",
			TypeEditor = "MFPropertyDefReference",
			HelpText = @"Use this property to provide the personally identifiable information (PII) found by the service. Use ""Text (multi-line)"" as the data type of the target property to make sure that all the found values are shown on the metadata card. Make sure that the permission settings of the target property allow only the appropriate people to view these values."
		)]
		[MFPropertyDef(
			AllowEmpty = true,
			Required = false,
			Datatypes = new MFilesAPI.MFDataType[]
			{
				MFilesAPI.MFDataType.MFDatatypeMultiLineText
			}
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier PiiValuePropertyDefId { get; set; } = new MFIdentifier();

		/// <summary>
		/// Specifies if workflows are triggered.
		/// </summary>
		[DataMember(Name = "triggerWorkflow", IsRequired = false, Order = 60)]
		[JsonConfEditor(
			Label = "Trigger Workflow",
			DefaultValue = false,
			Hidden = true,
			HelpText = ""
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public TriggerWorkflow TriggerWorkflow { get; set; } = new TriggerWorkflow();

	}
}
