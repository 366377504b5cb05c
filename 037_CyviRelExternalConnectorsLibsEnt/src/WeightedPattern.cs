namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    /// <summary>
    /// A string value with a <see cref="WeightedPattern"/> applied to it.
    /// </summary>
    public class WeightedPattern
    {
        /// <summary>
        /// The regular expression text the weight belongs to.
        /// </summary>
        public string Pattern { get; set; }

        /// <summary>
        /// The weight applied for the string value.
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// Returns a new instance of the <see cref="WeightedPattern"/>.
        /// </summary>
        /// <param name="pattern">The value that the weight is applied to.</param>
        /// <param name="weight">The weight given for the string value.</param>
        public WeightedPattern(string pattern, double weight)
        {
            this.Pattern = pattern;
            this.Weight = weight;
        }
    }
}
