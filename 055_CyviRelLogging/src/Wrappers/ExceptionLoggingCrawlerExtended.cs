/*
 * Adds IAuthorizationInfoSource to the exception-logging crawler by forwarding to the wrapped
 * crawler, yielding null when that crawler does not implement the interface.
 */
using Mfiles.Connectors.Wrapping;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingCrawlerExtended : ExceptionLoggingCrawler, IAuthorizationInfoSource
  {
    public AuthorizationInformation AuthorizationInformation => ( instance as IAuthorizationInfoSource )?.AuthorizationInformation;

    public ExceptionLoggingCrawlerExtended( IConnectorCrawler instance ) : base( instance )
    {
    }
  }
}
