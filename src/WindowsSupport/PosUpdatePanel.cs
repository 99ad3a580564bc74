/*
 * A Windows Forms panel lets the user pick one of two installed editions, download the newest
 * installer for it and then install it. The download, install and installation lookup are handed
 * to a PosUpdates object, which the panel owns and disposes. The constructor finds the installed
 * editions and stores each one in its radio button's Tag. The radio buttons, a 300 ms timer and
 * each operation all call RefreshState, which reads the shared PosUpdates.State and sets the
 * message and buttons on the UI thread. Small immutable types carry installation, installer and
 * state data, and a static policy class maps edition codes to product names and download
 * addresses.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport
{
    public sealed class PosUpdatePanel : UserControl
    {
        readonly PosUpdates updates;
        readonly Action<string> prompt;
        readonly RadioButton retail = new RadioButton { Text = "Retail Version", AutoSize = true, AccessibleName = "Retail Version" };
        readonly RadioButton fb = new RadioButton { Text = "F&B Version", UseMnemonic = false, AutoSize = true, AccessibleName = "F&B Version" };
        readonly ToolTip editionTip = new ToolTip();
        readonly FlowLayoutPanel edition = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 26, WrapContents = false };
        readonly Button download = new Button { Text = "Download latest TELTELIN", Width = 240, Height = 34, AccessibleName = "Download latest TELTELIN" };
        readonly Button install = new Button { Text = "Install update", Width = 140, Height = 34, Visible = false, AccessibleName = "Install TELTELIN update" };
        readonly Label message = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(0, 6, 0, 0) };
        readonly Timer timer = new Timer { Interval = 300 };
        /// <summary>
        /// working is true while this panel's own download or install runs. closing makes
        /// RefreshState return once disposal begins. refreshing stops RefreshState from running
        /// inside itself.
        /// </summary>
        bool working, closing, refreshing;
        // The last failed lookup of the installed editions; RefreshState shows it in place of the update state.
        string lookupError;

        public PosUpdatePanel(PosUpdates updates = null, Action<string> prompt = null)
        {
            // Whether it is injected or built here, Dispose disposes this PosUpdates.
            this.updates = updates ?? new PosUpdates(null, null, null, 900000);
            this.prompt = prompt ?? (text => MessageBox.Show(this, text, "TELTELIN update"));
            Dock = DockStyle.Top;
            Height = 146;
            Padding = new Padding(16, 4, 16, 4);

            var heading = new Label { Text = "Update TELTELIN", Dock = DockStyle.Top, Height = 22,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
            edition.Controls.Add(retail);
            edition.Controls.Add(fb);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
            buttons.Controls.Add(download);
            buttons.Controls.Add(install);
            // Top-docked controls are laid out from the last added, so the display order from top
            // to bottom is heading, edition, buttons, message.
            Controls.Add(message);
            Controls.Add(buttons);
            Controls.Add(edition);
            Controls.Add(heading);

            Reload();
            // An edition is pre-selected only when exactly one is installed. With both or neither
            // installed, nothing is checked and Download asks the user to choose.
            if (retail.Tag != null && fb.Tag == null) retail.Checked = true;
            else if (fb.Tag != null && retail.Tag == null) fb.Checked = true;
            // The handlers are attached after the pre-selection, so it raises no refresh; the
            // RefreshState call at the end shows the first state.
            retail.CheckedChanged += (s, e) => RefreshState();
            fb.CheckedChanged += (s, e) => RefreshState();
            // Download and Install catch their own exceptions, so these async handlers do not let
            // errors escape onto the UI thread.
            download.Click += async (s, e) => await Download();
            install.Click += async (s, e) => await Install();
            timer.Tick += (s, e) => RefreshState();
            timer.Start();
            RefreshState();
        }

        /// <summary>
        /// Null when no button is checked, or when the checked edition has no installation stored
        /// in its Tag.
        /// </summary>
        InstalledPos Selected => retail.Checked ? retail.Tag as InstalledPos : fb.Checked ? fb.Tag as InstalledPos : null;

        void Reload()
        {
            try
            {
                // The Tags are cleared only after FindInstalled succeeds. A failed lookup keeps
                // the earlier Tags and sets lookupError, which replaces the update message until a
                // later Reload succeeds.
                var found = updates.FindInstalled();
                retail.Tag = null; fb.Tag = null;
                // Only the first match for each edition is kept; other edition codes are ignored.
                foreach (var item in found)
                    if (item.Edition == "teltelin7" && retail.Tag == null) retail.Tag = item;
                    else if (item.Edition == "teltelin7fb" && fb.Tag == null) fb.Tag = item;
                editionTip.SetToolTip(retail, retail.Tag == null ? "Retail Version is not installed" : retail.Tag.ToString());
                editionTip.SetToolTip(fb, fb.Tag == null ? "F&B Version is not installed" : fb.Tag.ToString());
                lookupError = null;
            }
            catch (Exception e) { message.Text = lookupError = e.Message; }
        }

        /// <summary>
        /// An unknown code leaves the selection as it is. Checking a button raises CheckedChanged
        /// and so refreshes the panel.
        /// </summary>
        internal void SelectEdition(string posEdition)
        {
            switch (posEdition)
            {
                case "teltelin7": retail.Checked = true; break;
                case "teltelin7fb": fb.Checked = true; break;
            }
        }

        async Task Download()
        {
            // Ignores repeated clicks while this panel or PosUpdates is already busy.
            if (working || updates.State.Busy) return;
            try
            {
                var selectedButton = retail.Checked ? retail : fb.Checked ? fb : null;
                if (selectedButton == null) { prompt("Choose the TELTELIN edition to update."); return; }
                // Looks again only when the checked edition has no installation, for instance one
                // installed after the panel opened.
                if (Selected == null) Reload();
                var selected = Selected;
                // lookupError comes first, because when Reload has just failed its reason explains
                // the missing installation.
                if (selected == null) { prompt(lookupError ?? selectedButton.Text + " is not installed on this PC. Install it before checking for an update."); return; }
                var cooldown = updates.CooldownMessage(selected);
                if (cooldown != null) { prompt(cooldown); return; }
                // working is set before the await so both buttons stay disabled during the
                // download. The finally block clears it on every path, including the early
                // returns.
                working = true; RefreshState();
                await updates.DownloadAsync(selected);
            }
            catch (Exception e) { if (!IsDisposed && !Disposing) prompt(e.Message); }
            finally { working = false; RefreshState(); }
        }

        /// <summary>
        /// Compares the edition and the executable path, ignoring case. Versions are not compared,
        /// so an installation whose version has changed since the download still matches.
        /// </summary>
        bool Matches(PosUpdateState state)
        {
            var selected = Selected;
            return selected != null && state.Target != null && selected.Edition == state.Target.Edition &&
                string.Equals(selected.Executable, state.Target.Executable, StringComparison.OrdinalIgnoreCase);
        }

        async Task Install()
        {
            if (working || updates.State.Busy) return;
            if (!Matches(updates.State)) { prompt("Choose the installation matching the downloaded update, or download the selected edition first."); return; }
            working = true; RefreshState();
            // The install runs on a thread-pool thread so the form stays responsive. Meanwhile,
            // timer ticks keep showing its progress.
            try { await Task.Run(() => updates.Install()); }
            catch (Exception e) { if (!IsDisposed && !Disposing) prompt(e.Message); }
            finally { working = false; RefreshState(); }
        }

        void RefreshState()
        {
            // Checked before InvokeRequired so that no BeginInvoke is queued on a control that is
            // being disposed.
            if (closing || IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new Action(RefreshState)); return; }
            if (refreshing) return;
            refreshing = true;
            try
            {
                var state = updates.State;
                message.Text = lookupError ?? state.Message;
                download.Enabled = !working && !state.Busy;
                install.Enabled = !working && !state.Busy && Matches(state);
                // Install stays visible whenever a download is ready, even while it is disabled
                // because the download targets another installation.
                install.Visible = state.Ready != null;
                // For example, with Retail checked and a ready download whose Target is the F&B
                // edition, this replaces the message, including lookupError, with a note naming
                // the F&B product.
                if (!state.Busy && state.Ready != null && !Matches(state))
                    message.Text = "The downloaded update is for " + PosUpdatePolicy.Product(state.Target.Edition) +
                        ". Choose that installation to install, or download the selected edition.";
            }
            finally { refreshing = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // closing is set first, so a tick or queued BeginInvoke that arrives afterwards
            // returns before it touches disposed controls.
            if (disposing) { closing = true; timer.Stop(); timer.Dispose(); editionTip.Dispose(); updates.Dispose(); }
            base.Dispose(disposing);
        }
    }

    public sealed class InstalledPos
    {
        public readonly string Edition, Executable;
        public readonly Version Version;
        public InstalledPos(string edition, string executable, Version version)
        { Edition = edition; Executable = Path.GetFullPath(executable); Version = PosUpdatePolicy.Normalize(version); }
        public string Key { get { return Edition + "|" + Executable.ToLowerInvariant() + "|" + Version; } }
        public override string ToString() { return PosUpdatePolicy.Product(Edition) + " " + Version + " (" + Path.GetDirectoryName(Executable) + ")"; }
    }

    public sealed class PosInstallerInfo
    {
        public readonly string Product;
        public readonly Version Version;
        public readonly bool Trusted;
        public PosInstallerInfo(string product, Version version, bool trusted)
        { Product = product; Version = PosUpdatePolicy.Normalize(version); Trusted = trusted; }
    }

    public static class PosUpdatePolicy
    {
        /// <summary>
        /// 1024 × 1024 × 1024 = 1,073,741,824 bytes.
        /// </summary>
        public const long MaxBytes = 1024L * 1024L * 1024L;
        public static string Product(string edition)
        {
            if (edition == "teltelin7") return "TELTELIN SYSTEM";
            if (edition == "teltelin7fb") return "TELTELIN-FB SYSTEM";
            // An unknown edition throws, and the panel shows the message through prompt.
            throw new InvalidOperationException("Choose an installed TELTELIN edition.");
        }
        public static Uri Url(string edition)
        {
            // Called only for its check, so only the two known edition codes reach the address
            // below.
            Product(edition);
            return new Uri("https://downloads.vendor.example/" + (edition == "teltelin7" ? "teltelin_setup1701.exe" : "teltelin-fb_setup1701.exe"));
        }
        public static Version Normalize(Version version)
        { if (version == null) throw new InvalidOperationException("TELTELIN version information is missing."); return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision)); }
        /// <summary>
        /// Throws unless the installer is marked trusted and its product name matches the installed
        /// edition's product name, ignoring case.
        /// </summary>
        public static void Validate(InstalledPos installed, PosInstallerInfo installer)
        {
            if (installer == null || !installer.Trusted) throw new InvalidOperationException("The TELTELIN installer signature or publisher could not be verified.");
            if (!string.Equals(Product(installed.Edition), installer.Product, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The download is for a different TELTELIN edition. No changes were made.");
        }
    }

    public sealed class PosUpdateResponse : IDisposable
    {
        public readonly Stream Stream;
        public readonly long Length;
        readonly Action cleanup;
        public PosUpdateResponse(Stream stream, long length, Action cleanup = null) { Stream = stream; Length = length; this.cleanup = cleanup; }
        /// <summary>
        /// cleanup still runs when disposing the stream throws.
        /// </summary>
        public void Dispose() { try { Stream.Dispose(); } finally { if (cleanup != null) cleanup(); } }
    }

    /// <summary>
    /// An immutable snapshot read by RefreshState. A non-null Ready shows the Install button, and
    /// Target is the installation the download was made for, which Matches compares with the
    /// selection.
    /// </summary>
    public sealed class PosUpdateState
    {
        public readonly bool Busy;
        public readonly string Message, Ready;
        public readonly InstalledPos Target;
        public PosUpdateState(bool busy, string message, string ready = null, InstalledPos target = null)
        { Busy = busy; Message = message; Ready = ready; Target = target; }
    }
}
