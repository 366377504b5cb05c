/*
 * Adapts a RepositorySessionInformation by passing through its store, user and reason, and by
 * wrapping its AuthenticationData in an AuthenticationDataAdaptor once, at construction.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles
{
    public class RepositorySessionInformationAdaptor : IRepositorySessionInformationAdaptor
    {
        private IAuthenticationDataAdaptor _authenticationData;

        private readonly RepositorySessionInformation _wrapped;

        public IAuthenticationDataAdaptor AuthenticationData => _authenticationData;

        public IAuthenticationDataStore AuthenticationDataStore => _wrapped.AuthenticationDataStore;

        public CyviRelUserInfo MFilesUser => _wrapped.CyviRelUser;

        public AuthenticationReason AuthenticationReason => _wrapped.AuthenticationReason;

        public RepositorySessionInformationAdaptor(RepositorySessionInformation wrappedObject)
        {
            _wrapped = wrappedObject;
            // When the session carries no authentication data, AuthenticationData stays null.
            // Otherwise the adaptor's validation runs here, so an invalid payload makes this
            // constructor throw AuthenticationFailedException.
            if (_wrapped.AuthenticationData != null)
            {
                _authenticationData = new AuthenticationDataAdaptor(_wrapped.AuthenticationData);
            }
        }
    }
}
