using SolviVio.Configuration;
using MFilesAPI;
using System;
using System.Collections;
using System.Linq;

namespace SolviVio.Common
{
    /// <summary>
    /// Allows property values to be easily constructed using a fluent API.
    /// </summary>
    public class MFPropertyValuesBuilder
    {
        /// <summary>
        /// The attached vault.
        /// </summary>
        public MFilesAPI.Vault Vault { get; private set; }

        /// <summary>
        /// The values.
        /// </summary>
        public MFilesAPI.PropertyValues Values { get; private set; }

        /// <summary>
        /// Human-readable output for debugging.
        /// </summary>
        public string HumanReadable => Values.ToStringEx();

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Create an instance using the provided vault and no initial values.
        /// </summary>
        /// <param name="vault">The vault to use for resolving property IDs.</param>
        public MFPropertyValuesBuilder(MFilesAPI.Vault vault) : this(vault, null) { }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Create an instance using the provided vault and initial values.
        /// </summary>
        /// <param name="vault">The vault to use for resolving property IDs.</param>
        /// <param name="values">The initial values.</param>
        public MFPropertyValuesBuilder(MFilesAPI.Vault vault, MFilesAPI.PropertyValues values)
        {
            // Validate the vault.
            if (null == vault)
                throw new ArgumentNullException("vault");

            // Retain references/values.
            Vault = vault;
            // The incoming values are cloned, so later Add, Remove and Set calls never change the
            // caller's collection; passing null starts from an empty set.
            if (null != values)
                Values = values.Clone();
            else
                Values = new PropertyValuesClass();
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Adds a property value.
        /// </summary>
        /// <param name="prop">The property.</param>
        /// <param name="dataType">The property's data type; or <see cref="MFDataType.MFDatatypeUninitialized">MFDataType.MFDatatypeUninitialized</see>.</param>
        /// <param name="value">The raw value.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder Add(MFIdentifier prop, MFDataType dataType, object value)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

            // Determine the data type.
            if (MFDataType.MFDatatypeUninitialized == dataType)
                dataType = Vault.PropertyDefOperations.GetPropertyDef(propID).DataType;

            // Set the value.
            Values.SetProperty(propID, dataType, value);

            // Return self.
            return this;
        }

