/*
 * Enumerates six authorization schemes: none, Basic, Digest, ApiKey, OAuth2, NTLM.
 */
namespace Fenleno.RestDataProvider
{
    public enum ServiceAuthorization
    {
        None, Basic, Digest, ApiKey, OAuth2, NTLM
    }
}
