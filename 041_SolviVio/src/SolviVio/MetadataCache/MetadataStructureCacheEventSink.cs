using SolviVio.Core;
using System;
using SolviVio.Common;

namespace SolviVio.MetadataCache
{
	/// <summary>
	/// Shared event hooks for keeping metadata structure cache up to date via
	/// event handling framework. This class is suitable for being used within
	/// a vault application or as standalone component to be manually attached
	/// to event handling system via standard MethodSource pattern.
	/// </summary>
	/// <remarks>
	/// All public event handlers given here will utilize metadata cache update
	/// directly (when configured). If <see cref="MultiStructureCacheManager"/>
	/// is utilized, this would for example mean that any cached re-implementation
	/// of the metadata structure update logic within vault application would
	/// not be called and thus such may need external management by the vault
	/// application.
	/// </remarks>
	public class MetadataStructureCacheEventSink
		: MethodSource, IMetadataStructureCacheEventSink
	{
		/// <summary>
		/// Cache to be updated. Can be given via constructor or configured
		/// later via SetTargetCache.
		/// </summary>
		protected SolviVio.MetadataCache.IMetadataStructureCacheUpdate Cache
		{ get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cache">Cache to be updated.</param>
		public MetadataStructureCacheEventSink( SolviVio.MetadataCache.IMetadataStructureCacheUpdate cache )
		{
			// A null cache is allowed here; every handler checks for null and then does nothing
			// until SetTargetCache supplies one.
			this.Cache = cache;
		}

		/// <summary>
		/// Replacing the target takes effect for the next event; no handler keeps its own copy of
		/// the previous cache.
		/// </summary>
		public void SetTargetCache( SolviVio.MetadataCache.IMetadataStructureCacheUpdate cache )
		{
			this.Cache = cache;
		}

		/// <summary>
		/// Create and modify share one handler because the cache update is an add-or-update keyed
		/// on the group itself.
		/// </summary>
		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterCreateUserGroup )]
		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterModifyUserGroup )]
		virtual public void UpdateUserGroupInCache( EventHandlerEnvironment env )
		{
			if( this.Cache != null )
				this.Cache.AddOrUpdateUserGroupAdmin( env.UserGroupAdmin );
		}

		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterDeleteUserGroup )]
		virtual public void RemoveUserGroupFromCache( EventHandlerEnvironment env )
		{
			// Groups and user accounts are removed by numeric ID, while login accounts are removed
			// by account name, matching how each cache method is keyed.
			if( this.Cache != null )
				this.Cache.RemoveUserGroup( env.UserGroupAdmin.UserGroup.ID );
		}


		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterCreateUserAccount )]
		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterModifyUserAccount )]
		virtual public void UpdateUserInCache( EventHandlerEnvironment env )
		{
			if( this.Cache != null )
				this.Cache.AddOrUpdateUserAccount( env.UserAccount );
		}

		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterDeleteUserAccount )]
		virtual public void RemoveUserFromCache( EventHandlerEnvironment env )
		{
			if( this.Cache != null )
				this.Cache.RemoveUserAccount( env.UserAccount.ID );
		}

		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterCreateLoginAccount )]
		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterModifyLoginAccount )]
		virtual public void UpdateLoginInCache( EventHandlerEnvironment env )
		{
			if( this.Cache != null )
				this.Cache.AddOrUpdateLoginAccount( env.LoginAccount );
		}

		[EventHandler( MFilesAPI.MFEventHandlerType.MFEventHandlerAfterDeleteLoginAccount )]
		virtual public void RemoveLoginFromCache( EventHandlerEnvironment env )
		{
			// Login accounts are keyed by AccountName, so a renamed login would be removed under
			// the name the event carries.
			if( this.Cache != null )
				this.Cache.RemoveLoginAccount( env.LoginAccount.AccountName );
		}
	}
}
