/*
 * Extends the tracked repository session with the user and group lookups of a group-collecting
 * session. Each lookup follows the same pattern: it opens a LoggingScope from the connection's
 * logging information, starts a MetricTracker with the call's arguments, delegates to the wrapped
 * session, and passes the result to StopTracking.
 */
using Mfiles.Connectors.Wrapping;
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;
using static System.String;

namespace CyviRel.Logging.Wrappers
{
  /// <summary>
  /// The wrapped instance and CreateThreadLoggingInformation come from TrackedRepositorySession.
  /// This constructor only accepts a group-collecting session, which it hands to the base.
  /// </summary>
  public class TrackedGroupCollectingRepositorySession : TrackedRepositorySession, IConnectorGroupCollectingRepositorySession, IUserDataSource
  {
    public TrackedGroupCollectingRepositorySession( IConnectorGroupCollectingRepositorySession instance, string connectionName, RepositorySessionInformation sessionInformation ) : base( instance, connectionName, sessionInformation )
    {
    }

    public IEnumerable<UserDataResponse> GetUserData( IReadOnlyList<UserIdentity> users, UserDataRequest request )
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      {
        var tracker = new MetricTracker().StartTracking( new InputInfo( nameof( users ), users ), new InputInfo( nameof( request ), request ) );
        // The as-cast yields null if instance is not a group-collecting session, and the call then
        // throws NullReferenceException.
        var result = ( ( IUserDataSource )( instance as IConnectorGroupCollectingRepositorySession ) ).GetUserData( users, request );

        // The tracker receives the sequence itself. If that sequence is produced lazily, the
        // caller enumerates its items after this logging scope has been disposed.
        tracker.StopTracking( result );

        return result;
      }
    }

    public IEnumerable<UserGroupDataResponse> GetUserGroupData( IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request )
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      {
        var tracker = new MetricTracker().StartTracking( new InputInfo( nameof( groups ), groups ), new InputInfo( nameof( request ), request ) );
        var result = ( ( IUserDataSource )( instance as IConnectorGroupCollectingRepositorySession ) ).GetUserGroupData( groups, request );

        tracker.StopTracking( result );

        return result;
      }
    }

    /// <summary>
    /// This lookup takes no identities, so only the request is recorded as tracker input.
    /// </summary>
    public IEnumerable<UserGroupData> GetAllUserGroupData( UserGroupDataRequest request )
    {
      using ( new LoggingScope( CreateThreadLoggingInformation() ) )
      {
        var tracker = new MetricTracker().StartTracking( new InputInfo( nameof( request ), request ) );
        var result = ( ( IUserDataSource )( instance as IConnectorGroupCollectingRepositorySession ) ).GetAllUserGroupData( request );

        tracker.StopTracking( result );

        return result;
      }
    }
  }
}
