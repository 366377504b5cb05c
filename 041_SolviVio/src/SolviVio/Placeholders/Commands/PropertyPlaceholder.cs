/*
 * Outputs the values of one property from each object in the parent context. Initialize resolves
 * the command parameter to a property definition in the vault and caches it. That cached
 * definition then decides both the output context type and which property Expand reads. If
 * resolution fails, an issue is reported and the command expands to no values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Commands;
using SolviVio.Placeholders.Issues;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
    public class PropertyPlaceholder : PlaceholderCommandHandler, IPropertyValueCommandHandler
    {
        /// <summary>
        /// Kept after Initialize so that GetResolvedStructureReferences can report it once it is
        /// resolved.
        /// </summary>
        protected MFIdentifier PropDefRef = null;
        public PropertyDef PropertyDef { get; protected set; }  = null;

        /// <summary>
        /// ExpansionContext derives the output type from the cached property definition. The type
        /// stays Unexpandable until Initialize has cached a definition.
        /// </summary>
        public override ExpansionContextType ContextType => PropertyDef == null ? ExpansionContextType.Unexpandable :
            ExpansionContext.GetExpansionTypeForPropertyDef(this.Vault, this.PropertyDef);
        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };
        protected override PlaceholderLevelType[] SupportedTypes => new PlaceholderLevelType[] { PlaceholderLevelType.Property, PlaceholderLevelType.Input };
        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // No property def or no objects in context => just return no values as per spec.
            if (PropertyDef == null || !PropertyVisibleToUser(PropertyDef))
                return new ExpandedLevel(Level, context, ExpansionContext.None);

            // Get the property values for the properties.
            var outContext = ExpansionContext.Factory(this.ContextType);
            // Objects are resolved through the shared cache with the settings' user session.
            foreach (var expandedObject in cache.Resolve(context as ObjectContext, Settings.UserSession, true))
            {
                // Does the object have the given property?
                PropertyValue propertyValue = null;
                // Objects that lack the property or hold an empty value add nothing, so the output
                // can be shorter than the input or empty. For an Object output the typed value is
                // turned into object entries; any other type is cast to a typed-value context,
                // which assumes Factory returned one.
                if (!expandedObject.TryGetProperty(PropertyDef.ID, out propertyValue)
                    || propertyValue.Value.IsNULL())
                    continue;

                // Add each object value we want outputted from the current property value.
                if (this.ContextType == ExpansionContextType.Object)
                {
                    ((ObjectContext)outContext).AddFromTypedValue(this.Vault, propertyValue.TypedValue);
                }
                else
                {
                    ((TypedValueContext)outContext).Add(propertyValue.TypedValue);
                }
            }

            return new ExpandedLevel(Level, context, outContext);
        }

        /// <summary>
        /// Yields the reference only when it was created and resolved, so an unresolved parameter
        /// contributes no structure references.
        /// </summary>
        public override IEnumerable<MFIdentifier> GetResolvedStructureReferences()
        {
            if (PropDefRef != null && PropDefRef.IsResolved)
                yield return PropDefRef;

            yield break;
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            var ret = new List<PlaceholderTemplateIssue>();

            // Resolve Prop Def from input parameter
            PropDefRef = new MFIdentifier(this.Parameter);
            if (Vault != null)
                PropDefRef.Resolve(Vault, typeof(PropertyDef), false);

            // Add a warning if the prop def wasn't found.
            if (PropDefRef.Resolved == false)
            {
                ret.Add(new UnresolvedPropertyDefIssue(Level, this.Parameter));
                // Returning here leaves PropertyDef null, so ContextType is Unexpandable and
                // Expand returns no values.
                return ret;
            }

            // Cache the prop def.
            PropertyDef = Vault.PropertyDefOperations.GetPropertyDef(PropDefRef.ID);

            return ret;
        }
        public override IEnumerable<ClientPlaceholderCommand> GetClientDefinitions(string commandName, string displayName)
        {
            // Turns each base client definition into a property-definition picker. Options come
            // from the vault's property definitions, and both the stored value and the label show
            // only the parameter.
            foreach (var baseDefn in base.GetClientDefinitions(commandName, displayName))
            {
                baseDefn.StructureType = MFMetadataStructureItem.MFMetadataStructureItemPropertyDef;
                baseDefn.OptionConstructor = ClientPlaceholderOptionConstructor.PropertyDefs;
                baseDefn.SuggestOptions = true;
                baseDefn.ValueFormat = ClientPlaceholderCommand.Formats.ParamOnly;
                baseDefn.LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly;
                yield return baseDefn;
            }
        }

    }
}
