/*
 * Starts helper processes either normally, with no window, or under a primary token duplicated
 * from the process that owns the shell window. DesktopToken finds that shell process, reads its
 * token's session and user, and accepts it only if ValidateOwner finds an unelevated shell owned
 * by the caller's user in the caller's session. CheckOwner runs the same validation for a few
 * commands and keeps no token. Native handles opened along the way are closed in finally blocks,
 * while the returned duplicate token belongs to the caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace TelteLin.WindowsSupport
{
    // When the caller is elevated, processes are started with the signed-in
    // desktop user's token instead of inheriting the elevation.
    internal static class DesktopProcess
    {
        private const uint ProcessQueryInfo = 0x1000;
        private const uint ReadToken = 10;
        private const int TokenSession = 12;
        private const uint PrimaryTokenAccess = 11;
        private const int Impersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateNoWindow = 0x08000000;
        private const uint UnicodeEnvironment = 0x00000400;

        internal static void ValidateOwner(
            string shellSid, int shellSession, bool shellElevated,
            string callerSid, int callerSession)
        {
            // Throws when the shell owner is an administrator, the shell session is zero or
            // negative, or the session or user SID differs from the caller's; e.g. a shell in
            // session 1 with the caller in session 2 throws.
            if (shellElevated || shellSession <= 0 || shellSession != callerSession
                || shellSid != callerSid)
                throw new InvalidOperationException(
                    "The helper requires the same signed-in Windows desktop user.");
        }

        internal static IntPtr DesktopToken()
        {
            int pid;
            // A zero shell window means no shell is running, and a zero thread id means the
            // window's process could not be resolved.
            var shellWindow = GetShellWindow();
            if (shellWindow == IntPtr.Zero
                || GetWindowThreadProcessId(shellWindow, out pid) == 0)
                throw new InvalidOperationException("The signed-in Windows desktop is unavailable.");
            var process = OpenProcess(ProcessQueryInfo, false, pid);
            // Both start at zero so the finally block can tell whether a token was opened.
            var token = IntPtr.Zero;
            var duplicate = IntPtr.Zero;
            // Win32Exception without arguments picks up the last Win32 error recorded by the
            // SetLastError import.
            if (process == IntPtr.Zero) throw new Win32Exception();
            try
            {
                int session;
                int needed;
                // With TokenSession, GetTokenInformation writes the 4-byte session id into
                // session; either call failing throws.
                if (!OpenProcessToken(process, ReadToken, out token)
                    || !GetTokenInformation(token, TokenSession, out session, 4, out needed))
                    throw new Win32Exception();
                // The shell token's user and administrator membership are compared with the
                // calling identity and this process's session before any duplicate exists, so a
                // mismatch throws and nothing is returned.
                using (var owner = new WindowsIdentity(token))
                using (var caller = WindowsIdentity.GetCurrent())
                    ValidateOwner(
                        owner.User.Value,
                        session,
                        new WindowsPrincipal(owner).IsInRole(
                            WindowsBuiltInRole.Administrator),
                        caller.User.Value,
                        Process.GetCurrentProcess().SessionId);
                // The duplicate is a new primary token that the caller must close; the original
                // token and the process handle are released in the finally block either way.
                if (!UacNative.DuplicateTokenEx(token, PrimaryTokenAccess, IntPtr.Zero,
                    Impersonation, TokenPrimary,
                    out duplicate))
                    throw new Win32Exception();
                return duplicate;
            }
            finally
            {
                if (token != IntPtr.Zero) UacNative.CloseHandle(token);
                UacNative.CloseHandle(process);
            }
        }

        internal static void CheckOwner(string command, Action check)
        {
            // Only provision, enable and open run the check; any other command, null included,
            // skips it.
            if (command == "provision" || command == "enable"
                || command == "open") check();
        }

        internal static void CheckOwner(string command)
        {
            // A desktop token is obtained and closed at once purely to run the validation; a
            // mismatch surfaces as DesktopToken's exception.
            CheckOwner(command, delegate
            {
                var token = DesktopToken();
                UacNative.CloseHandle(token);
            });
        }

        internal static void Start(
            bool elevated, string executable, string arguments,
            Action<string, string> normal, Action<string, string> desktop)
        {
            // The elevated flag alone picks the launcher; both delegates receive the same
            // executable and arguments.
            if (elevated) desktop(executable, arguments);
            else normal(executable, arguments);
        }

        internal static void Start(string executable, string arguments)
        {
            Start(DesktopContext.IsElevated(), executable, arguments,
                delegate(string file, string args)
                {
                    // Started without the shell, windowless and hidden; the Process object is
                    // disposed straight away since nothing waits on it, and a null result is
                    // skipped.
                    var started = Process.Start(new ProcessStartInfo(
                        file, args) {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    if (started != null) started.Dispose();
                },
                StartOnDesktop);
        }

        private static void StartOnDesktop(string executable, string arguments)
        {
            // This token is closed in finally even if building the environment or creating the
            // process fails.
            var user = DesktopToken();
            var environment = IntPtr.Zero;
            var info = new UacNative.ProcessInfo();
            try
            {
                // Builds the user's own environment block from the token without inheriting this
                // process's variables; it is a Unicode block, matching the UnicodeEnvironment flag
                // below.
                if (!CreateEnvironmentBlock(out environment, user, false))
                    throw new Win32Exception();
                var startup = new UacNative.Startup();
                startup.cb = Marshal.SizeOf(typeof(UacNative.Startup));
                // Targets the default desktop of the interactive window station.
                startup.desktop = @"winsta0\default";
                // The executable path is quoted so a path with spaces stays one token; arguments
                // are appended unchanged.
                var command = new StringBuilder(
                    "\"" + executable + "\" " + arguments);
                // The working directory is the executable's folder, and CreateNoWindow keeps
                // console programs windowless.
                if (!CreateProcessWithTokenW(
                    user, 0, executable, command, CreateNoWindow | UnicodeEnvironment,
                    environment, Path.GetDirectoryName(executable), ref startup, out info))
                    throw new Win32Exception();
            }
            finally
            {
                // The child's thread and process handles are released at once; nothing here waits
                // for the child.
                if (info.thread != IntPtr.Zero) UacNative.CloseHandle(info.thread);
                if (info.process != IntPtr.Zero) UacNative.CloseHandle(info.process);
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                UacNative.CloseHandle(user);
            }
        }

        [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, out int value, int size, out int needed);
        [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateProcessWithTokenW(
            IntPtr token, uint logon, string application, StringBuilder command,
            uint flags, IntPtr environment, string directory,
            ref UacNative.Startup startup, out UacNative.ProcessInfo process);

    }
}
