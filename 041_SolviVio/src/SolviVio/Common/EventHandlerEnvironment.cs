using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Common
{
	/// <summary>
	/// Trivial environment implementation for event handler contexts.
	/// </summary>
	public class EventHandlerEnvironment
		: EnvironmentBase
		, IEventHandlerEnvironment
	{
		/// <summary>
		/// (Original) input file.
		/// </summary>
		public MFilesAPI.FileVer FileVer
		{
			get
			{
				if (this.fileVerLocalClone == null
					&& this.FileVerExternal != null)
				{
					// A copy of the file version is made on first read and kept for later reads.
					this.fileVerLocalClone = ((MFilesAPI.FileVer)this.FileVerExternal).ToLocal();
				}
				return this.fileVerLocalClone;
			}
		}
		/// <summary>
		/// Original (input) file, as an external object.
		/// </summary>
		public object FileVerExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.FileVer fileVerLocalClone;
		/// <summary>
		/// The M-Files API file transfer ID.
		/// </summary>
		public int FileTransferSessionID { get; set; }
		/// <summary>
		/// The logged out user ID.
		/// </summary>
		public int LoggedOutUserID { get; set; }
		/// <summary>
		/// The event handler type.
		/// </summary>
		public MFilesAPI.MFEventHandlerType Type { get; set; }
		/// <summary>
		/// The vault extension method name.
		/// </summary>
		public string VaultExtensionMethodName { get; set; }
		/// <summary>
		/// The input string.
		/// </summary>
		public string Input { get; set; }
		/// <summary>
		/// Whether the operation can be cancelled.
		/// </summary>
		public bool IsCancellable { get; set; }
		/// <summary>
		/// The login account.
		/// </summary>
		public MFilesAPI.LoginAccount LoginAccount
		{
			get
			{
				if (this.loginAccountLocalClone == null
					&& this.LoginAccountExternal != null)
				{
					this.loginAccountLocalClone = ((MFilesAPI.LoginAccount)this.LoginAccountExternal).ToLocal();
				}
				return this.loginAccountLocalClone;
			}
		}
		/// <summary>
		/// The login account, as an external object.
		/// </summary>
		public object LoginAccountExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.LoginAccount loginAccountLocalClone;
		/// <summary>
		/// The access control list of the object.
		/// </summary>
		public MFilesAPI.AccessControlList ObjectAccessControlList
		{
			get
			{
				if (this.objectAccessControlListLocalClone == null
					&& this.ObjectAccessControlListExternal != null)
				{
					// The access control list is copied on first read. Later changes to the
					// external object are not seen.
					this.objectAccessControlListLocalClone = ((AccessControlList)this.ObjectAccessControlListExternal).ToLocal();
				}
				return this.objectAccessControlListLocalClone;
			}
		}
		/// <summary>
		/// The access control list of the object, as an external object.
		/// </summary>
		public object ObjectAccessControlListExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.AccessControlList objectAccessControlListLocalClone;
		/// <summary>
		/// The property values.
		/// </summary>
		public MFilesAPI.PropertyValues PropertyValues
		{
			get
			{
				if (this.propertyValuesLocalClone == null
					&& this.PropertyValuesExternal != null)
				{
					// A local copy of the property values is made once and reused.
					this.propertyValuesLocalClone = ((MFilesAPI.PropertyValues)this.PropertyValuesExternal).ToLocal();
				}
				return this.propertyValuesLocalClone;
			}
		}
		/// <summary>
		/// The property values, as an external object.
		/// </summary>
		public object PropertyValuesExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.PropertyValues propertyValuesLocalClone;
		/// <summary>
		/// The value list item.
		/// </summary>
		public MFilesAPI.ValueListItem ValueListItem
		{
			get
			{
				if (this.valueListItemLocalClone == null
					&& this.ValueListItemExternal != null)
				{
					this.valueListItemLocalClone = ((MFilesAPI.ValueListItem)this.ValueListItemExternal).ToLocal();
				}
				return this.valueListItemLocalClone;
			}
		}
		/// <summary>
		/// The value list item, as an external object.
		/// </summary>
		public object ValueListItemExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.ValueListItem valueListItemLocalClone;
		/// <summary>
		/// The user account.
		/// </summary>
		public MFilesAPI.UserAccount UserAccount
		{
			get
			{
				if (this.userAccountLocalClone == null
					&& this.UserAccountExternal != null)
				{
					this.userAccountLocalClone = ((MFilesAPI.UserAccount)this.UserAccountExternal).ToLocal();
				}
				return this.userAccountLocalClone;
			}
		}
		/// <summary>
		/// The user account, as an external object.
		/// </summary>
		public object UserAccountExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.UserAccount userAccountLocalClone;
		/// <summary>
		/// The user group.
		/// </summary>
		public MFilesAPI.UserGroupAdmin UserGroupAdmin
		{
			get
			{
				if (this.userGroupAdminLocalClone == null
					&& this.UserGroupAdminExternal != null)
				{
					this.userGroupAdminLocalClone = ((MFilesAPI.UserGroupAdmin)this.UserGroupAdminExternal).ToLocal();
				}
				return this.userGroupAdminLocalClone;
			}
		}
		/// <summary>
		/// The user group, as an external object.
		/// </summary>
		public object UserGroupAdminExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.UserGroupAdmin userGroupAdminLocalClone;
		/// <summary>
		/// The group ID.
		/// </summary>
		public int GroupID { get; set; }
		/// <summary>
		/// The member ID.
		/// </summary>
		public int MemberID { get; set; }
		/// <summary>
		/// The input parameters of a vault extension method call.
		/// </summary>
		public List<string> InputParams
		{
			get
			{
				// A null result is not cached, so the parsing is retried on every read until
				// parameters exist.
				if (this.inputParams == null)
				{
					// Input parameters are only parsed for vault extension method calls.
					if (Type == MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod
						|| Type == MFEventHandlerType.MFEventHandlerVaultExtensionMethod)
					{
						// Input is dereferenced here, so for extension method events it must be
						// set, even if empty. An empty string gives null parameters rather than an
						// empty list.
						if (this.Input.Length > 0)
						{
							// The input is a JSON array of strings.
							try
							{
								// A JSON array of strings is expected, for example ["name","arg"],
								// which gives two parameters.
								string[] parameters = JsonConvert.DeserializeObject<string[]>(this.Input);
								this.inputParams = new List<string>(parameters);
							}
							catch (Exception e)
							{
								// Parse errors are wrapped with the input text, and the original
								// exception is kept as the inner one.
								throw new Exception(string.Format(SolviVio.Resources.TextResources.InputStringParsingFailed, Input), e);
							}
						}
					}
				}
				return this.inputParams;
			}
		}
		/// <summary>
		/// The view.
		/// </summary>
		public MFilesAPI.View View
		{
			get
			{
				// A view is not cloned. The cast returns the external instance itself.
				return (MFilesAPI.View)ViewExternal;
			}
		}
		/// <summary>
		/// The view, as an external object.
		/// </summary>
		public object ViewExternal { private get; set; }
		/// <summary>
		/// The object ID.
		/// </summary>
		public MFilesAPI.ObjID ObjID
		{
			get
			{
				if (this.objIdLocalClone == null
					&& this.ObjIdExternal != null)
				{
					this.objIdLocalClone = ((MFilesAPI.ObjID)this.ObjIdExternal).ToLocal();
				}
				return this.objIdLocalClone;
			}
		}
		/// <summary>
		/// The object ID, as an external object.
		/// </summary>
		public object ObjIdExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.ObjID objIdLocalClone;
		/// <summary>
		/// The IDs of the restored versions.
		/// </summary>
		public MFilesAPI.IDs RestoredVersions
		{
			get
			{
				if (this.restoredVersionsLocalClone == null
					&& this.RestoredVersionsExternal != null)
				{
					// The restored version IDs are not cloned. The external instance itself is
					// kept.
					this.restoredVersionsLocalClone = (MFilesAPI.IDs)this.RestoredVersionsExternal;
				}
				return this.restoredVersionsLocalClone;
			}
		}
		/// <summary>
		/// The IDs of the restored versions, as an external object.
		/// </summary>
		public object RestoredVersionsExternal { private get; set; }
		// Cached reference to the external data.
		private MFilesAPI.IDs restoredVersionsLocalClone;
		/// <summary>
		/// A cache for the input params.
		/// </summary>
		private List<string> inputParams;
		/// <summary>
		/// The HTTP request query string.
		/// </summary>
		public string InputQueryString { get; set; }

		/// <summary>
		/// The input HTTP request headers.
		/// </summary>
		public MFilesAPI.NamedValues InputHttpHeaders { get; set; }

		/// <summary>
		/// The input payload bytes to the web service request.
		/// </summary>
		public byte[] InputBytes { get; set; }

		/// <summary>
		/// The HTTP request method type.
		/// </summary>
		public string InputHttpMethod { get; set; }

		/// <summary>
		/// The <see cref="MFilesAPI.MFEventHandlerType"/> type event . Use this to determine which other properties are available in the env.
		/// </summary>
		public MFEventHandlerType EventType
		{
			get
			{
				return this.Type;
			}
		}

		/// <summary>
		/// Check whether this is an object event.
		/// </summary>
		public bool IsObjectEvent
		{
			get
			{
				// Object events are recognised only by the presence of an object version.
				return this.ObjVer != null;
			}
		}

		/// <summary>
		/// True if the environment is a record object.
		/// </summary>
		public bool IsRecordObject
		{
			get
			{
				// False when there is no object, so the record filters treat this as "not a
				// record".
				if (this.ObjVerEx == null)
					return false;

				return this.ObjVerEx.IsRecord;
			}
		}

		/// <summary>
		/// True if the environment is a template object.
		/// </summary>
		public bool IsTemplateObject
		{
			get
			{
				if (this.ObjVerEx == null)
					return false;

				return this.ObjVerEx.IsTemplate;
			}
		}
	}
}
