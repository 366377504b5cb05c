using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// JSON configuration editor attribute to set editable value as float/decimal/double.
    /// </summary>
    public class JsonConfFloatEditorAttribute :
        JsonConfEditorAttribute
    {
        /// <summary>
        /// Minimum allowed value.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Maximum allowed value.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Determines how many decimal places are shown when the value is out of focus.
        /// </summary>
        /// <remarks>Default value is 2.</remarks>
        public int MinPrecision { get; set; }

        /// <summary>
        /// Determines how many decimal places are shown when the value is in focus.
        /// </summary>
        /// <remarks>Default value is 7.</remarks>
        public int MaxPrecision { get; set; }

        /// <summary>
        /// Smallest step increment the decimal value can be. Must be positive.
        /// </summary>
        /// <remarks>
        /// Line with "step" attribute was added to the master branch for code testing purposes.
        /// It was agreed to not remove it from the master branch after testing was completed, but to ignore the parameter.
        /// As discussed, the integration with the library will not be continued, so it was decided to use Obsolete attribute.
        /// </remarks>
        [Obsolete]
        public double Step { get; set; }

        // Defaults:
        private static int _defaultMinPrecision = 2;
        /// <summary>
        /// Precision defaults live in static fields so the constructor, HasOptions and GetOptions
        /// compare against the same numbers; changing one value here moves the point at which a
        /// precision is treated as non-default.
        /// </summary>
        private static int _defaultMaxPrecision = 7;

        /// <summary>
        /// Creates a new JSON float editor attribute.
        /// </summary>
        public JsonConfFloatEditorAttribute()
        {
            this.TypeEditor = "float";
            // Infinity means unbounded: HasOptions and GetOptions treat only a finite Min or Max
            // as a limit to send, so an unset bound never reaches the options.
            this.Min = double.NegativeInfinity;
            this.Max = double.PositiveInfinity;

            // Precision is always set to the defaults, so only a value assigned after construction
            // (for example in the attribute usage) counts as non-default.
            this.MinPrecision = _defaultMinPrecision;
            this.MaxPrecision = _defaultMaxPrecision;
        }

        /// <summary>
        /// Gets whether this editor has non-default options.
        /// </summary>
        /// <returns>True if there are options, false if not.</returns>
        public override bool HasOptions()
        {
            // Must agree with GetOptions: each condition here matches one key written there,
            // otherwise options could be reported without any being emitted, or the reverse.
            return
                base.HasOptions() ||
                false == double.IsNegativeInfinity(this.Min) ||
                false == double.IsPositiveInfinity(this.Max) ||
                MinPrecision != _defaultMinPrecision ||
                MaxPrecision != _defaultMaxPrecision;
        }

        /// <summary>
        /// Gets the options for this editor.
        /// </summary>
        /// <returns>The options as a dynamic JObject.</returns>
        public override dynamic GetOptions()
        {
            var options = base.GetOptions();
            if (double.IsNegativeInfinity(this.Min) == false)
                options.min = this.Min;

            if (double.IsPositiveInfinity(this.Max) == false)
                options.max = this.Max;

            // Precision keys are written only when they differ from the defaults (2 out of focus,
            // 7 in focus), so an explicit MinPrecision = 2 produces no minPrecision key.
            if (MinPrecision != _defaultMinPrecision)
                options.minPrecision = MinPrecision;

            if (MaxPrecision != _defaultMaxPrecision)
                options.maxPrecision = MaxPrecision;

            return options;
        }
    }
}
