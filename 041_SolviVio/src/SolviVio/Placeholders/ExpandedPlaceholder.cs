using SolviVio.Common;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Encapsulates the state of an expanded placeholder.
    ///
    /// Use this facility to look at the results of the placeholder expansion and to fetch typed values of the results.
    /// </summary>
    public class ExpandedPlaceholder : ExpandedPlaceholderTemplateNode
    {

        /// <summary>
        /// The expanded placeholder specification.
        /// </summary>
        public Placeholder Placeholder => this.Source as Placeholder;

        /// <summary>
        /// The last expanded level, representing the final result in the expansion.
        /// </summary>
        public ExpandedLevel LastLevel =>
            null == children || children.Count <= 0
            ? null
            : children.Last() as ExpandedLevel;


        /// <summary>
        /// Resulting string of placeholder expansion.
        /// </summary>
        public override string Text
        {
            // Rules in order: nested placeholders return raw text, an empty result may fall back
            // to the placeholder source text, otherwise the default encoder applies unless a level
            // already encodes.
            get
            {
                var lastLevel = this.LastLevel;
                // A placeholder with no levels behaves like an empty result.
                var resultStr = lastLevel?.Text ?? String.Empty;

                // Text built from nested placeholders is returned unencoded here, since each child
                // node has already produced its own text.
                if (lastLevel?.Children?.Any() == true)
                {
                    // Contains placeholders within.
                    return resultStr;
                }
                else if (resultStr == string.Empty && !HideMissingValue)
                {
                    // The unexpanded placeholder text is shown only when missing values are not
                    // hidden; that fallback text is not passed through the encoder.
                    resultStr = this.Placeholder.Text;
                }
                else
                {
                    // Skipped when any level is itself an encoding command, so output is not
                    // encoded twice.
                    if (null != this.DefaultEncoder && !this.IsEncoded)
                    {
                        resultStr = this.DefaultEncoder.Encode(resultStr);
                    }

                }
                return resultStr;
            }
        }

        /// <summary>
        /// Whether to hide missing values and return empty instead of the actual placeholder command.
        /// </summary>
        public bool HideMissingValue { get; protected set; }

        /// <summary>
        /// The encoding handling policy given to the placeholder, if any.
        /// </summary>
        public IEncodingPlaceholderCommand DefaultEncoder { get; protected set; }

        /// <summary>
        /// User session being impersonated, if any.
        /// </summary>
        public SessionInfo UserSession { get; protected set; }

        /// <summary>
        /// Whether the placeholder has at least one level that is encoded and therefore so should the whole placeholder return value.
        /// </summary>
        public bool IsEncoded => this.Placeholder.Levels.Any(l => l.Handler is IEncodingPlaceholderCommand);

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="source">Source placeholder expanded.</param>
        /// <param name="context">Context placeholder expanded with.</param>
        /// <param name="expandedChildNodes">Expanded child nodes.</param>
        /// <param name="issues">Issues encountered during expansion.</param>
        /// <param name="hideMissingValue">Whether to hide missing values and return nothing instead of the actual placeholder.</param>
        /// <param name="defaultEncoder">Default placeholder encoding option.</param>
        /// <param name="userSession">User session that was impersonated, if any.</param>
        public ExpandedPlaceholder(Placeholder source, IExpansionContext context, List<ExpandedPlaceholderTemplateNode> expandedChildNodes, List<PlaceholderExpansionIssue> issues, bool hideMissingValue = true, IEncodingPlaceholderCommand defaultEncoder = null, SessionInfo userSession = null)
            : base(source, context, expandedChildNodes, issues)
        {
            // Defaults to true, so without an explicit false an empty result yields an empty
            // string rather than the placeholder text.
            this.HideMissingValue = hideMissingValue;
            this.DefaultEncoder = defaultEncoder;
            this.UserSession = userSession;
        }

		/// <summary>
		/// Retrieve the set of all values of the given type expanded in this placeholder.
		/// </summary>
		public override IEnumerable<T> GetExpandedValues<T>()
        {
			// Only the last child is consulted, so values from earlier levels are not reported;
			// with no children an empty array is returned rather than null.
			if (null != children && children.Count > 0)
			{
                // The last level is the one that represents the ultimate result.
				return children.Last().GetExpandedValues<T>();
			}
			else
				return new T[0];
		}
	}
}
