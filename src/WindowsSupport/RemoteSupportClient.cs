/*
 * Installs, checks, starts, stops and removes a Windows service that runs the UAC helper as
 * LocalSystem, and drives an elevated setup process that performs those changes. UacScm opens the
 * named service through the service control manager and, before it starts, stops, reconfigures or
 * deletes it, requires that its configuration match the expected own-process, LocalSystem, auto-
 * or demand-start command line. UacSetupUi checks the setup executable's hash against
 * manifest.json and launches it elevated with a random pipe id. Over a named pipe it confirms that
 * the connected client is that process, exchanges a nonce and waits for a completion message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport
{
    /// <summary>
    /// Static wrappers over the service control manager; each method closes every handle it opens
    /// in a finally block, so no handle outlives a call.
    /// </summary>
    public static class UacScm
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenService(IntPtr scm, string service, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryServiceConfig(IntPtr service, IntPtr config, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceStatus(IntPtr service, out Status status);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceStatusEx(IntPtr service, int kind, out ProcessStatus status, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool StartService(IntPtr service, int count, IntPtr arguments);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ControlService(IntPtr service, uint control, out Status status);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateService(IntPtr scm, string name, string display, uint access, uint type,
            uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string binary,
            string group, IntPtr tag, string dependencies, string account, string password, string display);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetServiceObjectSecurity(IntPtr service, uint information, IntPtr descriptor);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr descriptor, IntPtr size);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Field order must follow the native QUERY_SERVICE_CONFIG layout, because PtrToStructure
        /// reads it directly from the buffer that QueryServiceConfig filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Configuration { public uint type, start, error; public string binary, group; public uint tag; public string dependencies, account, display; }
        /// <summary>
        /// Layout of SERVICE_STATUS_PROCESS, filled by QueryServiceStatusEx at info level 0; pid is
        /// the running service's process id.
        /// </summary>
        struct ProcessStatus { public uint type, state, accepted, win32, service, checkpoint, hint, pid, flags; }
        struct Status { public uint type, state, accepted, win32, service, checkpoint, hint; }

        /// <summary>
        /// Expected compares this exact string, ignoring case, with the configured binary path, so
        /// a change in quoting or a missing --service flag makes an existing service count as a
        /// different one.
        /// </summary>
        public static string Command => "\"" + Path.Combine(UacInstallation.Root, "TELTELIN-UAC-Service.exe") + "\" --service";

        /// <summary>
        /// Connects to the manager with 0x1 access only, then opens the fixed service name with the
        /// requested rights. The manager handle is closed before returning; the service handle
        /// stays usable on its own. A failure throws Win32Exception carrying the last error, such
        /// as 1060 for a missing service, which Exists and Remove test for.
        /// </summary>
        static IntPtr Open(uint access)
        {
            var scm = OpenSCManager(null, null, 0x1);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var service = OpenService(scm, "TELTELINRemoteSupportBroker", access);
                if (service == IntPtr.Zero) throw new Win32Exception();
                return service;
            }
            finally { CloseServiceHandle(scm); }
        }

        /// <summary>
        /// The first QueryServiceConfig call passes no buffer and only reports the size needed;
        /// sizes outside 1 to 65536 count as a mismatch rather than being allocated. A match needs
        /// type 0x10 (own process), start 0x2 (auto), or 0x3 (demand) when boot is false, the exact
        /// Command and the LocalSystem account. For example, a demand-start service with the right
        /// binary passes Installed but fails StartsAtBoot.
        /// </summary>
        static bool Expected(IntPtr service, bool boot = false)
        {
            int needed;
            QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
            if (needed < 1 || needed > 65536) return false;
            var memory = Marshal.AllocHGlobal(needed);
            try
            {
                if (!QueryServiceConfig(service, memory, needed, out needed)) return false;
                var configured = (Configuration) Marshal.PtrToStructure(memory, typeof(Configuration));
                return configured.type == 0x10 && (configured.start == 0x2 || !boot && configured.start == 0x3)
                    && string.Equals(configured.binary, Command, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(configured.account, "LocalSystem", StringComparison.OrdinalIgnoreCase);
            }
            finally { Marshal.FreeHGlobal(memory); }
        }

        /// <summary>
        /// A missing service or denied access turns into false, because the Win32Exception is
        /// swallowed.
        /// </summary>
        internal static bool StartsAtBoot()
        {
            try { var service = Open(0x1); try { return Expected(service, true); } finally { CloseServiceHandle(service); } }
            catch (Win32Exception) { return false; }
        }

        public static bool Installed()
        {
            try { var service = Open(0x1); try { return Expected(service); } finally { CloseServiceHandle(service); } }
            catch (Win32Exception) { return false; }
        }

        /// <summary>
        /// Opens with 0x5 (query config and query status). The result is true only for a positive
        /// pid, a matching configuration, a running service (state 4) and a service process id
        /// equal to pid. Every exception yields false.
        /// </summary>
        public static bool OwnsProcess(int pid)
        {
            try
            {
                var service = Open(0x5);
                try
                {
                    ProcessStatus status;
                    int needed;
                    const int ServiceRunning = 0x4;
                    return pid > 0 && Expected(service)
                        && QueryServiceStatusEx(service, 0, out status, Marshal.SizeOf(typeof(ProcessStatus)), out needed)
                        && status.state == ServiceRunning && (int) status.pid == pid;
                }
                finally { CloseServiceHandle(service); }
            }
            catch { return false; }
        }

        /// <summary>
        /// Only error 1060 (service does not exist) maps to false; other open failures propagate,
        /// and existence says nothing about configuration.
        /// </summary>
        public static bool Exists()
        {
            IntPtr service;
            try { service = Open(0x1); }
            catch (Win32Exception error)
            {
                if (error.NativeErrorCode == 1060) return false;
                throw;
            }
            CloseServiceHandle(service);
            return true;
        }

        /// <summary>
        /// Rights 0x1, 0x4 and 0x20 are query config, query status and stop; a service under this
        /// name whose configuration differs is never stopped.
        /// </summary>
        public static void StopForUpdate()
        {
            var service = Open(0x1 | 0x4 | 0x20);
            try
            {
                if (!Expected(service)) throw new InvalidOperationException("A different service owns the TELTELIN UAC name");
                Stop(service);
            }
            finally { CloseServiceHandle(service); }
        }

        public static void Start()
        {
            // 0x14 adds start and query status. Error 1056 (already running) is accepted and falls
            // into the polling loop, which checks every 50 ms for up to 10 seconds. State 4
            // (running) returns, and state 1 (stopped) means the start failed.
            var service = Open(0x1 | 0x10 | 0x14);
            try
            {
                if (!Expected(service)) throw new InvalidOperationException("UAC service configuration is not trusted");
                if (!StartService(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception();
                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < 10000)
                {
                    Status status;
                    if (!QueryServiceStatus(service, out status)) throw new Win32Exception();
                    if (status.state == 4) return;
                    if (status.state == 1) throw new InvalidOperationException("The installed UAC service could not start");
                    Thread.Sleep(50);
                }
                throw new InvalidOperationException("The UAC service did not finish starting");
            }
            finally { CloseServiceHandle(service); }
        }

        /// <summary>
        /// An already stopped service returns without sending a control. Control 1 is stop, and
        /// error 1062 (not active) is tolerated. Polling then runs every 100 ms for up to 15
        /// seconds before throwing.
        /// </summary>
        static void Stop(IntPtr service)
        {
            Status status;
            if (!QueryServiceStatus(service, out status)) throw new Win32Exception();
            if (status.state == 1) return;
            if (!ControlService(service, 1, out status) && Marshal.GetLastWin32Error() != 1062) throw new Win32Exception();
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < 15000)
            {
                if (!QueryServiceStatus(service, out status)) throw new Win32Exception();
                if (status.state == 1) return;
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("UAC service did not stop; installed files were kept");
        }

        /// <summary>
        /// Constructing a SecurityIdentifier throws for a malformed SID string, so only a parsed
        /// SID reaches the SDDL text below. The manager is opened with create and connect rights. A
        /// new service is created as own-process, auto-start, normal error control and LocalSystem
        /// (null account). An existing one must pass Expected, is stopped and switched to
        /// auto-start, and uint.MaxValue (SERVICE_NO_CHANGE) leaves its other fields unchanged.
        /// </summary>
        public static void Install(string owner)
        {
            new SecurityIdentifier(owner);
            var scm = OpenSCManager(null, null, 0x2 | 0x1);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            IntPtr service = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                service = OpenService(scm, "TELTELINRemoteSupportBroker", 0xf01ff);
                if (service == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != 1060) throw new Win32Exception(error);
                    service = CreateService(scm, "TELTELINRemoteSupportBroker", "TELTELIN Remote Support UAC Broker",
                        0xf01ff, 0x10, 0x2, 0x1, Command, null, IntPtr.Zero, null, null, null);
                    if (service == IntPtr.Zero) throw new Win32Exception();
                }
                else
                {
                    if (!Expected(service)) throw new InvalidOperationException("A different service owns the TELTELIN UAC name");
                    Stop(service);
                    if (!ChangeServiceConfig(service, uint.MaxValue, 0x2, uint.MaxValue, null, null,
                        IntPtr.Zero, null, null, null, null)) throw new Win32Exception();
                }

                // The protected DACL gives full access to SYSTEM and Administrators and gives the
                // owner SID 0x20035, which is read control plus stop, start, query status and
                // query config. Security information 0x4 replaces only the DACL.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                    "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x20035;;;" + owner + ")", 1, out descriptor, IntPtr.Zero) ||
                    !SetServiceObjectSecurity(service, 0x4, descriptor))
                    throw new Win32Exception();
            }
            finally
            {
                // The descriptor was allocated by the SDDL conversion, so it is released with
                // LocalFree; the service handle and then the manager handle are closed after it.
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// 0x10000 adds DELETE access. A missing service makes removal a no-op, while a service
        /// with a different configuration throws before it is stopped or deleted.
        /// </summary>
        public static void Remove()
        {
            IntPtr service;
            try { service = Open(0x10000 | 0x1 | 0x4 | 0x20); }
            catch (Win32Exception error)
            {
                if (error.NativeErrorCode == 1060) return;
                throw;
            }
            try
            {
                if (!Expected(service)) throw new InvalidOperationException("A different service owns the TELTELIN UAC name");
                Stop(service);
                if (!DeleteService(service)) throw new Win32Exception();
            }
            finally { CloseServiceHandle(service); }
        }
    }

    public static class UacSetupUi
    {
        /// <summary>
        /// Bound by Json.Read from manifest.json; files maps each file name to its expected hash
        /// string.
        /// </summary>
        sealed class Package { public int schema; public string version; public Dictionary<string, string> files; }

        /// <summary>
        /// Any exception is returned as its message rather than thrown. Ownership is decided by
        /// comparing the recorded owner SID with the current user's SID.
        /// </summary>
        public static string Status()
        {
            try
            {
                var record = UacInstallation.Read(true);
                if (record == null) return "UAC support is not installed. Administrator dialogs need local approval.";
                using (var identity = WindowsIdentity.GetCurrent())
                    if (record.ownerSid != identity.User.Value) return "UAC support belongs to another Windows user.";
                return UacClient.Available() ? "UAC support installed. Approved sessions include administrator dialogs."
                    : "UAC support needs the current installed helper. Exit the old helper and reopen it.";
            }
            catch (Exception error) { return error.Message; }
        }

        /// <summary>
        /// When remoteSignIn has a value it selects the operation and install is ignored for that
        /// choice; install still decides whether a close reply is accepted.
        /// </summary>
        public static async Task Run(bool install, Action close, bool? remoteSignIn = null)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var setup = Path.Combine(root, "TELTELIN-UAC-Setup.exe");
            var package = Json.Read<Package>(File.ReadAllText(Path.Combine(root, "manifest.json")));
            string expected;
            // The package must be schema 2 with the exact version, list the setup file, have a
            // hash that passes Enrollment.Token, and have that hash equal the file's current hash.
            if (package == null || package.schema != 2 || package.version != "1.3.24" || package.files == null
                || !package.files.TryGetValue("TELTELIN-UAC-Setup.exe", out expected) || !Enrollment.Token(expected)
                || UacInstallation.Hash(setup) != expected)
                throw new InvalidOperationException("Rebuild and extract the complete current Windows helper package first");

            // The id makes the pipe name unique for this run and is passed to the setup process as
            // its second argument.
            var id = Guid.NewGuid().ToString("N");
            var operation = remoteSignIn.HasValue ? (remoteSignIn.Value ? "--enable-remote-sign-in" : "--disable-remote-sign-in") : (install ? "--install" : "--remove");
            // The token cancels after two minutes and then disposes the pipe, which ends any pipe
            // wait still pending.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            using (var pipe = UacPipe.Create("TELTELIN.Uac.Setup." + id, WindowsIdentity.GetCurrent().User.Value))
            using (cancel.Token.Register(pipe.Dispose))
            {
                // The connection wait starts before the launch, so a setup process that connects
                // quickly is not missed.
                var waiting = pipe.WaitForConnectionAsync(cancel.Token);
                // The runas verb requests elevation and needs UseShellExecute. Process.Start runs
                // on the thread pool, so the awaiting caller is not blocked while it returns.
                Process process = await Task.Run(() => Process.Start(new ProcessStartInfo(setup, operation + " " + id)
                    { UseShellExecute = true, Verb = "runas", WorkingDirectory = root, WindowStyle = ProcessWindowStyle.Hidden })).ConfigureAwait(false);
                using (process) {
                    await waiting.ConfigureAwait(false);
                    // After connecting, the client's process id must equal the launched process
                    // and that process must still be running. The setup file is hashed again, so a
                    // replaced file is rejected.
                    if (process == null || process.HasExited || UacPipe.ClientId(pipe) != process.Id || UacInstallation.Hash(setup) != expected) throw new InvalidOperationException("Unexpected UAC setup process");
                    var ready = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, cancel.Token).ConfigureAwait(false));
                    string nonce = ready.ContainsKey("nonce") ? ready["nonce"] as string : null;
                    // The handshake must report setup_ready, echo the same operation argument and
                    // carry a nonce that passes Enrollment.Token; that nonce is sent back with the
                    // owner request.
                    if (!ready.ContainsKey("type") || ready["type"] as string != "setup_ready" || !ready.ContainsKey("operation") || ready["operation"] as string != operation || !Enrollment.Token(nonce)) throw new InvalidOperationException("Invalid setup handshake");
                    await UacPipe.WriteAsync(pipe, new { operation = "owner", nonce = nonce }, cancel.Token).ConfigureAwait(false);
                    var response = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(pipe, cancel.Token).ConfigureAwait(false));
                    // Only when install is false does a close reply invoke close and end the run
                    // without a completion check.
                    if (response.ContainsKey("type") && response["type"] as string == "close" && !install) { close(); return; }
                    // Success must be a boxed bool equal to true. Otherwise the setup's message is
                    // used, or a default text when none is sent.
                    if (!response.ContainsKey("type") || response["type"] as string != "complete" || !response.ContainsKey("success") || !(response["success"] is bool) || !(bool) response["success"])
                        throw new InvalidOperationException(response.ContainsKey("message") ? response["message"] as string : "UAC setup did not complete");
                }
            }
        }
    }
}
