namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// How a sign-in method collects identity: single sign-on or explicit credentials.
    /// </summary>
    public enum AuthenticationMethodType
    {
        SSO,
        Credentials,
    }
}
