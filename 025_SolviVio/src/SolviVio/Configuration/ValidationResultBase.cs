using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Configuration.Resources;
using static SolviVio.Configuration.MFAssociatedPropertyAttribute;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Base class for validation results
    /// </summary>
    public abstract class ValidationResultBase
    {
        /// <summary>
        /// Contains the current scope stack for the validation.
        /// </summary>
        protected List<string> ValidationScopeStack { get; } = new List<string>();

        /// <summary>
        /// Report the item has gone missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="element">The element that is missing</param>
        /// <param name="metadataStructureItem">The item that is missing</param>
        /// <param name="required">True if the element is required for the validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        protected abstract void MissingItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate);
        /// <summary>
        /// Report the item has been found
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="element">The element that is missing</param>
        /// <param name="metadataStructureItem">The item that is missing</param>
        /// <param name="required">True if the element is required for the validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        protected abstract void FoundItemAction(IConfiguration configuration, MFIdentifier element, MFilesAPI.MFMetadataStructureItem metadataStructureItem, bool required, bool validate);

        /// <summary>
        /// Report that a specific object type is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="objtype">The identifier of the missing object type</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ObjTypeMissing(IConfiguration configuration, MFIdentifier objtype, bool required, bool validate)
        {
            // Each Missing report below maps its element kind onto MissingItemAction, so
            // subclasses need handle only that one hook.
            this.MissingItemAction(configuration, objtype, MFMetadataStructureItem.MFMetadataStructureItemObjectType, required, validate);
        }
        /// <summary>
        /// Report that a specific class is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="objclass">The identifier of the missing class</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ClassMissing(IConfiguration configuration, MFIdentifier objclass, bool required, bool validate)
        {
            this.MissingItemAction(configuration, objclass, MFMetadataStructureItem.MFMetadataStructureItemClass, required, validate);
        }
        /// <summary>
        /// Report that a class exists but the object type is wrong
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="objclass">The identifier of the class</param>
        /// <param name="objtype">The identifier of the missing object type</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ClassWrongObjType(IConfiguration configuration, MFIdentifier objclass, MFIdentifier objtype, bool required, bool validate)
        {
            // The object type is cast to string to fill the message placeholder.
            string message = string.Format(SolviVio.Configuration.Resources.TextResources.ClassNotObjType, (string)objtype);
            // The class exists, so this goes to FailedItemAction with a message rather than being
            // reported as missing.
            this.FailedItemAction(configuration, objclass, MFMetadataStructureItem.MFMetadataStructureItemClass, required, validate, message);
        }
        /// <summary>
        /// Report that a specific classgroup is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="classGroup">The identifier of the missing class group</param>
        /// <param name="required">True if the classGroup is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ClassGroupMissing(IConfiguration configuration, MFIdentifier classGroup, bool required, bool validate)
        {
            this.MissingItemAction(configuration, classGroup, MFMetadataStructureItem.MFMetadataStructureItemClassGroup, required, validate);
        }
        /// <summary>
        /// Report that a specific usergroup is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="userGroup">The identifier of the missing class</param>
        /// <param name="required">True if the userGroup is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void UserGroupMissing(IConfiguration configuration, MFIdentifier userGroup, bool required, bool validate)
        {
            this.MissingItemAction(configuration, userGroup, MFMetadataStructureItem.MFMetadataStructureItemUserGroup, required, validate);
        }
        /// <summary>
        /// Report that a specific view is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="view">The identified of the mssing view</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ViewMissing(IConfiguration configuration, MFIdentifier view, bool required, bool validate)
        {
            this.MissingItemAction(configuration, view, MFMetadataStructureItem.MFMetadataStructureItemView, required, validate);
        }
        /// <summary>
        /// Report that a specific property definition is missing.
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The identifier of the property definition which is missing</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void PropertyDefMissing(IConfiguration configuration, MFIdentifier propdef, bool required, bool validate)
        {
            this.MissingItemAction(configuration, propdef, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, required, validate);
        }
        /// <summary>
        /// Report that a property definition exists with the incorrect object type
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The identifier of the property definition which is missing</param>
        /// <param name="objtype">The identifier of the object type</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void PropertyDefWrongObjType(IConfiguration configuration, MFIdentifier propdef, MFIdentifier objtype, bool required, bool validate)
        {
            string message = string.Format(SolviVio.Configuration.Resources.TextResources.PropDefNotObjType, (string)objtype);
            // The property definition exists, so this goes to FailedItemAction with a message
            // rather than being reported as missing.
            this.FailedItemAction(configuration, propdef, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, required, validate, message);
        }
        /// <summary>
        /// Report that a property exists but with the wrong datatype
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The identifier of the property definition which is missing</param>
        /// <param name="datatypes">The datatypes which are expected</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void PropertyDefWrongType(IConfiguration configuration, MFIdentifier propdef, MFDataType[] datatypes, bool required, bool validate)
        {
            // Builds a readable list by stripping the enum prefix, e.g. "MFDatatypeText,
            // MFDatatypeLookup" becomes "Text, Lookup". A null datatypes array throws
            // ArgumentNullException from Select.
            string datatypeNames = string.Join(", ", datatypes.Select(x => x.ToString().Replace("MFDatatype", "")).ToArray());
            string message = string.Format(SolviVio.Configuration.Resources.TextResources.PropDefWrongType, datatypeNames);
            this.FailedItemAction(configuration, propdef, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, required, validate, message);
        }
        /// <summary>
        /// Report that a property exists but with the wrong valuelist
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The identifier of the property definition which is missing</param>
        /// <param name="valuelist">The expected valuelist</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void PropertyDefWrongValueList(IConfiguration configuration, MFIdentifier propdef, MFIdentifier valuelist, bool required, bool validate)
        {
            // valuelist is formatted through its own ToString.
            string message = string.Format(SolviVio.Configuration.Resources.TextResources.PropDefWrongValuelist, valuelist);
            this.FailedItemAction(configuration, propdef, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, required, validate, message);
        }
        /// <summary>
        /// Report that a property is supposed to be associated with a class but the metadata isn't correct
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The propdef which is expected to be associated with a class</param>
        /// <param name="classobj">The class (must be a class type) which it should be associated with</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        /// <param name="valueRequired">Whether values are required or not</param>
        public virtual void PropertyAssociationFailure(IConfiguration configuration, MFIdentifier propdef, MFIdentifier classobj, MFAssociatedPropertyAttribute.RequiredState valueRequired, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a property is supposed to be associated with a class but no association exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The propdef which is expected to be associated with a class</param>
        /// <param name="classobj">The class (must be a class type) which it should be associated with</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        /// <param name="valueRequired">Whether values are required or not</param>
        public virtual void PropertyAssociationNotFound(IConfiguration configuration, MFIdentifier propdef, MFIdentifier classobj, MFAssociatedPropertyAttribute.RequiredState valueRequired, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a workflow is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="workflow">Identifier of the missing workflow</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void WorkflowMissing(IConfiguration configuration, MFIdentifier workflow, bool required, bool validate)
        {
            // Workflows are reported through the missing-item hook like other top-level elements;
            // the expected parent is not passed on.
            this.MissingItemAction(configuration, workflow, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, required, validate);
        }
        /// <summary>
        /// Report that a state is missing within a workflow
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="state">Identifier of the missing state</param>
        /// <param name="workflow">Identifier of the workflow</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateMissing(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
            // The workflow argument is not forwarded; the hook receives only the state.
            this.MissingItemAction(configuration, state, MFMetadataStructureItem.MFMetadataStructureItemState, required, validate);
        }
        /// <summary>
        /// Report that a state is not within a specific workflow.
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="state">Identifier of the state</param>
        /// <param name="workflow">Identifier of the missing workflow</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateNotIn(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
            // A state outside the given workflow is reported through the same missing-item hook as
            // an absent state.
            this.MissingItemAction(configuration, state, MFMetadataStructureItem.MFMetadataStructureItemState, required, validate);
        }
        /// <summary>
        /// Report that a state transition is missing within a workflow
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="transition">Identifier of the missing state transition</param>
        /// <param name="workflow">Identifier of the missing workflow</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateTransitionMissing(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, bool required, bool validate)
        {
            this.MissingItemAction(configuration, transition, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, required, validate);
        }
        /// <summary>
        /// Report that a state transition is not within a specific workflow
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="transition">Identifier of the state transition</param>
        /// <param name="workflow">Identifier of the workflow it is expected to be associated with</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateTransitionNotIn(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, bool required, bool validate)
        {
            // A transition in the wrong workflow goes through the missing-item hook.
            this.MissingItemAction(configuration, transition, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, required, validate);
        }
        /// <summary>
        /// Report that a state transition is incorrectly described
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="transition">Identifier of the state transition</param>
        /// <param name="workflow">Identifier of the workflow it is expected to be associated with</param>
        /// <param name="fromState">The identifier of the state that the transition is expected to come from</param>
        /// <param name="toState">The identifier of the state that the transition is expected to go to</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateTransitionNotCorrect(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, MFIdentifier fromState, MFIdentifier toState, bool required, bool validate)
        {
            // The expected from and to states are not forwarded to the hook.
            this.MissingItemAction(configuration, transition, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, required, validate);
        }
        /// <summary>
        /// Report that a value list is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="valuelist">Identifier of the missing value list</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        /// <param name="messageCanBeNull">Additional text to be shown, which will describe what element requires the value list.</param>
        public virtual void ValueListMissing(IConfiguration configuration, MFIdentifier valuelist, bool required, bool validate, string messageCanBeNull = null)
        {
            // Null and empty text both count as no context. Only text with length above zero picks
            // the failure branch that names the requiring element.
            if (messageCanBeNull != null && messageCanBeNull.Length > 0)
            {
                string message = string.Format(SolviVio.Configuration.Resources.TextResources.ValuelistOfItemMissing, messageCanBeNull);
                this.FailedItemAction(configuration, valuelist, MFMetadataStructureItem.MFMetadataStructureItemValueList, required, validate, message);
            }
            else
            {
                // Without context the plain missing-item report is used.
                this.MissingItemAction(configuration, valuelist, MFMetadataStructureItem.MFMetadataStructureItemValueList, required, validate);
            }
        }

        /// <summary>
        /// Report that a value list item exists but has not been allocated to a value list
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="item">The item with the unnecessary value list item</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ValueListItemNeedList(IConfiguration configuration, MFIdentifier item, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a value list item is missing within a value list
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="item">Identifier of the missing value list item</param>
        /// <param name="valuelist">Identifier of the missing value list</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ValueListItemMissing(IConfiguration configuration, MFIdentifier item, MFIdentifier valuelist, bool required, bool validate)
        {
            // The value list argument is not forwarded; the hook receives only the item.
            this.MissingItemAction(configuration, item, MFMetadataStructureItem.MFMetadataStructureItemValueListItem, required, validate);
        }
        /// <summary>
        /// Report that a value list item is not within a specific value list
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="valueList">Identifier of the valueList</param>
        /// <param name="valueListItem">Identifier of the value list item</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ValueListItemNotIn(IConfiguration configuration, MFIdentifier valueListItem, MFIdentifier valueList, bool required, bool validate)
        {
            // An item outside the given list is reported through the same missing-item hook as an
            // absent item.
            this.MissingItemAction(configuration, valueListItem, MFMetadataStructureItem.MFMetadataStructureItemValueListItem, required, validate);
        }
        /// <summary>
        /// Report that a named access control list is missing
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="nacl">Identifier of the missing named ACL</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void NamedACLMissing(IConfiguration configuration, MFIdentifier nacl, bool required, bool validate)
        {
            this.MissingItemAction(configuration, nacl, MFMetadataStructureItem.MFMetadataStructureItemNamedACL, required, validate);
        }

        /// <summary>
        /// The default does nothing; an empty value is only reported if a subclass overrides this.
        /// </summary>
        public virtual void EmptyValue(IConfiguration configuration, MFMetadataStructureItem metadataStructureItem, MFIdentifier identifier, bool required, bool validate, string message)
        {
        }
        /// <summary>
        /// Same as above, with the parent element for nested references.
        /// </summary>
        public virtual void EmptyValue(IConfiguration configuration, MFMetadataStructureItem metadataStructureItem, MFIdentifier identifier, MFIdentifier parentIdentifier, bool required, bool validate, string message)
        {
        }
        /// <summary>
        /// No-op by default. keyName is a plain string because the value has no metadata
        /// identifier.
        /// </summary>
        public virtual void MissingValue(IConfiguration configuration, string keyName, bool required, bool validate, string message)
        {
        }
        /// <summary>
        /// Add this item to the list of items that are referenced by others
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="identifier">The identifier of the object to be marked.</param>
        public virtual void MarkObjectRef(IConfiguration configuration, MFIdentifier identifier)
        {
        }

        /// <summary>
        /// Report that an object type exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="objtype">The identified of the object type</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ObjTypeFound(IConfiguration configuration, MFIdentifier objtype, bool required, bool validate)
        {
            // Each Found report below maps its element kind onto FoundItemAction.
            this.FoundItemAction(configuration, objtype, MFMetadataStructureItem.MFMetadataStructureItemObjectType, required, validate);
        }
        /// <summary>
        /// Report that a class exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="objclass">The identifier of the class which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ClassFound(IConfiguration configuration, MFIdentifier objclass, bool required, bool validate)
        {
            // FoundItemAction is abstract, so every subclass receives these reports.
            FoundItemAction(configuration, objclass, MFMetadataStructureItem.MFMetadataStructureItemClass, required, validate);
        }
        /// <summary>
        /// Report that a class group exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="classGroup">The identifier of the class group which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ClassGroupFound(IConfiguration configuration, MFIdentifier classGroup, bool required, bool validate)
        {
            FoundItemAction(configuration, classGroup, MFMetadataStructureItem.MFMetadataStructureItemClassGroup, required, validate);
        }
        /// <summary>
        /// Report that a user group exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="userGroup">The identifier of the user group which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void UserGroupFound(IConfiguration configuration, MFIdentifier userGroup, bool required, bool validate)
        {
            FoundItemAction(configuration, userGroup, MFMetadataStructureItem.MFMetadataStructureItemUserGroup, required, validate);
        }
        /// <summary>
        /// Report that a view exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="view">The identifier of the view which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ViewFound(IConfiguration configuration, MFIdentifier view, bool required, bool validate)
        {
            FoundItemAction(configuration, view, MFMetadataStructureItem.MFMetadataStructureItemView, required, validate);
        }
        /// <summary>
        /// Report that a property def exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="propdef">The identifier of the property definition which exists.</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void PropertyDefFound(IConfiguration configuration, MFIdentifier propdef, bool required, bool validate)
        {
            FoundItemAction(configuration, propdef, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, required, validate);
        }
        /// <summary>
        /// Report that a workflow exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="workflow">Identifier of the workflow which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void WorkflowFound(IConfiguration configuration, MFIdentifier workflow, bool required, bool validate)
        {
            // The state and transition Found reports after this are no-ops and never reach
            // FoundItemAction.
            FoundItemAction(configuration, workflow, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, required, validate);
        }
        /// <summary>
        /// Report that a state exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="state">Identifier of the state which exists</param>
        /// <param name="workflow">Identifier of the workflow the state exists within</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateFound(IConfiguration configuration, MFIdentifier state, MFIdentifier workflow, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a state transition exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="transition">Identifier of the state transition which exists</param>
        /// <param name="workflow">Identifier of the workflow the state transition exists within</param>
        /// <param name="fromState">Identifier of the state the transition comes from</param>
        /// <param name="toState">Identifier of the state the transition goes to</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void StateTransitionFound(IConfiguration configuration, MFIdentifier transition, MFIdentifier workflow, MFIdentifier fromState, MFIdentifier toState, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a value list exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="valuelist">Identifier of the valuelist which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ValueListFound(IConfiguration configuration, MFIdentifier valuelist, bool required, bool validate)
        {
            // Value list items are not forwarded; ValueListItemFound below does nothing by
            // default.
            this.FoundItemAction(configuration, valuelist, MFMetadataStructureItem.MFMetadataStructureItemValueList, required, validate);
        }
        /// <summary>
        /// Report that a value list item exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="item">Identifier of the valuelistitem which exists</param>
        /// <param name="valuelist">Identifier of the valuelist the item exists within</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void ValueListItemFound(IConfiguration configuration, MFIdentifier item, MFIdentifier valuelist, bool required, bool validate)
        {
        }
        /// <summary>
        /// Report that a named acl exists
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="nacl">Identifier of the namedacl which exists</param>
        /// <param name="required">True if the objtype is required for validation to succeed</param>
        /// <param name="validate">True if the element should be validated, false if the validation of it should be skipped (but not any underlying items).</param>
        public virtual void NamedACLFound(IConfiguration configuration, MFIdentifier nacl, bool required, bool validate)
        {
            // Custom failures after this are ignored unless a subclass overrides them.
            this.FoundItemAction(configuration, nacl, MFMetadataStructureItem.MFMetadataStructureItemNamedACL, required, validate);
        }

        /// <summary>
        /// Report a custom failure.
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="itemType">Type of item which failed, e.g. "CommandItem"</param>
        /// <param name="item">String identifier for the item which failed.</param>
        /// <param name="message">Message to show.</param>
        /// <param name="required">TRUE if the item was required.</param>
        public virtual void ReportCustomFailure(IConfiguration configuration, string itemType, MFIdentifier item, string message, bool? required = null)
        {
        }
        /// <summary>
        /// Report a custom failure.
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="itemType">Type of item which failed.</param>
        /// <param name="item">String identifier for the item which failed.</param>
        /// <param name="message">Message to show.</param>
        /// <param name="required">TRUE if the item was required.</param>
        public virtual void ReportCustomFailure(IConfiguration configuration, MFMetadataStructureItem itemType, MFIdentifier item, string message, bool? required = null)
        {
        }
        /// <summary>
        /// Reports the error. Default implementation is to throw an exception.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="error"></param>
        protected virtual void ReportError(IConfiguration configuration, string error)
        {
            // Throwing by default stops validation at the first error; a subclass that collects
            // errors must override this.
            throw new Exception(error);
        }
        /// <summary>
        /// Report that something has failed
        /// </summary>
        protected virtual void FailedItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate, string message)
        {
        }
        /// <summary>
        /// Updates the current path to the configuration.
        /// </summary>
        /// <param name="name">Name of the scope entry to add to the current path.</param>
        public void EnterScope(string name)
        {
            // Each EnterScope must be paired with ExitScope, or later paths and exception reports
            // name the wrong member.
            this.ValidationScopeStack.Add(name);
        }
        /// <summary>
        /// Removes one level from the current validation path.
        /// </summary>
        public void ExitScope()
        {
            // Calling this with no scope entered throws ArgumentOutOfRangeException.
            this.ValidationScopeStack.RemoveAt(this.ValidationScopeStack.Count - 1);
        }
        /// <summary>
        /// Returns the current path of configuration items.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                // For example, scopes "Settings" then "Items" give "Settings/Items". No scope
                // gives an empty string.
                return string.Join("/", this.ValidationScopeStack);
            }
        }
        /// <summary>
        /// Report an exception
        /// </summary>
        /// <param name="configuration">Configuration being validated</param>
        /// <param name="ex">Exception to report.</param>
        /// <exception cref="InvalidOperationException">The validation process failed due to processing <paramref name="ex"/>.</exception>
        public virtual void ReportException(IConfiguration configuration, Exception ex)
        {
            // Used when the exception happens before any scope is entered.
            string member = "Configuration";
            if (this.ValidationScopeStack.Count > 0)
            {
                // Only the innermost scope name is reported, not the full path.
                member = this.ValidationScopeStack[this.ValidationScopeStack.Count - 1];
            }
            // Always throws, wrapping ex as the inner exception, so validation stops unless a
            // subclass overrides this.
            throw new InvalidOperationException(string.Format(TextResources.ProcessingMemberFailedException, member), ex);

        }
    }
}
