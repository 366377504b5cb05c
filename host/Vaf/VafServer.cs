using System;
using System.Linq;
using System.Text.RegularExpressions;
using MFilesAPI;
using SolviVio;
using EventHandler = MFilesAPI.EventHandler;

namespace CyviRel.Host.Vaf
{
	/// <summary>
	/// The document server's part towards a vault application of the framework: it builds the
	/// vault, runs the application's lifecycle, and plays the script engine that runs the proxy
	/// scripts the application installed: an object saved fires the event handlers, a vault
	/// extension method call runs its handler, each handing the call to the application.
	/// </summary>
	public class VafServer
	{
		private static readonly Regex call = new Regex( @"VaultApplications\(""[^""]*""\)\.(\w+)" );

		public VafServer( Vault vault )
		{
			this.Vault = vault;
			vault.ExtensionMethodOperations.ScriptRunner = this.RunExtensionMethodScript;
			vault.ObjectEvent = this.RaiseObjectEvent;
		}

		public Vault Vault { get; }

		public VaultApplicationBase Application { get; private set; }

		/// <summary>A vault with a signed-in administrator, a document type with a class, and a text property with the alias PD.Stamp.</summary>
		public static Vault CreateVault()
		{
			var vault = new Vault { Name = "Sample Vault" };
			vault.LoginAccountOperations.AddLoginAccount( new LoginAccount { AccountName = "admin", UserName = "admin", FullName = "Administrator",
				ServerRoles = MFLoginServerRole.MFLoginServerRoleSystemAdministrator } );
			var user = vault.UserOperations.AddUserAccount( new UserAccount { LoginName = "admin", VaultRoles = MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl } );
			vault.SessionInfo.UserID = user.ID;
			// The administrator has every vault access right.
			vault.SessionInfo.VaultAccess = (MFVaultAccess)int.MaxValue;
			vault.ObjectTypeOperations.AddObjectTypeAdmin( new ObjTypeAdmin { ObjectType = new ObjType { ID = 0, NameSingular = "Document", NamePlural = "Documents", RealObjectType = true } } );
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 0, Name = "Name or title", DataType = MFDataType.MFDatatypeText, Predefined = true } } );
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 100, Name = "Class", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = 1, Predefined = true } } );
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin
			{
				PropertyDef = new PropertyDef { Name = "Stamp", DataType = MFDataType.MFDatatypeText },
				SemanticAliases = new SemanticAliases { Value = "PD.Stamp" }
			} );
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin
			{
				PropertyDef = new PropertyDef { Name = "Number", DataType = MFDataType.MFDatatypeInteger },
				SemanticAliases = new SemanticAliases { Value = "PD.Number" }
			} );
			var workflow = new WorkflowAdmin { Workflow = new Workflow { Name = "Approval" } };
			workflow.States.Add( -1, new StateAdmin { Name = "Draft" } );
			workflow.States.Add( -1, new StateAdmin { Name = "Approved", SemanticAliases = new SemanticAliases { Value = "ST.Approved" } } );
			vault.WorkflowOperations.AddWorkflowAdmin( workflow );
			vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = "Memo", ObjectType = 0, NamePropertyDef = 0, SemanticAliases = new SemanticAliases { Value = "CL.Memo" } } );
			return vault;
		}

		/// <summary>Loads the application as the server does: install, initialize, start operations.</summary>
		public void Load( VaultApplicationBase application )
		{
			this.Application = application;
			// The server runs an application in the folder it loads it from, where the module
			// loader looks for the framework.
			var folder = Environment.CurrentDirectory;
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			try
			{
				application.Install( this.Vault );
				application.Initialize( this.Vault );
				application.StartOperations( this.Vault );
			}
			finally
			{
				Environment.CurrentDirectory = folder;
			}
		}

		/// <summary>Uninitializes the application.</summary>
		public void Unload()
		{
			this.Application?.Uninitialize( this.Vault );
			this.Application = null;
		}

		/// <summary>The environment the server hands to a script.</summary>
		public ScriptEnvironment NewEnvironment( MFEventHandlerType type )
		{
			return new ScriptEnvironment
			{
				Type = (int)type,
				Vault = this.Vault,
				CurrentUserID = this.Vault.SessionInfo.UserID,
				CurrentUserSessionInfo = this.Vault.SessionInfo,
				VaultSharedVariables = new NamedValues(),
				SavepointVariables = new NamedValues(),
				TransactionCache = new NamedValues()
			};
		}

		private string RunExtensionMethodScript( Vault vault, EventHandler handler, string input )
		{
			var env = this.NewEnvironment( handler.EventType );
			env.Input = input;
			env.VaultExtensionMethodName = handler.Description;
			var result = this.Call( handler, env );
			if( result == null )
				return null;
			if( result.Error )
				throw result.Exception;
			// An anonymous method answers with bytes, as the server sends them over HTTP.
			if( result.VaultAnonymousExtensionMethodOutput != null )
				return System.Text.Encoding.UTF8.GetString( result.VaultAnonymousExtensionMethodOutput.GetOutputBytes() );
			return result.VaultExtensionMethodOutput;
		}

		private void RaiseObjectEvent( Vault vault, MFEventHandlerType type, ObjectVersionAndProperties saved )
		{
			this.Raise( type, env =>
			{
				env.ObjVer = saved.ObjVer;
				env.ObjID = saved.ObjVer.ObjID;
				env.PropertyValues = saved.Properties;
				env.DisplayID = saved.ObjVer.ID;
			} );
		}

		/// <summary>Creates a user group, then raises the event that follows it.</summary>
		public UserGroupAdmin CreateUserGroup( string name, string alias )
		{
			var group = this.Vault.UserGroupOperations.AddUserGroupAdmin( new UserGroupAdmin
			{
				UserGroup = new UserGroup { Name = name },
				SemanticAliases = new SemanticAliases { Value = alias ?? "" }
			} );
			this.Raise( MFEventHandlerType.MFEventHandlerAfterCreateUserGroup, env => env.UserGroupAdmin = group );
			return group;
		}

		/// <summary>Runs every active event handler of the type with the event's environment.</summary>
		public void Raise( MFEventHandlerType type, Action<ScriptEnvironment> describe )
		{
			foreach( var handler in this.Vault.ManagementOperations.GetEventHandlers().Where( h => h.Active && h.EventType == type ) )
			{
				var env = this.NewEnvironment( type );
				describe( env );
				var result = this.Call( handler, env );
				// An error in an event handler cancels the operation, as the server does.
				if( result != null && result.Error )
					throw result.Exception;
			}
		}

		/// <summary>Runs a proxy script: the application method it names is called with the environment.</summary>
		private ScriptResult Call( EventHandler handler, ScriptEnvironment env )
		{
			if( this.Application == null || !handler.VBScript.Contains( SolviVio.Common.ApplicationDefinition.Guid.ToString() ) )
				return null;
			var match = call.Match( handler.VBScript );
			if( !match.Success )
				return null;
			var method = this.Application.GetType().GetMethod( match.Groups[ 1 ].Value, new[] { typeof( ScriptEnvironment ) } )
				?? throw new InvalidOperationException( "The application has no method " + match.Groups[ 1 ].Value );
			try
			{
				return method.Invoke( this.Application, new object[] { env } ) as ScriptResult;
			}
			catch( System.Reflection.TargetInvocationException e ) when( e.InnerException != null )
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
				throw;
			}
		}
	}
}
