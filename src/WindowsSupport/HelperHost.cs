using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport
{
    public sealed class HelperHost : IDisposable
    {
        readonly object gate = new object();
        readonly object operationGate = new object();
        readonly CredentialStore store;
        readonly string engine;
        readonly object bootPresenceGate = new object();
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        Enrollment enrollment;
        CancellationTokenSource remote;
        Task runner;
        RelayClient relay;
        SessionController controller;
        VncSession bridge;
        Task stream;
        FileTransferClient files;
        FileTransferForm filePanel;
        readonly AutoAcceptPolicy automatic;
        readonly SavedFileFolder savedFileFolder;
        volatile bool enabled, online, locked, uacMode;
        int setupBusy;
        string message = "Remote Control disabled";
        string approvalId;
        DashboardForm dashboard;
        ApprovalForm approval;
        SessionController approvalOwner;

        public HelperHost(CredentialStore store, string engine)
        {
            this.store = store;
            this.engine = engine;
            enrollment = store.Load();
            automatic = new AutoAcceptPolicy(store.Root, null, null);
            savedFileFolder = new SavedFileFolder(store.Root);
        }

        /// <summary>
        /// Serialized so concurrent triggers do not interleave. The enrollment is passed only when
        /// the helper starts at sign-in, otherwise null.
        /// </summary>
        void UpdateBootPresence()
        {
            lock (bootPresenceGate)
            {
                if (!UacClient.Available() || !UacScm.StartsAtBoot())
                {
                    return;
                }
                var startup = new WindowsStartup();
                var active = CurrentEnrollment();
                var installed = UacInstallation.Read(true);
                var startsAtSignIn = startup.Enabled;
                UacScm.Start();
                BootPresence.Update(installed, startsAtSignIn ? active : null);
            }
        }

        /// <summary>
        /// Switching auto-accept on from inactive first revokes any consent the session already
        /// holds. Switching it off revokes in finally, so that happens even if Select throws.
        /// </summary>
        void ChangeAutomatic(bool value, int hours)
        {
            var session = controller;
            if (value && !automatic.Active && session != null)
            {
                session.RevokeAutomaticConsent();
            }
            try
            {
                automatic.Select(value, hours);
            }
            finally
            {
                if (!value && session != null)
                {
                    session.RevokeAutomaticConsent();
                }
            }
        }

        /// <summary>
        /// Reloads lazily from the store when no enrollment is held. Null still means not enrolled.
        /// </summary>
        Enrollment CurrentEnrollment()
        {
            lock (gate)
            {
                if (enrollment == null)
                {
                    enrollment = store.Load();
                }
                return enrollment;
            }
        }

        /// <summary>
        /// Message priority: not configured, then locked while enabled, then the last published
        /// message.
        /// </summary>
        public HelperStatus Status()
        {
            var active = CurrentEnrollment();
            lock (gate)
            {
                return new HelperStatus
                {
                    configured = active != null,
                    enabled = enabled,
                    connected = online,
                    elevated = DesktopContext.IsElevated(),
                    message = active == null ? "Open activated TELTELIN and enable Remote Control to configure this helper."
                        : enabled && locked ? "Windows is locked or on a protected screen. Unlock to accept support."
                        : message
                };
            }
        }

        void Publish(bool connected, string text)
        {
            lock (gate)
            {
                online = connected;
                message = text;
            }
        }

        public void SetEnabled(bool value)
        {
            lock (operationGate)
            {
                SetEnabledCore(value, true);
            }
        }

        void SetEnabledCore(bool value, bool restoreTimedChoice)
        {
            // Reads setupBusy atomically without changing it. Only enabling is refused while UAC
            // setup runs, because SetupUac itself has to stop remote control.
            if (value && 0 != Interlocked.CompareExchange(ref setupBusy, 0, 0))
            {
                throw new InvalidOperationException("Wait for UAC support setup to finish");
            }
            if (value && enabled)
            {
                return;
            }
            // Runs before any check, so a failed enable still leaves remote control stopped.
            // Disabling an already disabled helper just stops again.
            StopRemoteCore();
            if (!value)
            {
                return;
            }
            if (DesktopContext.IsElevated())
            {
                throw new InvalidOperationException("Run TELTELIN without administrator rights to enable remote support");
            }
            if (CurrentEnrollment() == null)
            {
                throw new InvalidOperationException("Enable from activated TELTELIN first");
            }
            if (!VncSession.ValidateEngine(engine))
            {
                throw new InvalidOperationException("The bundled Windows helper failed verification");
            }
            if (OwnedProcess.HasConflict())
            {
                throw new InvalidOperationException("Another VNC server is running. Stop it first.");
            }
            if (restoreTimedChoice)
            {
                automatic.ResumeForEnable();
            }
            // uacMode must be set before BlockedDesktop, which branches on it. enabled is set only
            // after every check has passed.
            uacMode = UacClient.Available();
            locked = BlockedDesktop();
            enabled = true;
            remote = new CancellationTokenSource();
            var relayToken = remote.Token;
            // This predicate is evaluated per request: auto-accept applies only while the policy
            // is active, remote is enabled and the desktop is not locked.
            var session = new SessionController(enrollment.productId, null, () => automatic.Active && enabled && !locked);
            var native = new VncSession(enrollment, engine, store.Root);
            controller = session;
            bridge = native;
            // These captured copies keep the handlers tied to this enable, even after a later
            // provision replaces the enrollment field.
            var currentEnrollment = enrollment;
            var useUac = uacMode;
            var counterName = currentEnrollment.counterName;
            // Touched only inside Ui callbacks, so only on the UI thread.
            var prompts = new System.Collections.Generic.Dictionary<string, ApprovalForm>();
            native.ControlReset = (id, revision) =>
            {
                session.ResetControl(id, revision);
                return Task.FromResult(0);
            };
            session.ToolsReset += () =>
            {
                var worker = files;
                files = null;
                if (worker != null)
                {
                    worker.Dispose();
                }
                Ui(() =>
                {
                    if (filePanel != null)
                    {
                        filePanel.Dispose();
                        filePanel = null;
                    }
                });
            };
            // A request with a captureId gets its own window, kept per session id. Any other
            // request replaces the single shared approval window.
            session.Requested += request => Ui(delegate
            {
                if (request.captureId != null)
                {
                    // Ignores a request from a controller that a later enable has replaced, or one
                    // no longer pending by the time the UI runs.
                    if (!object.ReferenceEquals(controller, session) || !session.IsPending(request.sessionId))
                    {
                        return;
                    }
                    var prompt = new ApprovalForm(session, request, counterName, uacMode);
                    prompts[request.sessionId] = prompt;
                    prompt.FormClosed += delegate
                    {
                        prompts.Remove(request.sessionId);
                    };
                    prompt.Show();
                    prompt.Activate();
                    return;
                }
                if (!object.ReferenceEquals(controller, session) || !session.IsPending(request.sessionId))
                {
                    return;
                }
                if (approval != null)
                {
                    approval.Close();
                }
                approvalOwner = session;
                approvalId = request.sessionId;
                approval = new ApprovalForm(session, request, counterName, uacMode);
                approval.Show();
                approval.Activate();
            });
            session.Stopped += delegate (string id)
            {
                native.Stop(id);
                Ui(() =>
                {
                    foreach (var prompt in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ApprovalForm>>(prompts))
                    {
                        // Closing declines, so only windows whose join no longer pends close; one of a
                        // later capture, requested before this ran, stays for the customer to answer.
                        if (!session.IsPending(prompt.Key))
                        {
                            prompt.Value.Close();
                        }
                    }
                });
                var worker = files;
                files = null;
                if (worker != null)
                {
                    worker.Dispose();
                }
                Ui(() =>
                {
                    if (filePanel != null)
                    {
                        filePanel.Dispose();
                        filePanel = null;
                    }
                    // Closes the shared window only when it belongs to this controller and to the
                    // session id that stopped.
                    if (approval != null && object.ReferenceEquals(approvalOwner, session) && approvalId == id)
                    {
                        approval.Close();
                        approval = null;
                        approvalOwner = null;
                        approvalId = null;
                    }
                });
            };
            session.Approved += delegate (ApprovedSession permission)
            {
                // Each capture awaits the previous one through ObserveSession, so two captures
                // never run at once. ObserveSession catches everything, so a failed capture does
                // not fault the next one.
                stream = ObserveSession(stream, () => useUac
                    ? UacClient.StartAsync(currentEnrollment, permission, relayToken, delegate(string id, long revision)
                        {
                            session.ResetControl(id, revision);
                            return Task.FromResult(0);
                        })
                    : native.StartAsync(permission, relayToken), session, permission, relayToken);
            };
            var transport = new RelayClient(session, () => enabled && !locked, Publish, false);
            transport.Files += (context, token) =>
            {
                // Only one file transfer client exists at a time. Later requests are dropped until
                // Stopped or ToolsReset clears files.
                if (token.IsCancellationRequested || files != null || !object.ReferenceEquals(controller, session))
                {
                    return;
                }
                var worker = new FileTransferClient(new FileStore(() => savedFileFolder.Root));
                files = worker;
                worker.ShowRequested += () => Ui(delegate
                {
                    if (token.IsCancellationRequested || !object.ReferenceEquals(files, worker))
                    {
                        return;
                    }
                    if (filePanel == null || filePanel.IsDisposed)
                    {
                        filePanel = new FileTransferForm(worker, context.companyName, context.counterName);
                    }
                    filePanel.ToggleForSession();
                });
                Task.Run(() => worker.OpenAsync(enrollment, context, token));
            };
            transport.SystemAction += (action, allowed, complete) =>
            {
                // If the dashboard cannot take the call, complete(false) still answers, so the
                // relay is not left waiting.
                if (!Ui(() => complete(RemoteSystemActions.Execute(action, allowed))))
                {
                    complete(false);
                }
            };
            relay = transport;
            runner = transport.RunAsync(enrollment, remote.Token);
        }

        internal async Task ObserveSession(Task previous, Func<Task> startCapture, SessionController session,
            ApprovedSession permission, CancellationToken token)
        {
            try
            {
                if (previous != null)
                {
                    await previous.ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                permission.cancellation.ThrowIfCancellationRequested();
                await startCapture().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Reports a failure only if this session is still the live one and nobody
                // cancelled it. Failures from a stale or stopped session stay silent.
                if (!token.IsCancellationRequested && !permission.cancellation.IsCancellationRequested &&
                    object.ReferenceEquals(controller, session) && session.IsCurrent(permission.sessionId))
                {
                    Publish(online, "Screen sharing failed. Reconnect from the support portal to try again.");
                }
            }
            finally
            {
                // Runs on success too: once capture ends for any reason, the approved session is
                // stopped.
                session.Stop(permission.sessionId, "transport_lost");
            }
        }

        /// <summary>
        /// UAC mode checks the unlock state of this process's Windows session. Otherwise it checks
        /// whether the desktop is interactive.
        /// </summary>
        bool BlockedDesktop()
        {
            if (!uacMode)
            {
                return !DesktopContext.IsInteractive();
            }
            return !UacNative.Unlocked(Process.GetCurrentProcess().SessionId);
        }

        async Task SetupUac(bool install)
        {
            // Atomically claims the busy flag. A second concurrent setup throws instead of running
            // twice.
            if (0 != Interlocked.CompareExchange(ref setupBusy, 1, 0))
            {
                throw new InvalidOperationException("UAC setup is already running");
            }
            try
            {
                // StopRemote blocks on the runner and capture tasks, so it runs on the thread pool
                // rather than the caller's thread.
                await Task.Run(() => StopRemote()).ConfigureAwait(false);
                await UacSetupUi.Run(install, () => Ui(() => Application.Exit()), null).ConfigureAwait(false);
                if (install)
                {
                    Ui(() => Program.HandoffInstalled());
                }
            }
            finally
            {
                // Cleared in finally so a failed setup does not block enabling forever.
                Interlocked.Exchange(ref setupBusy, 0);
            }
        }

        public void StopRemote()
        {
            lock (operationGate)
            {
                StopRemoteCore();
            }
        }

        /// <summary>
        /// Caller must hold operationGate. Clearing enabled first makes the relay and auto-accept
        /// predicates turn false at once. The token is cancelled before the blocking waits so
        /// runner and stream can finish. It is disposed only after both tasks end, since they still
        /// observe it.
        /// </summary>
        void StopRemoteCore()
        {
            var token = remote;
            remote = null;
            enabled = false; online = false;
            if (token != null) { token.Cancel(); }
            if (controller != null) { controller.Stop(null, "customer_stopped"); }
            if (bridge != null) { bridge.Stop(null); }
            if (runner != null)
            {
                try
                {
                    runner.GetAwaiter().GetResult();
                }
                catch { }
                runner = null;
            }
            if (stream != null)
            {
                try
                {
                    stream.GetAwaiter().GetResult();
                }
                catch { }
                stream = null;
            }
            if (token != null) { token.Dispose(); }
            Publish(false, "Remote Control disabled");
        }

        ControlResponse Handle(ControlRequest request)
        {
            // Validate runs before StopRemoteCore, so a bad payload leaves a running remote
            // untouched. After provisioning, remote control stays disabled until enabled again.
            if (request.command == "provision")
            {
                lock (operationGate)
                {
                    request.payload.Validate();
                    StopRemoteCore();
                    store.Save(request.payload);
                    lock (gate)
                    {
                        enrollment = request.payload;
                    }
                }
                try
                {
                    // Boot presence failures are ignored so that a saved provision still reports
                    // success.
                    UpdateBootPresence();
                }
                catch
                {
                }
                Ui(() => dashboard.SetIdentity(enrollment.productId + " / " + enrollment.counterName));
            }
            else if (request.command == "enable") { SetEnabled(true); }
            else if (request.command == "resume-pos-startup")
            {
                ResumeFromPos();
            }
            else if (request.command == "disable") { SetEnabled(false); }
            else if (request.command == "open")
            {
                Ui(() => dashboard.Open(request.posEdition));
            }
            // Every command returns the status, and an unrecognized command succeeds without doing
            // anything.
            return new ControlResponse { success = true, status = Status() };
        }

        /// <summary>
        /// Posts the action without waiting. It returns false and the action never runs when the
        /// dashboard has no live handle. BeginInvoke can still throw if the handle goes away after
        /// the check.
        /// </summary>
        bool Ui(Action action)
        {
            var window = dashboard;
            if (window == null || window.IsDisposed || !window.IsHandleCreated)
            {
                return false;
            }
            try
            {
                window.BeginInvoke(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Locking stops every session. Unlocking restarts nothing and only republishes readiness,
        /// so the portal must reconnect.
        /// </summary>
        void SetDesktopBlocked(bool blocked)
        {
            locked = blocked;
            if (blocked)
            {
                if (controller != null) { controller.Stop(null, "customer_stopped"); }
                if (bridge != null) { bridge.Stop(null); }
            }
            if (relay != null) { relay.PublishReadiness(); }
        }

        void SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Reasons not listed here leave the locked state unchanged.
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff
                || e.Reason == SessionSwitchReason.RemoteDisconnect || e.Reason == SessionSwitchReason.ConsoleDisconnect)
            {
                SetDesktopBlocked(true);
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.RemoteConnect
                || e.Reason == SessionSwitchReason.ConsoleConnect)
            {
                SetDesktopBlocked(false);
            }
        }

        /// <summary>
        /// Startup failures are published as status instead of thrown, since nothing above this
        /// shows them. Passing false keeps a timed auto-accept choice from being resumed at
        /// startup.
        /// </summary>
        internal void ResumeAtStartup(bool startInTray, Action enable = null)
        {
            if (!startInTray || lifetime.IsCancellationRequested || CurrentEnrollment() == null)
            {
                return;
            }
            try
            {
                if (enable != null)
                {
                    enable();
                    return;
                }
                lock (operationGate)
                {
                    SetEnabledCore(true, false);
                }
            }
            catch (Exception failure)
            {
                Publish(false, "Automatic Remote Control startup failed: " + failure.Message);
            }
        }

        internal void ResumeFromPos(Func<bool> startupAllowed = null, Action enable = null)
        {
            if (enabled)
            {
                return;
            }
            try
            {
                if ((startupAllowed ?? WindowsStartup.CanResumeFromPos)())
                {
                    ResumeAtStartup(true, enable);
                }
            }
            catch (Exception failure)
            {
                Publish(false, "Automatic Remote Control startup failed: " + failure.Message);
            }
        }

        public void Run(bool startInTray = false, bool posStartup = false)
        {
            // The refresh callback also expires the session and rechecks the desktop state, so a
            // missed SessionSwitch event is corrected here.
            dashboard = new DashboardForm(enrollment == null ? "Setup required" : enrollment.productId + " / " + enrollment.counterName,
                Status, SetEnabled, StopRemote, () =>
                {
                    var current = CurrentEnrollment();
                    if (current != null)
                    {
                        dashboard.SetIdentity(current.productId + " / " + current.counterName);
                    }
                    var session = controller;
                    if (session != null)
                    {
                        session.Expire();
                    }
                    var blocked = BlockedDesktop();
                    if (locked != blocked) { SetDesktopBlocked(blocked); }
                }, automatic, ChangeAutomatic, SetupUac, null, startInTray,
                AssignFileFolder, OpenFileFolder, () => savedFileFolder.Root);
            dashboard.StartupChanged = () => Task.Run(UpdateBootPresence);
            dashboard.RemoteSignInState = () =>
            {
                // Null hides the option: the UAC client is missing, the helper does not start at
                // boot, or no enrollment exists.
                if (!UacClient.Available() || !UacScm.StartsAtBoot())
                {
                    return null;
                }
                if (BootPresence.RemoteSignInAllowed(System.Security.Principal.WindowsIdentity.GetCurrent().User.Value))
                {
                    return true;
                }
                return CurrentEnrollment() == null ? (bool?)null : false;
            };
            dashboard.ChangeRemoteSignIn = async allowed =>
            {
                // No is the default button, so an accidental Enter does not allow sign-in screen
                // access.
                if (allowed && MessageBox.Show(dashboard,
                    "Allow authorized license portal operators to view and control the Windows sign-in screen before local sign-in?",
                    "TELTELIN Remote Helper", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                await UacSetupUi.Run(true, () => { }, allowed);
                await Task.Run(UpdateBootPresence);
            };
            dashboard.Shown += delegate
            {
                // Started on Shown so the dashboard handle exists and Ui calls from commands can
                // run. The capability is null when not enrolled.
                var pipe = new LocalControl(LocalControl.PipeName, delegate
                {
                    var current = CurrentEnrollment();
                    return current == null ? null : current.capability;
                }, Handle);
                var listener = pipe.RunAsync(lifetime.Token);
                // Only a faulted listener stops remote. A cancelled one at shutdown does not.
                listener.ContinueWith(delegate
                {
                    Publish(false, "The local helper channel stopped. Restart the helper.");
                    StopRemote();
                }, TaskContinuationOptions.OnlyOnFaulted);
                if (posStartup)
                {
                    ResumeFromPos();
                }
                else
                {
                    ResumeAtStartup(startInTray);
                }
                Task.Run(delegate
                {
                    try
                    {
                        UpdateBootPresence();
                    }
                    catch
                    {
                    }
                });
            };
            // SystemEvents is static, so the handler must be removed when the message loop ends.
            SystemEvents.SessionSwitch += SessionSwitch;
            try
            {
                Application.Run(dashboard);
            }
            finally
            {
                SystemEvents.SessionSwitch -= SessionSwitch;
                Dispose();
            }
        }

        void AssignFileFolder(IWin32Window owner)
        {
            using (var folder = new FolderBrowserDialog
            {
                Description = "Choose where received files are saved. Copies of sent files go in its sent subfolder.",
                SelectedPath = savedFileFolder.Root,
                ShowNewFolderButton = true
            })
            {
                if (folder.ShowDialog(owner) == DialogResult.OK)
                {
                    savedFileFolder.Save(folder.SelectedPath);
                }
            }
        }

        void OpenFileFolder()
        {
            using (new FileDirectoryLease(savedFileFolder.Root))
            {
                var startInfo = new ProcessStartInfo("explorer.exe", "\"" + savedFileFolder.Root + "\"")
                {
                    UseShellExecute = true
                };
                using (Process.Start(startInfo))
                {
                }
            }
        }

        /// <summary>
        /// Cancelling lifetime first makes ResumeAtStartup refuse and ends the pipe listener before
        /// remote control is stopped.
        /// </summary>
        public void Dispose()
        {
            lifetime.Cancel();
            StopRemote();
            lifetime.Dispose();
        }
    }
}
