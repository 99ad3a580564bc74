using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using TelteLin.UacSupport;

namespace TelteLin.WindowsSupport
{
    public static class UacInstallation
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        internal const string RecordName = "install.json";
        const string HostName = "TELTELIN-Remote-Helper.exe";
        const int MaxRecord = 16384;

        // Built from SID strings, which parse on any runtime, so the type still loads where
        // well-known SID lookups are unavailable.
        static readonly SecurityIdentifier LocalSystem = new SecurityIdentifier("S-1-5-18");
        static readonly SecurityIdentifier Administrators = new SecurityIdentifier("S-1-5-32-544");
        static readonly SecurityIdentifier Users = new SecurityIdentifier("S-1-5-32-545");
        // Any of these rights would let a non-administrator replace, remove or re-permission
        // the object. 0x10000000 and 0x40000000 are GENERIC_ALL and GENERIC_WRITE, which an ACE
        // can carry unmapped.
        const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Delete
            | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions
            | FileSystemRights.TakeOwnership | (FileSystemRights) 0x10000000 | (FileSystemRights) 0x40000000;

        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TELTELIN Remote Helper");

        public static string Runtime => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELTELIN Remote Helper");

        public static string[] Executables => ReleaseHashes.Files.Keys
            .Where(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        public static UacInstallRecord Read(bool trusted)
        {
            var path = Path.Combine(Root, RecordName);
            if (!File.Exists(path)) return null;
            // A record that a non-administrator could have written says nothing about who
            // installed UAC support, so it is refused rather than read.
            if (trusted && !TrustedFile(path)) throw new InvalidOperationException("The UAC install record is not protected");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaxRecord) throw new InvalidDataException("The UAC install record is too large");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    return Json.Read<UacInstallRecord>(reader.ReadToEnd());
            }
        }

        public static bool IsHost(UacInstallRecord record)
        {
            if (record == null) return false;
            using (var process = Process.GetCurrentProcess())
            using (var identity = WindowsIdentity.GetCurrent())
                return string.Equals(process.MainModule.FileName, Path.Combine(Root, HostName), StringComparison.OrdinalIgnoreCase)
                    && record.ownerSid == identity.User.Value;
        }

        public static bool FileMatches(UacInstallRecord record, string relativePath)
        {
            string recorded;
            // Only paths in the release list can match, so a record cannot vouch for a file the
            // release never shipped, nor point outside Root. The hash is the record's: the setup
            // verified the package against its own list before writing it, and the helper cannot
            // carry its own hash.
            if (record == null || record.files == null || relativePath == null
                || !ReleaseHashes.Files.ContainsKey(relativePath)
                || !record.files.TryGetValue(relativePath, out recorded) || recorded == null) return false;
            // Keys use forward slashes; DirectorySeparatorChar is the backslash on Windows.
            return Hash(Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar))) == recorded;
        }

        public static string Hash(string path)
        {
            if (path == null) return null;
            FileStream stream;
            // Opening directly, rather than testing File.Exists first, also covers a file removed
            // between the test and the open.
            try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            using (stream)
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static string MatchingHost()
        {
            try
            {
                var record = Read(true);
                using (var identity = WindowsIdentity.GetCurrent())
                    return record != null && record.ownerSid == identity.User.Value && FileMatches(record, HostName)
                        ? Path.Combine(Root, HostName) : null;
            }
            catch { return null; }
        }

        public static bool TrustedDirectory(string path, bool create)
        {
            try
            {
                if (create && !Directory.Exists(path))
                {
                    // The folder is created with its final ACL in one call, so there is no moment
                    // when it exists with inherited, user-writable permissions.
                    var security = new DirectorySecurity();
                    security.SetOwner(Administrators);
                    security.SetAccessRuleProtection(true, false);
                    var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                    // The installed helper runs as the signed-in user, who must read and start it.
                    if (string.Equals(path, Root, StringComparison.OrdinalIgnoreCase))
                        security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
                    Directory.CreateDirectory(path, security);
                }
                var info = new DirectoryInfo(path);
                return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0
                    && Trusted(Directory.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access));
            }
            catch { return false; }
        }

        public static bool TrustedFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0
                    && Trusted(File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access));
            }
            catch { return false; }
        }

        public static void ProtectFile(string path)
        {
            var security = new FileSecurity();
            security.SetOwner(Administrators);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            // Only the files in Root are read by the signed-in user's helper; Runtime files stay private.
            if (string.Equals(Path.GetDirectoryName(path), Root, StringComparison.OrdinalIgnoreCase))
                security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }

        public static void NoReparse(string path)
        {
            // A junction or symbolic link could redirect deletes and writes to a folder the
            // caller never meant to touch.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing a reparse point: " + path);
        }

        public static bool VerifyPeer(UacInstallRecord record, int pid, string exeName, string sid, int session)
        {
            try
            {
                if (record == null || exeName == null || !FileMatches(record, exeName)) return false;
                // Session 0 means the service itself. A standard user can open neither the SYSTEM
                // process nor its token, so the SCM's word stands for the image and the account: the
                // running pid of the LocalSystem service at the exact Root command path.
                if (session == 0) return sid == "S-1-5-18" && UacScm.OwnsProcess(pid);
                // The image path and the file hash together pin the peer to the installed,
                // release-matching binary; the identity pins its account and session.
                if (!string.Equals(ImagePath(pid), Path.Combine(Root, exeName), StringComparison.OrdinalIgnoreCase))
                    return false;
                var identity = UacNative.Identity(pid);
                return identity != null && identity.sid == sid && identity.session == session;
            }
            catch { return false; }
        }

        static string ImagePath(int pid)
        {
            // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION. A SYSTEM process grants it only to SYSTEM
            // and elevated Administrators, so VerifyPeer never asks it of the session-0 service.
            var process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var name = new StringBuilder(32768);
                int size = name.Capacity;
                if (!QueryFullProcessImageName(process, 0, name, ref size)) throw new Win32Exception();
                return name.ToString(0, size);
            }
            finally { CloseHandle(process); }
        }

        static bool Trusted(FileSystemSecurity security)
        {
            var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null || !Privileged(owner)) return false;
            // Deny rules only take rights away, so only allow rules are inspected.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                    && !Privileged(rule.IdentityReference as SecurityIdentifier)) return false;
            return true;
        }

        static bool Privileged(SecurityIdentifier sid)
        {
            return sid != null && (sid == LocalSystem || sid == Administrators);
        }
    }
}
