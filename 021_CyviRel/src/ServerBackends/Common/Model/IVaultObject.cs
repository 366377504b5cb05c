/*
 * Describes one object version together with its property values and files.
 */
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Common.Model
{
    /// <summary>
    /// Both element types must have a public parameterless constructor, so generic code can create
    /// them with new().
    /// </summary>
    public interface IVaultObject<TPropertyValue, TObjectFile>
        where TPropertyValue: IPropertyValue, new()
        where TObjectFile: IObjectFile, new()
    {
        ObjVer ObjVer { get; set; }

        IEnumerable<TPropertyValue> PropertyValues { get; set; }

        IEnumerable<TObjectFile> Files { get; set; }

    }
}
