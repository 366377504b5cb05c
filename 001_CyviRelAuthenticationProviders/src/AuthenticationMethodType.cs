namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// How a sign-in method collects identity: single sign-on or explicit credentials.
    /// </summary>
    public enum AuthenticationMethodType
    {
        SSO,
        Credentials,
        // Names the SAML / AD FS and OAuth web handlers use for their sign-in methods.
        Trusted,
        UserAndPass,
        Saml,
    }
}
