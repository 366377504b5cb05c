/*
 * Wraps a repository session so an exception escaping any call passed to Invoke is recorded with
 * MfLog.Error, with its message collapsed to one line and the throwing method's name attached. The
 * exception is then rethrown as is.
 */
using Mfiles.Connectors.Wrapping;
using System;

namespace CyviRel.Logging.Wrappers
{
  public class ExceptionLoggingRepositorySession : ConnectorRepositorySessionWrapper
  {
    public ExceptionLoggingRepositorySession( IConnectorRepositorySession instance ) : base( instance )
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
        // A bare throw rethrows the same exception object with its original stack trace.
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

      // Uses the inner exception's message when the outer one is null or empty, else a fixed
      // fallback text.
      if ( string.IsNullOrEmpty( errorMessage ) )
        errorMessage = e.InnerException?.Message ?? "No error message";

      return errorMessage.WithoutLineEndings();
    }
  }
}
