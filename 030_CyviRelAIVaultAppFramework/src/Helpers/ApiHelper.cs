/*
 * Passes property writes straight to the vault's ObjectPropertyOperations and returns the updated
 * version with its properties; since the vault comes in on each call, one helper instance keeps no
 * state between vaults.
 */
using MFilesAPI;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    public class ApiHelper: IApiHelper
    {
        public ObjectVersionAndProperties SetAllProperties(Vault vault, ObjVer objVer, bool allowModifyingCheckedInObject, bool allowMissingRequiredProperties, PropertyValues propertyValues)
        {
            return vault.ObjectPropertyOperations.SetAllPropertiesEx(  objVer,  allowModifyingCheckedInObject,  allowMissingRequiredProperties,  propertyValues);
        }
        /// <summary>
        /// Unlike SetAllProperties, this takes the values before the required-property flag and has
        /// no checked-in option.
        /// </summary>
        public ObjectVersionAndProperties SetProperties(Vault vault, ObjVer objVer, PropertyValues propertyValues, bool allowMissingRequiredProperties)
        {
            return vault.ObjectPropertyOperations.SetPropertiesEx(objVer, propertyValues, allowMissingRequiredProperties);
        }
    }
}
