/*
 * Pairs a property definition id and its data type with an untyped value.
 */
namespace CyviRel.ServerBackends.Common.Model
{
    public interface IPropertyValue
    {
        int PropertyDef { get; set; }
        PropertyDataType PropertyDataType { get; set; }
        object Value {get;set;}
    }
}
