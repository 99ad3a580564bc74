using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelteLin.WindowsSupport
{
    // Keeps the helper's enrollment for the signed-in Windows user.
    public sealed class CredentialStore
    {
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TELTELIN-enrollment/v1");
        readonly string path;

        public CredentialStore(string root = null)
        {
            Root = Path.GetFullPath(root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELTELINRemoteHelper"));
            path = Path.Combine(Root, "enrollment.dat");
        }

        /// <summary>
        /// The helper's settings folder; the auto-accept choice and the saved folder live here too.
        /// </summary>
        public string Root { get; }

        public Enrollment Load()
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Size is checked before decryption so a planted large file is refused cheaply.
            if (new FileInfo(path).Length > 65536)
            {
                throw new IOException("Invalid helper enrollment file");
            }
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var enrollment = Json.Read<Enrollment>(Encoding.UTF8.GetString(bytes));
                if (enrollment == null)
                {
                    throw new InvalidOperationException("Invalid helper enrollment");
                }
                // A saved enrollment is trusted no more than a new one.
                enrollment.Validate();
                return enrollment;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        public void Save(Enrollment enrollment)
        {
            enrollment.Validate();
            Directory.CreateDirectory(Root);
            // Written under a random name and swapped in, so a reader sees the old or the whole new
            // enrollment.
            var temp = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tmp");
            var bytes = Encoding.UTF8.GetBytes(Json.Write(enrollment));
            try
            {
                File.WriteAllBytes(temp, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
                File.Delete(temp);
            }
        }
    }
}
