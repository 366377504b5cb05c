using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Represents a multiline text editor in the Object properties.
    /// </summary>
    public class MultilineTextEditorAttribute : TextEditorAttribute
    {
        /// <summary>
        /// Creates an instance of the <see cref="MultilineTextEditorAttribute"/>-class.
        /// </summary>
        public MultilineTextEditorAttribute()
        {
            // Set in the constructor so it overrides whatever editor type the base text editor
            // sets.
            this.TypeEditor = "multiLineString";
        }

        /// <summary>
        /// Max number of rows that are used for the field editor.
        /// </summary>
        public int MaxRowHeight { get; set; }

        /// <inheritdoc />
        public override bool HasOptions()
        {
            // Zero or a negative MaxRowHeight counts as unset and leaves the editor default row
            // height.
            return base.HasOptions() ||
                this.MaxRowHeight > 0;
        }

        /// <inheritdoc />
        public override object GetOptions()
        {
            dynamic baseOptions = base.GetOptions();
            // Same positive-only rule as HasOptions, so the two stay consistent.
            if (this.MaxRowHeight > 0)
                baseOptions.maxRowHeight = this.MaxRowHeight;
            return baseOptions;
        }

    }


}
