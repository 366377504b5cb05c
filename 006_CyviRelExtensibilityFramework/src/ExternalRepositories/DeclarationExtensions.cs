using CyviRel.Extensibility.ExternalRepositories;
using System.Linq;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// Helpers for finding the object type mapped to an external type in a connector declaration.
    /// </summary>
    public static class DeclarationExtensions
    {
        /// <summary>
        /// Determines if an external type is mapped to something.
        /// </summary>
        /// <param name="declaration">Declaration to inspect.</param>
        /// <param name="externalType">External type to check for.</param>
        /// <returns></returns>
        public static bool IsExternalTypeMapped(this RepositoryConnectorDeclaration declaration, string externalType)
        {
            return (null != GetExternalTypeMapped(declaration, externalType));
        }

        /// <summary>
        /// Compares the value of the <see cref="ObjectTypeDeclaration.ExternalType"/> properties
        /// to the given string and returns the first result or <c>null</c>.
        /// </summary>
        /// <param name="declaration">Declaration to inspect.</param>
        /// <param name="externalType">External type to check for.</param>
        public static ObjectTypeDeclaration GetExternalTypeMapped(this RepositoryConnectorDeclaration declaration, string externalType)
        {
            // An exact match wins over the "*" wildcard. Null ObjectTypes gives null. More than
            // one match for either throws from SingleOrDefault.
            return
                (declaration.ObjectTypes?.SingleOrDefault(i => i.ExternalType == externalType)) ??
                (declaration.ObjectTypes?.SingleOrDefault(i => i.ExternalType == "*"));
        }
    }
}
