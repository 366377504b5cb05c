namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// Identifies the language, property, value list / class pairing of a <see cref="Model"/>
    /// </summary>
    public class ModelIdentifier
    {
        /// <summary>
        /// Gets the composite key serialized.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id => $"{LanguageId}-p{PropertyId}-c{ClassId}-cp{ClassPropertyId}";

        /// <summary>
        /// Gets the language identifier.
        /// </summary>
        /// <value>The language identifier.</value>
        public string LanguageId { get; set; }

        /// <summary>
        /// The universal language identifier.
        /// </summary>
        public static readonly string UniversalLanguageId = "universal";

        /// <summary>
        /// Gets the property-valuelist identifier.
        /// </summary>
        /// <value>The property-valuelist identifier.</value>
        public int? PropertyId { get; set; }

        /// <summary>
        /// Gets the class-valuelist identifier.
        /// </summary>
        /// <value>The class-valuelist identifier.</value>
        public int? ClassId { get; set; }

        /// <summary>
        /// The class property identifier.
        /// </summary>
        public int ClassPropertyId { get; set; } = 100;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier"/> class.
        /// </summary>
        public ModelIdentifier()
            : this(null, null, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier"/> class.
        /// </summary>
        /// <param name="languageId">Language identifier.</param>
        /// <param name="propertyId">Property identifier.</param>
        /// <param name="classId">Class identifier.</param>
        /// <param name="classPropertyId">Class property identifier.</param>
        public ModelIdentifier(string languageId, int? propertyId, int? classId, int classPropertyId = 100)
        {
            // Only stores the values; no check is made here, so null or partial identifiers are
            // allowed and mean "unspecified" in ToString and RepresentsOneModel.
            LanguageId = languageId;
            ClassId = classId;
            PropertyId = propertyId;
            ClassPropertyId = classPropertyId;
        }

        /// <summary>
        /// Checks if the identifier represents one model.
        /// </summary>
        /// <returns><c>true</c>, if one model is represented, <c>false</c> otherwise.</returns>
        public bool RepresentsOneModel()
        {
            // A null, empty or whitespace language, or a missing property or class, makes this a
            // wildcard over many models. ClassPropertyId always has a value, so it never affects
            // the result.
            return !string.IsNullOrWhiteSpace(LanguageId) &&
                   PropertyId.HasValue &&
                   ClassId.HasValue;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the current <see cref="System.Object" />.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents the current <see cref="System.Object" />.</returns>
        public override string ToString()
        {
            // Unset parts print as "(ALL)". For example, language "en" with no property and class
            // 5 gives "Language=en; Property=(ALL); Class=5; ClassPropertyId=100".
            var unspecified = "(ALL)";
            var languageId = string.IsNullOrWhiteSpace(LanguageId) ? unspecified : LanguageId;
            var propertyId = PropertyId.HasValue ? PropertyId.Value.ToString() : unspecified;
            var classId = ClassId.HasValue ? ClassId.Value.ToString() : unspecified;
            return $"Language={ languageId }; Property={ propertyId }; Class={ classId }; ClassPropertyId={ ClassPropertyId }";
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
        /// <see cref="T:System.Object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            // Language IDs are compared with ordinal string equality, so "EN" and "en" are
            // different identifiers. Two nulls in the same slot count as equal.
            return obj is ModelIdentifier x &&
                   ClassPropertyId == x.ClassPropertyId &&
                   LanguageId == x.LanguageId &&
                   PropertyId == x.PropertyId &&
                   ClassId == x.ClassId;
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="T:CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // The fields combined here must match the ones compared in Equals, or equal
            // identifiers could hash apart in dictionaries. A null part adds 0 to the hash.
            int hashCode = 1156922821;
            hashCode = hashCode * -1521134295 + (LanguageId?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (PropertyId?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (ClassId?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + ClassPropertyId.GetHashCode();
            return hashCode;
        }
    }
}
