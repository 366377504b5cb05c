using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using CyviRel.Extensibility.ExternalRepositories;
using Microsoft.Win32.SafeHandles;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Represents a handle to a user. For managing the lifetime of the handle.
	/// </summary>
	public class SafeLoginHandle: SafeHandle
	{
		/// <summary>
		/// Constructor for passing the handle to the super class.
		/// </summary>
		/// <param name="handleValue">Value for the handle.</param>
		public SafeLoginHandle(IntPtr handleValue)
			: base(IntPtr.Zero, true)
		{
			// The base is built with an empty handle and owns it, so the token is adopted here;
			// ReleaseHandle will close it when the wrapper is disposed or finalized.
			SetHandle(handleValue);
		}

		/// <summary>
		/// Private constructor.
		/// </summary>
		private SafeLoginHandle()
			: base(IntPtr.Zero, true)
		{
		}

		/// <summary>
		/// Validity of the handle.
		/// </summary>
		public override bool IsInvalid
		{
			get
			{
				// Only a zero handle counts as invalid, which matches what LogonUser leaves in the
				// token when it fails.
				return handle == IntPtr.Zero;
			}
		}

		/// <summary>
		/// Close the handle.
		/// </summary>
		/// <returns>Whether the closing succeeded.</returns>
		protected override bool ReleaseHandle()
		{
			// The field is cleared only after CloseHandle succeeds, so a failed close leaves the
			// handle value in place and returns false.
			bool closed = Win32.CloseHandle(handle);
			if (closed)
			{
				handle = IntPtr.Zero;
			}
			return closed;
		}

		/// <summary>
		/// Handle representing an invalid login.
		/// </summary>
		public static SafeLoginHandle Invalid = new SafeLoginHandle();
	}




	/// <summary>
	/// Class containing useful win32 P/invokes.
	/// </summary>
	/// <remarks>http://www.pinvoke.net/</remarks>
	public static class Win32
    {
		[DllImport("advapi32.dll", EntryPoint = "LookupAccountSid", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool LookupAccountSid(
		 string lpSystemName,
		 [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
		 System.Text.StringBuilder lpName,
		 ref uint cchName,
		 System.Text.StringBuilder ReferencedDomainName,
		 ref uint cchReferencedDomainName,
		 out SID_NAME_USE peUse);
		enum SID_NAME_USE
		{
			SidTypeUser = 1,
			SidTypeGroup,
			SidTypeDomain,
			SidTypeAlias,
			SidTypeWellKnownGroup,
			SidTypeDeletedAccount,
			SidTypeInvalid,
			SidTypeUnknown,
			SidTypeComputer
		}

		[DllImport("advapi32.DLL", SetLastError = true)]
		public static extern bool LogonUser(
		  string lpszUsername,
		  string lpszDomain,
		  string lpszPassword,
		  int dwLogonType,
		  int dwLogonProvider,
		  out IntPtr phToken);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("Netapi32.dll")]
		static extern NetApiStatus NetApiBufferFree(IntPtr Buffer);

		public enum NetApiStatus
        {
			Success = 0,
			DcNotFound = 2453
        }

		[DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
		static extern NetApiStatus NetGetDCName(string serverName, string domainName, out IntPtr buffer);

		/// <summary>
		/// Anything that does not resolve to a user comes back as a group, including a failed
		/// lookup, a deleted account, a computer or an unknown SID type.
		/// </summary>
		public static SubjectType GetPrincipalType(IdentityReference identity)
		{
			// The buffers start with their default capacity, and those capacities are passed in as the
			// name lengths the lookup may fill.
			var name = new System.Text.StringBuilder();
			uint cchName = (uint)name.Capacity;
			var referencedDomainName = new System.Text.StringBuilder();
			uint cchReferencedDomainName = (uint)referencedDomainName.Capacity;

			// Translate throws if the identity cannot be mapped to a SID, so that case never
			// reaches the group fallback below.
			SecurityIdentifier id = (SecurityIdentifier)identity.Translate(typeof(SecurityIdentifier));
			SID_NAME_USE sidUse;
			byte[] sidBytes = new byte[id.BinaryLength];
			id.GetBinaryForm(sidBytes, 0);

			// A null system name looks the SID up on the local computer.
			bool found = LookupAccountSid(null, sidBytes, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out sidUse);
			// ERROR_INSUFFICIENT_BUFFER (122): the lengths now hold the sizes needed, so grow and retry.
			if (!found && Marshal.GetLastWin32Error() == 122)
			{
				name.EnsureCapacity((int)cchName);
				referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
				found = LookupAccountSid(null, sidBytes, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out sidUse);
			}
			if (found)
			{
				switch (sidUse) 
				{
					// Aliases and well-known groups are local or built-in groups, so they get the
					// same group treatment as domain groups.
					case SID_NAME_USE.SidTypeAlias:
					case SID_NAME_USE.SidTypeWellKnownGroup:
					case SID_NAME_USE.SidTypeGroup:
						return SubjectType.Group;
					case SID_NAME_USE.SidTypeUser:
						return SubjectType.User;
				}
			}

			return SubjectType.Group;
		}

		/// <summary>
		/// Returns an empty string when no domain controller is found or the name is empty, so
		/// callers test for empty rather than catching an error.
		/// </summary>
		public static string GetDcName()
        {
			IntPtr buffer = IntPtr.Zero;
			try
			{
				// Null server and domain ask the local computer for a domain controller of its
				// primary domain.
				if (NetGetDCName(null, null, out buffer) != NetApiStatus.Success)
				{
					return "";
				}

				string address = Marshal.PtrToStringAuto(buffer);
				if (string.IsNullOrEmpty(address))
				{
					return "";
				}

				// The returned name usually begins with two backslashes, which Uri reads as a UNC
				// path; its Host is the bare controller name.
				Uri uri = new Uri(address);
				return uri.Host;
			}
			finally
			{
				// This also runs when NetGetDCName fails and the buffer is still zero.
				NetApiBufferFree(buffer);
			}
		}


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct FileBasicInfo 
		{
			public LargeInteger CreationTime;
			public LargeInteger LastAccessTime;
			public LargeInteger LastWriteTime;
			public LargeInteger ChangeTime;
			public UInt32 FileAttributes;
		}

		[StructLayout(LayoutKind.Explicit, Size = 8)]
		private struct LargeInteger
		{
			[FieldOffset(0)]
			public Int64 QuadPart;
			[FieldOffset(0)]
			public UInt32 LowPart;
			[FieldOffset(4)]
			public Int32 HighPart;
		}

        /// <summary>
        /// Test Whether an exception has been caused by a win32 error.
        /// </summary>
        /// <remarks> The http://msdn.com/library/system.exception.hresult.aspx documentation states that
        /// <para>
        /// "If an exception is the result of a Windows error code being converted to an HRESULT value, the HRESULT value is of the form 0x8007xxxx."
        /// 
        /// 0x8007 = the Win32 component (see http://blogs.msdn.com/b/jmstall/archive/2005/02/22/378458.aspx )
        /// xxxx = the win32 error code
        /// this function checks that the value is correct and returns the error code 
        /// </para>
        /// </remarks>
        /// <param name="ex">exception with hresult produced from a win32 error</param>
        /// <param name="errorCode">if this function gets a win32 error based hresult, it is written to this variable, else it is set to zero.</param>
        /// <returns>true if the error was a win32 error, and we are able to recover the error code from the hresult </returns>
        public static bool TryGetWin32Error(Exception ex, out  int errorCode)
        {
            // Only the bits of 0x80070000 are tested, so any HRESULT that has those bits set
            // passes, whatever else it carries.
            if ((unchecked((int)0x80070000) & ex.HResult) == unchecked((int)0x80070000))
            {         
                // The low 16 bits hold the Win32 code; for example 0x80070005 gives 5.
                errorCode = ex.HResult & 0xFFFF;
                return true;
            }
            errorCode = 0;
            return false;
        }
    };
}
