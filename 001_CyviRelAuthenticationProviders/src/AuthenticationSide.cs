namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Which process performs authentication, the client or the server.
    /// </summary>
    public enum AuthenticationSide
    {
        Client,
        Server,
    }
}
