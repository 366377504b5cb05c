/*
 * Makes the exception-logging repository session an IAuthorizationInfoSource by forwarding the
 * property to the wrapped session. The result is null if the wrapped session lacks that interface.
 */
using Mfiles.Connectors.Wrapping;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingRepositorySessionExtended : ExceptionLoggingRepositorySession, IAuthorizationInfoSource
  {
    public AuthorizationInformation AuthorizationInformation => ( instance as IAuthorizationInfoSource )?.AuthorizationInformation;

    public ExceptionLoggingRepositorySessionExtended( IConnectorRepositorySession instance ) : base( instance )
    {
    }
  }
}
