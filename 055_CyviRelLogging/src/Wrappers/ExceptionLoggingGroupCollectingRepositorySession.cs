/*
 * Wraps a group-collecting repository session so that exceptions raised inside calls passed to its
 * Invoke hooks are written to MfLog as errors and then rethrown unchanged. The logged message is
 * flattened to one line, and the failing method's name is included.
 */
using Mfiles.Connectors.Wrapping;
using System;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingGroupCollectingRepositorySession : ConnectorGroupCollectingRepositorySessionWrapper
  {
    public ExceptionLoggingGroupCollectingRepositorySession( IConnectorGroupCollectingRepositorySession instance ) : base( instance )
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
        // Rethrowing with a bare throw preserves the stack trace; the wrapper only observes the
        // failure.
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

      MfLog.Error( e, shortErrorMessage, targetSite: e.TargetSite?.Name );
    }

    private string ExtractAndCleanErrorMessage( Exception e )
    {
      string errorMessage = e.Message;

      // An empty message is replaced by the inner exception's message, or by "No error message"
      // when no inner exception exists.
      if ( string.IsNullOrEmpty( errorMessage ) )
        errorMessage = e.InnerException?.Message ?? "No error message";

      return errorMessage.WithoutLineEndings();
    }
  }
}
