/*
 * Immutable record of whether authentication is set for each of the three special users of one
 * instance. ConnectionStatus exposes these values through pass-through properties and compares
 * them with its requirement flags.
 */
namespace BrariRix.DataStructures
{
    public class AuthenticationStatus
    {
        public bool CommonUserAuthenticated { get; }
        public bool PermissionsRetrieverAuthenticated { get; }
        public bool IndexerUserAuthenticated { get; }

        public AuthenticationStatus(bool commonUserAuthenticated, bool permissionsRetrieverAuthenticated, bool indexerUserAuthenticated)
        {
            CommonUserAuthenticated = commonUserAuthenticated;
            PermissionsRetrieverAuthenticated = permissionsRetrieverAuthenticated;
            IndexerUserAuthenticated = indexerUserAuthenticated;
        }
    }
}
