/*
 * Bundles an object version with its property values and attached files as the concrete
 * IVaultObject used by this model.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.Common.Model
{
    public class VaultObject : IVaultObject<PropertyValue, ObjectFile>
    {
        [Required]
        public ObjVer ObjVer { get; set; }

        [Required]
        public IEnumerable<PropertyValue> PropertyValues { get; set; }

        [Required]
        public IEnumerable<ObjectFile> Files { get; set; }
    }
}
