/*
 * Main dispatches on its command-line arguments to one of several modes: registering the folder
 * handler, opening a received folder, waiting for a parent process, answering one JSON command
 * from standard input, or starting the helper. A normal start relaunches for the desktop user when
 * elevated and hands off to a matching installed copy at another path. It then takes a host mutex,
 * so only one instance runs the UI, and a later instance forwards its request to the running one
 * over the local control pipe. Command serves both --command mode and that forwarding, and
 * HandoffInstalled lets a running instance pass control to the installed copy.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace TelteLin.WindowsSupport
{
    static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A registration failure is reported only through exit code 1.
            if (args.Length == 1 && args[0] == "--register-control-folder")
            {
                try
                {
                    ControllerLaunch.Register(
                        Process.GetCurrentProcess().MainModule.FileName,
                        @"Software\Classes\teltelin-remote-folder");
                }
                catch
                {
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Any failure to parse args[1] or to run the receiver shows a message box and sets
            // exit code 1.
            if (args.Length == 2 && args[0] == "--control-folder")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    ControllerReceiveHost.Run(ControllerLaunch.Parse(args[1]));
                }
                catch
                {
                    MessageBox.Show(
                        "The received folder could not open. Reconnect remote control and try Open folder again.",
                        "TELTELIN file receiver");
                    Environment.ExitCode = 1;
                }
                return;
            }
            int parentProcessId;
            // The id must be a positive number that differs from this process's own id. The wait
            // lasts up to 15 seconds, and a parent that is still running after that gives exit
            // code 1.
            if (args.Length == 2 && args[0] == "--wait-parent")
            {
                if (!int.TryParse(args[1], out parentProcessId) ||
                    parentProcessId <= 0 ||
                    parentProcessId == Process.GetCurrentProcess().Id)
                {
                    Environment.ExitCode = 1;
                    return;
                }
                try
                {
                    // GetProcessById throws ArgumentException when no such process is running, so
                    // a parent that has already exited counts as done.
                    using (Process parent = Process.GetProcessById(parentProcessId))
                    {
                        if (!parent.WaitForExit(15000))
                        {
                            Environment.ExitCode = 1;
                            return;
                        }
                    }
                }
                catch (ArgumentException)
                {
                }
                // Rewriting args lets the rest of Main treat this as an ordinary --run start.
                args = new[] { "--run" };
            }
            // One JSON line is read from standard input. The command name from args[1] and a fresh
            // requestId overwrite whatever the JSON contained, and a null result becomes an empty
            // request.
            if (args.Length == 2 && args[0] == "--command")
            {
                ControlResponse response;
                try
                {
                    ControlRequest request = Json.Read<ControlRequest>(
                        LocalControl.ReadLine(Console.In));
                    request = request ?? new ControlRequest();
                    request.command = args[1];
                    request.requestId = Guid.NewGuid().ToString("N");
                    // Result blocks until Command finishes, and any exception from it is caught
                    // below and turned into HELPER_REQUEST_FAILED.
                    response = Command(request).Result;
                }
                catch
                {
                    response = new ControlResponse
                    {
                        success = false,
                        errorCode = "HELPER_REQUEST_FAILED",
                    };
                }
                Console.WriteLine(Json.Write(response));
                // The response goes out as one JSON line, and success maps to exit code 0,
                // otherwise 1.
                Environment.ExitCode = response.success ? 0 : 1;
                return;
            }
            bool posStartup = args.Length == 1 && args[0] == "--pos-startup";
            bool startup = posStartup || (args.Length == 1 && args[0] == "--startup");
            // Only no arguments, --run, --startup or --pos-startup get past here. For example,
            // "--run extra" has two arguments and exits with 1.
            if (args.Length > 0 && !startup && (args.Length != 1 || args[0] != "--run"))
            {
                Environment.ExitCode = 1;
                return;
            }
            // An elevated process restarts itself as the desktop user in the same mode and exits.
            // POS startup fails without showing a message.
            if (DesktopContext.IsElevated())
            {
                try
                {
                    DesktopProcess.Start(Process.GetCurrentProcess().MainModule.FileName,
                        posStartup ? "--pos-startup" : startup ? "--startup" : "--run");
                }
                catch
                {
                    if (!posStartup)
                    {
                        MessageBox.Show(
                            "The Remote Helper could not start for the signed-in Windows desktop user.",
                            "TELTELIN Remote Helper");
                    }
                    Environment.ExitCode = 1;
                }
                return;
            }
            // POS startup exits quietly when no matching installed host exists. A host at a
            // different path is started in the same mode instead, and its start failure is
            // rethrown except during POS startup.
            string installedHost = UacInstallation.MatchingHost();
            if (posStartup && installedHost == null) return;
            if (installedHost != null && !string.Equals(
                installedHost,
                Process.GetCurrentProcess().MainModule.FileName,
                StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        installedHost,
                        posStartup ? "--pos-startup" : startup ? "--startup" : "--run")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch
                {
                    if (!posStartup) throw;
                    Environment.ExitCode = 1;
                }
                return;
            }
            CredentialStore store = new CredentialStore();
            Enrollment posEnrollment = null;
            if (posStartup)
            {
                try
                {
                    // POS startup continues only if WindowsStartup.CanResumeFromPos allows it and
                    // an enrollment loads; otherwise, or on any exception, it exits silently.
                    if (!WindowsStartup.CanResumeFromPos() ||
                        (posEnrollment = store.Load()) == null)
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }
            }
            try
            {
                // Registration is repeated on every start, and any failure is ignored.
                ControllerLaunch.Register(
                    Process.GetCurrentProcess().MainModule.FileName,
                    @"Software\Classes\teltelin-remote-folder");
            }
            catch
            {
            }
            using (HostMutex mutex = HostMutex.TryAcquire())
            {
                // A null mutex means another instance already holds it. A plain start asks that
                // instance to open, POS startup asks it to resume with the enrollment's
                // capability, --startup sends nothing, and errors are ignored.
                if (mutex == null)
                {
                    try
                    {
                        if (posStartup)
                        {
                            // posEnrollment is never null here, because POS startup returns
                            // earlier when no enrollment loaded.
                            LocalControl.SendAsync(
                                LocalControl.PipeName,
                                new ControlRequest
                                {
                                    command = "resume-pos-startup",
                                    capability = posEnrollment.capability,
                                    requestId = Guid.NewGuid().ToString("N"),
                                },
                                CancellationToken.None).Wait();
                        }
                        else if (!startup)
                        {
                            Command(new ControlRequest
                            {
                                command = "open",
                                requestId = Guid.NewGuid().ToString("N"),
                            }).Wait();
                        }
                    }
                    catch
                    {
                    }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // The engine folder sits beside the executable, and Run receives both startup
                    // flags.
                    HelperHost host = new HelperHost(
                        store,
                        System.IO.Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "engine"));
                    host.Run(startup, posStartup);
                }
                catch
                {
                    if (!posStartup)
                    {
                        MessageBox.Show(
                            "The Windows helper could not start. Reinstall the helper bundled with TELTELIN.",
                            "TELTELIN Remote Helper");
                    }
                    Environment.ExitCode = 1;
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no matching installed host or when that host is this
        /// executable. Otherwise it starts the installed copy with --wait-parent and this process
        /// id, then exits the application, so the new copy continues as --run once this one has
        /// gone.
        /// </summary>
        public static void HandoffInstalled()
        {
            string host = UacInstallation.MatchingHost();
            if (host == null || string.Equals(
                host,
                Process.GetCurrentProcess().MainModule.FileName,
                StringComparison.OrdinalIgnoreCase)) return;
            Process.Start(new ProcessStartInfo(
                host,
                "--wait-parent " + Process.GetCurrentProcess().Id)
            { UseShellExecute = false, CreateNoWindow = true });
            Application.Exit();
        }

        /// <summary>
        /// Only five command names are handled, and every other name returns UNKNOWN_COMMAND.
        /// </summary>
        static async Task<ControlResponse> Command(ControlRequest request)
        {
            if (Array.Exists(
                new[] { "provision", "status", "enable", "disable", "open" },
                delegate(string v) { return v == request.command; }))
            {
                // When elevated, DesktopProcess.CheckOwner must accept the command, or the result
                // is DESKTOP_USER_UNAVAILABLE.
                if (DesktopContext.IsElevated())
                {
                    try
                    {
                        DesktopProcess.CheckOwner(request.command);
                    }
                    catch
                    {
                        return new ControlResponse
                        {
                            success = false,
                            errorCode = "DESKTOP_USER_UNAVAILABLE",
                            status = new HelperStatus
                            {
                                message = "Open TELTELIN as the same user as the signed-in Windows desktop.",
                            },
                        };
                    }
                }
                CredentialStore store = new CredentialStore();
                Enrollment enrollment = store.Load();
                // A provision payload is validated, then saved directly only when there is no
                // enrollment or no host is running. Otherwise it falls through and is forwarded to
                // the running host.
                if (request.command == "provision")
                {
                    request.payload.Validate();
                    if (enrollment == null || !HostMutex.IsRunning())
                    {
                        store.Save(request.payload);
                        return new ControlResponse
                        {
                            success = true,
                            status = new HelperStatus { configured = true },
                        };
                    }
                }
                // Without an enrollment only open continues. status and disable report success
                // with NOT_CONFIGURED, and enable fails.
                if (enrollment == null && request.command != "open")
                {
                    return new ControlResponse
                    {
                        success = request.command == "status" || request.command == "disable",
                        errorCode = "NOT_CONFIGURED",
                        status = new HelperStatus
                        {
                            configured = false,
                            elevated = DesktopContext.IsElevated(),
                            message = "Remote Helper setup is incomplete. Choose Enable Remote Control in TELTELIN.",
                        },
                    };
                }
                bool running = HostMutex.IsRunning();
                // When no host is running, enable and open start one as the desktop user with
                // --run, preferring the installed copy, and still send the request. Other commands
                // return a configured success without contacting a host.
                if (!running &&
                    (request.command == "enable" || request.command == "open"))
                {
                    DesktopProcess.Start(
                        UacInstallation.MatchingHost() ??
                            Process.GetCurrentProcess().MainModule.FileName, "--run");
                }
                else if (!running)
                {
                    return new ControlResponse
                    {
                        success = true,
                        status = new HelperStatus { configured = true },
                    };
                }
                // The capability comes from the stored enrollment and is null only when open runs
                // without one.
                request.capability = enrollment == null ? null : enrollment.capability;
                return await LocalControl.SendAsync(
                    LocalControl.PipeName, request, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            return new ControlResponse { success = false, errorCode = "UNKNOWN_COMMAND" };
        }
    }
}
