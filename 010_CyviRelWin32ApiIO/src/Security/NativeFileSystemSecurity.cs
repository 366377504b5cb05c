using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyviRel.Win32Api.Security.AccessControl
{
    /// <summary>
    /// Access rules of a file or folder. The file system here keeps no access control lists, so
    /// the rules are read from what it does show: everyone may read, and also write unless the
    /// entry is read-only.
    /// </summary>
    public abstract class NativeFileSystemSecurity : CommonObjectSecurity
    {
        protected NativeFileSystemSecurity(bool isContainer, SafeHandle handle, string path, AccessControlSections includeSections)
            : base(isContainer)
        {
            var readOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            AddAccessRule(new NativeFileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                readOnly ? FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize : FileSystemRights.Modify | FileSystemRights.Synchronize,
                AccessControlType.Allow));
        }

        /// <summary>
        /// Writes the rules back: the entry is read-only unless an allow rule grants writing.
        /// </summary>
        public void Persist(string path)
        {
            var writable = GetAccessRules(true, false, typeof(SecurityIdentifier)).OfType<NativeFileSystemAccessRule>()
                .Any(rule => rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write);
            var attributes = File.GetAttributes(path);
            File.SetAttributes(path, writable ? attributes & ~FileAttributes.ReadOnly : attributes | FileAttributes.ReadOnly);
        }

        public override Type AccessRightType => typeof(FileSystemRights);

        public override Type AccessRuleType => typeof(NativeFileSystemAccessRule);

        public override Type AuditRuleType => typeof(FileSystemAuditRule);

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            return new NativeFileSystemAccessRule(identityReference, (FileSystemRights)accessMask, isInherited, inheritanceFlags, propagationFlags, type);
        }

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            return new FileSystemAuditRule(identityReference, (FileSystemRights)accessMask, inheritanceFlags, propagationFlags, flags);
        }
    }

    public sealed class NativeFileSecurity : NativeFileSystemSecurity
    {
        public NativeFileSecurity(SafeHandle handle, string path, AccessControlSections includeSections)
            : base(false, handle, path, includeSections)
        {
        }
    }

    public sealed class NativeDirectorySecurity : NativeFileSystemSecurity
    {
        public NativeDirectorySecurity(SafeHandle handle, string path, AccessControlSections includeSections)
            : base(true, handle, path, includeSections)
        {
        }
    }

    public sealed class NativeFileSystemAccessRule : AccessRule
    {
        public NativeFileSystemAccessRule(IdentityReference identity, FileSystemRights rights, AccessControlType type)
            : this(identity, rights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        public NativeFileSystemAccessRule(IdentityReference identity, FileSystemRights rights, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, (int)rights, isInherited, inheritanceFlags, propagationFlags, type)
        {
        }

        public FileSystemRights FileSystemRights => (FileSystemRights)AccessMask;
    }
}
