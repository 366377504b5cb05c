/*
 * Pairs a property definition id with an untyped value and the PropertyDataType recorded beside
 * it.
 */
namespace CyviRel.ServerBackends.Common.Model
{
    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public PropertyDataType PropertyDataType { get; set; }
        public object Value { get; set; }
    }
}
