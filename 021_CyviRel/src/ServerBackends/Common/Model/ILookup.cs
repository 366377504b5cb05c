/*
 * Describes a value list item: its id, display text, version, deletion flag and object type.
 */
using System;
using System.Linq;

namespace CyviRel.ServerBackends.Common.Model
{
    public interface ILookup
    {
        int ValueListItemId { get; set; }
        string DisplayValue { get; set; }
        int Version { get; set; }
        bool IsDeleted { get; set; }
        int ObjectType { get; set; }

    }
}
