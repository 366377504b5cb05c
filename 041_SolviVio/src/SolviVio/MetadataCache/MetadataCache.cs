/*
 * Wraps an M-Files Vault so that metadata-structure reads are answered from an
 * IMetadataStructureCache, while most other members forward straight to the wrapped vault. Wrap
 * builds a concrete instance through ComInterfaceAutoImpl and calls Initialize, which must run
 * first because every member reads InnerVault or structure. The operations properties for classes,
 * object types, property definitions, workflows, users, objects and user groups build a fresh
 * wrapper on each access and hand it the vault and the cache held at that moment. Rebuild replaces
 * the shared structure field, possibly later from a background task, so operations objects fetched
 * before the swap keep using the older cache.
 */
using MFilesAPI;
using System;
using System.Threading.Tasks;

namespace SolviVio.MetadataCache
{
	/// <summary>
	/// Base class for all <see cref="Vault"/> wrappers.
	/// </summary>
	/// <remarks>
	/// <para>Because it is accessed via a COM interface, none of the overrides (members, properties) will call into this class; unless it is directly cast to this type.</para>
	/// </remarks>
	public abstract class MetadataCacheVault
		: Vault
	{
		#region Constructor
		/// <summary>
		/// Protected because the class is abstract; callers get instances from Wrap, which asks
		/// ComInterfaceAutoImpl for a concrete type.
		/// </summary>
		protected MetadataCacheVault() { }
		#endregion Constructor

		#region Static creator
		/// <summary>
		/// Returns an initialised wrapper around a raw vault; passing a vault that is already a
		/// MetadataCacheVault throws an ApplicationException with no message, so wrappers are never
		/// nested.
		/// </summary>
		public static MetadataCacheVault Wrap(Vault vault, IMetadataStructureCache metadataStructureCache)
		{
			if (vault is MetadataCacheVault)
				throw new ApplicationException();

			// Instances come from ComInterfaceAutoImpl rather than new, since this type is
			// abstract and declares GetAsGrpcProxy without a body.
			var wrapper = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVault>();
			wrapper.Initialize(vault, metadataStructureCache);
			return wrapper;
		}
		#endregion Static creator

		#region Initialisation
		/// <summary>
		/// Stores both values as given with no null checks; until this runs, InnerVault and
		/// structure are null and every forwarding member fails.
		/// </summary>
		public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
		{
			InnerVault = vault;
			structure = metadataStructureCache;
		}
		#endregion Initialisation

		#region Accessing
		/// <summary>
		/// Shared by every cache-backed lookup here; Rebuild may reassign it from another thread,
		/// and each operations wrapper copies the value it sees when created.
		/// </summary>
		protected IMetadataStructureCache structure;
		/// <summary>
		/// The unwrapped vault that all non-cached calls go to; only Initialize sets it.
		/// </summary>
		public Vault InnerVault
		{ get; private set; }
		#endregion Accessing

		#region Methods

		/// <summary>
		/// Swaps in a fresh cache for the vault. If the new cache is ready it is assigned at once;
		/// otherwise a background task waits for it and assigns it later, and until then lookups
		/// keep using the previous cache. The method returns without waiting for that task.
		/// </summary>
		public virtual void Rebuild()
		{
			// Build a new cache based on the current version. Backgrounded during initial obtaining of the cache.
			var newCache = MetadataStructureCache.GetVaultCache(InnerVault, true, MetadataStructureCache.OptionFlags.None);

			// We're not yet ready, so we'll wait for this.
			if (!newCache.IsReady)
				Task.Run(() =>
				{
					// Wait!
					newCache.WaitReady();

					// Now we're good to use it.
					this.structure = newCache;
				});
			// We're ready right now, so we'll change immediately.
			else
				this.structure = newCache;
		}

		/// <summary>
		/// Answered only by the cache; unlike the alias lookup, there is no fallback to the vault.
		/// </summary>
		public virtual StateAdmin GetStateAdmin(int stateId)
		{
			return this.structure.GetStateAdmin(InnerVault, stateId);
		}
		#endregion Methods

		#region Inherited Overrides
		/// <summary>
		/// A new wrapper is built on every read, so two reads return distinct objects; its
		/// Initialize throws ArgumentNullException if structure is still null.
		/// </summary>
		public virtual VaultClassOperations ClassOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultClassOperations>();
				newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}
		/// <summary>
		/// Not virtual; goes through the IVault interface of the inner vault, as DetachSession
		/// does.
		/// </summary>
		public void DisconnectDevice(string DeviceToken)
		{
			((IVault)this.InnerVault).DisconnectDevice(DeviceToken);
		}

