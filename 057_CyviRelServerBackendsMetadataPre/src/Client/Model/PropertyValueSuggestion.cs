using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// A class that a combines suggested property value with its confidence.
    /// </summary>
    /// <seealso cref="T:CyviRel.ServerBackends.Common.Model.PropertyValue" />
    public class PropertyValueSuggestion : PropertyValue
    {
        /// <summary>
        /// The confidence how sure the classifier is in suggesting the value.
        /// Possible values: 0.0 - lowest confidence, 1.0 highest possible confidence.
        /// </summary>
        /// <value>The confidence.</value>
        public double Confidence { get; set; }
    }
}
