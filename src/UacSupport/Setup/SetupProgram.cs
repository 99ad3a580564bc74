using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.WindowsSupport;

namespace TelteLin.UacSupport
{
    // TELTELIN-UAC-Setup.exe: the elevated step that installs, removes or configures UAC support
    // for the helper that launched it.
    internal static class SetupProgram
    {
        const string Version = "1.3.24";
        const string Helper = "TELTELIN-Remote-Helper.exe";
        static readonly string[] Operations = { "--install", "--remove", "--enable-remote-sign-in", "--disable-remote-sign-in" };
        // Shipped beside the release files but outside their hashes; the installed helper needs
        // them to run this setup again.
        static readonly string[] Companions = { "TELTELIN-UAC-Setup.exe", "manifest.json" };
        // The release list as this build ships it: the pinned engine hashes, and this build's
        // hashes of the helper, the service and the configs, which the build writes into BuiltHashes.
        static readonly Dictionary<string, string> Release = ReleaseHashes.Files.ToDictionary(file => file.Key,
            file => BuiltHashes.Files.TryGetValue(file.Key, out var built) ? built : file.Value);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existing, string replacement, int flags);

        static int Main(string[] args)
        {
            if (!Valid(args))
            {
                return 1;
            }
            try
            {
                using (var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                using (var pipe = new NamedPipeClientStream(".", "TELTELIN.Uac.Setup." + args[1], PipeDirection.InOut, PipeOptions.Asynchronous))
                using (cancel.Token.Register(pipe.Dispose))
                {
                    pipe.ConnectAsync(10000, cancel.Token).GetAwaiter().GetResult();
                    var owner = Owner(UacPipe.ServerId(pipe));
                    return ServeAsync(pipe, args[0], owner, Act, cancel.Token).GetAwaiter().GetResult() ? 0 : 1;
                }
            }
            catch
            {
                return 1;
            }
        }

        internal static bool Valid(string[] args)
        {
            return args != null && args.Length == 2 && Array.IndexOf(Operations, args[0]) >= 0
                && args[1] != null && Regex.IsMatch(args[1], "\\A[a-f0-9]{32}\\z");
        }

        /// <summary>
        /// Only the helper beside this program may ask, and its user becomes the owner, so an
        /// elevated setup never acts for another account.
        /// </summary>
        static string Owner(int pid)
        {
            using (var process = Process.GetProcessById(pid))
            {
                if (!string.Equals(process.MainModule.FileName, Local(AppDomain.CurrentDomain.BaseDirectory, Helper),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("UAC setup was not opened by its helper");
                }
            }
            return UacNative.Identity(pid).sid;
        }

        internal static async Task<bool> ServeAsync(PipeStream pipe, string operation, string owner,
            Action<string, string> act, CancellationToken token)
        {
            var nonce = Nonce();
            await UacPipe.WriteAsync(pipe, new { type = "setup_ready", operation = operation, nonce = nonce }, token).ConfigureAwait(false);
            var request = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, token).ConfigureAwait(false));
            object kind, echo;
            // The echoed nonce ties the owner request to this launch before anything changes.
            if (request == null || !request.TryGetValue("operation", out kind) || kind as string != "owner"
                || !request.TryGetValue("nonce", out echo) || echo as string != nonce)
            {
                return false;
            }
            try
            {
                act(operation, owner);
            }
            catch (Exception error)
            {
                await UacPipe.WriteAsync(pipe, new { type = "complete", success = false, message = error.Message }, token).ConfigureAwait(false);
                return false;
            }
            // After a removal the helper closes, since its installed copy is gone.
            await UacPipe.WriteAsync(pipe, operation == "--remove" ? (object)new { type = "close" }
                : new { type = "complete", success = true, message = operation == "--install" ? "UAC support installed."
                    : operation == "--enable-remote-sign-in" ? "Remote sign-in enabled." : "Remote sign-in disabled." },
                token).ConfigureAwait(false);
            return true;
        }

        static void Act(string operation, string owner)
        {
            if (operation == "--install") Install(owner);
            else if (operation == "--remove") Remove();
            else BootPresence.SetRemoteSignIn(owner, operation == "--enable-remote-sign-in");
        }

        static void Install(string owner)
        {
            var source = AppDomain.CurrentDomain.BaseDirectory;
            Verify(source);
            if (UacScm.Exists())
            {
                UacScm.StopForUpdate();
            }
            var root = UacInstallation.Root;
            if (!UacInstallation.TrustedDirectory(root, true))
            {
                throw new InvalidOperationException("The UAC install folder is not protected");
            }
            foreach (var file in ReleaseHashes.Files.Keys.Concat(Companions))
            {
                var from = Local(source, file);
                var to = Local(root, file);
                // An update started from the installed copy already has its files in place.
                if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
            }
            if (!UacInstallation.TrustedDirectory(UacInstallation.Runtime, true))
            {
                throw new InvalidOperationException("The UAC runtime folder is not protected");
            }
            var record = new UacInstallRecord
            {
                ownerSid = owner,
                version = Version,
                files = new Dictionary<string, string>(Release)
            };
            var target = Path.Combine(root, UacInstallation.RecordName);
            var temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, Json.Write(record));
                UacInstallation.ProtectFile(temp);
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                File.Delete(temp);
            }
            UacScm.Install(owner);
            UacScm.Start();
        }

        internal static void Verify(string source)
        {
            foreach (var file in Release)
            {
                if (UacInstallation.Hash(Local(source, file.Key)) != file.Value)
                {
                    throw new InvalidOperationException("The helper package failed verification (" + file.Key + "). Extract the complete current package again.");
                }
            }
        }

        static void Remove()
        {
            UacScm.Remove();
            var root = UacInstallation.Root;
            foreach (var file in ReleaseHashes.Files.Keys.Concat(Companions).Concat(new[] { UacInstallation.RecordName }))
            {
                var path = Local(root, file);
                if (!File.Exists(path))
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    // The running installed helper and this setup cannot be deleted while they run;
                    // 4 is MOVEFILE_DELAY_UNTIL_REBOOT.
                    if (!MoveFileEx(path, null, 4)) throw new Win32Exception();
                }
            }
        }

        static string Local(string folder, string relative)
        {
            return Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        static string Nonce()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
