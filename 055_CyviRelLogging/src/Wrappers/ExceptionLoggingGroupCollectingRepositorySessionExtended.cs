/*
 * Exposes the wrapped group-collecting session's authorization information, if it has any, on the
 * exception-logging wrapper. The property returns null when the wrapped session is not an
 * IAuthorizationInfoSource.
 */
using Mfiles.Connectors.Wrapping;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingGroupCollectingRepositorySessionExtended : ExceptionLoggingGroupCollectingRepositorySession, IAuthorizationInfoSource
  {
    public AuthorizationInformation AuthorizationInformation => ( instance as IAuthorizationInfoSource )?.AuthorizationInformation;

    public ExceptionLoggingGroupCollectingRepositorySessionExtended( IConnectorGroupCollectingRepositorySession instance ) : base( instance )
    {
    }
  }
}
