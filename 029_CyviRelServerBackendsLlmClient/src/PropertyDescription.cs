/*
 * Describes one property by id, name and data type; the content type is nullable, so it may be
 * absent.
 */
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class PropertyDescription
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public PropertyDataType DataType { get; set; }
        public PropertyContentType? ContentType { get; set; }
    }
}
