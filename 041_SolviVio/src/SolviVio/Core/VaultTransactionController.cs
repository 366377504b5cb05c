using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MFilesAPI;
using SolviVio.Common;
using static SolviVio.VaultExtensionMethodInfo;

namespace SolviVio.Core
{
	/// <summary>
	/// A utility class to run M-Files API code in a new transaction
	/// that is started from a vault-side call context.
	/// </summary>
	internal class VaultTransactionController
		: IVaultTransactionRunner
	{
		/// <summary>
		/// The vault.
		/// </summary>
		public MFilesAPI.Vault Vault { get; }

		/// <summary>
		/// The name of the vault extension method that is called to trigger the .Run callbacks.
		/// </summary>
		public string ExtensionMethod { get; }

		/// <summary>
		/// The name of the event handler proxy method that will be called in the second transaction.
		/// </summary>
		public string ProxyMethod { get; }
		
		/// <summary>
		/// Creates a new <see cref="VaultTransactionController"/>.
		/// </summary>
		/// <param name="permanentVault">The vault.</param>
		/// <param name="extMethod">The name of the vault extension method that is called to trigger the .Run callbacks.</param>
		/// <param name="proxyMethod">The name of the event handler proxy method that will be called in the second transaction.</param>
		public VaultTransactionController(MFilesAPI.Vault permanentVault, string extMethod, string proxyMethod = "__InternalVaultTransactionProxy")
		{
			// An empty method name is rejected with ArgumentNullException as well, not
			// ArgumentException.
			if (permanentVault == null)
				throw new ArgumentNullException(nameof(permanentVault));
			if (string.IsNullOrEmpty(extMethod))
				throw new ArgumentNullException(nameof(extMethod));
			if (string.IsNullOrEmpty(proxyMethod))
				throw new ArgumentNullException(nameof(proxyMethod));

			this.Vault = permanentVault;
			this.ExtensionMethod = extMethod;
			this.ProxyMethod = proxyMethod;
		}

		/// <summary>
		/// Creates a new <see cref="VaultTransactionController"/>.
		/// </summary>
		/// <param name="vaultApp">The VAF vault application instance, to which the required handler methods will be added.</param>
		/// <param name="proxyMethod">The name of the event handler proxy method that will be called in the second transaction.</param>
		public VaultTransactionController(VaultApplicationBase vaultApp, string proxyMethod = "__InternalTransactionProxy")
			: this(
				  permanentVault: vaultApp.PermanentVault,
				  extMethod: vaultApp.GetVaultExtensionMethodEventHandlerProxyName(),
				  proxyMethod: proxyMethod)
		{
			// This constructor registers the proxy handler itself. The other constructor leaves it
			// to the caller to call Register before Run, or the GUID lookup never happens.
			this.Register(vaultApp);
		}

		/// <summary>
		/// Returns the <see cref="VaultExtensionMethodInfo"/> required for this transaction controller.
		/// </summary>
		/// <returns>The <see cref="VaultExtensionMethodInfo"/>.</returns>
		public VaultExtensionMethodInfo GetExtensionMethodInfo()
		{
			// HasSeparateEventHandlerProxy is false so that this handler runs inside the
			// transaction opened by the extension method call.
			return new VaultExtensionMethodInfo(this.OnNewTransaction, this, (MFVaultAccess)256, MFEventHandlerType.MFEventHandlerVaultExtensionMethod) { HasSeparateEventHandlerProxy = false };
		}

		/// <summary>
		/// Registers the required components to the given <see cref="VaultApplicationBase"/>, which are required
		/// for this transaction controller to work.
		/// </summary>
		/// <param name="vaultApp">The VAF vault application instance, to which the required handler methods will be added.</param>
		public void Register(VaultApplicationBase vaultApp)
		{
			vaultApp.AddVaultExtensionMethod(this.ProxyMethod, this.GetExtensionMethodInfo());
		}

		/// <summary>
		/// Runs a callback in a separate transaction.
		/// </summary>
		/// <param name="callback">The callback to run with the permanent vault instance.</param>
		public void Run(Action<MFilesAPI.Vault> callback)
		{
			this.RunNested(this.Vault, callback);
		}

		/// <summary>
		/// Runs a callback in a separate transaction.
		/// </summary>
		/// <param name="vault">The vault instance to use to trigger the new transaction.</param>
		/// <param name="callback">The callback to run with the provided vault instance.</param>
		public void RunNested(MFilesAPI.Vault vault, Action<MFilesAPI.Vault> callback)
		{
			this.RunNested(vault, (v, env) => callback(v));
		}

		/// <summary>
		/// Runs a callback in a separate transaction.
		/// </summary>
		/// <param name="callback">The callback to run with the permanent vault instance.</param>
		public void Run(Action<MFilesAPI.Vault, EventHandlerEnvironment> callback)
		{
			this.RunNested(this.Vault, callback);
		}

		/// <summary>
		/// Runs a callback in a sepearate transaction.
		/// </summary>
		/// <param name="vault">The vault instance to use to trigger the new transaction.</param>
		/// <param name="callback">The callback to run with the provided vault instance.</param>
		public void RunNested(MFilesAPI.Vault vault, Action<MFilesAPI.Vault, EventHandlerEnvironment> callback)
		{
			if (null == vault)
				throw new ArgumentNullException("vault");

			// Create a GUID.
			var guid = Guid.NewGuid().ToString();

			// Store the action for the GUID.
			var info = new TransactionInfo()
			{
				Callback = callback,
			};
			// The callbacks dictionary is shared by all concurrent runs, so every access takes the
			// lock. A new GUID per run keeps entries from colliding.
			lock (this.callbacks)
				this.callbacks[guid] = info;

			// The JSON array is read on the other side as InputParams: index 0 is the proxy name
			// and index 1 is the GUID. OnNewTransaction depends on this order.
			try
			{
				// Trigger the extension method, which will itself trigger the
				// event handler from the new transaction that we are interested in.
				vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod(this.ExtensionMethod, $"[\"{this.ProxyMethod}\",\"{guid}\"]");

				// Ensure that the callback was invoked _at all_.
				if (false == info.Invoked)
					throw new Exception("The transaction callback was never invoked.");
			}
			catch (COMException comEx)
			{
				// A managed error thrown in the callback reaches this point wrapped as a
				// COMException by the vault layer. The stored exception is what lets the original
				// error be passed on to the caller.
				if (null != info.Error)
					throw new RestoredComException(comEx, info.Error);
				throw;
			}
			finally
			{
				// The entry is removed in every outcome, so a failed run does not leave its
				// callback behind in the dictionary.
				lock (this.callbacks)
					this.callbacks.Remove(guid);
			}
		}

		/// <summary>
		/// A simple data structure to record data about a single transaction that is being run.
		/// </summary>
		private class TransactionInfo
		{
			/// <summary>
			/// The callback to invoke.
			/// </summary>
			public Action<MFilesAPI.Vault, EventHandlerEnvironment> Callback { get; set; }

			/// <summary>
			/// The stored error.
			/// </summary>
			public Exception Error { get; set; }

			/// <summary>
			/// Whether or not to the .Callback was invoked.
			/// </summary>
			public bool Invoked { get; set; }
		}

		/// <summary>
		/// Stored callbacks.
		/// </summary>
		private readonly Dictionary<string, TransactionInfo> callbacks = new Dictionary<string, TransactionInfo>();

		/// <summary>
		/// The transaction callback.
		/// </summary>
		/// <param name="env">The environment.</param>
		/// <returns>An empty string.</returns>
		private string OnNewTransaction(EventHandlerEnvironment env)
		{
			// The GUID is read from index 1, matching the array that RunNested builds. An unknown
			// GUID makes the indexer throw KeyNotFoundException.
			var guid = env.InputParams[1];
			TransactionInfo info;
			lock (this.callbacks)
				info = this.callbacks[guid];

			try
			{
				// Invoked is set before the callback runs, so a callback that throws still counts
				// as invoked.
				info.Invoked = true;
				info.Callback(env.Vault, env);
			}
			catch (Exception ex)
			{
				// COM errors are left unrecorded because they already hold their own message. Only
				// managed errors are kept for RestoredComException.
				if (false == (ex is COMException))
					info.Error = ex;
				throw;
			}

			return "";
		}
	}
}
