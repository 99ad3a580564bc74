/*
 * Places received and archived files on local disk. FileStore resolves the destination folder from
 * a root callback, and FileDirectoryLease walks that path down from its drive root, creating
 * missing folders and keeping a handle open on each level while refusing network paths,
 * non-directories and reparse points. FileReceive writes into a randomly named dot-prefixed
 * .partial file inside the leased folder, hashes every byte with SHA-256, and on Commit checks
 * size and hash before renaming to the offered name or a numbered variant. Disposing a receive
 * deletes any uncommitted partial file and releases the lease, while FileSend opens a regular
 * local file for reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace TelteLin.WindowsSupport
{
    internal static class FilePaths
    {
        /// <summary>
        /// Already-prefixed paths pass through, local paths get \\?\, and \\server\share becomes
        /// \\?\UNC\server\share.
        /// </summary>
        public static string Extended(string path)
        {
            if (path.StartsWith(@"\\?\")) return path;
            if (!path.StartsWith(@"\\")) return @"\\?\" + path;
            return @"\\?\UNC\" + path.Substring(2);
        }
    }

    /// <summary>
    /// Handles stay open until Dispose, which closes them from the deepest directory back to the
    /// root; they are opened without delete sharing.
    /// </summary>
    internal sealed class FileDirectoryLease : IDisposable
    {
        public readonly string Path;
        readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();

        /// <summary>
        /// Field order must match the native by-handle file information layout that
        /// GetFileInformationByHandle fills.
        /// </summary>
        struct Info
        {
            public uint attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written;
            public uint volume, high, low, links, indexHigh, indexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);

        public FileDirectoryLease(string directory)
        {
            var full = System.IO.Path.GetFullPath(directory);
            // Checked on the full path before prefixing, so UNC shares are refused here.
            if (full.StartsWith(@"\\")) throw new IOException("Network destinations are not supported");
            Path = FilePaths.Extended(full);
            try
            {
                // The root is held first, then each component in turn, so the whole chain is
                // pinned; a missing folder is created just before it is held.
                var current = System.IO.Path.GetPathRoot(Path); Hold(current);
                var relative = Path.Substring(current.Length);
                foreach (var part in relative.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    current = System.IO.Path.Combine(current, part);
                    if (!Directory.Exists(current)) Directory.CreateDirectory(current);
                    Hold(current);
                }
            }
            catch { Dispose(); throw; }
        }

        void Hold(string path)
        {
            // Backup semantics allow a directory to be opened, and the reparse flag opens a link
            // itself instead of its target, so the attribute check below can see it.
            const uint share = 1 | 2, open = 3, backupSemantics = 0x02000000, reparse = 0x00200000,
                reparseAttribute = 0x400, directoryAttribute = 0x10;
            var handle = CreateFile(path.StartsWith(@"\\?\") ? path : @"\\?\" + path,
                0, share, IntPtr.Zero, open, backupSemantics | reparse, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Info info;
            // A handle is kept only for a real directory that is not a reparse point; a failed
            // query is also refused.
            if (!GetFileInformationByHandle(handle, out info) ||
                (info.attributes & reparseAttribute) != 0 || (info.attributes & directoryAttribute) == 0)
            {
                handle.Dispose(); throw new IOException("Reparse directories are not allowed");
            }
            handles.Add(handle);
        }

        public void Dispose()
        {
            for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            handles.Clear();
        }
    }

    public sealed class FileStore
    {
        readonly Func<string> root;
        public FileStore(Func<string> root)
        {
            if (root == null) throw new ArgumentNullException("root");
            this.root = root;
        }

        public string Folder(string company, string counter, string bucket)
        {
            if (bucket != "sent" && bucket != "received") throw new ArgumentException("Invalid folder");
            // root is called on every use, so a changed setting applies to the next transfer;
            // received files go straight into it and archived sends into its sent subfolder.
            var configured = System.IO.Path.GetFullPath(root());
            return bucket == "received" ? configured
                                        : System.IO.Path.Combine(configured, "sent");
        }

        public FileReceive BeginReceive(string company, string counter, FileOffer offer)
        {
            return Begin(company, counter, offer, "received");
        }

        public FileReceive BeginArchive(string company, string counter, FileOffer offer)
        {
            return Begin(company, counter, offer, "sent");
        }

        FileReceive Begin(string company, string counter, FileOffer offer, string bucket)
        {
            // The offer is validated again here; if the FileReceive constructor fails, the lease
            // is released before rethrowing, otherwise the receive owns it.
            offer = FileProtocol.Offer(offer);
            var lease = new FileDirectoryLease(Folder(company, counter, bucket));
            try { return new FileReceive(lease, offer); }
            catch { lease.Dispose(); throw; }
        }

        public FileSend OpenSend(string path) { return new FileSend(path); }
    }

    public sealed class FileSend : IDisposable
    {
        public readonly FileStream Stream;
        public readonly string Name;

        public FileSend(string path)
        {
            path = FilePaths.Extended(System.IO.Path.GetFullPath(path));
            // Directories and reparse points are refused from their attributes before anything is
            // opened.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Drop regular files only");
            // The name must pass LeafName so it can be offered exactly as it is.
            Name = FileProtocol.LeafName(System.IO.Path.GetFileName(path));
            Stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            // The stream is closed before throwing so an oversized file is not left open.
            if (Stream.Length > FileProtocol.MaxFile) { Stream.Dispose(); throw new IOException("File exceeds 1 GiB"); }
        }

        public void Dispose() { Stream.Dispose(); }
    }

    public sealed class FileReceive : IDisposable
    {
        readonly FileDirectoryLease lease;
        readonly FileOffer offer;
        readonly string partial;
        FileStream stream;
        long size;
        bool done;
        /// <summary>
        /// Updated incrementally by each Write, so the hash covers exactly the bytes written.
        /// </summary>
        SHA256 digest = SHA256.Create();

        internal FileReceive(FileDirectoryLease lease, FileOffer offer)
        {
            this.lease = lease;
            this.offer = offer;
            // A random dot-prefixed name inside the leased folder; CreateNew throws rather than
            // overwrite an existing file.
            partial = System.IO.Path.Combine(lease.Path, "." + Guid.NewGuid().ToString("N") + ".partial");
            stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, FileOptions.SequentialScan);
        }

        public void Write(byte[] bytes)
        {
            // Rejects writes after commit and any write that would pass the offered size; chunk
            // order is not checked here.
            if (done || bytes == null || size + bytes.Length > offer.size)
                throw new IOException("Invalid receive length");
            stream.Write(bytes, 0, bytes.Length);
            digest.TransformBlock(bytes, 0, bytes.Length, null, 0);
            size += bytes.Length;
        }

        public string Commit(string sha256)
        {
            try
            {
                if (done || size != offer.size) throw new IOException("Incomplete file");
                // Completes the running hash; the expected sha256 must be lowercase hex to match.
                digest.TransformFinalBlock(new byte[0], 0, 0);
                if (BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant() != sha256)
                    throw new IOException("Checksum mismatch");
                // Data is flushed to disk and the stream closed before the rename.
                stream.Flush(true);
                stream.Dispose(); stream = null;
                var stem = System.IO.Path.GetFileNameWithoutExtension(offer.name);
                var extension = System.IO.Path.GetExtension(offer.name);
                // Tries the offered name, then "stem (1).ext" up to "stem (9999).ext", e.g.
                // report.pdf becomes report (1).pdf when report.pdf exists; a failed move with no
                // file at the candidate is rethrown.
                for (var i = 0; i < 10000; i++)
                {
                    var candidate = System.IO.Path.Combine(lease.Path,
                        i == 0 ? offer.name : stem + " (" + i + ")" + extension);
                    try
                    {
                        File.Move(partial, candidate);
                        // done is set before Dispose so the moved file is not deleted as a
                        // leftover partial.
                        done = true;
                        Dispose();
                        return candidate;
                    }
                    catch (IOException) { if (!File.Exists(candidate)) throw; }
                }
                throw new IOException("Too many duplicate filenames");
            }
            catch { Cancel(); throw; }
        }

        public void Cancel() { Dispose(); }
        public void Dispose()
        {
            // The stream is closed first so the partial file can be deleted, then the hash and the
            // lease are released.
            if (stream != null) { stream.Dispose(); stream = null; }
            if (!done && File.Exists(partial)) File.Delete(partial);
            digest.Dispose();
            lease.Dispose();
        }
    }
}
