using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.AdminConfigurations;
using MFilesAPI;
using SolviVio.Common;
using Newtonsoft.Json;
using SolviVio.Core;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Domain;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// Manages the default admin configuration object for an application.
	/// </summary>
	public class AdminConfigurationManager
		: SolviVio.Configuration.AdminConfigurations.ExtensionMethodAdminConfigurationManager,
		  IAdminConfigurations
	{
		/// <summary>
		/// The vault application we are attached to.
		/// </summary>
		public VaultApplicationBase VaultApplication { get; set; }

		/// <summary>
		/// The event handler to on which we respond on behalf of the admin configuration manager.
		/// </summary>
		public string ProxyMethod { get; private set; }

		/// <summary>
		/// The file upload method which is used to trigger file upload to an uploader node.
		/// </summary>
		protected string FileUploadMethod { get; set; } = "__FileUpload";

		/// <summary>
		/// Creates a new admin configuration manager.
		/// </summary>
		/// <param name="vaultApplication">The application to which we are attached.</param>
		/// <param name="proxyMethod">The method which will be used to invoke the proxy class method.</param>
		/// <param name="rootNamespace">The namespace root.</param>
		/// <param name="registrationNamespace">The namespace in which the application will be registered.</param>
		public AdminConfigurationManager
		(
			VaultApplicationBase vaultApplication,
			string rootNamespace = null,
			string proxyMethod = "AdminConfigurationRequest",
			string registrationNamespace = null
		) : base
		(
			vaultApplication.PermanentVault,
			registrationNamespace ?? SolviVio.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ApplicationDomains,
			rootNamespace ?? vaultApplication.GetType().Namespace,
			vaultApplication.GetVaultExtensionMethodEventHandlerProxyName()
		)
		{
			// Empty is rejected as well as null, because the name is used to register the
			// extension method and is the first value every client call carries.
			if (string.IsNullOrEmpty(proxyMethod))
				throw new System.ArgumentNullException(nameof(proxyMethod));

			// Store our details.
			this.VaultApplication = vaultApplication;
			// This must be set before RegisterProxy runs, since registration reads ProxyMethod as
			// the method name.
			this.ProxyMethod = proxyMethod;

			// Register the proxy extension method.
			this.RegisterProxy();
		}

		/// <summary>
		/// Routes the request to the underlying objects.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>The response to the request.</returns>
		public string RouteRequest
		(
			EventHandlerEnvironment env
		)
		{
			// We must have:
			//	- Method name.
			//	- Domain path.
			//	- Domain command.
			if (env.InputParams.Count < 3)
				throw new System.InvalidOperationException
				(
					$"Expected at least 3 parameters to be passed: [ \"{this.ProxyMethod}\", \"<domainPath>\", \"domainCommand\" ]."
				);

			// Get the method info.
			var domainNode = env.InputParams[1];
			// Index 0 is the proxy method name, index 1 the node reference and index 2 the
			// command; anything after index 2 is a command argument.
			var domainCommand = env.InputParams[2];

			// Create the context object.
			var context = new EventHandlerRequestContext(env);

			// If this is a file upload command, process it.
			var args = env.InputParams.Skip(3).ToArray();
			// A file upload returns here, before any rebroadcast, so uploads are handled on this
			// server only. It also receives the full parameter list, not the sliced args, because
			// the upload fields are read at fixed positions 3 to 6.
			if (domainCommand == this.FileUploadMethod)
			{
				// Process (serialzie the response).
				return JsonConvert.SerializeObject
				(
					this.ProcessFileUploadRequest
					(
						context,
						this.ResolveNodeReference
						(
							context,
							domainNode
						),
						env.InputParams
					)
				);
			}

			// In multi-server environment, re-broadcast the command.
			this.RebroadcastVaultExtMethod(env, context);

			// Process the request.
			return this.ProcessRequest
			(
				context,
				domainNode,
				domainCommand,
				args
			);
		}

		/// <summary>
		/// Re-broadcasts the command.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <param name="context">The request context.</param>
		protected virtual void RebroadcastVaultExtMethod
		(
			EventHandlerEnvironment env,
			EventHandlerRequestContext context
		)
		{
			// All failures, including too few parameters, are logged and swallowed, so a broken
			// rebroadcast never stops the local request from going ahead.
			try
			{
				// We must have:
				//	- Method name.
				//	- Domain path.
				//	- Domain command.
				if (env.InputParams.Count < 3)
					throw new System.InvalidOperationException
					(
						$"Expected at least 3 parameters to be passed: [ \"{this.ProxyMethod}\", \"<domainPath>\", \"domainCommand\" ]."
					);

				// Get the method info.
				var domainCommand = env.InputParams[2];

				// Multi-server compatibility?
				if (ApplicationDefinition.MultiServerCompatible)
				{
					// On Save command specifically, rebroadcast it to the other servers as well.
					if (domainCommand == BuiltInDomainCommand.SaveConfiguration.ToString())
					{
						// Is this a rebroadcast-enabled application?
						if
						(
							this.VaultApplication is IRebroadcastsVaultExtensionMethods rebroadcastApp
							&& rebroadcastApp.CanRebroadcastVaultExtentionMethodCalls()
						)
						{
							// Get the queue ID.
							var rebroadcastQueueId = rebroadcastApp.GetRebroadcastQueueId();

							// If this is not empty, broadcast it.
							if (!string.IsNullOrEmpty(rebroadcastQueueId))
							{
								// Broadcast the message.
								rebroadcastApp.BroadcastVaultExtensionMethodCall
								(
									rebroadcastQueueId,
									context.CurrentUserID,
									env.Vault,
									env.InputParams
								);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Log the error.
				SysUtils.ReportErrorMessageToEventLog($"Failed to re-broadcast the VaultExtensionMethod call.", e);
			}
		}

		/// <summary>
		/// Creates a configuration node location for our custom request router.
		/// </summary>
		/// <param name="nodeLocation">The node to invoke the method for.</param>
		/// <param name="command">The command to run.</param>
		/// <param name="argNames">The argument names to map to.</param>
		/// <returns>The method call.</returns>
		protected override VaultExtensionMethodCall CreateVaultExtensionMethodCall
		(
			DomainNodeLocation nodeLocation,
			string command,
			params string[] argNames
		)
		{
			// Create a map of the parameters.
			var parameterMap = new Dictionary<string, int>();
			// Each argument is shifted by three to land after the proxy name, node reference and
			// command. For example, argNames ["a","b"] map to positions 3 and 4.
			for (int i = 0; i < argNames.Length; i++)
				parameterMap[argNames[i]] = i + 3;  // Skip the first 3 (req)

			// Return the structure.
			return new VaultExtensionMethodCall
			{
				Method = this.ExtensionMethod,
				Params = new string[] { this.ProxyMethod, this.GetNodeReference(nodeLocation), command },
				Map = parameterMap
			};
		}

		/// <summary>
		/// Adds a node that does not have children which will store the configuration in a key-value "In Vault" type of constant.
		/// </summary>
		/// <typeparam name="T">The default type for the value</typeparam>
		/// <param name="nodeName">The name of the node (in the form of Vendor.Solution.Configuration.)</param>
		/// <param name="dashboardGenerator">The dashboard generator function (optional).</param>
		/// <returns>The added node.</returns>
		public ConfigurationNode<T> AddSimpleConfigurationNode<T>
		(
			string nodeName,
			Func<string> dashboardGenerator = null
		)
			where T : class, new()
		{
			// The node that will be added into the administration.
			var node = new ConfigurationNode<T>
			(
				this.VaultApplication,
				nodeName,
				this.GetDefaultNamedValueSource(nodeName),
				null,
				dashboardGenerator
			);

			// Add the node as a root node.
			this.AddRootNode(node);
			return node;
		}

		/// <summary>
		/// Adds a simple dashboard node that is not configurable.
		/// </summary>
		/// <param name="nodeName">The node name.</param>
		/// <param name="dashboardGenerator">The dashboard generator.</param>
		/// <returns>The added node.</returns>
		public DashboardNode AddSimpleDashboardNode
		(
			string nodeName,
			Func<string> dashboardGenerator
		)
		{
			// The node that will be added into the administration.
			var node = new DashboardNode
			(
				nodeName,
				null,
				dashboardGenerator
			);

			// Add the node as a root node.
			this.AddRootNode(node);
			// The node is returned so callers can keep a reference, for example to read its state
			// or attach handlers later.
			return node;
		}

		/// <summary>
		/// Gets the default named value source.
		/// </summary>
		/// <param name="nodeName">The node name.</param>
		public NamedValueKeySource GetDefaultNamedValueSource(string nodeName)
		{
			// Return the configuration source.
			return new NamedValueKeySource
			{
				Type = MFNamedValueType.MFSavedConfiguration,
				Namespace = "M-Files.Configuration.SavedConfigurations",
				Key = nodeName
			};
		}

		/// <summary>
		/// Registers the appropriate proxy to our application.
		/// </summary>
		protected void RegisterProxy()
		{
			// Add the vault extension method in.
			VaultApplication.AddVaultExtensionMethod
			(
				ProxyMethod,
				new VaultExtensionMethodInfo
				(
					GetType().GetMethod(nameof(RouteRequest)),	// The function to call
					this,									// The instance of the class to call for
					MFVaultAccess.MFVaultAccessNone,			// Required access (special case MFVaultAccessNone)
					false
				)
			);
		}

		/// <summary>
		/// Returns the source side definition used to upload a file content on the uploader node.
		/// </summary>
		/// <param name="nodeLocation">The UI node.</param>
		/// <param name="id">The id of the upload action.</param>
		/// <param name="contentType">File content encoding type.</param>
		/// <returns>The source definition.</returns>
		public virtual SolviVio.Configuration.Interfaces.Domain.SourceDefinition GetFileUploadSource
		(
			DomainNodeLocation nodeLocation,
			string id,
			FileUpload.ContentType	contentType
		)
		{
			// The directive written here is only useful if the node can take the upload, so other
			// nodes are rejected before a source is built.
			if (!(nodeLocation.Node is IFileUploadCapableNode))
				throw new System.InvalidOperationException($"Node does not implement {nameof(IFileUploadCapableNode)}.");

			// Undefined, and any unlisted enum value, is rejected, so the client is always told to
			// send plain text or base64.
			if (contentType != FileUpload.ContentType.PlainText
				&& contentType != FileUpload.ContentType.Base64Encoded)
			{
				throw new ArgumentException($"Invalid {nameof(FileUpload.ContentType)}: {contentType} ", nameof(contentType));
			}

			// Params fill positions 0 to 4: proxy, node reference, upload command, upload id and
			// content type. The client puts the file name at position 5 and the content at
			// position 6, matching what ProcessFileUploadRequest reads.
			return new SolviVio.Configuration.Interfaces.Domain.SourceDefinition
			(
				new SolviVio.Configuration.Domain.VaultExtensionMethodSource
				{
					Write = new VaultExtensionMethodCall()
					{
						Method = ExtensionMethod,
						Params = new object[]
						{
							ProxyMethod,
							GetNodeReference(nodeLocation),
							FileUploadMethod,
							id,
							contentType.ToString()
						},
						Map = new Dictionary<string, int>()
						{
							{ "name", 5 },
							{ "content", 6 }
						}
					}
				}
			);
		}

		/// <summary>
		/// Process a file upload request as sent from a client.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <param name="nodeLocation">The UI node.</param>
		/// <param name="inputArgs">Input call parameters (all server side passed ones).</param>
		protected virtual SolviVio.Configuration.Domain.ConfigurationDomainCommandResponse ProcessFileUploadRequest
		(
			IConfigurationRequestContext context,
			DomainNodeLocation nodeLocation,
			List<string> inputArgs
		)
		{
			// Uploads may reach this node directly from a client, so the node type is checked
			// again here instead of relying on GetFileUploadSource.
			var node = nodeLocation.Node as IFileUploadCapableNode;
			if (node == null)
				throw new System.InvalidOperationException($"Node does not implement {nameof(IFileUploadCapableNode)}.");

			// At least seven values are required. Extra values are ignored.
			if (inputArgs.Count < 7)
				throw new System.InvalidOperationException($"Expected 7 parameters to be passed: [ \"{this.ProxyMethod}\", \"<domainPath>\", \"<command>\", \"<uploadId>\",\"<contentType>\",\"<fileName>\",\"<fileContent>\", ].");

			FileUpload.ContentType contentType;
			// A content type that cannot be parsed does not fail the request; it is passed to the
			// node as Undefined, and the node must handle that case.
			if (!Enum.TryParse(inputArgs[4], out contentType))
				contentType = FileUpload.ContentType.Undefined;
				
			FileUpload upload = new FileUpload(
				inputArgs[3],
				inputArgs[5],
				inputArgs[6],
				contentType);

			// The client operations are scoped to the uploading node, so any directives the
			// handler adds go back in this response.
			var clientOps = new ClientOperations(this, context, nodeLocation);

			node.HandleFileUpload(context, clientOps, upload);

			return clientOps.GetResponse();
		}
		
		/// <summary>
		/// This explicit implementation exposes the base AddRootNode through the interface without
		/// making it public on the class.
		/// </summary>
		void IAdminConfigurations.AddRootNode(IConfigurationDomainNode node)
		{
			base.AddRootNode(node);
		}
	}
}
