/*
 * Implements the update backend for Windows: it finds installed POS editions in the machine
 * uninstall registry, opens an HTTPS download, reads and signature-checks a downloaded installer,
 * and starts it. FindInstalled walks both registry views and hands each uninstall entry to Read.
 * Read keeps only entries whose display name matches a known edition and whose icon path, reduced
 * by Executable, points at an existing rooted file. Open returns a response whose dispose callback
 * owns both the HTTP response and the cancellation registration. Inspect pairs the file's version
 * resource with Verify, which runs a WinVerifyTrust verify-then-close pair over unmanaged memory
 * that it frees itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport
{
    // The Windows side of PosUpdates: uninstall registry, HTTPS download, Authenticode check and
    // launch.
    public sealed class WindowsPosUpdateBackend : IPosUpdateBackend
    {
        /// <summary>
        /// Registry path opened under HKLM in each view; each of its subkeys describes one
        /// installed program.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Edition ids are tried in this order by Read, and the first whose product name equals
        /// DisplayName wins.
        /// </summary>
        private static readonly string[] Editions = { "teltelin7", "teltelin7fb" };
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// WINTRUST_DATA field values used by Verify, named after the fields they go into: UI
        /// choice, revocation checks, union choice and the two state actions.
        /// </summary>
        private const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, StateVerify = 1, StateClose = 2;

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Sequential layout mirrors the native file-info struct. cbStruct must hold its marshalled
        /// size, and only the path is set, which leaves the file handle and subject pointers zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath, hFile, pgKnownSubject;
        }

        /// <summary>
        /// Field order and widths must stay as they are, because WinVerifyTrust reads this block by
        /// offset and checks cbStruct. hWVTStateData is written by the verify call and read back by
        /// the close call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        public InstalledPos[] FindInstalled()
        {
            List<InstalledPos> found = new List<InstalledPos>();
            // Holds every InstalledPos.Key already returned. The 64-bit view is walked first, so
            // its entry wins when both views carry the same Key.
            HashSet<string> keys = new HashSet<string>();
            // Both views are read because a 32-bit installer registers under WOW6432Node.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // OpenSubKey gives null when the path is absent in this view, and the check below
                // skips that view rather than failing the whole search.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = machine.OpenSubKey(UninstallPath))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        // A subkey removed between listing and opening yields null and is skipped.
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            InstalledPos installed = entry == null ? null : Read(entry);
                            // On 32-bit Windows both views are the same key, so keys filters
                            // the repeat.
                            if (installed != null && keys.Add(installed.Key))
                            {
                                found.Add(installed);
                            }
                        }
                    }
                }
            }
            // Empty array, never null, when no entry matches.
            return found.ToArray();
        }

        private static InstalledPos Read(RegistryKey entry)
        {
            // An entry whose DisplayName is not exactly the product name of a listed edition
            // leaves edition null and is dropped below.
            string product = entry.GetValue("DisplayName") as string;
            string edition = Array.Find(Editions, candidate => PosUpdatePolicy.Product(candidate) == product);
            string executable = Executable(entry.GetValue("DisplayIcon") as string);
            Version version;
            // File.Exists is false for malformed paths, so the rooted check after it cannot throw.
            if (edition == null || executable == null ||
                !Version.TryParse(entry.GetValue("DisplayVersion") as string, out version) ||
                !File.Exists(executable) || !Path.IsPathRooted(executable))
            {
                return null;
            }
            return new InstalledPos(edition, executable, version);
        }

        // DisplayIcon is either "path",N or path,N; the icon index is not part of the file name.
        private static string Executable(string icon)
        {
            // A null, empty or blank DisplayIcon means no executable can be derived.
            if (string.IsNullOrWhiteSpace(icon))
            {
                return null;
            }
            string path = icon.Trim();
            // Quoted form: the path is the text between the first pair of quotes, so
            // "C:\Pos\pos.exe",0 gives C:\Pos\pos.exe. An empty pair leaves end at 1 and returns
            // null.
            if (path.StartsWith("\""))
            {
                int end = path.IndexOf('"', 1);
                return end > 1 ? path.Substring(1, end - 1) : null;
            }
            // Unquoted form: the text after the last comma is dropped only if it parses as an
            // integer. C:\Pos\pos.exe,0 gives C:\Pos\pos.exe, while C:\a,b\pos.exe keeps its
            // comma; a comma at index 0 is never stripped.
            int comma = path.LastIndexOf(',');
            int index;
            if (comma > 0 && int.TryParse(path.Substring(comma + 1), out index))
            {
                path = path.Substring(0, comma);
            }
            return path.Trim();
        }

        public PosUpdateResponse Open(Uri uri, CancellationToken token)
        {
            // Checked before any request is created, so a non-HTTPS address throws without network
            // traffic.
            if (uri == null || uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("The TELTELIN update address must use HTTPS.");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // A redirect could leave HTTPS, so any 3xx is treated as a failure instead.
            request.AllowAutoRedirect = false;
            // Cancelling the token aborts the request, which makes a pending GetResponse fail.
            CancellationTokenRegistration registration = token.Register(request.Abort);
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                // GetResponse itself throws WebException for 4xx and 5xx. This check catches any
                // other non-2xx status it returns, mainly 3xx now that redirects are off.
                int status = (int)response.StatusCode;
                if (status < 200 || status > 299)
                {
                    throw new WebException(
                        "The TELTELIN update server answered " + status + ".",
                        WebExceptionStatus.ProtocolError);
                }
                // Copied into a local that the callback captures. From here the returned
                // PosUpdateResponse owns both the response and the registration and releases them
                // through this callback.
                HttpWebResponse owned = response;
                return new PosUpdateResponse(
                    response.GetResponseStream(),
                    response.ContentLength,
                    delegate
                    {
                        owned.Dispose();
                        registration.Dispose();
                    });
            }
            catch
            {
                // On any failure, including the status check above, nothing is handed out, so both
                // are released here before the original exception is rethrown.
                if (response != null)
                {
                    response.Dispose();
                }
                registration.Dispose();
                throw;
            }
        }

        public PosInstallerInfo Inspect(string file)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
            Version version;
            // ProductVersion is free text; the numeric file version is the fallback when it
            // does not parse.
            if (!Version.TryParse(info.ProductVersion, out version))
            {
                version = new Version(
                    info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            return new PosInstallerInfo(info.ProductName, version, Verify(file));
        }

        private static bool Verify(string file)
        {
            // Both unmanaged blocks are freed in finally, even if marshalling or the native call
            // throws.
            IntPtr path = Marshal.StringToHGlobalUni(file);
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFileInfo)));
            try
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(new TrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(TrustFileInfo)),
                    pcwszFilePath = path,
                }, fileInfo, false);
                // Fields left at zero include the policy callback, the state handle and the UI
                // context; the state handle is filled in by the verify call.
                TrustData data = new TrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)),
                    dwUIChoice = UiNone,
                    fdwRevocationChecks = RevokeWholeChain,
                    dwUnionChoice = ChoiceFile,
                    pFile = fileInfo,
                    dwStateAction = StateVerify,
                };
                Guid action = GenericVerifyV2;
                // Only zero counts as verified, meaning the signature and its chain passed with
                // revocation checked for the whole chain. Any other code makes Verify return
                // false.
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // The verify call leaves provider state in hWVTStateData that only a close call
                // releases.
                data.dwStateAction = StateClose;
                // The close call runs whatever the verify result was, and its own result is
                // ignored.
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return result == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        public void Launch(string file)
        {
            // UseShellExecute lets the shell open the file by its type. Launch does not wait for
            // the installer to finish.
            Process process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            // Shell execute returns null when an existing process took the file.
            if (process != null)
            {
                // Only the Process handle is released; the started installer keeps running.
                process.Dispose();
            }
        }
    }
}
