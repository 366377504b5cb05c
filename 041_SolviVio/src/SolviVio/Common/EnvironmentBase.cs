using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Base class for all of the environment objects.
	/// </summary>
	public class EnvironmentBase
		: IEnvironment
	{
		/// <summary>
		/// The object version.
		/// </summary>
		public MFilesAPI.ObjVer ObjVer
		{
			// The copy is made on first read and then reused, so setting ObjVerExternal after a
			// read has no effect.
			get
			{
				if (this.objVerLocalClone == null
					&& this.ObjVerExternal != null)
				{
					// The external object must be an ObjVer, or the cast throws.
					this.objVerLocalClone = ((MFilesAPI.ObjVer)this.ObjVerExternal).ToLocal();
				}
				return this.objVerLocalClone;
			}
		}
		/// <summary>
		/// The object version, as an external object.
		/// </summary>
		public object ObjVerExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.ObjVer objVerLocalClone;
		/// <summary>
		/// The current transaction ID.
		/// </summary>
		public MFilesAPI.TypedValue CurrentTransactionID
		{
			get
			{
				// Same lazy, first-read copy as ObjVer, through ReturnLocalCopy.
				return ReturnLocalCopy(this.CurrentTransactionIDExternal, ref this.currentTransactionIDLocalClone);
			}
		}
		/// <summary>
		/// The current transaction ID, as an external object.
		/// </summary>
		public object CurrentTransactionIDExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.TypedValue currentTransactionIDLocalClone;
		/// <summary>
		/// The parent transaction ID.
		/// </summary>
		public MFilesAPI.TypedValue ParentTransactionID
		{
			get
			{
				return ReturnLocalCopy(this.ParentTransactionIDExternal, ref this.parentTransactionIDLocalClone);
			}
		}
		/// <summary>
		/// The parent transaction ID, as an external object.
		/// </summary>
		public object ParentTransactionIDExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.TypedValue parentTransactionIDLocalClone;
		/// <summary>
		/// The master transaction ID.
		/// </summary>
		public MFilesAPI.TypedValue MasterTransactionID
		{
			get
			{
				return ReturnLocalCopy(this.MasterTransactionIDExternal, ref this.masterTransactionIDLocalClone);
			}
		}
		/// <summary>
		/// The master transaction ID, as an external object.
		/// </summary>
		public object MasterTransactionIDExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.TypedValue masterTransactionIDLocalClone;
		/// <summary>
		/// The activity ID.
		/// </summary>
		public MFilesAPI.TypedValue ActivityID
		{
			get
			{
				return ReturnLocalCopy(this.ActivityIDExternal, ref this.activityIDLocalClone);
			}
		}
		/// <summary>
		/// The activity ID, as an external object.
		/// </summary>
		public object ActivityIDExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.TypedValue activityIDLocalClone;
		/// <summary>
		/// The transaction cache.
		/// </summary>
		public NamedValues TransactionCache
		{
			get
			{
				// No copy is made here. The cast keeps the external instance, so changes to it are
				// shared.
				if (this.transactionCacheLocal == null
					&& this.TransactionCacheExternal != null)
				{
					this.transactionCacheLocal = (NamedValues)this.TransactionCacheExternal;
				}
				return this.transactionCacheLocal;
			}
		}
		/// <summary>
		/// The transaction cache, as an external object.
		/// </summary>
		public object TransactionCacheExternal { private get; set; }
		// Cached reference to the external data.
		private NamedValues transactionCacheLocal;
		/// <summary>
		/// The vault shared variables.
		/// </summary>
		public NamedValues VaultSharedVariables
		{
			get
			{
				if (this.vaultSharedVariablesLocal == null
					&& this.VaultSharedVariablesExternal != null)
				{
					this.vaultSharedVariablesLocal = (NamedValues)this.VaultSharedVariablesExternal;
				}
				return this.vaultSharedVariablesLocal;
			}
		}
		/// <summary>
		/// The vault shared variables, as an external object.
		/// </summary>
		public object VaultSharedVariablesExternal { private get; set; }
		// Cached reference to the external data.
		private NamedValues vaultSharedVariablesLocal;
		/// <summary>
		/// The save point variables.
		/// </summary>
		public NamedValues SavepointVariables
		{
			get
			{
				if (this.savepointVariablesLocal == null
					&& this.SavepointVariablesExternal != null)
				{
					this.savepointVariablesLocal = (NamedValues)this.SavepointVariablesExternal;
				}
				return this.savepointVariablesLocal;
			}
		}
		/// <summary>
		/// The save point variables, as an external object.
		/// </summary>
		public object SavepointVariablesExternal { private get; set; }
		// Cached reference to the external data.
		private NamedValues savepointVariablesLocal;
		/// <summary>
		/// The current user session info.
		/// </summary>
		public SessionInfo CurrentUserSessionInfo
		{
			get
			{
				if (this.currentUserSessionInfoLocalClone == null
					&& this.CurrentUserSessionInfoExternal != null)
				{
					// The session info is copied once, on first read.
					this.currentUserSessionInfoLocalClone = ((SessionInfo)this.CurrentUserSessionInfoExternal).ToLocal();
				}
				return this.currentUserSessionInfoLocalClone;
			}
		}
		/// <summary>
		/// The current user session info, as an external object.
		/// </summary>
		public object CurrentUserSessionInfoExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.SessionInfo currentUserSessionInfoLocalClone;
		/// <summary>
		/// The vault.
		/// </summary>
		public MFilesAPI.Vault Vault { get; set; }
		/// <summary>
		/// Our cached ObjVerEx.
		/// </summary>
		private ObjVerEx objVerEx;
		/// <summary>
		/// The ObjVerEx.
		/// </summary>
		/// <remarks>
		/// The ObjVerEx is used to work with our object version that's wrapped together with a vault reference.
		/// </remarks>
		public ObjVerEx ObjVerEx
		{
			get
			{
				// It needs both a vault and an object version. Otherwise it stays null and is
				// retried on the next read.
				if (this.objVerEx == null
					&& this.Vault != null
					&& this.ObjVerExternal != null)
				{
					this.objVerEx = new ObjVerEx(this.Vault, this.ObjVer);
				}
				return this.objVerEx;
			}
		}
		/// <summary>
		/// The current user.
		/// </summary>
		public int CurrentUserID
		{
			get;
			set;
		}
		/// <summary>
		/// The display ID.
		/// </summary>
		public int DisplayID
		{
			get;
			set;
		}

		/// <summary>
		/// Return the class for the object.
		/// </summary>
		/// <returns>Returns -1 if there is no object in the environment.</returns>
		public int GetObjectClass()
		{
			// Returning -1 lets matchers treat a missing object as a class that matches nothing.
			if (this.ObjVerEx == null)
				return -1;
			return this.ObjVerEx.Class;
		}

		/// <summary>
		/// Returns a local copy of the typed value given as the source.
		/// </summary>
		/// <param name="source">The external typed value.</param>
		/// <param name="localCopy">By reference, local client copy out.</param>
		/// <returns>Local client copy of the typed value specified as the source.</returns>
		protected static TypedValue ReturnLocalCopy(object source, ref TypedValue localCopy)
		{
			// Once filled, localCopy is never replaced, even if the source changes later.
			if (localCopy == null && source != null)
			{
				localCopy = ((TypedValue)source).ToLocal();
			}
			return localCopy;
		}
	}
}
