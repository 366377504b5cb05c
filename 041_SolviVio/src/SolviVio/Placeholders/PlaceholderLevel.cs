using SolviVio.Placeholders.Issues;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Placeholder template node for a placeholder level.
    /// </summary>
    public class PlaceholderLevel : PlaceholderTemplateElement
    {
        /// <summary>
        /// Gets the node type.
        /// </summary>
        public override PlaceholderNodeType Type => PlaceholderNodeType.Level;

        /// <summary>
        /// Gets the original placholder level text.
        /// </summary>
        public override string Text
        {
            get
            {
                System.Guid g;
                // A parameter in braced GUID form is written without extra braces; the constructor
                // adds braces to hyphenated GUIDs, so both forms round-trip as %CMD_{guid}.
                if (this.LevelType == PlaceholderLevelType.WithQualifierNoDelimiter
                    || Guid.TryParseExact(this.Parameter, "B", out g))
                {
                    // %<COMMAND>_<IDENTIFIER/> e.g. %P_844
                    return this.Command + "_" + this.Parameter;
                }
                else if (this.LevelType == PlaceholderLevelType.WithQualifierDelimited)
                {
                    // %<COMMAND>_{<IDENTIFIER/>} e.g. %P_{p844}
                    return this.Command + "_{" + this.Parameter + "}";
                }

                // Default
                return this.Command;
            }
        }

        /// <summary>
        /// Gets a value indicating which node types are permitted as children.
        /// </summary>
        public override PlaceholderNodeType[] ValidChildTypes => new PlaceholderNodeType[] { };

        /// <summary>
        /// Gets expansion ContextTypes that this node accepts.
        /// </summary>
        public ExpansionContextType[] AcceptsContextTypes { get => this.Handler.AcceptsContextTypes; }

        /// <summary>
        /// Gets parent placeholder node.
        /// </summary>
        public Placeholder Placeholder { get => this.Parent as Placeholder; }

        /// <summary>
        /// Gets the placeholder level type.
        /// </summary>
        public PlaceholderLevelType LevelType { get; private set; }

        /// <summary>
        /// Gets the command parsed from the placeholder part.
        /// </summary>
        public string Command { get; private set; }

        /// <summary>
        /// Gets the parameter parsed from the placeholder part.
        /// </summary>
        public string Parameter { get; private set; }

        /// <summary>
        /// Gets the context type of the command.
        /// </summary>
		public ExpansionContextType ContextType { get => this.Handler.ContextType; }

        /// <summary>
        /// Gets the placeholder command handler.
        /// </summary>
        public PlaceholderCommandHandler Handler { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderLevel"/> class.
        /// </summary>
        /// <param name="placeholder">Placeholder.</param>
        /// <param name="handler">Command handler.</param>
        /// <param name="levelType">Level type.</param>
        /// <param name="command">Command.</param>
        /// <param name="param">Parameter.</param>
        public PlaceholderLevel(Placeholder placeholder, PlaceholderCommandHandler handler, PlaceholderLevelType levelType, string command, string param = null) : base(placeholder)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            this.Handler = handler;
            this.LevelType = levelType;
            this.Command = command;
            this.Parameter = param;

            System.Guid g;
            // A hyphenated GUID parameter is stored in braced form, so later comparisons and Text
            // see one canonical form.
            if (Guid.TryParseExact(this.Parameter, "D", out g))
                this.Parameter = "{" + this.Parameter + "}";
        }

        /// <summary>
        /// Expands placeholder level text.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="cache">Cache.</param>
        public override ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (cache == null)
            {
                throw new System.ArgumentNullException("cache");
            }

            // A handler that reported template issues is not run; the level expands to an empty
            // context without adding expansion issues, because Validate already reports those
            // issues.
            if (this.Handler.Issues != null && this.Handler.Issues.Any())
            {
                return new ExpandedLevel(this, context, ExpansionContext.None);
            }

            if (!this.IsValidExpansionContext(context))
            {
                var issues = new List<PlaceholderExpansionIssue>();
                // A zero context means there is nothing to expand, so no issue is reported for it.
                if (context.ContextType != ExpansionContextType.ZeroContext)
                {
                    // The context is not supported by this level. Report an issue.
                    issues.Add(
                        new InvalidExpansionContextIssue(
                            this,
                            context.ContextType
                        )
                    );
                }

                return new ExpandedLevel(this, context, ExpansionContext.None, issues: issues);
            }

            // Only a valid context reaches the handler, and the handler builds the expanded node
            // itself.
            return this.Handler.Expand(context, cache);
        }

        /// <summary>
        /// Validates this placeholder level.
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<PlaceholderTemplateIssue> Validate()
        {
            return this.Handler.Issues;
        }

        /// <summary>
        /// Gets references to structure element names on this placeholder level and its children.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<Configuration.MFIdentifier> GetResolvedStructureReferences()
        {
            // Children are included even though ValidChildTypes is empty, so this normally returns
            // only the handler's references.
            var refs = this.Handler.GetResolvedStructureReferences();
            if (this.children != null)
            {
                foreach (var child in this.children)
                {
                    refs = refs.Concat(child.GetResolvedStructureReferences());
                }
            }

            return refs;
        }

        /// <summary>
        /// Returns whether this level can expand the given context. Object, lookup-item and default
        /// contexts are always rejected; otherwise any context passes when the handler declares no
        /// accepted types or accepts object or zero contexts.
        /// </summary>
        public bool IsValidExpansionContext(IExpansionContext context)
        {
            if (context == null)
            {
                return false;
            }

            // Context types on which a placeholder level cannot be expanded.
            if (context.ContextType == ExpansionContextType.ObjectContext
                || context.ContextType == ExpansionContextType.LookupItemContext
                || context.ContextType == default(ExpansionContextType))
            {
                return false;
            }

            // Return whether the command supports the type of its input.
            return
                this.AcceptsContextTypes == null
                || this.AcceptsContextTypes.Length == 0
                || this.AcceptsContextTypes.Contains(ExpansionContextType.ObjectContext)
                || this.AcceptsContextTypes.Contains(ExpansionContextType.ZeroContext)
                || this.AcceptsContextTypes.Contains(context.ContextType);
        }
    }
}
