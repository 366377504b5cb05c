/*
 * Describes a property identified by MFIdentifier together with a value of type T.
 */
using SolviVio.Configuration;

namespace CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos
{
    public interface IPropertyAndValueDto<T>
    {
        MFIdentifier PropertyIdentifier { get; set; }
        T Value { get; set; }
    }
}