		public string DetachSession()
		{
			return ((IVault)this.InnerVault).DetachSession();
		}

		/// <summary>
		/// Same per-read construction as ClassOperations, binding the wrapper to the current
		/// structure value.
		/// </summary>
		public virtual VaultObjectTypeOperations ObjectTypeOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultObjectTypeOperations>();
				newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}
		public virtual VaultPropertyDefOperations PropertyDefOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultPropertyDefOperations>();
				newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}
		public virtual VaultWorkflowOperations WorkflowOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultWorkflowOperations>();
                newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}
		public virtual VaultUserOperations UserOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultUserOperations>();
                newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}

		/// <summary>
		/// Same per-read construction; a caller that keeps the returned object keeps the cache that
		/// was current when it was read.
		/// </summary>
		public virtual VaultObjectOperations ObjectOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultObjectOperations>();
				newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}

		public virtual VaultUserGroupOperations UserGroupOperations
		{
			get
			{
				var newOperations = ComInterfaceAutoImpl.GetInstanceOfCompletedType<MetadataCacheVaultUserGroupOperations>();
				newOperations.Initialize(this.InnerVault, structure);
				return newOperations;
			}
		}

		/// <summary>
		/// Tries the cache for seven item types, falling back to the vault when the cache reports
		/// no match. Any other item type leaves result null and goes straight to the vault.
		/// </summary>
		public virtual int GetMetadataStructureItemIDByAlias(MFMetadataStructureItem metadataStructureItemType, string alias, bool raiseErrorIfMultipleMatchesFound = true)
		{
			int? result = null;
			// Each case assigns an int, so result is non-null after any matched case and stays
			// null only for item types not listed.
			switch (metadataStructureItemType)
			{
				case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
					result = this.structure.GetObjectTypeIdByAlias(InnerVault, alias);
					break;
				case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef:
					result = this.structure.GetPropertyDefIdByAlias(InnerVault, alias);
					break;
				case MFMetadataStructureItem.MFMetadataStructureItemClass:
					result = this.structure.GetClassIdByAlias(InnerVault, alias);
					break;
				case MFMetadataStructureItem.MFMetadataStructureItemWorkflow:
					result = this.structure.GetWorkflowIdByAlias(InnerVault, alias);
					break;
				case MFMetadataStructureItem.MFMetadataStructureItemState:
					result = this.structure.GetWorkflowStateIdByAlias(InnerVault, alias);
					break;
				// Named ACLs use their own sentinel for a miss, handled below.
				case MFMetadataStructureItem.MFMetadataStructureItemNamedACL:
					result = this.structure.GetNamedACLIdByAlias(InnerVault, alias);
					break;
				case MFMetadataStructureItem.MFMetadataStructureItemUserGroup:
					result = this.structure.GetUserGroupIdByAlias(InnerVault, alias);
					break;
			}

			// Check the cached value, if we got one.
			if (result != null)
			{
				// For a named ACL, -1000 is treated as "not found"; fix-up to null.
				if 
					(
						result.Value == -1000 
						&& metadataStructureItemType == MFMetadataStructureItem.MFMetadataStructureItemNamedACL
					)
					result = null;
				// Fix-up invalid IDs to null.
				else if (result.Value == -1)
					result = null;
				
				// If we got a non-null value, return it.
				if (null != result)
					return result.Value;
				
				// Otherwise continue.
			}

			// Fallback path: the server resolves the alias, and raiseErrorIfMultipleMatchesFound
			// is used only here, never by the cache.
			return ((IVault)this.InnerVault).GetMetadataStructureItemIDByAlias(metadataStructureItemType, alias, raiseErrorIfMultipleMatchesFound);
		}

		/// <summary>
		/// From here on, members forward to InnerVault without touching the cache; their results
		/// come from the raw vault, so any operations object they return is not cache-backed.
		/// </summary>
		public virtual object Async { get { return this.InnerVault.Async; } }

		public virtual VaultObjectPropertyOperations ObjectPropertyOperations { get { return this.InnerVault.ObjectPropertyOperations; } }

		public virtual VaultLoginAccountOperations LoginAccountOperations { get { return this.InnerVault.LoginAccountOperations; } }

		public virtual VaultAutomaticMetadataOperations AutomaticMetadataOperations { get { return this.InnerVault.AutomaticMetadataOperations; } }

		public virtual VaultClassGroupOperations ClassGroupOperations { get { return this.InnerVault.ClassGroupOperations; } }

		public virtual VaultClientOperations ClientOperations { get { return this.InnerVault.ClientOperations; } }

		public virtual int CurrentLoggedInUserID { get { return this.InnerVault.CurrentLoggedInUserID; } }

		public virtual VaultCustomApplicationManagementOperations CustomApplicationManagementOperations { get { return this.InnerVault.CustomApplicationManagementOperations; } }

		public virtual VaultDataSetOperations DataSetOperations { get { return this.InnerVault.DataSetOperations; } }

		public virtual VaultElectronicSignatureOperations ElectronicSignatureOperations { get { return this.InnerVault.ElectronicSignatureOperations; } }

		public virtual VaultEventLogOperations EventLogOperations { get { return this.InnerVault.EventLogOperations; } }

		public virtual VaultExtensionMethodOperations ExtensionMethodOperations { get { return this.InnerVault.ExtensionMethodOperations; } }

		/// <summary>
		/// Both get and set reach the inner vault; the wrapper keeps no copy of the flag.
		/// </summary>
		public virtual bool KeepAlive
		{
			get { return this.InnerVault.KeepAlive; }
			set { this.InnerVault.KeepAlive = value; }
		}

		public virtual bool LoggedIn { get { return this.InnerVault.LoggedIn; } }

		public virtual VaultManagementOperations ManagementOperations { get { return this.InnerVault.ManagementOperations; } }

		public virtual string Name { get { return this.InnerVault.Name; } }

		public virtual VaultNamedACLOperations NamedACLOperations { get { return this.InnerVault.NamedACLOperations; } }

		public virtual VaultNamedValueStorageOperations NamedValueStorageOperations { get { return this.InnerVault.NamedValueStorageOperations; } }

		public virtual VaultObjectFileOperations ObjectFileOperations { get { return this.InnerVault.ObjectFileOperations; } }

		public virtual VaultObjectSearchOperations ObjectSearchOperations { get { return this.InnerVault.ObjectSearchOperations; } }

		public virtual bool ReadOnlyAccess { get { return this.InnerVault.ReadOnlyAccess; } }

		public virtual VaultScheduledJobManagementOperations ScheduledJobManagementOperations { get { return this.InnerVault.ScheduledJobManagementOperations; } }

		public virtual SessionInfo SessionInfo { get { return this.InnerVault.SessionInfo; } }

		public virtual VaultTraditionalFolderOperations TraditionalFolderOperations { get { return this.InnerVault.TraditionalFolderOperations; } }

		public virtual VaultUserSettingOperations UserSettingOperations { get { return this.InnerVault.UserSettingOperations; } }

		public virtual VaultValueListItemOperations ValueListItemOperations { get { return this.InnerVault.ValueListItemOperations; } }

		public virtual VaultValueListOperations ValueListOperations { get { return this.InnerVault.ValueListOperations; } }

		public virtual Languages VaultLanguages { get { return this.InnerVault.VaultLanguages; } }

		public virtual VaultViewOperations ViewOperations { get { return this.InnerVault.ViewOperations; } }

		public virtual void ChangePassword(string oldPassword, string newPassword)
		{
			InnerVault.ChangePassword(oldPassword, newPassword);
		}

		/// <summary>
		/// Passes vaultSource through unchanged to the inner vault.
		/// </summary>
		public virtual void CloneFrom(Vault vaultSource)
		{
			InnerVault.CloneFrom(vaultSource);
		}

		public virtual string GetGUID()
		{
			return InnerVault.GetGUID();
		}

		public virtual string GetMFilesURLForVaultRoot()
		{
			return InnerVault.GetMFilesURLForVaultRoot();
		}

		public virtual MFilesVersion GetServerVersionOfVault()
		{
			return InnerVault.GetServerVersionOfVault();
		}

		public virtual void LogOutSilent()
		{
			InnerVault.LogOutSilent();
		}

		public virtual bool LogOutWithDialogs(IntPtr parentWindow)
		{
			return InnerVault.LogOutWithDialogs(parentWindow);
		}

		public virtual void TestConnectionToServer()
		{
			InnerVault.TestConnectionToServer();
		}

		public virtual void TestConnectionToVault()
		{
			InnerVault.TestConnectionToVault();
		}

		public virtual void TestConnectionToVaultWithTimeout(int timeoutInMilliseconds)
		{
			InnerVault.TestConnectionToVaultWithTimeout(timeoutInMilliseconds);
		}

		public virtual VaultNotificationOperations NotificationOperations { get { return this.InnerVault.NotificationOperations; } }

		public virtual VaultServerDataPushOperations ServerDataPushOperations { get { return this.InnerVault.ServerDataPushOperations; } }

		/// <summary>
		/// Returns the inner vault's clone, not a wrapper, so work on the clone has no cache.
		/// </summary>
		public virtual Vault CloneForParallelActivity()
		{
			return this.InnerVault.CloneForParallelActivity();
		}

		public virtual string LoginSessionID { get { return this.InnerVault.LoginSessionID; } }

		public virtual VaultSharedLinkOperations SharedLinkOperations { get { return this.InnerVault.SharedLinkOperations; } }

		/// <summary>
		/// Read from the server each call rather than from the cache.
		/// </summary>
		public virtual int GetMetadataStructureVersionID()
		{
			return this.InnerVault.GetMetadataStructureVersionID();
		}

		public virtual string GetAllTranslations()
		{
			return this.InnerVault.GetAllTranslations();
		}

		public virtual LicenseStatus GetServerLicenseStatus()
		{
			return this.InnerVault.GetServerLicenseStatus();
		}

		public VaultExternalObjectOperations ExternalObjectOperations
		{
			get { return this.InnerVault.ExternalObjectOperations; }
		}

		public VaultExtensionAuthenticationOperations ExtensionAuthenticationOperations
		{
			get { return this.InnerVault.ExtensionAuthenticationOperations; }
		}

		public VaultUserOperationsEx UserOperationsEx
		{
			get { return this.InnerVault.UserOperationsEx; }
		}

		public VaultApplicationTaskOperations ApplicationTaskOperations
		{
			get { return this.InnerVault.ApplicationTaskOperations; }
		}

		public void Restart()
		{
			this.InnerVault.Restart();
		}

		public MFilesAPI.VaultServerAttachments GetVaultServerAttachments()
		{
			return this.InnerVault.GetVaultServerAttachments();
		}

		public VaultDocumentComparisonOperations DocumentComparisonOperations
		{
			get { return this.InnerVault.DocumentComparisonOperations; }
		}

		public VaultWOPIOperations VaultWOPIOperations
		{
			get { return this.InnerVault.VaultWOPIOperations; }
		}

		/// <summary>
		/// The plural alias lookup is not cached, unlike GetMetadataStructureItemIDByAlias.
		/// </summary>
		public MetadataStructureAliases GetMetadataStructureItemIDsByAliases(MFMetadataStructureItem MetadataStructureItemType, bool bUnambiguousAliasesOnly)
		{
			return this.InnerVault.GetMetadataStructureItemIDsByAliases(MetadataStructureItemType, bUnambiguousAliasesOnly);
		}

		public virtual VaultManagementOperationsAccess ManagementOperationsAccess { get { return this.InnerVault.ManagementOperationsAccess; } }

		public uint DoesLicenseHaveFeature(uint feature)
		{
			return this.InnerVault.DoesLicenseHaveFeature(feature);
		}

		public VaultConversationOperations ConversationOperations
		{
			get { return this.InnerVault.ConversationOperations; }
		}

		/// <summary>
		/// Declared without a body; each concrete subtype has to provide it.
		/// </summary>
		public abstract MFilesAPI.Vault GetAsGrpcProxy();

		/// <summary>
		/// Both accessors act on the inner vault.
		/// </summary>
		public bool EntityVersionChecksEnabled
		{
			get { return this.InnerVault.EntityVersionChecksEnabled; }
			set { this.InnerVault.EntityVersionChecksEnabled = value; }
		}

		public VaultCloudManagementApiOperations CloudManagementApiOperations
		{
			get { return this.InnerVault.CloudManagementApiOperations; }
		}
		#endregion Inherited Overrides
	}

	/// <summary>
	/// Class operations whose single-class reads and alias or GUID lookups come from the cache,
	/// while listings and every change go to the vault's own class operations. Changes made through
	/// here do not update the cache.
	/// </summary>
	public abstract class MetadataCacheVaultClassOperations
		: VaultClassOperations
	{
		#region Constructor
		protected MetadataCacheVaultClassOperations() { }
		#endregion Constructor

		#region Initialisation
		/// <summary>
		/// The vault handed to each cache call so the cache can look up the structure that belongs
		/// to it.
		/// </summary>
		private Vault vault;
		/// <summary>
		/// Captured once in Initialize and reused by every pass-through call.
		/// </summary>
		private VaultClassOperations vaultClassOperations;
		private IMetadataStructureCache metadataStructureCache;

		/// <summary>
		/// Unlike the vault wrapper's Initialize, this rejects null for either argument with
		/// ArgumentNullException.
		/// </summary>
		public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
		{
			if (null == vault)
				throw new ArgumentNullException("vault");

			if (null == metadataStructureCache)
				throw new ArgumentNullException("metadataStructureCache");

			this.vault = vault;
			// MetadataCacheVault passes its InnerVault here, so this is the raw vault's
			// ClassOperations and pass-through calls never loop back into a wrapper.
			this.vaultClassOperations = vault.ClassOperations;
			this.metadataStructureCache = metadataStructureCache;
		}
		#endregion Initialisation
		
		#region Methods
		public virtual ObjectClassAdmin AddObjectClassAdmin(ObjectClassAdmin objectClassAdmin)
		{
			// Goes to the server; the new class is not added to the cache.
			return ((IVaultClassOperations)vaultClassOperations).AddObjectClassAdmin(objectClassAdmin);
		}

		/// <summary>
		/// Full listings always come from the server, even where single lookups use the cache.
		/// </summary>
		public virtual ObjectClasses GetAllObjectClasses()
		{
			return ((IVaultClassOperations)vaultClassOperations).GetAllObjectClasses();
		}

		public virtual ObjectClassesAdmin GetAllObjectClassesAdmin()
		{
			return ((IVaultClassOperations)vaultClassOperations).GetAllObjectClassesAdmin();
		}

		/// <summary>
		/// Served from the cache only, with no fallback to the server.
		/// </summary>
		public virtual ObjectClass GetObjectClass(int classId)
		{
			return this.metadataStructureCache.GetObjectClass(this.vault, classId);
		}

		/// <summary>
		/// Also from the cache, so edits made through UpdateObjectClassAdmin may not show here
		/// until the cache is rebuilt.
		/// </summary>
		public virtual ObjectClassAdmin GetObjectClassAdmin(int classId)
		{
			return this.metadataStructureCache.GetObjectClassAdmin(this.vault, classId);
		}

		public virtual ObjectClasses GetObjectClasses(int objectType)
		{
			return ((IVaultClassOperations)vaultClassOperations).GetObjectClasses(objectType);
		}

		public virtual ObjectClassesAdmin GetObjectClassesAdmin(int objectType)
		{
			return ((IVaultClassOperations)vaultClassOperations).GetObjectClassesAdmin(objectType);
		}

		/// <summary>
		/// Returns the cache's answer as is, sentinel included; there is no -1 fallback to the
		/// server as in the vault-level alias lookup.
		/// </summary>
		public virtual int GetObjectClassIDByAlias(string alias)
		{
			return this.metadataStructureCache.GetClassIdByAlias(this.vault, alias);
		}

		/// <summary>
		/// GUID lookup is answered by the cache alone.
		/// </summary>
		public virtual int GetObjectClassIDByGUID(string objectClassGuid)
		{
			return this.metadataStructureCache.GetClassIdByGuid(this.vault, objectClassGuid);
		}

		/// <summary>
		/// Removal goes to the server; the cache still holds the class until it is rebuilt.
		/// </summary>
		public virtual void RemoveObjectClassAdmin(int objectClassID)
		{
			((IVaultClassOperations)vaultClassOperations).RemoveObjectClassAdmin(objectClassID);
		}

		/// <summary>
		/// Update goes to the server only.
		/// </summary>
		public virtual void UpdateObjectClassAdmin(ObjectClassAdmin objectClass)
		{
			((IVaultClassOperations)vaultClassOperations).UpdateObjectClassAdmin(objectClass);
		}

		/// <summary>
		/// Goes to the server; nothing in the cache is touched.
		/// </summary>
		public virtual void UpdateObjectNames(int objectClassID)
		{
			((IVaultClassOperations)vaultClassOperations).UpdateObjectNames(objectClassID);
		}
		#endregion Methods
	}
}