        /// <summary>
        /// Adds a property value.
        /// </summary>
        /// <param name="prop">The property.</param>
        /// <param name="dataType">The property's data type; or <see cref="MFDataType.MFDatatypeUninitialized">MFDataType.MFDatatypeUninitialized</see>.</param>
        /// <param name="value">The raw value.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder Add(object prop, MFDataType dataType, object value)
        {
            // Resolve the property.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Converting the loose reference here funnels every obsolete overload into the
            // MFIdentifier path, so resolution and data type lookup happen in one place.
            return Add(propID, dataType, value);
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Adds a pre-created <see cref="PropertyValue"/>.
        /// </summary>
        /// <param name="propVal">The property value to add/replace (by ID).</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder Add(PropertyValue propVal)
        {
            // Create the property value.
            Values.SetProperty(propVal);

            // Return self.
            return this;
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Adds a property with an existing <see cref="TypedValue"/>.
        /// </summary>
        /// <param name="prop">The property.</param>
        /// <param name="value">The value.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder Add(MFIdentifier prop, TypedValue value)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

            // Create the property value.
            Values.SetProperty(propID, value);

            // Return self.
            return this;
        }

        /// <summary>
        /// Adds a property with an existing <see cref="TypedValue"/>.
        /// </summary>
        /// <param name="prop">The property.</param>
        /// <param name="value">The value.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder Add(object prop, TypedValue value)
        {
            // Resolve the property.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // As with the other obsolete overloads, only the property reference is converted; the
            // TypedValue is passed through unchanged.
            return Add(propID, value);
        }
        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Copies property values from the specified object.
        /// </summary>
        /// <param name="propVals">Property values from which to copy.</param>
        /// <param name="props">The specific properties to copy.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder CopyFrom(PropertyValues propVals, params MFIdentifier[] props)
        {
            // Copy each property specified.
            foreach (var prop in props)
            {
                // Resolve the property value.
                var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

                // Attempt to get the property value in the provided collection.
                PropertyValue pv = propVals.GetProperty(propID);
                // A property missing from the source is skipped rather than cleared, so any value
                // already in the builder for that ID stays as it was.
                if (null != pv)
                    Values.SetProperty(pv); // Set it into the new collection.
            }

            // Return self.
            return this;
        }

        /// <summary>
        /// Copies property values from the specified object.
        /// </summary>
        /// <param name="propVals">Property values from which to copy.</param>
        /// <param name="props">The specific properties to copy.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder CopyFrom(PropertyValues propVals, params object[] props)
        {
            // One argument that is itself a collection is unwrapped, so CopyFrom(pv, list) copies
            // every listed property rather than treating the list as one reference.
            var identifiers = ObjectReferencesToMFIdentifiers(typeof(PropertyDef), props);
            // The array is typed as MFIdentifier[], so this call binds to the non-obsolete
            // overload instead of recursing into itself.
            return CopyFrom(propVals, identifiers);
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Resolves loosely-typed references into identifiers.
        /// </summary>
        /// <param name="type">The type of the referenced items.</param>
        /// <param name="refs">The references; or a single collection of references.</param>
        /// <returns>The resolved identifiers.</returns>
        [Obsolete("Only used to aid other obsolete methods.")]
        private MFIdentifier[] ObjectReferencesToMFIdentifiers(Type type, object[] refs)
        {
            // Unwrap a single collection passed as the only reference.
            if (refs.Length == 1 && refs[0] is IEnumerable && !(refs[0] is string))
                refs = ((IEnumerable)refs[0]).Cast<object>().ToArray();

            // Resolve each reference.
            var identifiers = new MFIdentifier[refs.Length];
            // Resolution runs in order and any unresolvable reference throws here, before anything
            // is copied.
            for (int i = 0; i < refs.Length; i++)
                identifiers[i] = Vault.ResolveID(type, refs[i]);

            // Returns an empty array for no references, in which case the callers copy nothing.
            return identifiers;
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Copies property values from the specified object.
        /// </summary>
        /// <param name="objVerEx">The object from which to copy values.</param>
        /// <param name="props">The specific properties to copy.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder CopyFrom(ObjVerEx objVerEx, params MFIdentifier[] props)
        {
            // Copies from the object's current property set; properties it lacks are skipped as in
            // the PropertyValues overload.
            return CopyFrom(objVerEx.Properties, props);
        }

        /// <summary>
        /// Copies property values from the specified object.
        /// </summary>
        /// <param name="objVerEx">The object from which to copy values.</param>
        /// <param name="props">The specific properties to copy.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder CopyFrom(ObjVerEx objVerEx, params object[] props)
        {
            // The single-collection unwrapping applies here as well, with identifiers resolved
            // against this builder's vault.
            var identifiers = ObjectReferencesToMFIdentifiers(typeof(PropertyDef), props);
            // Uses the PropertyValues overload directly, so the same skip-if-missing rule applies.
            return CopyFrom(objVerEx.Properties, identifiers);
        }

        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Removes a property from the value set.
        /// </summary>
        /// <param name="prop">The property to remove.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder Remove(MFIdentifier prop)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

            // Remove it.
            Values.RemoveProperty(propID);

            // Return self.
            return this;
        }

        /// <summary>
        /// Removes a property from the value set.
        /// </summary>
        /// <param name="prop">The property to remove.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder Remove(object prop)
        {
            // Resolve the property.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Removing a property that is not present is passed straight to RemoveProperty; this
            // method adds no check of its own.
            return Remove(propID);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Adds a lookup.
        /// </summary>
        /// <param name="prop">The property we are setting.</param>
        /// <param name="item">The lookup object.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder AddLookup(MFIdentifier prop, MFIdentifier item)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

            // Resolve the item.
            var objID = Vault.ResolveItem(item).ID;

            // Add the lookup.
            Values.AddLookup(propID, objID, -1);
            // A version of -1 makes the lookup refer to the latest version of the item rather than
            // a fixed one.
            return this;
        }

        /// <summary>
        /// Adds a lookup.
        /// </summary>
        /// <param name="prop">The property we are setting.</param>
        /// <param name="item">The lookup object.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder AddLookup(object prop, object item)
        {
            // The property and the item are resolved separately, and the item's reference type is
            // left for ResolveItem to determine.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Only the item's ID is kept, so whatever version the loose reference named plays no
            // part in the lookup.
            MFIdentifier itemID = Vault.ResolveItem(item).ID;
            // Binds to the MFIdentifier overload because both arguments are now MFIdentifier.
            return AddLookup(propID, itemID);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Adds a lookup to a specific object version.
        /// </summary>
        /// <param name="prop">The property we are setting.</param>
        /// <param name="item">The lookup object version.</param>
        /// <param name="exactVersion">Whether the lookup should point at the exact version.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder AddLookup(MFIdentifier prop, ObjVer item, bool exactVersion = false)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;

            // Add the lookup.
            Values.AddLookup(propID, item, exactVersion);
            // When exactVersion is false the version held in item is not meant to pin the lookup;
            // AddLookup receives the flag and decides.
            return this;
        }

        /// <summary>
        /// Adds a lookup to a specific object version.
        /// </summary>
        /// <param name="prop">The property we are setting.</param>
        /// <param name="item">The lookup object version.</param>
        /// <param name="exactVersion">Whether the lookup should point at the exact version.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder AddLookup(object prop, ObjVer item, bool exactVersion = false)
        {
            // The ObjVer is passed through untouched; only the property reference is converted.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // The optional exactVersion value is forwarded explicitly so the default is not
            // applied a second time.
            return AddLookup(propID, item, exactVersion);
        }

        //-------------------------------------------------------------------------
        // SETTERS
        //-------------------------------------------------------------------------

        /// <summary>
        /// Sets (updates) a lookup.
        /// </summary>
        /// <remarks>This method can be used when adding a property for an existing object. Unlike AddLookup,
        /// it overwrites any existing value of the property.
        /// </remarks>
        /// <param name="prop">The property we are setting.</param>
        /// <param name="item">The ID of the lookup object.</param>
        /// <param name="version">The version of the lookup object; or -1 for the latest.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder SetLookup(MFIdentifier prop, int item, int version = -1)
        {
            // A version of -1 is the default and means the latest version, matching the convention
            // used in AddLookup.
            var value = new LookupClass()
            {
                Item = item,
                Version = version
            };

            // Passing Uninitialized makes Add read the data type from the property definition,
            // which costs one extra vault call per use.
            Add(prop: prop, dataType: MFDataType.MFDatatypeUninitialized, value: value);
            return this;
        }

        /// <summary>
        /// Converts only the property reference; item and version are already plain integers.
        /// </summary>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetLookup(object prop, int item, int version = -1)
        {
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Binds to the int overload, so item and version are passed through unchanged.
            return SetLookup(propID, item, version);
        }

        /// <summary>
        /// When exactVersion is false the ObjVer's version is dropped and -1 is used, so the lookup
        /// follows the latest version.
        /// </summary>
        public MFPropertyValuesBuilder SetLookup(MFIdentifier prop, ObjVer item, bool exactVersion = false)
          => SetLookup(prop, item.ID, exactVersion ? item.Version : -1);

        /// <summary>
        /// The ObjVer and the flag are forwarded unchanged to the MFIdentifier overload.
        /// </summary>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetLookup(object prop, ObjVer item, bool exactVersion = false)
        {
            // Resolved against PropertyDef; the item needs no resolution because an ObjVer already
            // holds the ID.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            return SetLookup(propID, item, exactVersion);
        }

        /// <summary>
        /// The item is resolved to its ID only, so the lookup always targets the latest version.
        /// </summary>
        public MFPropertyValuesBuilder SetLookup(MFIdentifier prop, MFIdentifier item)
        {
            // An item that cannot be resolved throws here, before the property is touched.
            var itemId = Vault.ResolveItem(item).ID;
            // Binds to the int overload with the default version of -1.
            return SetLookup(prop, itemId);
        }

        /// <summary>
        /// Both references are converted here before any property value changes.
        /// </summary>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetLookup(object prop, object item)
        {
            // Resolved against PropertyDef like the other property arguments.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Only the resolved item's ID is kept, as in AddLookup.
            MFIdentifier itemID = Vault.ResolveItem(item).ID;
            // Both arguments are MFIdentifier now, so this goes to the non-obsolete overload.
            return SetLookup(propID, itemID);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Removes a lookup.
        /// </summary>
        /// <param name="prop">The property we are removing from.</param>
        /// <param name="item">The lookup object.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder RemoveLookup(MFIdentifier prop, MFIdentifier item)
        {
            // Resolve the property value.
            var propID = prop.Resolve(Vault, typeof(PropertyDef)).ID;
            // The item is resolved before any removal, so a bad reference leaves the values
            // unchanged.
            var objId = Vault.ResolveItem(item).ID;

            // Remove the lookup.
            Values.RemoveLookup(propID, objId);
            // Only the entry for this item is removed; other items in the same property stay.
            return this;
        }

        /// <summary>
        /// Removes a lookup.
        /// </summary>
        /// <param name="prop">The property we are removing from.</param>
        /// <param name="item">The lookup object.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder RemoveLookup(object prop, object item)
        {
            // The property reference is converted the same way as in the other obsolete overloads.
            MFIdentifier propID = Vault.ResolveID(typeof(PropertyDef), prop);
            // Only the item's ID is used when matching the lookup to remove.
            MFIdentifier itemID = Vault.ResolveItem(item).ID;
            // Calls the MFIdentifier overload, which resolves both arguments again.
            return RemoveLookup(propID, itemID);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Sets the title property, and optionally the name property of the given class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="forClass">The object class whose name property is also set; or null.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder SetTitle(string title, MFIdentifier forClass = null)
        {
            // Set the title.
            Values.SetProperty(
                  (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle
                , MFDataType.MFDatatypeText
                , title
            );

            // Set the class's name property too, if it has one.
            if (null != forClass)
            {
                // A class with no name property reports 0, and that is why the name is written
                // only when the value is non-zero.
                var classID = Vault.ResolveID(typeof(ObjectClass), forClass);
                // This costs one vault call to read the class definition whenever forClass is
                // given.
                var objectClass = Vault.ClassOperations.GetObjectClass(classID);
                // The name property's own data type is read rather than assumed to be text, so the
                // title is set with the type that property actually has.
                if (0 != objectClass.NamePropertyDef)
                {
                    // This reads the name property's definition to get its data type.
                    var namePropertyDef = Vault.PropertyDefOperations.GetPropertyDef(objectClass.NamePropertyDef);
                    // If the name property is the title property, this writes to the same ID again
                    // with its own data type.
                    Values.SetProperty(objectClass.NamePropertyDef, namePropertyDef.DataType, title);
                }
            }

            // The title itself is always set, even when the class has no name property.
            return this;
        }

        /// <summary>
        /// Sets the title property, and optionally the name property of the given class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="forClass">The object class whose name property is also set; or null.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetTitle(string title, object forClass)
        {
            // A loose class reference is resolved first; null stays null, so only the title is
            // set.
            if (null != forClass)
                forClass = (MFIdentifier)Vault.ResolveID(typeof(ObjectClass), forClass);
            // The cast with as gives null when forClass is null, and that selects the title-only
            // path.
            return SetTitle(title, forClass as MFIdentifier);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Sets the ClassIdentifier property.
        /// </summary>
        /// <param name="value">The object class.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder SetClass(MFIdentifier value)
        {
            // The class is resolved against ObjectClass, so only a class reference or ID can be
            // passed.
            var classId = value.Resolve(Vault, typeof(ObjectClass)).ID;

            // The class ID is stored as a lookup value on the built-in class property, replacing
            // any class already present.
            Values.SetProperty(
                  (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass
                , MFDataType.MFDatatypeLookup
                , classId
            );

            // Only the class property is set; the name property and workflow are not changed to
            // match the class.
            return this;
        }

        /// <summary>
        /// Sets the ClassIdentifier property.
        /// </summary>
        /// <param name="value">The object class.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetClass(object value)
        {
            // The reference is resolved against ObjectClass before the class is set.
            MFIdentifier classID = Vault.ResolveID(typeof(ObjectClass), value);
            // Binds to the MFIdentifier overload.
            return SetClass(classID);
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Sets the SinglefileDocument property
        /// </summary>
        /// <param name="sfd">The object is single file document.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder SetSFD(bool sfd)
        {
            // This only writes the flag; it does not check whether the files actually number
            // exactly one.
            Values.SetProperty(
                  (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject
                , MFDataType.MFDatatypeBoolean
                , sfd
            );

            // Returns the builder so calls can be chained.
            return this;
        }

        //-------------------------------------------------------------------------

        /// <summary>
        /// Sets the WorkflowState property.
        /// </summary>
        /// <param name="workflow">The workflow.</param>
        /// <param name="state">The workflow state.</param>
        /// <returns>Self.</returns>
        public MFPropertyValuesBuilder SetWorkflowState(MFIdentifier workflow = null, MFIdentifier state = null)
        {
            // At least one of the two is required, because each missing value is worked out from
            // the other.
            if ((null == workflow) && (null == state))
                throw new ArgumentException(SolviVio.Resources.TextResources.BothArgsNull);

            // -1 marks a value not yet known; both are replaced before use, because one is always
            // resolved and the other is derived.
            int workflowID = -1;
            int stateID = -1;

            // Resolve IDs given
            if (null != state)
                stateID = state.Resolve(Vault, typeof(State)).ID;
            // Both given values are resolved before either is derived, so the derivation below
            // always sees a real ID.
            if (null != workflow)
                workflowID = workflow.Resolve(Vault, typeof(Workflow)).ID;

            // If not given, resolve.
            if(null == state)
                stateID = MFUtils.GetFirstWorkflowState(Vault, workflowID);
            // The workflow is derived from the state; when both are given, nothing checks that the
            // state belongs to that workflow.
            if (null == workflow)
                workflowID = MFUtils.GetWorkflowIDByState(Vault, stateID);

            // Set them into the property values
            Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflowID);
            // These go through the obsolete object overload of Add, which resolves the built-in
            // IDs by number.
            Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, stateID);

            // Return
            return this;
        }

        /// <summary>
        /// Sets the WorkflowState property.
        /// </summary>
        /// <param name="workflow">The workflow.</param>
        /// <param name="state">The workflow state.</param>
        /// <returns>Self.</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public MFPropertyValuesBuilder SetWorkflowState(object workflow = null, object state = null)
        {
            // Unset references stay null, so SetWorkflowState applies the same derivation rule as
            // the typed overload.
            MFIdentifier workflowID = null;
            // A null here means the state is derived from the workflow.
            MFIdentifier stateID = null;

            // Resolve the references given.
            if (null != workflow)
                workflowID = Vault.ResolveID(typeof(Workflow), workflow);
            // The state is resolved only when given, so a single null argument still reaches the
            // derivation.
            if (null != state)
                stateID = Vault.ResolveID(typeof(State), state);

            // If both arguments are null, the typed overload throws ArgumentException.
            return SetWorkflowState(workflowID, stateID);
        }


        //---------------------------------------------------------------------------------------

        /// <summary>
        /// Removes the system-maintained properties that should not be carried over to a new object
        /// (creation and modification details, sizes on server, state entered and object changed).
        /// </summary>
        public void RemoveSystemProperties()
        {
            // Remove each of the system properties.
            foreach (var id in new[]
            {
                  MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefSizeOnServerThisVersion
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefSizeOnServerAllVersions
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefStateEntered
                , MFBuiltInPropertyDef.MFBuiltInPropertyDefObjectChanged
            })
                Remove((int)id);
        }
        //---------------------------------------------------------------------------------------
    }
}
