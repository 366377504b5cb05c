using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// JSON configuration editor attribute to set editable value as integer.
    /// </summary>
    public class JsonConfIntegerEditorAttribute :
        JsonConfEditorAttribute
    {
        /// <summary>
        /// Minimum allowed value.
        /// </summary>
        public long Min { get; set; }

        /// <summary>
        /// Maximum allowed value.
        /// </summary>
        public long Max { get; set; }

        /// <summary>
        /// Smallest step increment the number can be. Must be positive.
        /// </summary>
        /// <remarks>
        /// Line with "step" attribute was added to the master branch for code testing purposes.
        /// It was agreed to not remove it from the master branch after testing was completed, but to ignore the parameter.
        /// As discussed, the integration with the library will not be continued, so it was decided to use Obsolete attribute.
        /// </remarks>
        [Obsolete]
        public int Step { get; set; }

        /// <summary>
        /// Creates a new JSON integer editor attribute.
        /// </summary>
        public JsonConfIntegerEditorAttribute()
        {
            this.TypeEditor = "number";
            // The default bounds are the int range although Min and Max are long; these sentinels,
            // not long.MinValue or long.MaxValue, mean unbounded.
            this.Min = int.MinValue;
            this.Max = int.MaxValue;
        }

        /// <summary>
        /// Gets whether this editor has non-default options.
        /// </summary>
        /// <returns>True if there are options, false if not.</returns>
        public override bool HasOptions()
        {
            // A bound equal to int.MinValue or int.MaxValue cannot be told apart from no bound, so
            // setting Max = int.MaxValue explicitly emits nothing, while Max = int.MaxValue + 1L
            // is sent.
            return
                base.HasOptions() ||
                this.Min != int.MinValue ||
                this.Max != int.MaxValue;
        }

        /// <summary>
        /// Gets the options for this editor.
        /// </summary>
        /// <returns>The options as a dynamic JObject.</returns>
        public override dynamic GetOptions()
        {
            var options = base.GetOptions();
            // Min and Max are checked separately, so setting only one bound emits just that key.
            if (this.Min != int.MinValue)
                options.min = this.Min;

            if (this.Max != int.MaxValue)
                options.max = this.Max;

            return options;
        }
    }
}
