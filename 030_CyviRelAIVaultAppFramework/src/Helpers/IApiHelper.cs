/*
 * Declares the two property-writing calls that ApiHelper implements, so callers can depend on this
 * interface instead.
 */
using MFilesAPI;

namespace  CyviRel.AIVaultAppFramework.Helpers
{
    public  interface IApiHelper
    {
        ObjectVersionAndProperties SetAllProperties(Vault vault, ObjVer objVer, bool allowModifyingCheckedInObject, bool allowMissingRequiredProperties, PropertyValues propertyValues);
        /// <summary>
        /// Argument order differs from SetAllProperties.
        /// </summary>
        ObjectVersionAndProperties SetProperties(Vault vault, ObjVer objVer, PropertyValues propertyValues,bool allowMissingRequiredProperties);
    }
}
