namespace CyviRel.NewOutlook.VaultApplication.Data.EmailPropertyMappings
{
    /// <summary>
    /// Mapping of an email field to the property it is saved in.
    /// </summary>
    public class FieldMapping
    {
        public FieldType FieldType { get; set; }

        public int PropertyDefId { get; set; }

        public FieldMapping(FieldType fieldType, int propertyDefId)
        {
            FieldType = fieldType;
            PropertyDefId = propertyDefId;
        }
    }
}
