/*
 * Mapping strategy: CanMap decides whether it applies to a data member, and CreateMapping then
 * builds the mapping.
 */
namespace SolviVio.Configuration.JsonMapping
{
    public interface IJsonValueMapper
    {
        bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr);
        JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping);
    }
}
