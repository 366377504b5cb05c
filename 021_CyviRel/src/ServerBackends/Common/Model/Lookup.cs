/*
 * Implements ILookup as plain data: a value-list item ID, its display text, version, deleted flag
 * and object type.
 */
using System;
using System.Linq;

namespace CyviRel.ServerBackends.Common.Model
{
    public class Lookup : ILookup
    {
        public int ValueListItemId { get ; set ; }

        public string DisplayValue { get ; set ; }

        public int Version { get ; set ; }

        public bool IsDeleted { get ; set ; }

        public int ObjectType { get ; set ; }
    }
}
