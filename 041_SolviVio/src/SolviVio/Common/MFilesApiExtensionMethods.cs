using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for network versions of already-existing local M-Files SDK objects.
	/// </summary>
	/// <remarks>
	/// These must be kept internal as they do return a local instance of the object, but this is not made clear in the method names.
	/// </remarks>
	internal static class MFilesApiExtensionMethods
	{
		/// <summary>
		/// Creates a local clone of the given access control list passed to the method.
		/// </summary>
		/// <param name="source">The access control list to convert.</param>
		/// <returns>The cloned object.</returns>
		public static AccessControlList ToLocal(this AccessControlList source)
		{
			// Each ToLocal returns null for null input, so callers can pass through properties
			// that may be missing.
			if (source == null)
			{
				return null;
			}
			// The result is a separate local instance. Later changes to it do not reach the source
			// object.
			var result = new AccessControlListClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the given file ver.
		/// </summary>
		/// <param name="source">The file to convert.</param>
		/// <returns>The cloned object.</returns>
		public static FileVer ToLocal(this FileVer source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new FileVerClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the given login account.
		/// </summary>
		/// <param name="source">The login account to convert.</param>
		/// <returns>The cloned object.</returns>
		public static LoginAccount ToLocal(this LoginAccount source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new LoginAccountClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the given object version.
		/// </summary>
		/// <param name="source">The object version to convert.</param>
		/// <returns>The cloned object.</returns>
		public static ObjVer ToLocal(this ObjVer source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new ObjVerClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the given object ID.
		/// </summary>
		/// <param name="source">The object ID to convert.</param>
		/// <returns>The cloned object.</returns>
		public static ObjID ToLocal(this ObjID source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new ObjIDClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the property values.
		/// </summary>
		/// <param name="source">The property values to clone.</param>
		/// <returns>The cloned object.</returns>
		public static PropertyValues ToLocal(this PropertyValues source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new PropertyValuesClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the typed value.
		/// </summary>
		/// <param name="source">The typed value to convert.</param>
		/// <returns>The cloned object.</returns>
		public static TypedValue ToLocal(this TypedValue source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new TypedValueClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the user account.
		/// </summary>
		/// <param name="source">The user account to convert.</param>
		/// <returns>The cloned object.</returns>
		public static UserAccount ToLocal(this UserAccount source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new UserAccountClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the user group admin.
		/// </summary>
		/// <param name="source">The user group admin to convert.</param>
		/// <returns>The cloned object.</returns>
		public static UserGroupAdmin ToLocal(this UserGroupAdmin source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new UserGroupAdminClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the value list item.
		/// </summary>
		/// <param name="source">The value list item to convert.</param>
		/// <returns>The cloned object.</returns>
		public static ValueListItem ToLocal(this ValueListItem source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new ValueListItemClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the given property definition.
		/// </summary>
		/// <param name="source">The property definition.</param>
		/// <returns>The cloned object.</returns>
		public static PropertyDef ToLocal(this PropertyDef source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new PropertyDefClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the property value.
		/// </summary>
		/// <param name="source">The property value to clone.</param>
		/// <returns>The cloned object.</returns>
		public static PropertyValue ToLocal(this PropertyValue source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new PropertyValueClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the session info.
		/// </summary>
		/// <param name="source">The session info to clone.</param>
		/// <returns>The cloned object.</returns>
		public static SessionInfo ToLocal(this SessionInfo source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new SessionInfoClass();
			result.CloneFrom(source);
			return result;
		}
		/// <summary>
		/// Creates a local clone of the view.
		/// </summary>
		/// <param name="source">The view to clone.</param>
		/// <returns>The cloned object.</returns>
		public static MFilesAPI.View ToLocal(this MFilesAPI.View source)
		{
			if (source == null)
			{
				return null;
			}
			var result = new ViewClass();
			result.CloneFrom(source);
			return result;
		}
	}
}
