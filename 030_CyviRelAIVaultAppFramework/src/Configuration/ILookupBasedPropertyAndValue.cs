/*
 * Narrows the property-and-value pair to an MFIdentifier value and adds a target value list
 * identifier.
 */
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using SolviVio.Configuration;

namespace CyviRel.AIVaultAppFramework.Configuration
{
    public interface ILookupBasedPropertyAndValue : IPropertyAndValueDto<MFIdentifier>
    {
        MFIdentifier TargetValueList { get; set; }
    }
}
