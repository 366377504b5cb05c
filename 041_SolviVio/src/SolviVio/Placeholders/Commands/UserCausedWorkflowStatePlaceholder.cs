/*
 * Finds, for each object, the user who last modified the version in which it reached a given
 * workflow state. Initialize parses the command parameter into a state identifier and resolves it
 * against the vault. Expand then loads each resolved object's full history, picks the matching
 * version and emits its last-modified-by value as a user reference. When the state does not
 * resolve, Initialize reports an issue and Expand yields an empty context.
 */
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders;
using SolviVio.Placeholders.Issues;
using MFilesAPI;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class UserCausedWorkflowStatePlaceholder : PlaceholderCommandHandler, IObjTypeCommandHandler
    {
        /// <summary>
        /// Assigned by Initialize from the parameter; it stays null until Initialize runs.
        /// </summary>
        public MFIdentifier State { get; private set; }

        /// <summary>
        /// The users value list is exposed as the object type for this command.
        /// </summary>
        public ObjType ObjType => Vault.ValueListOperations.GetValueList((int)MFBuiltInValueList.MFBuiltInValueListUsers);

        public override ExpansionContextType ContextType => ExpansionContextType.UserReference;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Indexed, PlaceholderLevelType.Resolved };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            if (!State.IsResolved)
                return new ExpandedLevel(Level, context, ExpansionContext.None);
            UserAccountContext resolvedUserReferenceContext = new UserAccountContext();
            foreach (ObjVerEx current in cache.Resolve(context as ObjectContext, Settings.UserSession))
            {
                // Objects that never entered the state add no user, so the output can be shorter
                // than the input.
                ObjVerEx withState = FindLastVersionTransitionedToState(current, State.ID);
                if (withState != null)
                {
                    // The last-modified-by value of the matching version is what gets reported as
                    // the causing user.
                    PropertyValue createdBy = withState.GetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy);
                    resolvedUserReferenceContext.Add(createdBy.TypedValue);
                }
            }
            return new ExpandedLevel(Level, context, resolvedUserReferenceContext);
        }

        public override IEnumerable<MFIdentifier> GetResolvedStructureReferences()
        {
            // The null check lets callers ask for references before Initialize has assigned State.
            if (State != null && State.IsResolved)
            {
                yield return State;
            }
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            List<PlaceholderTemplateIssue> issues = new List<PlaceholderTemplateIssue>();
            State = new MFIdentifier(Parameter);
            if (Vault != null)
            {
                // Resolution needs a vault; with none, this step is skipped and the resolved check
                // below decides whether an issue is raised.
                State.Resolve(Vault, typeof(State), false);
            }
            if (!State.Resolved)
            {
                issues.Add(new UnresolvedStateIssue(Level, Parameter));
            }
            return issues;
        }

        ObjVerEx FindLastVersionTransitionedToState(ObjVerEx objVerEx, int stateID)
        {
            ObjVerEx lastVersionInState = null;
            // The result is the last version of the first run of consecutive matching versions, in
            // the order LoadFullHistory yields them. For example, states A, S, S, B, S give the
            // second S, and the loop stops at B before reaching the final S.
            foreach (ObjVerEx version in objVerEx.LoadFullHistory())
            {
                if (version.State == stateID)
                    lastVersionInState = version;
                else if (lastVersionInState != null)
                    break;
            }
            return lastVersionInState;
        }

        public override IEnumerable<ClientPlaceholderCommand> GetClientDefinitions(string commandName, string displayName)
        {
            foreach (ClientPlaceholderCommand def in base.GetClientDefinitions(commandName, displayName))
            {
                // Each base definition is changed to pick a workflow state and to label it in the
                // workflow state format.
                def.StructureType = MFMetadataStructureItem.MFMetadataStructureItemState;
                def.OptionConstructor = ClientPlaceholderOptionConstructor.WorkflowStates;
                def.LabelFormat = ClientPlaceholderCommand.Formats.WorkflowState; 
                yield return def;
            }
        }
    }
}
