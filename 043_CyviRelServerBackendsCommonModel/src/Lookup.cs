/*
 * Plain data holder that pairs a value list item id with its display text, version, deletion flag
 * and object type.
 */
namespace CyviRel.ServerBackends.Common.Model
{
    public class Lookup
    {
        public int ValueListItemId { get; set; }
        public string DisplayValue { get; set; }
        public int Version { get; set; }
        public bool IsDeleted { get; set; }
        public int ObjectType { get; set; }
    }
}
