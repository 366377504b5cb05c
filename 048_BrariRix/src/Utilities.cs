/*
 * Answers whether an external type name is mapped in a connector declaration's object types.
 */
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace BrariRix
{
    public static class Utilities
    {
        public static bool IsExternalTypeMapped(string externalTypeName, RepositoryConnectorDeclaration declaration)
        {
            // An entry whose external type is "*" matches any name.
            return declaration.ObjectTypes.Any(o => o.ExternalType == externalTypeName || o.ExternalType == "*");
        }
    }
}
