/*
 * How a list member maps to JSON. Auto is the zero value.
 */
namespace SolviVio.Configuration.JsonMapping
{
    public enum JsonListMappingMode
    {
        Auto,
        List,
        Items
    }
}
