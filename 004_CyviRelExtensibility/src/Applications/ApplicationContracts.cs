using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Common.ServerCapabilities;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;

namespace CyviRel.Extensibility.Applications
{
	/// <summary>
	/// An extension application loaded by the server; the server calls the lifecycle methods.
	/// </summary>
	public interface IApplication
	{
		void Initialize(IOperationContext operationContext, IApplicationContext applicationContext);

		void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext);

		void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext);

		void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext);

		IEnumerable<IService> Services { get; }

		void NotifyVaultAction(IOperationContext operationContext, string action, string data);
	}

	/// <summary>
	/// The context of one call from the server: the vault of the current transaction.
	/// </summary>
	public interface IOperationContext
	{
		Vault TransactionVault { get; }
	}

	/// <summary>
	/// The context the server hands to an application for its whole lifetime.
	/// </summary>
	public interface IApplicationContext
	{
		Guid Guid { get; }

		string Name { get; }

		ApplicationInfo ApplicationInfo { get; }

		Vault PermanentVault { get; }

		IServerAccess ServerAccess { get; }

		string TempPath { get; }

		string LogPath { get; }

		string LogPathRoot { get; }

		string LicenseCode { get; }
	}

	/// <summary>
	/// Identification of an installed application.
	/// </summary>
	[Serializable]
	public class ApplicationInfo
	{
		public Guid Guid { get; set; }

		public string Name { get; set; }

		public string Version { get; set; }

		public string Publisher { get; set; }

		public IEnumerable<ApplicationInfo> ApplicationDependencies { get; set; } = new List<ApplicationInfo>();

		public override bool Equals(object obj)
		{
			return obj is ApplicationInfo other && other.Guid == this.Guid && other.Version == this.Version;
		}

		public override int GetHashCode()
		{
			return this.Guid.GetHashCode();
		}
	}

	/// <summary>
	/// What the server supports.
	/// </summary>
	public interface IServerCapabilities
	{
		RepositoryConnectorCapabilities RepositoryConnectors { get; }

		ExternalObjectTypeCapabilities ExternalObjectTypes { get; }

		IntelligenceServiceCapabilities IntelligenceServices { get; }
	}

	/// <summary>
	/// Services of the server available to an application.
	/// </summary>
	public interface IServerAccess
	{
		IServerCapabilities Capabilities { get; }

		IServerLog Log { get; }

		IRepositoryConnectorAccess RepositoryConnectors { get; }

		IExternalObjectTypeAccess ExternalObjectTypes { get; }

		IObjectIndexAccess ObjectIndexes { get; }

		IIntelligenceServiceAccess IntelligenceServices { get; }

		IApplicationExtensionAccess ApplicationExtensions { get; }

		ITerminologyAccess Terminology { get; }

		void RequestVaultApplicationRestart();

		void SendAnalyticsMessage(string eventName, string eventCategory, string json);
	}

	public interface IServerLog
	{
		void WriteToEventLog(string source, Exception exception);
	}

	public interface IRepositoryConnectorAccess
	{
		void NotifyVaultStructureChange(string connectionId);

		ConnectionStatus GetConnectionStatus(string connectionId);

		bool IsExtensionAuthenticationSet(string connectionId, ExtensionAuthenticationSpecialUserType specialUserType);

		IEnumerable<FolderInExternalRepository> GetRepositoryRootFolders();
	}

	public interface IExternalObjectTypeAccess
	{
		void NotifyVaultStructureChange(string connectionId);

		bool IsExtensionAuthenticationSet(string connectionId, ExtensionAuthenticationSpecialUserType specialUserType);
	}

	public interface IObjectIndexAccess
	{
		void RefreshObjectIndexers();

		void ResetAndRefreshObjectIndexers(IEnumerable<string> objectIndexerIds);

		void ResetObjectIndexerState(string objectIndexerId);

		bool HasIndexingResponsibility();

		bool IsObjectIndexerAvailableForRepository(string repositoryConnectionId);
	}

	public interface IIntelligenceServiceAccess
	{
		string GetTextContent(string filePath, ContentExtractionOptions options);

		string GetTextContent(ObjID objId, FileVer fileVer, ContentExtractionOptions options);

		LanguageDetectionResult DetectTextLanguage(string text);

		void InvalidateMetadataCacheForProvider(string providerId);
	}

	public interface IApplicationExtensionAccess
	{
		IEnumerable<ApplicationExtensionInfo> GetApplicationExtensionInfos(string integrationPoint);

		IEnumerable<ApplicationInfo> GetInstalledApplicationInfo();

		void InstallApplicationExtensionSetterByAlias<T>(string alias, string configuration, Action<T> setter) where T : class;
	}

	public interface ITerminologyAccess
	{
		IEnumerable<Term> GetTerms(IOperationContext operationContext, IService service, string instance, string baseTerm, TermRelationFlags relationFlags);
	}

	/// <summary>
	/// A service that takes the vault extension methods the server forwards to the application.
	/// </summary>
	public interface IExtensionMethodTarget
	{
		string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input);

		bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method);
	}

	/// <summary>
	/// An application whose use needs a licence.
	/// </summary>
	public interface ILicensedApplication
	{
		void SetApplicationLicense(string license);

		MFApplicationLicenseStatus GetApplicationLicenseStatus(string license = null);

		string GetApplicationLicenseDetails(string license);
	}

	/// <summary>
	/// An extension an application offers to other applications (an integration point).
	/// </summary>
	public abstract class ApplicationExtension : MarshalByRefObject
	{
		public abstract void RegisterTracker(IApplicationExtensionTracker tracker);

		public abstract void UnregisterTracker(IApplicationExtensionTracker tracker);
	}

	/// <summary>
	/// Told when an application extension goes out of use.
	/// </summary>
	public interface IApplicationExtensionTracker
	{
		void OnDecommissioning(ApplicationExtension applicationExtension);
	}

	/// <summary>
	/// A service that offers application extensions.
	/// </summary>
	public interface IApplicationExtensionService
	{
		IEnumerable<ExtensionInfo> GetExtensionInfos(string extensionType);

		ApplicationExtension GetExtension(string extensionType, string instanceId, object configuration);
	}
}
