using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Resources;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Defines how to report validation results in situation where the VAF configuration is checked.
	/// </summary>
	public class ValidationResultForValidation : ValidationResultBase
	{
		/// <summary>
		/// The 'type' given for exceptions logged with <see cref="ReportException"/>.
		/// </summary>
        public const string ValidationExceptionType = "Validation Exception";

		/// <summary>
		/// Determines whether the exceptions reported via <see cref="ValidationResultBase.ReportException"/> are reported as <see cref="DetailItem"/> objects, or are they ignored.
		/// </summary>
        public bool ReportExceptionsAsDetails { get; set; } = true;

        /// <summary>
        /// The log is created here so SearchResults is never null before the first report; ClearLog
        /// replaces it with a fresh, empty Results.
        /// </summary>
        public ValidationResultForValidation()
		{
            this.ClearLog();
        }

        /// <summary>
        /// Provides the result in errors and warnings syntax.
        /// </summary>
        /// <param name="distinctWarnings">If <see langword="true" />, calculates the warnings as the non-reference modules. Otherwise uses references (default).</param>
        /// <returns></returns>
        public IEnumerable<ValidationFinding> GetAsValidationFindings(bool distinctWarnings = false)
        {
            // Items are yielded lazily in insertion order, so a caller that clears or replaces
            // SearchResults before enumerating sees the new log.
            foreach (var logitem in SearchResults.Details)
            {
                // A missing item with no message of its own is shown as "Not Found"; missing items
                // that carry a message keep it.
                string message = logitem.Missing && string.IsNullOrWhiteSpace(logitem.Message) ? "Not Found" : logitem.Message;

                ValidationFindingType type;
                // Exceptions are tested first, so an exception detail stays an Exception even when
                // its Required flag is false.
                if (logitem.Error)
                {
                    // Only details added through ReportException carry this type string, which is
                    // how they are told apart from ordinary failures.
                    if (logitem.Type == ValidationExceptionType)
                    {
                        type = ValidationFindingType.Exception;
                    }
                    else if (distinctWarnings && logitem.Required is bool isRequired && !isRequired)
                    {
                        // Only an explicit false counts as optional; a null Required still yields
                        // an Error.
                        type = ValidationFindingType.Warning;
                    }
                    else
                    {
                        type = ValidationFindingType.Error;
                    }
                }
                else
                {
                    // For a found item the "Not Found" substitution above is dropped and the
                    // stored message is used as is.
                    type = ValidationFindingType.Ok;
                    message = logitem.Message;
                    // Missing items are stored with an ID of -1, so this also appends the ID to
                    // failures; only ID 0 is left out.
                    if (logitem.Id != 0)
                    {
                        if (!string.IsNullOrWhiteSpace(message))
                        {
							// The space separates the message from the ID, so "State found" with
							// ID 5 becomes "State found ID: 5"; an empty message gives just "ID:
							// 5".
							message += " ";
                        }
                        message += $"ID: {logitem.Id}";
                    }
                }

                ValidationFinding finding = new ValidationFinding(type, logitem.Configuration, logitem.Reference, logitem.Type, message, logitem.Required);
                yield return finding;
            }

            yield break;
        }

        /// <summary>
        /// Stores Summary about the checks done as structure.
        /// </summary>
        public class SummaryModule
        {
            /// <summary>
            /// Module's name
            /// </summary>
            public string Name;
            /// <summary>
            /// Configuration key of the module
            /// </summary>
            public string ConfigKey;
            /// <summary>
            /// If the module is enabled in the configuration or not
            /// </summary>
            public bool Enabled;
            /// <summary>
            /// If the module's configuration was valid or not
            /// </summary>
            public bool Valid;
            /// <summary>
            /// If the configuration is set in the configuration or not
            /// </summary>
            public bool NoConfig;
        }

        /// <summary>
        /// Content of each Detail Item found in validation
        /// </summary>
        public class DetailItem
        {
            /// <summary>
            /// Configuration in which the item was found
            /// </summary>
            public string Configuration;
            /// <summary>
            /// Type of item
            /// </summary>
            public string Type;
            /// <summary>
            /// Reference to the field in the configuration
            /// </summary>
            public string Reference;
            /// <summary>
            /// If this is an error or not
            /// </summary>
            public bool Error;
            /// <summary>
            /// If this item was not found in the vault but is needed for the configuration
            /// </summary>
            public bool Missing;
            /// <summary>
            /// This is required property
            /// </summary>
            public bool? Required;
            /// <summary>
            /// A message for this found item
            /// </summary>
            public string Message;
            /// <summary>
            /// ID of the item in the vault, if the item was found
            /// </summary>
            public int Id;

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                // Equality compares every stored field, and AddDetail relies on it to drop exact
                // duplicates.
                if (obj is DetailItem di)
                {
                    return
                        Error == di.Error &&
                        Id == di.Id &&
                        Message == di.Message &&
                        Missing == di.Missing &&
                        Configuration == di.Configuration &&
                        Reference == di.Reference &&
                        Required == di.Required &&
                        Type == di.Type;
                }

                return false;
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                // The hash comes from object identity and does not follow Equals, so two equal
                // items can hash differently; lookups in hashed collections will not find them as
                // duplicates.
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Provides Object representation of the full results. Provides JSON and TSV representation of the output.
        /// </summary>
        public class Results
        {
            /// <summary>
            /// Default constructor for object. Initializes Summary and Details.
            /// </summary>
            public Results()
            {
                Summary = new List<SummaryModule>();
                Details = new List<DetailItem>();
            }

            /// <summary>
            /// Adds full details of a new item to the result details
            /// </summary>
            /// <param name="module"></param>
            /// <param name="type"></param>
            /// <param name="reference"></param>
            /// <param name="missing"></param>
            /// <param name="error"></param>
            /// <param name="required"></param>
            /// <param name="message"></param>
            /// <param name="id"></param>
            public void AddDetail(string module,
                                  string type,
                                  string reference,
                                  bool missing,
                                  bool error,
                                  bool? required,
                                  string message,
                                  int id)
            {
                // The item is built first so it can be compared with the existing details before
                // it is added.
                DetailItem tocheck = new DetailItem()
                {
                    Configuration = module,
                    Type = type,
                    Error = error,
                    Missing = missing,
                    Reference = reference,
                    Required = required,
                    Message = message,
                    Id = id,
                };

                // This is a linear scan, so adding n details costs O(n²) comparisons in total.
                foreach (var item in Details)
                {
                    if (item.Equals(tocheck))
                    {
                        // An exact duplicate is ignored. A detail that differs in any field, even
                        // only its message, is still added.
                        return;
                    }
                }

                Details.Add(tocheck);
            }

            /// <summary>
            /// The full summary data
            /// </summary>
            public List<SummaryModule> Summary;

            /// <summary>
            /// The details for the checked elements
            /// </summary>
            public List<DetailItem> Details;

            /// <summary>
            /// Return a list of modules which has failed validations
            /// </summary>
            public List<string> ErrorModules
            {
                get
                {
                    List<string> valueReturned = new List<string>();

                    foreach (SummaryModule item in Summary)
                    {
                        // Disabled modules are never listed, even when they are not valid.
                        if (!item.Valid && item.Enabled)
                        {
                            valueReturned.Add(item.Name);
                        }
                    }

                    return valueReturned;
                }
            }
        }

        /// <summary>
        /// Returns a string representing the type of the given element
        /// </summary>
        /// <param name="metadataStructureItem">The element type</param>
        /// <returns>String representation of the element</returns>
        protected string StructureItemName(MFMetadataStructureItem metadataStructureItem)
        {
            // Every value shown here must stay handled: any other structure item throws instead of
            // being reported.
            switch (metadataStructureItem)
            {
                case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
                    return TextResources.TypeObjectType;
                case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef:
                    return TextResources.TypePropDef;
                case MFMetadataStructureItem.MFMetadataStructureItemClass:
                    return TextResources.TypeClass;
                case MFMetadataStructureItem.MFMetadataStructureItemWorkflow:
                    return TextResources.TypeWorkflow;
                case MFMetadataStructureItem.MFMetadataStructureItemState:
                    return TextResources.TypeWorkflowState;
                case MFMetadataStructureItem.MFMetadataStructureItemStateTransition:
                    return TextResources.TypeStateTransition;
                case MFMetadataStructureItem.MFMetadataStructureItemNamedACL:
                    return TextResources.TypeNACL;
                case MFMetadataStructureItem.MFMetadataStructureItemUserDef:
                    return TextResources.TypeUser;
                case MFMetadataStructureItem.MFMetadataStructureItemUserGroup:
                    return TextResources.TypeUserGroup;
                case MFMetadataStructureItem.MFMetadataStructureItemClassGroup:
                    return TextResources.TypeClassGroup;
                case MFMetadataStructureItem.MFMetadataStructureItemViewDef:
                    return TextResources.TypeView;
                case MFMetadataStructureItem.MFMetadataStructureItemValueList:
                    return TextResources.TypeValuelist;
                case MFMetadataStructureItem.MFMetadataStructureItemValueListItem:
                    return TextResources.TypeValuelistItem;
                case MFMetadataStructureItem.MFMetadataStructureItemEventHandler:
                    return TextResources.TypeEventHandler;
                case MFMetadataStructureItem.MFMetadataStructureItemNone:
                    // None maps to an empty type name rather than to an error.
                    return string.Empty;
                default:
                    throw new ApplicationException(TextResources.TypeUnknownException);
            }
        }

        /// <summary>
        /// Parameterized version of <see cref="MissingItemAction(IConfiguration, MFIdentifier, MFMetadataStructureItem, bool, bool)"/>. For cases when the type required needs special handling.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="element">Identification of the element</param>
        /// <param name="metadataStructureItem">Type of the vault part</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        protected override void MissingItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate)
        {
            // If not validating at this point, return without notification
            if (!validate)
            {
                return;
            }

            // The id falls back to the namespace of the configuration type when it is null or
            // empty. The Unknown default is always overwritten, and a null configuration throws
            // here.
            string configId = TextResources.Unknown;
            if (configuration.ConfigurationId != null && configuration.ConfigurationId.Length > 0)
            {
                configId = configuration.ConfigurationId;
            }
            else
            {
                configId = configuration.GetType().Namespace;
            }

            // A missing item is always stored as missing and as an error with ID -1. The message
            // stays empty, so the findings show "Not Found".
            this.SearchResults.AddDetail(configId, this.StructureItemName(metadataStructureItem), (string)element, true, true, required, "", -1);
        }

        /// <summary>
        /// Parameterized version of <see cref="FailedItemAction(IConfiguration, MFIdentifier, MFMetadataStructureItem, bool, bool, string)"/>. Allows arbitrary string as a type.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="element">Identification of the element</param>
        /// <param name="type">Type of the missing item</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        /// <param name="message">An optional message to contain information about what was missing</param>
        protected void FailedItemAction(IConfiguration configuration, MFIdentifier element, string type, bool? required, bool validate, string message)
        {
            // If not validating at this point, return without notification
            if (!validate)
            {
                return;
            }

            string configId = TextResources.Unknown;
            if (configuration.ConfigurationId != null && configuration.ConfigurationId.Length > 0)
            {
                configId = configuration.ConfigurationId;
            }
            else
            {
                configId = configuration.GetType().Namespace;
            }

            // Every failure is flagged as missing and as an error and takes the element's own ID.
            // A null element throws here.
            this.SearchResults.AddDetail(configId, type, (string)element, true, true, required, message, element.ID);
        }


        /// <summary>
        /// Parameterized version of <see cref="FailedItemAction(IConfiguration, MFIdentifier, MFMetadataStructureItem, bool, bool, string)"/>. Allows the required attibute not be null value.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="element">Identification of the element</param>
        /// <param name="metadataStructureItem">Type of the vault part</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        /// <param name="message">An optional message to contain information about what was missing</param>
        protected override void FailedItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate, string message)
        {
            // Only the structure item is turned into its display name; all other arguments pass
            // through unchanged.
            this.FailedItemAction(configuration, element, this.StructureItemName(metadataStructureItem), required, validate, message);
        }

        /// <summary>
        /// Parameterized version of <see cref="FoundItemAction(IConfiguration, MFIdentifier, MFMetadataStructureItem, bool, bool)"/>. For cases when the type required needs special handling.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="element">Identification of the element</param>
        /// <param name="metadataStructureItem">Type of the vault part</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        protected override void FoundItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate)
        {
            // If not validating at this point, return without notification
            if (!validate)
            {
                return;
            }

            string configId = TextResources.Unknown;
            if (configuration.ConfigurationId != null && configuration.ConfigurationId.Length > 0)
            {
                configId = configuration.ConfigurationId;
            }
            else
            {
                configId = configuration.GetType().Namespace;
            }

            // A found item is stored as neither missing nor an error, so it becomes an Ok finding
            // that carries its ID.
            this.SearchResults.AddDetail(configId, this.StructureItemName(metadataStructureItem), (string)element, false, false, required, "", element.ID);
        }

        /// <summary>
        /// Parameterized version of <see cref="FoundItemAction(IConfiguration, MFIdentifier, MFMetadataStructureItem, bool, bool)"/>. Allows arbitrary string as a type.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="element">Identification of the element</param>
        /// <param name="type">Type of the missing item</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        /// <param name="message">An optional message to contain information about the found item</param>
        protected void FoundItemAction(IConfiguration configuration, MFIdentifier element, string type, bool required, bool validate, string message)
        {
            // If not validating at this point, return without notification
            if (!validate)
            {
                return;
            }

            string configId = TextResources.Unknown;
            if (configuration.ConfigurationId != null && configuration.ConfigurationId.Length > 0)
            {
                configId = configuration.ConfigurationId;
            }
            else
            {
                configId = configuration.GetType().Namespace;
            }

            this.SearchResults.AddDetail(configId, type, (string)element, false, false, required, message, element.ID);
        }

        /// <summary>
        /// Store the result that the element was empty.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="metadataStructureItem">Type of the vault part</param>
        /// <param name="identifier">Identification of the item missing</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        /// <param name="message">An optional message to contain information about what was missing</param>
        public override void EmptyValue(IConfiguration configuration, MFMetadataStructureItem metadataStructureItem, MFIdentifier identifier, bool required, bool validate, string message)
        {
            // The caller's message is placed inside the localized empty-value text.
            string useMessage = string.Format(TextResources.EmptyValue, message);
            this.FailedItemAction(configuration, identifier, metadataStructureItem, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that the element (that is the child of another element) was empty.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="metadataStructureItem">Type of the vault part</param>
        /// <param name="identifier">Identification of the item missing</param>
        /// <param name="parentIdentifier">Parent idetification of the item missing</param>
        /// <param name="required">If the element was required or not</param>
        /// <param name="validate">If moving forward this element should be checked if it exists</param>
        /// <param name="message">An optional message to contain information about what was missing</param>
        public override void EmptyValue(IConfiguration configuration, MFMetadataStructureItem metadataStructureItem, MFIdentifier identifier, MFIdentifier parentIdentifier, bool required, bool validate, string message)
        {
            // Without a parent this falls back to the plain empty-value report, so the parent text
            // never receives a null identifier.
            if (parentIdentifier == null)
            {
                this.EmptyValue(configuration, metadataStructureItem, identifier, required, validate, message);
                return;
            }

            string useMessage = string.Format(TextResources.EmptyValueFor, (string)parentIdentifier, message);
            this.FailedItemAction(configuration, identifier, metadataStructureItem, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a required value is missing.
        /// </summary>
        /// <param name="configuration">Configuration the value was missing from</param>
        /// <param name="keyName">Name of the configuration item where the value was missing (for example the elementkey).</param>
        /// <param name="required">If the value was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has any value</param>
        /// <param name="message">An optional message to contain information about what was missing from the value</param>
        public override void MissingValue(IConfiguration configuration, string keyName, bool required, bool validate, string message)
        {
            // The "in" variant, which includes the message, is used only when the message has
            // content.
            string useMessage = string.Format(TextResources.MissingValueFor, keyName);
            if (!string.IsNullOrWhiteSpace(message))
            {
                useMessage = string.Format(TextResources.MissingValueForIn, keyName, message);
            }

            // The key name is cast to an identifier, so the detail's reference is the key name.
            this.FailedItemAction(configuration, (MFIdentifier)keyName, TextResources.MissingValueType, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a value list item would be a part of a value list, and was found.
        /// </summary>
        /// <param name="item">Value list item being checked</param>
        /// <param name="valuelist">Valuelist where the value was expected to be</param>
        /// <param name="required">If the value was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid value</param>
        /// <param name="configuration">Configuration where the valuelist was expected to be</param>
        public override void ValueListItemFound(IConfiguration configuration, MFIdentifier item, MFIdentifier valuelist, bool required, bool validate)
        {
            string useMessage = string.Format(TextResources.ValuelistItemFound, (string)valuelist);
            this.FoundItemAction(configuration, item, TextResources.TypeValuelistItem, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a value list item would be a part of a value list, and was not found.
        /// </summary>
        /// <param name="item">Value list item being checked</param>
        /// <param name="valuelist">Valuelist where the value was expected to be, can be null</param>
        /// <param name="required">If the value was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid value</param>
        /// <param name="configuration">Configuration where the valuelist was expected to be</param>
        public override void ValueListItemMissing(IConfiguration configuration, MFIdentifier item, MFIdentifier valuelist, bool required, bool validate)
        {
            // Without a value list there is no list name to put in the message, so a plain
            // missing-item entry is stored instead.
            if (valuelist != null)
            {
                string useMessage = string.Format(TextResources.ValuelistItemNotIn, (string)valuelist);
                this.FailedItemAction(configuration, item, TextResources.TypeValuelistItem, required, validate, useMessage);
            }
            else
            {
                this.MissingItemAction(configuration, item, MFMetadataStructureItem.MFMetadataStructureItemValueListItem, required, validate);
            }
        }


        /// <summary>
        /// Store the result that a value list item was not found in a given valuelist.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="valueListItem">Value list item being checked</param>
        /// <param name="valueList">Valuelist where the value was not found</param>
        /// <param name="required">If the value was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid value</param>
        public override void ValueListItemNotIn(IConfiguration configuration, MFIdentifier valueListItem, MFIdentifier valueList, bool required, bool validate)
        {
            string useMessage = string.Format(TextResources.ValuelistItemNotIn, (string)valueList);
            this.FailedItemAction(configuration, valueListItem, TextResources.TypeValuelistItem, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given value list item required a value list to be present, and it was not.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="item">Value list item being checked</param>
        /// <param name="required">If the item was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid value</param>
        public override void ValueListItemNeedList(IConfiguration configuration, MFIdentifier item, bool required, bool validate)
        {
            string useMessage = string.Format(TextResources.ValuelistItemNeedList, (string)item);
            // The failure is recorded against the item but typed as a value list, because the
            // value list is what is absent.
            this.FailedItemAction(configuration, item, MFMetadataStructureItem.MFMetadataStructureItemValueList, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given property was not associated to a class as expected.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="propdef">Property being checked</param>
        /// <param name="classobj">Class where the association was expected to be</param>
        /// <param name="valueRequired">Value whether the value was required when associated</param>
        /// <param name="required">If the association was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid association</param>
        public override void PropertyAssociationFailure(IConfiguration configuration, MFIdentifier propdef, MFIdentifier classobj, MFAssociatedPropertyAttribute.RequiredState valueRequired, bool required, bool validate)
        {
            // Any RequiredState other than Yes or No gets the "any" wording.
            string propString = TextResources.PropertyRequiredAny;
            if (valueRequired == MFAssociatedPropertyAttribute.RequiredState.Yes)
            {
                propString = TextResources.PropertyRequiredYes;
            }
            else if (valueRequired == MFAssociatedPropertyAttribute.RequiredState.No)
            {
                propString = TextResources.PropertyRequiredNo;
            }

            string useMessage = string.Format(TextResources.PropDefAssociation, (string)propdef, propString);
            // Association failures are recorded against the class, and the property is named only
            // in the message.
            this.FailedItemAction(configuration, classobj, MFMetadataStructureItem.MFMetadataStructureItemClass, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given property was not associated to a class.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="propdef">Property being checked</param>
        /// <param name="classobj">Class where the association was expected to be</param>
        /// <param name="valueRequired">Value whether the value was required when associated</param>
        /// <param name="required">If the association was required</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid association</param>
        public override void PropertyAssociationNotFound(IConfiguration configuration, MFIdentifier propdef, MFIdentifier classobj, MFAssociatedPropertyAttribute.RequiredState valueRequired, bool required, bool validate)
        {
            string useMessage = string.Format(TextResources.PropDefNoAssociation, (string)propdef);
            this.FailedItemAction(configuration, classobj, MFMetadataStructureItem.MFMetadataStructureItemClass, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given state was found in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="state">State being checked</param>
        /// <param name="workflow">Workflow where the state should have been found</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state in a workflow</param>
        public override void StateFound(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
            string useMessage = string.Empty;
            // Without a usable workflow the message stays empty and the finding shows only the ID.
            if (workflow != null && !workflow.Empty)
            {
                useMessage = string.Format(TextResources.StateFound, (string)workflow);
            }

            this.FoundItemAction(configuration, state, TextResources.TypeWorkflowState, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given state was not found in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="state">State being checked</param>
        /// <param name="workflow">Workflow where the state should have been found</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state in a workflow</param>
        public override void StateMissing(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
            string useMessage = string.Empty;
            if (workflow != null && !workflow.Empty)
            {
                useMessage = string.Format(TextResources.StateMissing, (string)workflow);
                this.FailedItemAction(configuration, state, TextResources.TypeWorkflowState, required, validate, useMessage);
            }
            else
            {
                this.FailedItemAction(configuration, state, TextResources.TypeWorkflowState, required, validate, useMessage);
            }
        }

        /// <summary>
        /// Store the result that a given state was not in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="state">State being checked</param>
        /// <param name="workflow">Workflow where the state should have been found</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state in a workflow</param>
        public override void StateNotIn(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
            string useMessage = null;
            // A null or empty workflow gets the fixed "workflow undefined" text instead of a
            // formatted name.
            if (MFIdentifier.IsNullOrEmpty(workflow))
            {
                useMessage = TextResources.WorkflowUndefined;
            }
            else
            {
                useMessage = string.Format(TextResources.StateNotIn, (string)workflow);
            }

            this.FailedItemAction(configuration, state, TextResources.TypeWorkflowState, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given state transition was found in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="transition">State transition being checked</param>
        /// <param name="workflow">Workflow where the state transition should have been found</param>
        /// <param name="fromState">State from where the state transition should have been found from</param>
        /// <param name="toState">State to where the state transition should have been found to</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state transition in a workflow</param>
        public override void StateTransitionFound(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, MFIdentifier fromState, MFIdentifier toState, bool required, bool validate)
        {
            string useMessage;
            // A missing workflow leaves the message empty even when from and to states are known.
            if (MFIdentifier.IsNullOrEmpty(workflow))
            {
                useMessage = string.Empty;
            }
            else if (!MFIdentifier.IsNullOrEmpty(fromState) && !MFIdentifier.IsNullOrEmpty(toState))
            {
                useMessage = string.Format(TextResources.TransitionFoundWithFromTo, (string)workflow, (string)fromState, (string)toState);
            }
            else if (!MFIdentifier.IsNullOrEmpty(fromState))
            {
                useMessage = string.Format(TextResources.TransitionFoundWithFrom, (string)workflow, (string)fromState);
            }
            else if (!MFIdentifier.IsNullOrEmpty(toState))
            {
                useMessage = string.Format(TextResources.TransitionFoundWithTo, (string)workflow, (string)toState);
            }
            else
            {
                useMessage = string.Format(TextResources.TransitionFound, (string)workflow);
            }

            this.FoundItemAction(configuration, transition, TextResources.TypeStateTransition, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given state transition was not found in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="transition">State transition being checked</param>
        /// <param name="workflow">Workflow where the state transition should have been found</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state transition in a workflow</param>
        public override void StateTransitionMissing(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, bool required, bool validate)
        {
            if (!MFIdentifier.IsNullOrEmpty(workflow))
            {
                var useMessage = string.Format(TextResources.TransitionMissing, (string)workflow);
                this.FailedItemAction(configuration, transition, TextResources.TypeStateTransition, required, validate, useMessage);
            }
            else
            {
                this.FailedItemAction(configuration, transition, TextResources.TypeStateTransition, required, validate, string.Empty);
            }
        }

        /// <summary>
        /// Store the result that a given state transition was not in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="transition">State transition being checked</param>
        /// <param name="workflow">Workflow where the state transition should have been found</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state transition in a workflow</param>
        public override void StateTransitionNotIn(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, bool required, bool validate)
        {
            string useMessage = null;
            if (MFIdentifier.IsNullOrEmpty(workflow))
            {
                useMessage = TextResources.WorkflowUndefined;
            }
            else
            {
                useMessage = string.Format(TextResources.TransitionNotIn, (string)workflow);
            }

            this.FailedItemAction(configuration, transition, TextResources.TypeStateTransition, required, validate, useMessage);
        }

        /// <summary>
        /// Store the result that a given state transition was not correct in a given workflow.
        /// </summary>
        /// <param name="configuration">Configuration the element was found from</param>
        /// <param name="transition">State transition being checked</param>
        /// <param name="workflow">Workflow where the state transition was not found</param>
        /// <param name="fromState">State from where the state transition should have been found from</param>
        /// <param name="toState">State to where the state transition should have been found to</param>
        /// <param name="required">If the state was required for validity of the configuration</param>
        /// <param name="validate">If moving forward this element should be checked if it has a valid state transition in a workflow</param>
        public override void StateTransitionNotCorrect(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, MFIdentifier fromState, MFIdentifier toState, bool required, bool validate)
        {
            string useMessage;
            // The last branch runs when fromState is empty, whether or not toState is set, so
            // toState can be formatted while empty.
            if (!MFIdentifier.IsNullOrEmpty(fromState) && !MFIdentifier.IsNullOrEmpty(toState))
            {
                useMessage = string.Format(TextResources.TransitionNotCorrectFromTo, (string)fromState, (string)toState);
            }
            else if (!MFIdentifier.IsNullOrEmpty(fromState))
            {
                useMessage = string.Format(TextResources.TransitionNotCorrectFrom, (string)fromState);
            }
            else
            {
                useMessage = string.Format(TextResources.TransitionNotCorrectTo, (string)toState);
            }

            this.FailedItemAction(configuration, transition, TextResources.TypeStateTransition, required, validate, useMessage);
        }

        /// <summary>
        /// Custom failure reporting with non-standard type
        /// </summary>
        /// <param name="configuration">Configuration item the check is done from</param>
        /// <param name="itemType">Type of the vault item checked</param>
        /// <param name="item">Identifier of the item</param>
        /// <param name="message">The message for the failure</param>
        /// <param name="required">If the item was required or not</param>
        public override void ReportCustomFailure(IConfiguration configuration, string itemType, MFIdentifier item, string message, bool? required = null)
        {
            // Custom failures are always recorded, because validate is passed as true.
            this.FailedItemAction(configuration, item, itemType, required, true, message);
        }

        /// <summary>
        /// Custom failure reporting
        /// </summary>
        /// <param name="configuration">Configuration item being checked when the failure occurred</param>
        /// <param name="itemType">Vault item type</param>
        /// <param name="item">The failed item</param>
        /// <param name="message">The message for failure</param>
        /// <param name="required">If the item was required or not</param>
        public override void ReportCustomFailure(IConfiguration configuration, MFMetadataStructureItem itemType, MFIdentifier item, string message, bool? required = null)
        {
            this.FailedItemAction(configuration, item, this.StructureItemName(itemType), required, true, message);
        }

        /// <summary>
        /// The full results object which contains all the Results of the validation
        /// </summary>
        public Results SearchResults { get; set; }

        /// <summary>
        /// Clear the Search Log
        /// </summary>
        public void ClearLog()
        {
            // Replacing the object, rather than clearing its lists, detaches any Results a caller
            // still holds.
            this.SearchResults = new Results();
        }

        /// <summary>
        /// Report an exception that has arisen during configuration.
        /// </summary>
        /// <param name="configuration">Configuration item being checked when the exception occurred</param>
        /// <param name="ex">Reported exception</param>
        public override void ReportException(IConfiguration configuration, Exception ex)
        {
            // When details are reported, the exception is recorded instead of being passed to the
            // base handler, so nothing is rethrown or logged there.
            if (this.ReportExceptionsAsDetails)
            {
                var exMessage = ex.FlattenMessagesAndStacks();
                // The current path serves as the reference, and the type is marked so that
                // GetAsValidationFindings maps this detail to Exception.
                this.ReportCustomFailure(configuration, ValidationExceptionType, (MFIdentifier)this.CurrentPath, exMessage, true);
            }
            else
            {
                base.ReportException(configuration, ex);
            }
        }
    }
}
