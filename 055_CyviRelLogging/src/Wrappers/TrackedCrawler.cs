/*
 * Decorates a connector crawler so that each property read and method call runs inside a
 * LoggingScope built from connection logging information, is measured by a MetricTracker, and is
 * then delegated to the wrapped crawler. Members that return a value start the tracker, make the
 * call and pass the result to StopTracking. Void members and MoveToPosition rely on disposing the
 * tracker instead. The logging information is rebuilt on every call: it prefers the wrapped
 * crawler's authorization information and falls back to the session information given at
 * construction.
 */
using System;
using Mfiles.Connectors.Wrapping;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging.Wrappers
{
  /// <summary>
  /// Deriving from MarshalByRefObject lets instances be used across AppDomain boundaries by
  /// reference.
  /// </summary>
  public class TrackedCrawler : MarshalByRefObject, IConnectorCrawler
  {
    private readonly IConnectorCrawler instance;
    private readonly string connectionName;
    private readonly RepositorySessionInformation sessionInformation;

    public bool HasMoreObjects
    {
      get
      {
        // The scope is opened before the tracker starts and disposed after it stops, so both
        // tracking calls happen inside it. If the wrapped call throws, StopTracking is skipped and
        // the exception propagates once the scope is disposed.
        using ( new LoggingScope( CreateThreadLoggingInformation() ) )
        {
          var tracker = new MetricTracker().StartTracking();
          var result = ( ( ICrawler )instance ).HasMoreObjects;

          tracker.StopTracking( result );

          return result;
        }
      }
    }

    public bool CanReturnRemovedObjects
    {
      get
      {
        using ( new LoggingScope( CreateThreadLoggingInformation() ) )
        {
          var tracker = new MetricTracker().StartTracking();
          var result = ( ( ICrawler )instance ).CanReturnRemovedObjects;

          tracker.StopTracking( result );

          return result;
        }
      }
    }

    public TrackedCrawler( IConnectorCrawler instance, string connectionName, RepositorySessionInformation sessionInformation )
    {
      this.instance = instance;
      this.connectionName = connectionName;
      this.sessionInformation = sessionInformation;
    }

    public void Dispose()
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      using ( new MetricTracker().StartTracking() )
      {
        instance.Dispose();
      }
    }

    /// <summary>
    /// The position string is recorded as tracker input. The boolean result is returned but never
    /// handed to the tracker, which is only disposed.
    /// </summary>
    public bool MoveToPosition( string position )
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      using ( new MetricTracker().StartTracking( new InputInfo( nameof( position ), position ) ) )
      {
        return ( ( ICrawler )instance ).MoveToPosition( position );
      }
    }

    public string GetCurrentPositionAsString()
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      {
        var tracker = new MetricTracker().StartTracking();
        var result = ( ( ICrawler )instance ).GetCurrentPositionAsString();

        tracker.StopTracking( result );

        return result;
      }
    }

    public CrawlerResponse GetNextBatch( int preferredBatchSize )
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      {
        // The requested batch size is recorded as input, and the returned CrawlerResponse is
        // recorded as the result.
        var tracker = new MetricTracker().StartTracking( new InputInfo( nameof( preferredBatchSize ), preferredBatchSize ) );
        var result = ( ( ICrawler )instance ).GetNextBatch( preferredBatchSize );

        tracker.StopTracking( result );

        return result;
      }
    }

    /// <summary>
    /// The cast to IFullCrawler throws InvalidCastException if the wrapped crawler does not
    /// implement it. MoveToLatestPosition does the same with IDeltaCrawler.
    /// </summary>
    public void MoveToFirstPosition()
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      using ( new MetricTracker().StartTracking() )
      {
        ( ( IFullCrawler )instance ).MoveToFirstPosition();
      }
    }

    public void MoveToLatestPosition()
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      using ( new MetricTracker().StartTracking() )
      {
        ( ( IDeltaCrawler )instance ).MoveToLatestPosition();
      }
    }

    /// <summary>
    /// Called at the start of every member and never cached, so the next call's scope reflects any
    /// change in the wrapped crawler's authorization information.
    /// </summary>
    private ConnectionLoggingInfo CreateThreadLoggingInformation()
    {
      ConnectionLoggingInfo? loggingInfo = null;

      if ( instance is IAuthorizationInfoSource authorizationInfoSource )
        loggingInfo = authorizationInfoSource.AuthorizationInformation.ToConnectionLoggingInfo( connectionName );

      // Falls back to the session information when the crawler is not an authorization source or
      // the conversion produced null.
      loggingInfo ??= ConnectionLoggingInfo.FromSessionInfo( connectionName, sessionInformation );

      return loggingInfo.Value;
    }
  }
}
