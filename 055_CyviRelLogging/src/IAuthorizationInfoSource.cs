/*
 * Lets an object expose its AuthorizationInformation to callers that read it.
 */
namespace CyviRel.Logging
{
    public interface IAuthorizationInfoSource
    {
        AuthorizationInformation AuthorizationInformation { get; }
    }
}
