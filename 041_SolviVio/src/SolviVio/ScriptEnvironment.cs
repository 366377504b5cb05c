using SolviVio.Common;
using System;
using System.Runtime.InteropServices;

using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// This represents an event handler's context/environment information when running. This is a host COM object that exposes a subset of information passed into script extensions.
	/// </summary>
	public class ScriptEnvironment
	{
		/// <summary>
		/// Type.
		/// </summary>
		public int Type = 0;

		/// <summary>
		/// CurrentUserID.
		/// </summary>
		public int CurrentUserID = 0;

		/// <summary>
		/// CurrentUserSessionInfo.
		/// </summary>
		public SessionInfo CurrentUserSessionInfo = null;

		/// <summary>
		/// DisplayID.
		/// </summary>
		public int DisplayID = 0;

		/// <summary>
		/// StateID.
		/// </summary>
		public int StateID = 0;

		/// <summary>
		/// StateTransitionID.
		/// </summary>
		public int StateTransitionID = 0;

		/// <summary>
		/// InitialNextStateID.
		/// </summary>
		public int InitialNextStateID = 0;

		/// <summary>
		/// FileTransferSessionID.
		/// </summary>
		public int FileTransferSessionID = 0;

		/// <summary>
		/// FileVer.
		/// </summary>
		public object FileVer = null;

		/// <summary>
		/// LoggedOutUserID.
		/// </summary>
		public int LoggedOutUserID = 0;

		/// <summary>
		/// LoginAccount.
		/// </summary>
		public object LoginAccount = null;

		/// <summary>
		/// ObjectAccessControlList.
		/// </summary>
		public object ObjectAccessControlList = null;

		/// <summary>
		/// ObjVer.
		/// </summary>
		public object ObjVer = null;

		/// <summary>
		/// ObjID.
		/// </summary>
		public object ObjID = null;

		/// <summary>
		/// PropertyValues.
		/// </summary>
		public object PropertyValues = null;

		/// <summary>
		/// ValueListItem.
		/// </summary>
		public object ValueListItem = null;

		/// <summary>
		/// Vault.
		/// </summary>
		public object Vault = null;

		/// <summary>
		/// VaultSharedVariables.
		/// </summary>
		public object VaultSharedVariables = null;

		/// <summary>
		/// SavepointVariables.
		/// </summary>
		public object SavepointVariables = null;

		/// <summary>
		/// UserAccount.
		/// </summary>
		public object UserAccount = null;

		/// <summary>
		/// UserGroupAdmin.
		/// </summary>
		public object UserGroupAdmin = null;

		/// <summary>
		/// Input.
		/// </summary>
		public string Input = null;

		/// <summary>
		/// InputQueryString.
		/// </summary>
		/// <value>A decoded query string (not URI-encoded) provided as part of the body of a HTTP request.</value>
		public string InputQueryString { get; set; }

		/// <summary>
		/// InputHttpHeaders.
		/// </summary>
		public NamedValues InputHttpHeaders { get; set; }

		/// <summary>
		/// InputBytes
		/// </summary>
		/// <value>The raw bytes provided as part of the body of a HTTP request.</value>
		public byte[] InputBytes { get; set; }

		/// <summary>
		/// InputHttpMethod
		/// </summary>
		/// <value>The HTTP method with which the requested originated.</value>
		public string InputHttpMethod { get; set; }

		/// <summary>
		/// CurrentTransactionID.
		/// </summary>
		public object CurrentTransactionID = null;

		/// <summary>
		/// ParentTransactionID.
		/// </summary>
		public object ParentTransactionID = null;

		/// <summary>
		/// MasterTransactionID.
		/// </summary>
		public object MasterTransactionID = null;

		/// <summary>
		/// ActivityID.
		/// </summary>
		public object ActivityID = null;

		/// <summary>
		/// TransactionCache.
		/// </summary>
		public object TransactionCache = null;

		/// <summary>
		/// PropertyDefinition.
		/// </summary>
		public object PropertyDefinition = null;

		/// <summary>
		/// PropertyValue.
		/// </summary>
		public object PropertyValue = null;

		/// <summary>
		/// LastUsed.
		/// </summary>
		public object LastUsed = null;

		/// <summary>
		/// VaultExtensionMethodName.
		/// </summary>
		public string VaultExtensionMethodName = null;

		/// <summary>
		/// View.
		/// </summary>
		public object View = null;

		/// <summary>
		/// IsCancellable.
		/// </summary>
		public bool IsCancellable = false;

		/// <summary>
		/// GroupID.
		/// </summary>
		public int GroupID = 0;

		/// <summary>
		/// MemberID.
		/// </summary>
		public int MemberID = 0;
		/// <summary>
		/// RestoredVersions.
		/// </summary>
		public object RestoredVersions = null;

		/// <summary>
		/// Releases all of the underlying COM objects exposed in this structure.
		/// </summary>
		public void ReleaseComObjects()
		{
			// Every non-null COM field is released once. After this call the fields still hold
			// references, so a second call would release them again and they must not be used.
			if (null != this.CurrentUserSessionInfo)
				Marshal.ReleaseComObject(this.CurrentUserSessionInfo);

			// Object-typed fields are passed straight to ReleaseComObject, which throws if the
			// value is not a COM object.
			if (null != this.FileVer)
				Marshal.ReleaseComObject(this.FileVer);

			if (null != this.LoginAccount)
				Marshal.ReleaseComObject(this.LoginAccount);

			if (null != this.ObjectAccessControlList)
				Marshal.ReleaseComObject(this.ObjectAccessControlList);

			if (null != this.ObjVer)
				Marshal.ReleaseComObject(this.ObjVer);

			if (null != this.ObjID)
				Marshal.ReleaseComObject(this.ObjID);

			if (null != this.PropertyValues)
				Marshal.ReleaseComObject(this.PropertyValues);

			if (null != this.ValueListItem)
				Marshal.ReleaseComObject(this.ValueListItem);

			// The same COM Vault object is handed to the environments built below, so they cannot
			// be used after this call.
			if (null != this.Vault)
				Marshal.ReleaseComObject(this.Vault);

			if (null != this.VaultSharedVariables)
				Marshal.ReleaseComObject(this.VaultSharedVariables);

			if (null != this.SavepointVariables)
				Marshal.ReleaseComObject(this.SavepointVariables);

			if (null != this.UserAccount)
				Marshal.ReleaseComObject(this.UserAccount);

			if (null != this.UserGroupAdmin)
				Marshal.ReleaseComObject(this.UserGroupAdmin);

			if (null != this.CurrentTransactionID)
				Marshal.ReleaseComObject(this.CurrentTransactionID);

			if (null != this.ParentTransactionID)
				Marshal.ReleaseComObject(this.ParentTransactionID);

			if (null != this.MasterTransactionID)
				Marshal.ReleaseComObject(this.MasterTransactionID);

			if (null != this.ActivityID)
				Marshal.ReleaseComObject(this.ActivityID);

			if (null != this.TransactionCache)
				Marshal.ReleaseComObject(this.TransactionCache);

			if (null != this.PropertyDefinition)
				Marshal.ReleaseComObject(this.PropertyDefinition);

			if (null != this.PropertyValue)
				Marshal.ReleaseComObject(this.PropertyValue);

			if (null != this.LastUsed)
				Marshal.ReleaseComObject(this.LastUsed);

			if (null != this.View)
				Marshal.ReleaseComObject(this.View);

			if (null != this.RestoredVersions)
				Marshal.ReleaseComObject(this.RestoredVersions);

			// The HTTP headers object is a COM object too and is released with the rest; the input
			// strings and byte array need no release.
			if (null != this.InputHttpHeaders)
				Marshal.ReleaseComObject(this.InputHttpHeaders);
		}

		/// <summary>
		/// Returns an instance of the new class (Common class) describing an <see cref="EventHandlerEnvironment"/>.
		/// </summary>
		/// <param name="env">The COM one passed into our extensions.</param>
		/// <returns></returns>
		public static EventHandlerEnvironment GetEventHandlerEnvironment(ScriptEnvironment env)
		{
			// The new environment shares the same COM references and does not copy them. Releasing
			// this ScriptEnvironment invalidates the returned object.
			return new EventHandlerEnvironment()
			{
				Type = (MFEventHandlerType)env.Type,
				CurrentUserID = env.CurrentUserID,
				CurrentUserSessionInfoExternal = env.CurrentUserSessionInfo,
				DisplayID = env.DisplayID,
				FileTransferSessionID = env.FileTransferSessionID,
				FileVerExternal = env.FileVer,
				LoggedOutUserID = env.LoggedOutUserID,
				LoginAccountExternal = env.LoginAccount,
				ObjectAccessControlListExternal = env.ObjectAccessControlList,
				ObjVerExternal = env.ObjVer,
				ObjIdExternal = env.ObjID,
				PropertyValuesExternal = env.PropertyValues,
				ValueListItemExternal = env.ValueListItem,
				Vault = (Vault)env.Vault,
				VaultSharedVariablesExternal = env.VaultSharedVariables,
				SavepointVariablesExternal = env.SavepointVariables,
				UserAccountExternal = env.UserAccount,
				UserGroupAdminExternal = env.UserGroupAdmin,
				Input = env.Input,
				CurrentTransactionIDExternal = env.CurrentTransactionID,
				ParentTransactionIDExternal = env.ParentTransactionID,
				MasterTransactionIDExternal = env.MasterTransactionID,
				ActivityIDExternal = env.ActivityID,
				TransactionCacheExternal = env.TransactionCache,
				VaultExtensionMethodName = env.VaultExtensionMethodName,
				ViewExternal = env.View,
				IsCancellable = env.IsCancellable,
				GroupID = env.GroupID,
				MemberID = env.MemberID,
				RestoredVersionsExternal = env.RestoredVersions,
				InputQueryString = env.InputQueryString,
				InputHttpHeaders = env.InputHttpHeaders,
				InputBytes = env.InputBytes,
				InputHttpMethod = env.InputHttpMethod
			};
		}

		/// <summary>
		/// Returns an instance of the new class (Common class) describing an <see cref="StateEnvironment"/>.
		/// </summary>
		/// <param name="env">The COM one passed into our extensions.</param>
		/// <returns></returns>
		public static StateEnvironment GetStateEnvironment(ScriptEnvironment env)
		{
			// Only state-related fields are copied; event-specific inputs such as Input or FileVer
			// are left unset.
			return new StateEnvironment()
			{
				CurrentUserID = env.CurrentUserID,
				CurrentUserSessionInfoExternal = env.CurrentUserSessionInfo,
				ObjVerExternal = env.ObjVer,
				InitialNextStateID = env.InitialNextStateID,
				PropertyValuesExternal = env.PropertyValues,
				Vault = (Vault)env.Vault,
				VaultSharedVariablesExternal = env.VaultSharedVariables,
				SavepointVariablesExternal = env.SavepointVariables,
				CurrentTransactionIDExternal = env.CurrentTransactionID,
				ParentTransactionIDExternal = env.ParentTransactionID,
				MasterTransactionIDExternal = env.MasterTransactionID,
				ActivityIDExternal = env.ActivityID,
				TransactionCacheExternal = env.TransactionCache,
				StateID = env.StateID,
			};
		}

		/// <summary>
		/// Returns an instance of the new class (Common class) describing an <see cref="StateTransitionEnvironment"/>.
		/// </summary>
		/// <param name="env">The COM one passed into our extensions.</param>
		/// <returns></returns>
		public static StateTransitionEnvironment GetStateTransitionEnvironment(ScriptEnvironment env)
		{
			// This matches the state environment plus StateTransitionID.
			return new StateTransitionEnvironment()
			{
				CurrentUserID = env.CurrentUserID,
				CurrentUserSessionInfoExternal = env.CurrentUserSessionInfo,
				ObjVerExternal = env.ObjVer,
				InitialNextStateID = env.InitialNextStateID,
				PropertyValuesExternal = env.PropertyValues,
				Vault = (Vault)env.Vault,
				VaultSharedVariablesExternal = env.VaultSharedVariables,
				SavepointVariablesExternal = env.SavepointVariables,
				CurrentTransactionIDExternal = env.CurrentTransactionID,
				ParentTransactionIDExternal = env.ParentTransactionID,
				MasterTransactionIDExternal = env.MasterTransactionID,
				ActivityIDExternal = env.ActivityID,
				TransactionCacheExternal = env.TransactionCache,
				StateID = env.StateID,
				StateTransitionID = env.StateTransitionID,
			};
		}

		/// <summary>
		/// Returns an instance of the new class (Common class) describing an <see cref="PropertyEnvironment"/>.
		/// </summary>
		/// <param name="env">The COM one passed into our extensions.</param>
		/// <returns></returns>
		public static PropertyEnvironment GetPropertyEnvironment(ScriptEnvironment env)
		{
			// The property environment carries LastUsed and the property definition and value, but
			// no state IDs.
			return new PropertyEnvironment()
			{
				CurrentUserID = env.CurrentUserID,
				CurrentUserSessionInfoExternal = env.CurrentUserSessionInfo,
				ObjVerExternal = env.ObjVer,
				Vault = (Vault)env.Vault,
				LastUsedExternal = env.LastUsed,
				VaultSharedVariablesExternal = env.VaultSharedVariables,
				SavepointVariablesExternal = env.SavepointVariables,
				CurrentTransactionIDExternal = env.CurrentTransactionID,
				ParentTransactionIDExternal = env.ParentTransactionID,
				MasterTransactionIDExternal = env.MasterTransactionID,
				ActivityIDExternal = env.ActivityID,
				TransactionCacheExternal = env.TransactionCache,
				PropertyDefinitionExternal = env.PropertyDefinition,
				PropertyValueExternal = env.PropertyValue,
			};
		}
	}
}
