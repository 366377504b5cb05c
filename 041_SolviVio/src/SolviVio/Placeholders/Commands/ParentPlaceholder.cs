/*
 * Replaces each object with the objects referenced by an owner property. Initialize builds a
 * per-vault index, held in static dictionaries shared by every instance, which maps an object type
 * to a property definition read from its owner object type. The index is rebuilt only when the
 * vault's metadata structure version changes. Expand reads that index, so Initialize must have run
 * for the same vault first.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class ParentPlaceholder : PlaceholderCommandHandler
    {
        /// <summary>
        /// Records the structure version last indexed for each vault GUID. Initialize compares
        /// against it to decide whether to rebuild.
        /// </summary>
        private static Dictionary<string, int> vaultStructureVersionByGuid = new Dictionary<string, int>();
        private static Dictionary<string, Dictionary<int, PropertyDef>> ownerPropByVaultGuidAndObjType = new Dictionary<string, Dictionary<int, PropertyDef>>();

        public override ExpansionContextType ContextType => ExpansionContextType.Object;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            ObjectContext parentsContext = new ObjectContext();
            // The indexer throws KeyNotFoundException if no index has been built yet for this
            // vault's GUID.
            var structPropOnParentObjType = ownerPropByVaultGuidAndObjType[Vault.GetGUID()];
            foreach (ObjVerEx current in cache.Resolve(context as ObjectContext, Settings.UserSession))
            {
                // An object contributes nothing if its type has no entry in the index or the user
                // cannot see the mapped property.
                if (structPropOnParentObjType.TryGetValue(current.Type, out PropertyDef structPropOnParent) && PropertyVisibleToUser(structPropOnParent))
                {
                    parentsContext.AddFromTypedValue(Vault, current.GetProperty(structPropOnParent.ID).TypedValue);
                }
            }
            return new ExpandedLevel(this.Level, context, parentsContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            IndexOwnerPropertyDefsByObjType();
            return new List<PlaceholderTemplateIssue>();
        }

        void IndexOwnerPropertyDefsByObjType()
        {
            string vaultGuid = Vault.GetGUID();
            int structureVersionId = Vault.GetMetadataStructureVersionID();
            if (vaultStructureVersionByGuid.TryGetValue(vaultGuid, out int controlledStructureVersionId) && controlledStructureVersionId == structureVersionId)
                return; // Don't need to do anything because this structure version is already indexed
            Dictionary<int, PropertyDef> structPropDefsByObjType = new Dictionary<int, PropertyDef>();
            foreach (ObjType owner in Vault.ObjectTypeOperations.GetObjectTypes())
            {
                if (owner.HasOwnerType)
                {
                    ObjType member = Vault.ObjectTypeOperations.GetObjectType(owner.OwnerType);
                    // The key is the type that declares an owner type. The value is the property
                    // definition named by that owner type's OwnerPropertyDef.
                    structPropDefsByObjType[owner.ID] = Vault.PropertyDefOperations.GetPropertyDef(member.OwnerPropertyDef);
                }
            }
            ownerPropByVaultGuidAndObjType[vaultGuid] = structPropDefsByObjType;
            // The version is stored after the map, so a recorded version always has its index
            // already in place.
            vaultStructureVersionByGuid[vaultGuid] = structureVersionId;
        }
    }
}
