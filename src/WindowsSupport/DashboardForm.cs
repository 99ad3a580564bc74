/*
 * Builds a tray-resident Windows Forms dashboard for the helper: it shows status, switches remote
 * control, chooses how incoming remote sessions are approved, and manages startup, sign-in screen,
 * UAC support and saved-folder settings. All real work goes through delegates passed to the
 * constructor or set on the internal hooks. The form only reads state back through status() and
 * the acceptance policy, refreshing every 500 ms. A set of bool flags marks work in progress, so
 * handlers are not re-triggered when code sets Checked and controls stay disabled while an async
 * change runs. A user close hides the window to the tray; only the Exit menu item or a non-user
 * close reaches stop().
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport
{
    public sealed class DashboardForm : Form
    {
        readonly Label state = new Label
        {
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new Padding(16, 8, 16, 4)
        };
        readonly ToolTip toolTip = new ToolTip();
        readonly RemoteControlSwitch toggle = new RemoteControlSwitch();
        readonly NotifyIcon tray = new NotifyIcon
        {
            Text = "TELTELIN Remote Helper",
            Icon = HelperIcon.Image,
            Visible = true
        };
        /// <summary>
        /// This is a Windows Forms timer, so its Tick runs on the UI thread and may touch controls
        /// directly. It polls the desktop and refreshes status twice a second once the form has
        /// been shown.
        /// </summary>
        readonly Timer refresh = new Timer { Interval = 500 };
        readonly Func<HelperStatus> status;
        readonly Action<bool> enable;
        readonly Action stop;
        readonly CheckBox runWithWindows = new CheckBox
        {
            Text = "Run Remote helper after Windows Login",
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(16, 0, 0, 0)
        };
        /// <summary>
        /// AutoCheck is off, so a click never flips Checked by itself. Checked is only written by
        /// RefreshSignInOption from the reported sign-in state, and the Click handler asks for the
        /// opposite of the current value.
        /// </summary>
        readonly CheckBox signIn = new CheckBox
        {
            Text = "Run Remote Helper as Windows Service",
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(16, 0, 0, 0),
            Enabled = false,
            AutoCheck = false
        };
        readonly RadioButton always = new RadioButton
        {
            Text = "Always accept",
            AutoSize = true
        };
        readonly RadioButton manual = new RadioButton
        {
            Text = "Manual accept",
            AutoSize = true
        };
        readonly RadioButton timed = new RadioButton
        {
            Text = "Auto accept within 8 hours",
            AutoSize = true
        };
        readonly Label countdown = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(16, 0, 0, 0)
        };
        /// <summary>
        /// May be null; SyncAcceptance then treats the remaining time as zero and shows manual
        /// accept.
        /// </summary>
        readonly AutoAcceptPolicy automatic;
        readonly Action<bool, int> changeAutomatic;
        readonly Func<bool, Task> setup;
        readonly Label uacState = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(12, 6, 12, 0)
        };
        readonly Button install = new Button
        {
            Text = "Install / update UAC support",
            Width = 240,
            Height = 34
        };
        readonly Button remove = new Button
        {
            Text = "Remove UAC support",
            Width = 240,
            Height = 34
        };
        readonly PosUpdatePanel posUpdate;
        /// <summary>
        /// Hooks assigned by the caller after construction. While ChangeRemoteSignIn is null,
        /// RefreshSignInOption returns early and the sign-in checkbox keeps its initial disabled
        /// state.
        /// </summary>
        internal Func<Task> StartupChanged;
        internal Func<bool?> RemoteSignInState;
        internal Func<bool, Task> ChangeRemoteSignIn;
        /// <summary>
        /// exiting lets OnFormClosing really close. syncing and syncingRemote mute the radio and
        /// toggle handlers while code writes their Checked values. The other flags mark operations
        /// in progress and feed the Enabled rules of related controls.
        /// </summary>
        bool exiting;
        bool syncing;
        bool uacBusy;
        bool syncingRemote;
        bool changingRemote;
        bool savingStartup;
        bool changingSignIn;

        public void SetIdentity(string value)
        {
            Text = "TELTELIN Remote Helper - " + value;
        }

        public DashboardForm(
            string identity,
            Func<HelperStatus> status,
            Action<bool> enable,
            Action stop,
            Action pollDesktop = null,
            AutoAcceptPolicy automatic = null,
            Action<bool, int> changeAutomatic = null,
            Func<bool, Task> setup = null,
            WindowsStartup startup = null,
            bool startInTray = false,
            Action<IWin32Window> assignFolder = null,
            Action openFolder = null,
            Func<string> savedFolder = null)
        {
            this.status = status;
            this.enable = enable;
            this.stop = stop;
            this.automatic = automatic;
            this.changeAutomatic = changeAutomatic;
            this.setup = setup;
            SetIdentity(identity);
            Width = 540;
            Height = 530;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = HelperIcon.Image;
            toggle.Height = 36;
            // When the setting is already on, SetEnabled(true) is called again. If reading or
            // writing throws, the checkbox is disabled for the life of the form.
            WindowsStartup startupSetting = startup ?? new WindowsStartup();
            try
            {
                runWithWindows.Checked = startupSetting.Enabled;
                if (runWithWindows.Checked)
                {
                    startupSetting.SetEnabled(true);
                }
            }
            catch
            {
                runWithWindows.Enabled = false;
            }
            // savingStartup guards re-entry, because the rollback below sets Checked and raises
            // this event again. On failure the setting and checkbox are reverted and
            // StartupChanged is notified again, and any error during rollback is swallowed. The
            // finally block re-enables the box and recomputes the sign-in option, which was
            // disabled during the save.
            runWithWindows.CheckedChanged += async delegate
            {
                if (savingStartup)
                {
                    return;
                }
                savingStartup = true;
                bool desired = runWithWindows.Checked;
                runWithWindows.Enabled = false;
                signIn.Enabled = false;
                try
                {
                    startupSetting.SetEnabled(desired);
                    if (StartupChanged != null)
                    {
                        await StartupChanged();
                    }
                }
                catch
                {
                    try
                    {
                        startupSetting.SetEnabled(!desired);
                        runWithWindows.Checked = !desired;
                        if (StartupChanged != null)
                        {
                            await StartupChanged();
                        }
                    }
                    catch
                    {
                    }
                    MessageBox.Show(this, "Could not save the Windows startup setting.", "TELTELIN Remote Helper");
                }
                finally
                {
                    savingStartup = false;
                    runWithWindows.Enabled = true;
                    RefreshSignInOption();
                }
            };
            toolTip.SetToolTip(runWithWindows, "Starts the tray helper after Windows login.");
            toolTip.SetToolTip(signIn, "Allows authorized PRILATRO operators to control the Windows sign-in screen. Requires after-login startup, current UAC support and administrator approval.");
            // With AutoCheck off, Checked still holds the old state here, so !Checked is the
            // requested new state.
            signIn.Click += async delegate
            {
                await ConfigureRemoteSignIn(!signIn.Checked);
            };
            Label version = new Label
            {
                Text = HelperVersion.Display,
                Dock = DockStyle.Top,
                Height = 22,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0)
            };
            FlowLayoutPanel folderButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 2, 0, 0),
                WrapContents = false
            };
            Button assignFolderButton = new Button
            {
                Text = "Assign saved folder",
                Width = 160,
                Height = 32,
                Enabled = assignFolder != null
            };
            Button openFolderButton = new Button
            {
                Text = "Open folder",
                Width = 120,
                Height = 32,
                Enabled = openFolder != null
            };
            Label folderPath = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Padding = new Padding(16, 0, 12, 0),
                AutoEllipsis = true,
                Text = savedFolder == null ? SavedFileFolder.DefaultRoot : savedFolder()
            };
            toolTip.SetToolTip(folderPath, folderPath.Text);
            // The button is disabled when assignFolder is null, so this handler only runs with a
            // callback. The label and its tooltip are re-read afterwards so they show the stored
            // path.
            assignFolderButton.Click += delegate
            {
                try
                {
                    assignFolder(this);
                    if (savedFolder != null)
                    {
                        folderPath.Text = savedFolder();
                    }
                    toolTip.SetToolTip(folderPath, folderPath.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not save the folder. " + ex.Message, "TELTELIN Remote Helper");
                }
            };
            openFolderButton.Click += delegate
            {
                try
                {
                    openFolder();
                }
                catch
                {
                    MessageBox.Show(this, "Could not open the saved folder.", "TELTELIN Remote Helper");
                }
            };
            folderButtons.Controls.Add(assignFolderButton);
            folderButtons.Controls.Add(openFolderButton);
            Button shortcut = new Button
            {
                Text = "Create desktop shortcut",
                Width = 240,
                Height = 34
            };
            shortcut.Click += delegate
            {
                try
                {
                    DesktopShortcut.Create();
                    MessageBox.Show(this, "Desktop shortcut created. Keep this helper and its supporting folder together.", "TELTELIN Remote Helper");
                }
                catch
                {
                    MessageBox.Show(this, "Could not create the desktop shortcut. Check that your desktop folder is writable.", "TELTELIN Remote Helper");
                }
            };
            FlowLayoutPanel acceptancePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 4, 0, 0),
                WrapContents = true
            };
            acceptancePanel.Controls.Add(always);
            acceptancePanel.Controls.Add(manual);
            acceptancePanel.Controls.Add(timed);
            // Runs before the Click handlers are attached and with syncing set, so selecting the
            // initial radio button saves nothing.
            SyncAcceptance();
            // Click fires even when the button is already selected, so choosing the current mode
            // saves it again. always maps to enabled with 0 hours, timed to enabled with 8 hours,
            // and manual to disabled.
            always.Click += delegate
            {
                SelectAcceptance(always, true, 0);
            };
            manual.Click += delegate
            {
                SelectAcceptance(manual, false, 0);
            };
            timed.Click += delegate
            {
                SelectAcceptance(timed, true, 8);
            };
            FlowLayoutPanel setupPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 2, 0, 2)
            };
            setupPanel.Controls.Add(install);
            setupPanel.Controls.Add(remove);
            setupPanel.Controls.Add(shortcut);
            // Both UAC buttons stay disabled for the life of the form when no setup delegate is
            // given.
            install.Enabled = setup != null;
            install.Click += delegate
            {
                ConfigureUac(true);
            };
            remove.Enabled = setup != null;
            remove.Click += delegate
            {
                ConfigureUac(false);
            };
            uacState.Text = UacSetupUi.Status();
            posUpdate = new PosUpdatePanel(null, null);
            // Controls docked to the top stack in reverse order of addition, so version ends up at
            // the top and the setup buttons sit near the bottom.
            AutoScroll = true;
            Controls.Add(posUpdate);
            Controls.Add(setupPanel);
            Controls.Add(uacState);
            Controls.Add(countdown);
            Controls.Add(acceptancePanel);
            Controls.Add(signIn);
            Controls.Add(runWithWindows);
            Controls.Add(toggle);
            Controls.Add(folderPath);
            Controls.Add(folderButtons);
            Controls.Add(state);
            Controls.Add(version);
            // syncingRemote skips the writes made by UpdateStatus, and changingRemote skips nested
            // changes. UpdateStatus in the catch keeps the toggle disabled while the message box
            // is open, because changingRemote is still true. The finally block then reads the real
            // state back, so a failed change resets the toggle.
            toggle.CheckedChanged += delegate
            {
                if (syncingRemote || changingRemote)
                {
                    return;
                }
                changingRemote = true;
                toggle.Enabled = false;
                try
                {
                    enable(toggle.Checked);
                }
                catch
                {
                    UpdateStatus();
                    MessageBox.Show(this, "Unable to change Remote Control. Check the helper status.", "TELTELIN");
                }
                finally
                {
                    changingRemote = false;
                    UpdateStatus();
                }
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, delegate
            {
                Open();
            });
            // The toggle is not changed here; the next UpdateStatus shows the new state.
            menu.Items.Add("Disable Remote Control", null, delegate
            {
                try
                {
                    enable(false);
                }
                catch
                {
                    UpdateStatus();
                    MessageBox.Show(this, "Unable to change Remote Control. Check the helper status.", "TELTELIN");
                }
            });
            // exiting is set before Close so OnFormClosing lets the close go through instead of
            // hiding to the tray.
            menu.Items.Add("Exit", null, delegate
            {
                stop();
                exiting = true;
                Close();
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate
            {
                Open();
            };
            refresh.Tick += delegate
            {
                if (pollDesktop != null)
                {
                    pollDesktop();
                }
                UpdateStatus();
            };
            // The refresh timer starts only once the window is first shown. With startInTray,
            // BeginInvoke defers the hide until this handler has finished, so the form is created
            // and then hidden.
            Shown += delegate
            {
                UpdateStatus();
                RefreshSignInOption();
                ActiveControl = toggle.Enabled ? toggle : runWithWindows;
                AutoScrollPosition = Point.Empty;
                refresh.Start();
                if (startInTray)
                {
                    BeginInvoke(new Action(HideToTray));
                }
            };
        }

        /// <summary>
        /// A null state (unknown) leaves the box unchecked and disabled. The box can be used when
        /// after-login startup is on, or when sign-in control is already on so it can be turned
        /// off, and when no startup, sign-in or UAC operation is running.
        /// </summary>
        void RefreshSignInOption()
        {
            if (ChangeRemoteSignIn == null || IsDisposed)
            {
                return;
            }
            bool? signInState = RemoteSignInState == null ? null : RemoteSignInState();
            signIn.Checked = signInState.GetValueOrDefault() && signInState.HasValue;
            signIn.Enabled = (runWithWindows.Checked || signIn.Checked) &&
                signInState.HasValue &&
                !savingStartup &&
                !changingSignIn &&
                !uacBusy;
        }

        /// <summary>
        /// Proceeds only when the reported state is the opposite of the request, and turning it on
        /// also needs after-login startup. For example, value true with state false and
        /// runWithWindows unchecked returns at once. A null state never equals a bool, so an
        /// unknown state also returns.
        /// </summary>
        async Task ConfigureRemoteSignIn(bool value)
        {
            if (changingSignIn || uacBusy || ChangeRemoteSignIn == null || RemoteSignInState == null ||
                !(RemoteSignInState() == !value &&
                (!value || runWithWindows.Checked)))
            {
                return;
            }
            changingSignIn = true;
            signIn.Enabled = false;
            runWithWindows.Enabled = false;
            install.Enabled = false;
            remove.Enabled = false;
            try
            {
                await ChangeRemoteSignIn(value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "TELTELIN Remote Helper");
            }
            finally
            {
                changingSignIn = false;
                // The startup checkbox stays disabled if a startup save is still running.
                runWithWindows.Enabled = !savingStartup;
                install.Enabled = setup != null;
                remove.Enabled = setup != null;
                RefreshSignInOption();
            }
        }

        /// <summary>
        /// Declared async void for use from the button handlers. Every exception from setup is
        /// caught here, so none escapes to the message loop.
        /// </summary>
        async void ConfigureUac(bool value)
        {
            if (uacBusy || changingSignIn || setup == null)
            {
                return;
            }
            uacBusy = true;
            install.Enabled = false;
            remove.Enabled = false;
            uacState.Text = "Working on UAC support...";
            // With uacBusy set, these calls disable the toggle, the approval radios and the
            // sign-in checkbox until the work finishes.
            UpdateStatus();
            RefreshSignInOption();
            try
            {
                await setup(value);
                uacState.Text = UacSetupUi.Status();
            }
            catch (Exception ex)
            {
                uacState.Text = UacSetupUi.Status();
                MessageBox.Show(this, ex.Message, "TELTELIN UAC support");
            }
            finally
            {
                uacBusy = false;
                // setup is known to be non-null here because of the guard, so both buttons are
                // simply re-enabled.
                install.Enabled = true;
                remove.Enabled = true;
                UpdateStatus();
                RefreshSignInOption();
            }
        }

        /// <summary>
        /// Ignores the click when the option did not end up checked, or when changes come from
        /// SyncAcceptance. The following UpdateStatus reselects the radio from the policy, so a
        /// failed save shows the mode that is actually stored.
        /// </summary>
        void SelectAcceptance(RadioButton option, bool enabled, int hours)
        {
            if (syncing || !option.Checked || automatic == null || changeAutomatic == null)
            {
                return;
            }
            try
            {
                changeAutomatic(enabled, hours);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save the remote approval mode. " + ex.Message, "TELTELIN Remote Helper");
            }
            UpdateStatus();
        }

        /// <summary>
        /// TimeSpan.MaxValue means always accept, any positive remainder means the timed mode, and
        /// zero or less means manual. The radios are disabled while UAC work runs or when no
        /// changeAutomatic delegate was given.
        /// </summary>
        void SyncAcceptance()
        {
            TimeSpan remaining = automatic == null ? TimeSpan.Zero : automatic.Remaining;
            syncing = true;
            try
            {
                if (remaining == TimeSpan.MaxValue)
                {
                    always.Checked = true;
                }
                else if (remaining > TimeSpan.Zero)
                {
                    timed.Checked = true;
                }
                else
                {
                    manual.Checked = true;
                }
            }
            finally
            {
                syncing = false;
            }
            always.Enabled = manual.Enabled = timed.Enabled =
                !uacBusy &&
                changeAutomatic != null;
            // Hours come from TotalHours, truncated, so the value can exceed 24. For example, 7 h
            // 5 min 40 s shows "07:05", and 30 h 2 min shows "30:02".
            countdown.Text = timed.Checked
                ? "Auto accept remaining: " + ((int)remaining.TotalHours).ToString("00") +
                  ":" + remaining.Minutes.ToString("00")
                : "";
            countdown.Visible = timed.Checked;
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns. It is ignored after disposal.
        /// </summary>
        public void Open(string posEdition = null)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate
                {
                    Open(posEdition);
                }));
                return;
            }
            posUpdate.SelectEdition(posEdition);
            UpdateStatus();
            RefreshSignInOption();
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// syncingRemote is set around the Checked write so the toggle handler does not call enable
        /// with the value just read. The toggle stays disabled until the helper reports that it is
        /// configured.
        /// </summary>
        void UpdateStatus()
        {
            HelperStatus value = status();
            state.Text = value.message;
            syncingRemote = true;
            try
            {
                toggle.Checked = value.enabled;
            }
            finally
            {
                syncingRemote = false;
            }
            toggle.Enabled = value.configured && !uacBusy && !changingRemote;
            SyncAcceptance();
        }

        void HideToTray()
        {
            Hide();
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Minimizing sends the window to the tray instead of leaving it on the taskbar.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        }

        /// <summary>
        /// A user close (title-bar X) only hides to the tray. Other close reasons, such as Windows
        /// shutdown, and the Exit menu item stop the helper before closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            stop();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The tray icon is hidden before disposal so it disappears from the notification area
        /// immediately.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refresh.Dispose();
                toolTip.Dispose();
                tray.Visible = false;
                tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
