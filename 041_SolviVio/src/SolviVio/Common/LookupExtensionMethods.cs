using System;
using System.Linq;
using System.Linq.Expressions;
namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for the Lookup type.
	/// </summary>
	public static class LookupExtensionMethods
	{
		/// <summary>
		/// Returns an ObjVerEx instance for an Lookup; null if not exists.
		/// </summary>
		/// <param name="l">Lookup</param>
		/// <param name="vault">Vault</param>
		/// <returns>ObjVerEx instance for an Lookup</returns>
		/// <exception cref="ApplicationException">Lookup is not initialized</exception>
		public static SolviVio.Common.ObjVerEx ToObjVerEx( this MFilesAPI.Lookup l, MFilesAPI.Vault vault )
		{
			// An ObjectType of -2 is rejected before any vault call.
			if ( l.ObjectType == -2 )
				throw new ApplicationException( string.Format( Resources.TextResources.LookupNotInitializedException, l.Item ) );
			// Lookups of object types that are not real object types return null instead of an
			// ObjVerEx.
			if ( vault.ObjectTypeOperations.GetObjectType( l.ObjectType ).RealObjectType )
				return new SolviVio.Common.ObjVerEx( vault, l );
			else
				return null;
		}

		/// <summary>
		/// Returns a Lookups collection containing the Lookup.
		/// </summary>
		/// <param name="l">Lookup</param>
		/// <returns>Lookups collection containing the Lookup</returns>
		public static MFilesAPI.Lookups ToLookups( this MFilesAPI.Lookup l )
		{
			MFilesAPI.Lookups ls = new MFilesAPI.Lookups();
			// Returns a new collection holding only this lookup.
			ls.Add( -1, l );
			return ls;
		}
		
		/// <summary>
		/// Returns an ObjID object for a Lookup.
		/// </summary>
		/// <param name="l">Lookup</param>
		/// <returns>ObjID object for the Lookup</returns>
		public static MFilesAPI.ObjID ToObjID( this MFilesAPI.Lookup l )
		{
			MFilesAPI.ObjID o = new MFilesAPI.ObjID();
			// Copies only the type and item, so the version is lost.
			o.SetIDs( l.ObjectType, l.Item );
			return o;
		}
		
		/// <summary>
		/// Returns an ObjVer object for a Lookup.
		/// </summary>
		/// <param name="l">Lookup</param>
		/// <returns>ObjVer object for the Lookup</returns>
		public static MFilesAPI.ObjVer ToObjVer( this MFilesAPI.Lookup l )
		{
			MFilesAPI.ObjVer o = new MFilesAPI.ObjVer();
			o.SetObjIDAndVersion( l.ToObjID(), l.Version );
			return o;
		}
		
		/// <summary>
		/// Returns an ObjVer object for a Lookup
		/// </summary>
		/// <param name="l">Lookup</param>
		/// <param name="vault">Vault</param>
		/// <param name="allowCheckedOut">If true, will always include the checked out version, if found. Null to obey the vault-wide setting.</param>
		/// <param name="updateFromServer">Whether or not to update the state from the server, or to use the locally cached values (default behavior).</param>
		/// <returns>ObjVer object for the Lookup</returns>
		public static MFilesAPI.ObjVer ToLatestObjVer( this MFilesAPI.Lookup l, MFilesAPI.Vault vault, bool allowCheckedOut = true, bool updateFromServer = false )
		{
			// The lookup's own version is ignored; the vault resolves the latest one.
			return vault.ObjectOperations.GetLatestObjVer( l.ToObjID(), allowCheckedOut, updateFromServer );
		}
	}
}
