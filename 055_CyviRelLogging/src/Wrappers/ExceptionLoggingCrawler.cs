/*
 * Wraps a connector crawler so any exception escaping a call passed to the wrapper's Invoke hooks
 * is logged through MfLog.Error and then rethrown. Before logging, the message is reduced to a
 * single line and the name of the throwing method is attached.
 */
using Mfiles.Connectors.Wrapping;
using System;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingCrawler : ConnectorCrawlerWrapper
  {
    public ExceptionLoggingCrawler( IConnectorCrawler instance ) : base( instance )
    {
    }

    protected override void Invoke( Action a )
    {
      try
      {
        a();
      }
      catch ( Exception e )
      {
        LogException( e );
        // A bare throw keeps the original exception and stack trace, so callers see the same
        // failure they would see without the wrapper.
        throw;
      }
    }

    protected override TR Invoke<TR>( Func<TR> f )
    {
      try
      {
        return f();
      }
      catch ( Exception e )
      {
        LogException( e );
        throw;
      }
    }

    private void LogException( Exception e )
    {
      var shortErrorMessage = ExtractAndCleanErrorMessage( e );

      // TargetSite is null when the throwing method is unknown, and targetSite is then passed as
      // null.
      MfLog.Error( e, shortErrorMessage, targetSite: e.TargetSite?.Name );
    }

    private string ExtractAndCleanErrorMessage( Exception e )
    {
      string errorMessage = e.Message;

      // A null or empty message falls back to the inner exception's message, or to a fixed text
      // when there is no inner exception.
      if ( string.IsNullOrEmpty( errorMessage ) )
        errorMessage = e.InnerException?.Message ?? "No error message";

      return errorMessage.WithoutLineEndings();
    }
  }
}
