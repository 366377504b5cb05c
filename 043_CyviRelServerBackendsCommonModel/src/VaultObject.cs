/*
 * Bundles an ObjVer with its property values and files; each stays null until assigned.
 */
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Common.Model
{
    public class VaultObject
    {
        public ObjVer ObjVer { get; set; }
        public IEnumerable<PropertyValue> PropertyValues { get; set; }
        public IEnumerable<ObjectFile> Files { get; set; }
    }
}
