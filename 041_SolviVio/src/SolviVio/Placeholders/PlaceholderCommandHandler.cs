using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Issues;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Base for command handlers: Init binds the handler to one level, validates it, then collects
    /// issues; Expand produces the level's output context.
    /// </summary>
    public abstract class PlaceholderCommandHandler : IPlaceholderCommandHandler
    {

        /// <summary>
        /// The default command generator.
        /// </summary>
        public static ClientPlaceholderCommandGenerator DefaultClientCommandGenerator { get; set; }
            = new ClientPlaceholderCommandGenerator();

        /// <summary>
        /// Get reference to the parent expansion instance.
        /// </summary>
        public PlaceholderLevel Level { get; private set; }

        /// <summary>
        /// The level-specific vault.
        /// </summary>
        public Vault Vault { get { return Level == null ? null : Level.Vault; } }

        /// <summary>
        /// Every level-derived property returns null until Init has set Level.
        /// </summary>
        public PlaceholderTemplateSettings Settings { get { return (Level == null ? null : Level.Settings); } }

        public string Command { get { return (Level == null ? null : Level.Command); } }

        public string Parameter { get { return (Level == null ? null : Level.Parameter); } }

        public IEnumerable<PlaceholderTemplateIssue> Issues { get { return this.issues; } }

        protected bool Initialized { get; private set; }

        /// <summary>
        /// Returns the type of object that this level produces.
        /// </summary>
        public abstract ExpansionContextType ContextType { get; }

        /// <summary>
        /// Defines which context types this command handler accepts.
        /// </summary>
        public abstract ExpansionContextType[] AcceptsContextTypes { get; }

        /// <summary>
        /// Supported placeholder level types.
        /// </summary>
        protected abstract PlaceholderLevelType[] SupportedTypes { get; }

        /// <summary>
        /// A collection of issues associated with the level.
        /// </summary>
        private List<PlaceholderTemplateIssue> issues = new List<PlaceholderTemplateIssue>();


        /// <summary>
        /// Runs only when the level type is supported; a null result means no issues.
        /// </summary>
        protected virtual List<PlaceholderTemplateIssue> Initialize() { return null; }

        /// <summary>
        /// Initialize/validate level.
        /// </summary>
        /// <param name="level"></param>
        public virtual void Init(PlaceholderLevel level)
        {

            if (level == null)
                throw new ArgumentNullException(nameof(level));

            // A handler is bound to a single level; a second Init throws.
            if (this.Initialized)
                throw new InvalidOperationException();

            this.Level = level;

            // Only initialize if level type is valid
            if (ValidateLevelType())
            {
                // Fetch issues from initialize method
                var initIssues = Initialize();

                // Position validation runs after Initialize, so its issues follow the ones
                // Initialize reported.
                if (initIssues != null)
                    this.issues.AddRange(initIssues);

                // Validate context if level type is valid
                ValidateLevelPosition();
            }

            // Set to initialized
            this.Initialized = true;
        }


        public abstract ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache);

        public virtual IEnumerable<Configuration.MFIdentifier> GetResolvedStructureReferences()
        {
            return new Configuration.MFIdentifier[0];
        }


        /// <summary>
        /// Check if provided object type is visible to the current user in this environment.
        /// </summary>
        /// <param name="objType"></param>
        /// <returns></returns>
        protected bool ObjTypeVisibleToUser(ObjType objType)
        {
            if (objType == null)
                throw new ArgumentNullException(nameof(objType));

            // Without a user session, visibility checks always allow access.
            if (this.Settings == null || this.Settings.UserSession == null)
                return true;

            return this.Settings.UserSession.CheckObjectTypeAccess(objType.AccessControlList, MFObjectTypeAccess.MFObjectTypeAccessView);
        }

        /// <summary>
        /// Check if provided property def is visible to the current user.
        /// </summary>
        /// <param name="propertyDef"></param>
        /// <returns></returns>
        protected bool PropertyVisibleToUser(PropertyDef propertyDef)
        {
            if (propertyDef == null)
                throw new ArgumentNullException(nameof(propertyDef));

            if (this.Settings == null || this.Settings.UserSession == null)
                return true;

            return this.Settings.UserSession.CheckPropertyDefAccess(propertyDef.AccessControlList, MFPropertyDefAccess.MFPropertyDefAccessView);
        }

        /// <summary>
        /// Check if provided object class is visible to the current user in this environment.
        /// </summary>
        /// <param name="objClass"></param>
        /// <returns></returns>
        protected bool ClassVisibleToUser(ObjectClass objClass)
        {
            if (objClass == null)
                throw new ArgumentNullException(nameof(objClass));

            if (this.Settings == null || this.Settings.UserSession == null)
                return true;

            // Classes are checked with object type access rights against the class's own access
            // list.
            return this.Settings.UserSession.CheckObjectTypeAccess(objClass.AccessControlList, MFObjectTypeAccess.MFObjectTypeAccessView);
        }


        /// <summary>
        /// Validates that the expansion context type is correct for client command/environment.
        /// </summary>
        /// <returns></returns>
        private bool ValidateLevelType()
        {
            // A null or empty SupportedTypes list accepts every level type.
            if (this.SupportedTypes == null
                    || this.SupportedTypes.Length == 0
                    || this.SupportedTypes.Contains(this.Level.LevelType))
                return true;

            this.issues.Add(new InvalidCommandTypeIssue(this.Level, this.SupportedTypes));

            return false;
        }


        /// <summary>
        /// Validates that all context types has valid contexts before this one.
        /// </summary>
        private void ValidateLevelPosition()
        {
            // No constraint when accepted types are unset, or include Any or None.
            if (this.AcceptsContextTypes == null
                    || this.AcceptsContextTypes.Length == 0
                    || this.AcceptsContextTypes.Contains(ExpansionContextType.Any)
                    || this.AcceptsContextTypes.Contains(ExpansionContextType.None))
                return;

            // If the accepted context contains parameterless commands they can always be used as the first command within a template.
            if (this.AcceptsContextTypes.Contains(ExpansionContextType.Parameterless))
            {
                // Parameterless commands are valid only as the first level of the placeholder.
                if (this.Level != this.Level.Placeholder.Levels.FirstOrDefault())
                    this.issues.Add(new InvalidLevelPositionIssue(this.Level));

                return;
            }

            // Fetch current context
            ExpansionContextType currentContext = ExpansionContextType.Object;
            // Stays null when no earlier level produced a context, so the issue then blames the
            // template start instead of a level.
            PlaceholderLevel lastContextLevel = null;

            // Iterate levels in order for this placeholder
            foreach (var level in this.Level.Placeholder.Levels)
            {
                // Only levels before this one decide the incoming context.
                if (level == this.Level)
                    break;

                // Since parameterless commands returns an empty context all commands can be used after them
                if (level.ContextType == ExpansionContextType.Empty)
                    continue;

                lastContextLevel = level;
                currentContext = level.ContextType;
            }

            // If we have no context for some reason, do not validate
            if (currentContext == ExpansionContextType.None)
                return;

            // If current context is not included in the accepted context types
            // we need to identify if this is caused by the last successful command
            // or that some other command has provide incompatible context.
            if (!this.AcceptsContextTypes.Contains(currentContext))
            {
                // With no earlier level, the issue concerns the starting object context itself.
                if (lastContextLevel == null)
                {
                    this.issues.Add(new IncompatibleContextIssue(this.Level));
                    return;
                }

                this.issues.Add(new IncompatibleLevelsIssue(this.Level, lastContextLevel));
            }
        }


        /// <summary>
        /// Retrieves the <see cref="ClientPlaceholderCommandGenerator"/> instance to use when generating client command definitions.
        /// </summary>
        /// <returns>The generator instance.</returns>
        protected virtual ClientPlaceholderCommandGenerator GetClientCommandGenerator()
        {
            // The static default may be set to null; a fresh generator is used then.
            return PlaceholderCommandHandler.DefaultClientCommandGenerator ?? new ClientPlaceholderCommandGenerator();
        }

        /// <summary>
        /// Gets a client-compatible definition (if any) for this command+parameter, assuming this parameter is supported.
        /// </summary>
        /// <param name="commandName">The name of the command.</param>
        /// <param name="displayName">The display name of the command, or <c>null</c> to use the command name.</param>
        /// <returns>
        /// Either an array of zero or more client parameter definitions for this command, or <c>null</c> if client 
        /// definitions are not available.
        /// </returns>
        public virtual IEnumerable<ClientPlaceholderCommand> GetClientDefinitions(string commandName, string displayName)
        {
            // The display name falls back to the command name when none is given.
            return GetClientCommandGenerator().GenerateClientDefinitionsForCommandHandler(commandName, displayName ?? commandName, this);
        }

        /// <summary>
        /// Returns a collection of supported placeholder levels.
        /// </summary>
        public PlaceholderLevelType[] GetSupportedTypes()
        {
            // Returns a copy so callers cannot change the handler's array; this throws if
            // SupportedTypes is null.
            return this.SupportedTypes.ToArray();
        }
    }
}
