using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents the expanded level within a placeholder.
    /// </summary>
    public class ExpandedLevel : ExpandedPlaceholderTemplateNode
    {

        #region Properties

        /// <summary>
        /// The level underlying this expanded level.
        /// </summary>
        public PlaceholderLevel Level => this.Source as PlaceholderLevel;

        /// <summary>
        /// Back reference to level settings if available.
        /// </summary>
        public PlaceholderTemplateSettings Settings => Level?.Settings;

        /// <summary>
        /// The expanded text.
        /// </summary>
        public override string Text
        {
            get
            {
				// When child nodes exist, their concatenated text wins and this level's own
				// results are not formatted.
				if (null != children && children.Count > 0)
					return String.Concat(children.Select(n => n.Text));
				else
					return (Settings?.Formatter ?? new PlaceholderFormatter()).Format(this.Results);
			}
        }

		/// <summary>
		/// Retrieve the set of values that are expanded in this node, including all child nodes.
		/// </summary>
		public override IEnumerable<T> GetExpandedValues<T>()
		{
			// Child values come first, then this level's own results, so the order reflects
			// nesting before results.
			IEnumerable<T> values = base.GetExpandedValues<T>();
			if (null != this.Results)
			{
				// SafeCast may return null; a null here keeps only the child values instead of
				// failing.
				var resultValues = this.Results.SafeCast<T>();
				if (null != resultValues)
					values = values.Concat(resultValues);
			}
			return values;
		}

		/// <summary>
		/// Expanded results of this level, for later inspection by the caller.
		/// </summary>
		public IExpansionContext Results { get; private set; }
		#endregion


		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="level">Source placeholder level expanded.</param>
		/// <param name="inputContext">Context placeholder level expanded with.</param>
		/// <param name="outputContext">Results returned from the expansion.</param>
		/// <param name="expandedChildNodes">Expanded child nodes.</param>
		/// <param name="issues">Issues encountered during expansion.</param>
		public ExpandedLevel(
			PlaceholderLevel level,
			IExpansionContext inputContext,
			IExpansionContext outputContext,
			List<ExpandedPlaceholderTemplateNode> expandedChildNodes = null,
			List<PlaceholderExpansionIssue> issues = null
		) : base(level, inputContext, expandedChildNodes, issues)
		{
			// Results may be null; both Text and GetExpandedValues handle that case.
			this.Results = outputContext;
		}

    }

}
