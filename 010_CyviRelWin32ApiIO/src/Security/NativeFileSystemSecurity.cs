using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyviRel.Win32Api.Security.AccessControl
{
    /// <summary>
    /// Access rules, owner and group of a file or folder: on Windows those the file system keeps;
    /// elsewhere those its mode tells, for the owner (S-1-22-1-uid), the group (S-1-22-2-gid)
    /// and others (everyone), as Unix accounts are named in Windows networks.
    /// </summary>
    public abstract class NativeFileSystemSecurity : CommonObjectSecurity
    {
        protected NativeFileSystemSecurity(bool isContainer, SafeHandle handle, string path, AccessControlSections includeSections)
            : base(isContainer)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                FileSystemSecurity security = isContainer ? (FileSystemSecurity)Directory.GetAccessControl(path, includeSections) : File.GetAccessControl(path, includeSections);
                SetSecurityDescriptorBinaryForm(security.GetSecurityDescriptorBinaryForm(), includeSections);
                return;
            }

            if (UnixStat.Get(path, out var stat) != 0)
                throw new FileNotFoundException(null, path);
            var owner = new SecurityIdentifier("S-1-22-1-" + stat.UserId);
            var group = new SecurityIdentifier("S-1-22-2-" + stat.GroupId);
            SetOwner(owner);
            SetGroup(group);
            // The owner may also change the mode.
            AddModeRule(owner, stat.Mode >> 6, FileSystemRights.ChangePermissions);
            AddModeRule(group, stat.Mode >> 3, 0);
            AddModeRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), stat.Mode, 0);
        }

        /// <summary>
        /// An allow rule for the read (4), write (2) and execute (1) bits of a mode's three lowest
        /// bits; writing lets the entry be changed and deleted, as Windows' Modify does.
        /// </summary>
        void AddModeRule(SecurityIdentifier identity, uint bits, FileSystemRights rights)
        {
            if ((bits & 4) != 0)
                rights |= FileSystemRights.Read | FileSystemRights.Synchronize;
            if ((bits & 2) != 0)
                rights |= FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.Synchronize;
            if ((bits & 1) != 0)
                rights |= FileSystemRights.ExecuteFile | FileSystemRights.Synchronize;
            if (rights != 0)
                AddAccessRule(new NativeFileSystemAccessRule(identity, rights, AccessControlType.Allow));
        }

        /// <summary>The owner, group and mode of a file (Mono's POSIX helper, which fixes the layout on every platform).</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct UnixStat
        {
            public ulong Device, Inode;
            public uint Mode, Padding;
            public ulong Links;
            public uint UserId, GroupId;
            public ulong RawDevice;
            public long Size, BlockSize, Blocks, AccessTime, ModifyTime, ChangeTime, AccessTimeNanoseconds, ModifyTimeNanoseconds, ChangeTimeNanoseconds;

            [DllImport("MonoPosixHelper", EntryPoint = "Mono_Posix_Syscall_stat", SetLastError = true)]
            public static extern int Get(string path, out UnixStat stat);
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
