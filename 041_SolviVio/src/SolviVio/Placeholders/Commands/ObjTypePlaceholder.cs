using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Commands;
using SolviVio.Placeholders.Issues;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// Expands an object type level: as a VAF level it outputs the type names of the incoming
    /// objects, otherwise it outputs the lookup values of the incoming objects whose property
    /// definitions point at the named object type.
    /// </summary>
    public class ObjTypePlaceholder : PlaceholderCommandHandler, IObjTypeCommandHandler
    {
        protected MFIdentifier ObjTypeRef = null;
        public ObjType ObjType { get; protected set; } = null;

        /// <summary>
        /// A VAF level yields text, and a real object type yields objects. A value-list-only type
        /// yields value list items, and an unresolved type cannot be expanded further.
        /// </summary>
        public override ExpansionContextType ContextType => Level == null ? ExpansionContextType.Unexpandable :
            (Level.LevelType == PlaceholderLevelType.Vaf) ? ExpansionContextType.Text :
            ObjType == null ? ExpansionContextType.Unexpandable :
            ObjType.RealObjectType ? ExpansionContextType.Object : ExpansionContextType.ValueListItem;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple, PlaceholderLevelType.Vaf };


        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Outputting a VAF-generated value?
            if (Level.LevelType == PlaceholderLevelType.Vaf)
            {
                var result = new TextContext();
                // Only object contexts are accepted, so the cast is expected to succeed. Each
                // object's type ID is used as a value list ID to read its singular name.
                foreach (var o in context as ObjectContext)
                {
                    var vl = Vault.ValueListOperations.GetValueList(o.Type);
                    // Types the user may not see are dropped silently instead of failing the whole
                    // expansion.
                    if (!ObjTypeVisibleToUser(vl))
                        continue;

                    result.Add(vl.NameSingular);
                }
                return new ExpandedLevel(Level, context, result);
            }

            // No value list or no objects in context => just return no values as per spec.
            if (ObjType == null || !ObjTypeVisibleToUser(ObjType))
                return new ExpandedLevel(Level, context, ExpansionContext.None);

            IExpansionContext outContext = null;
            ObjectContext objOut = null;
            ValueListItemContext vliOut = null;
            // The branch matches ContextType, so the output container always agrees with the
            // advertised context type.
            if (this.ContextType == ExpansionContextType.Object)
            {
                outContext = objOut = new ObjectContext();
            }
            else
            {
                outContext = vliOut = new ValueListItemContext();
            }

            // Prepare an map of property definitions by vault and obj type.
            // An object type with no value-list-based property definitions has no index entry,
            // because the index only creates entries for types that have at least one.
            List<PropertyDef> objTypePropDefs = null;
            lock (indexLock)
            {
                IndexPropertyDefsByObjType();
                if (propDefIdsByVaultGuidAndObjTypeId.TryGetValue(Vault.GetGUID(), out var vaultPropDefs))
                    vaultPropDefs.TryGetValue(ObjType.ID, out objTypePropDefs);
            }
            if (objTypePropDefs == null)
                return new ExpandedLevel(Level, context, ExpansionContext.None);

            // For each expanded object..
            foreach (var expandedObject in cache.Resolve(context as ObjectContext, Settings.UserSession, true))
            {
                // Get each valid property value that is based on a value list.
                foreach (PropertyValue pv in expandedObject.Properties)
                {
                    // Empty lookups would add nothing but would still reach the
                    // property-definition search, so they are skipped first.
                    if (pv.Value.IsNULL())
                        continue;

                    if (pv.Value.DataType != MFDataType.MFDatatypeMultiSelectLookup
                     && pv.Value.DataType != MFDataType.MFDatatypeLookup)
                        continue;

                    // Only properties whose definition is based on this object type's value list
                    // pass. Lookups to other lists on the same object are ignored.
                    var pd = objTypePropDefs.FirstOrDefault(pd2 => pv.PropertyDef == pd2.ID);
                    if (pd == null || !PropertyVisibleToUser(pd))
                        continue;

                    if (objOut != null)
                        objOut.AddFromTypedValue(this.Vault, pv.TypedValue);
                    else
                        vliOut.Add(pv.TypedValue);
                }
            }

            return new ExpandedLevel(Level, context, outContext);
        }

        public override IEnumerable<MFIdentifier> GetResolvedStructureReferences()
        {
            // Only a resolved reference is reported, so an unknown parameter never appears as a
            // structure dependency.
            if (ObjTypeRef != null && ObjTypeRef.IsResolved)
                yield return ObjTypeRef;

            yield break;
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            var ret = new List<PlaceholderTemplateIssue>();

            // {VAF:OBJ_TYPE} isn't driven by a particular property def - that would just be {VAF:PROPDEF}.
            if (Level.LevelType != PlaceholderLevelType.Vaf)
            {
                // Resolve Object Type from input parameter
                ObjTypeRef = new MFIdentifier(this.Parameter);
                // Without a vault the reference stays unresolved, and the handler reports an issue
                // instead of throwing.
                if (Vault != null)
                    ObjTypeRef.Resolve(Vault, typeof(ObjType), false);

                // Add a warning if the object type wasn't found.
                if (ObjTypeRef.Resolved == false)
                {
                    ret.Add(new UnresolvedObjTypeIssue(Level, this.Parameter));
                    // Returning early leaves ObjType null, which makes ContextType Unexpandable
                    // and makes Expand return no values.
                    return ret;
                }

                // Cache the object type.
                ObjType = Vault.ObjectTypeOperations.GetObjectType(ObjTypeRef.ID);
            }

            return ret;
        }

        // Will map all property definitions based on valuelists by objecttype.
        // ONLY value list based property definitions as we're only enumerating those.
        // List of property def will be indexed by value list id (as objecttypes equal value list ids).
        static Dictionary<string, int> vaultStructureVersionByGuid = new Dictionary<string, int>();
        static readonly object indexLock = new object();
        /// <summary>
        /// This cache is static and shared by all handler instances. It is rebuilt per vault GUID
        /// whenever the metadata structure version changes.
        /// </summary>
        static Dictionary<string, Dictionary<int, List<PropertyDef>>> propDefIdsByVaultGuidAndObjTypeId
            = new Dictionary<string, Dictionary<int, List<PropertyDef>>>();
        void IndexPropertyDefsByObjType()
        {
            // Have we idnexed this vault already?
            var vaultGuid = Vault.GetGUID();
            var structureVersionID = Vault.GetMetadataStructureVersionID();
            // If the stored structure version still matches, the existing index is reused, so
            // metadata edits force a rebuild.
            if (vaultStructureVersionByGuid.TryGetValue(vaultGuid, out var indexedVersion)
                && indexedVersion == structureVersionID)
                return;

            // Index property definitions with BasedOnValueList as true.
            var ret = new Dictionary<int, List<PropertyDef>>();
            foreach (PropertyDef pd in Vault.PropertyDefOperations.GetPropertyDefs())
            {
                // Doesn't relate to valuelist based property.
                if (pd.BasedOnValueList == false)
                    continue;

                List<PropertyDef> propDefList = null;
                if (ret.TryGetValue(pd.ValueList, out propDefList) == false)
                    ret[pd.ValueList] = propDefList = new List<PropertyDef>();

                propDefList.Add(pd);
            }
            // The index is stored before its version number. Both dictionaries are plain
            // Dictionary instances guarded by indexLock, which the caller holds.
            propDefIdsByVaultGuidAndObjTypeId[vaultGuid] = ret;
            vaultStructureVersionByGuid[vaultGuid] = structureVersionID;
        }

        public override IEnumerable<ClientPlaceholderCommand> GetClientDefinitions(string commandName, string displayName)
        {
            // OBJNAME is described only as the obsolete simple text form, with no complex
            // object-type variant.
            if (commandName == "OBJNAME")
            {
                // Special case for OBJNAME. It is handled as the older VL:OBJECT_NAME command so copy that structure
                yield return new ClientPlaceholderCommand
                {
                    Command = commandName,
                    CommandTypes = ClientPlaceholderCommand.Types.Simple,
                    InputTypes = ClientPlaceholderCommand.Inputs.Object,
                    OutputType = SolviVio.Configuration.Placeholders.ExpansionContextType.Text,
                    Name = displayName,
                    Obsolete = true
                };
                yield break;
            }

            yield return new ClientPlaceholderCommand
            {
                Command = commandName,
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.Object,
                OutputType = SolviVio.Configuration.Placeholders.ExpansionContextType.Text,
                Name = displayName
            };

            // The complex form lets the editor pick an object type as the parameter, and the label
            // shows the type.
            yield return new ClientPlaceholderCommand
            {
                Command = commandName,
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFMetadataStructureItem.MFMetadataStructureItemObjectType,
                InputTypes = ClientPlaceholderCommand.Inputs.Object,
                OutputType = SolviVio.Configuration.Placeholders.ExpansionContextType.None,
                OptionConstructor = ClientPlaceholderOptionConstructor.ObjTypes,
                SuggestOptions = true,
                Name = displayName,
                ValueFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                LabelFormat = ClientPlaceholderCommand.Formats.ObjType
            };
        }
    }
}
