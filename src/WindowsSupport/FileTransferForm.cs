/*
 * Runs an always-on-top file-transfer panel that, when collapsed, is only a narrow tab on the
 * right of the screen, and when expanded shows action buttons, one row per transfer and a status
 * line. Files come from the Send files dialog or from a drop on any control, and are handed to the
 * queue callback on a worker thread. The client's Changed snapshots are marshalled to the UI
 * thread by Post, and Render rebuilds every row from them. SetExpanded keeps the right edge
 * anchored inside the working area. A user close only hides the panel, and disposal unhooks the
 * client.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TelteLin.WindowsSupport {
    public sealed class FileTransferForm : Form {
        private readonly FileTransferClient client;
        private readonly Action<string[]> queueFiles;
        /// <summary>
        /// The tab both toggles the panel on click and moves the window when dragged.
        /// </summary>
        private readonly Button tab = new Button { Text = "‹\nFiles", Dock = DockStyle.Left, Width = 36 }, sendFiles = new Button { Text = "Send files", AutoSize = true }, openReceived = new Button { Text = "Open received", AutoSize = true }, controlPanel = new Button { Text = "Control panel", AutoSize = true, AccessibleName = "Control panel" };
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 44 };
        private bool expanded;
        /// <summary>
        /// Set in Dispose so that OnFormClosing stops turning closes into hides.
        /// </summary>
        private bool ending;
        /// <summary>
        /// False until the first SetExpanded, which then snaps the window to the top-right of the
        /// working area instead of keeping its current place.
        /// </summary>
        private bool positioned;
        /// <summary>
        /// Together with tabMoved, tells a click on the tab from a drag of it.
        /// </summary>
        private bool tabPressed;
        private bool tabMoved;
        private Point dragPointer;
        private Point dragLocation;
        /// <summary>
        /// DPI divided by 96, so 144 DPI gives 1.5 and the collapsed 36x45 tab becomes 54x68.
        /// </summary>
        private float scale = 1f;
        /// <summary>
        /// Queues through client.QueueFiles and opens the system control.exe when Control panel is
        /// clicked.
        /// </summary>
        public FileTransferForm(FileTransferClient client,string companyName,string counterName):this(client,companyName,counterName,client.QueueFiles,null){}
        /// <summary>
        /// The received folder is held by a FileDirectoryLease only while Explorer is started; a
        /// null folder does nothing, and any failure is shown in the status line.
        /// </summary>
        internal FileTransferForm(FileTransferClient client,string companyName,string counterName,Action<string[]> queueFiles,Action openControlPanel=null){ this.client=client; this.queueFiles=queueFiles; Text="TELTELIN files - "+counterName; Icon=HelperIcon.Image; FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; TopMost=true; StartPosition=FormStartPosition.Manual; MaximizeBox=false; MinimizeBox=false; AutoScaleMode=AutoScaleMode.None; var header=new Label { Text=companyName+" / "+counterName+"\nDrop files here to send immediately", Dock=DockStyle.Top, Height=58, Padding=new Padding(8) }; var actions=new FlowLayoutPanel { Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, WrapContents=true }; sendFiles.Click+=delegate{ using(var dialog=new OpenFileDialog{Multiselect=true,Title="Send files"}) if(dialog.ShowDialog(this)==DialogResult.OK)Queue(dialog.FileNames); }; openReceived.Click+=delegate{ try{ var folder=client.ReceivedFolder; if(folder==null)return; using(var lease=new FileDirectoryLease(folder))Process.Start(new ProcessStartInfo("explorer.exe","\""+lease.Path+"\"") { UseShellExecute=true }); }catch{status.Text="Could not open the received folder.";} }; controlPanel.Click += delegate { try { if (openControlPanel!=null)openControlPanel(); else Process.Start(ControlPanelStartInfo()); } catch { status.Text="Could not open Windows Control Panel."; } };
            actions.Controls.Add(sendFiles); actions.Controls.Add(openReceived); actions.Controls.Add(controlPanel); body.Controls.Add(rows); body.Controls.Add(actions); body.Controls.Add(header); body.Controls.Add(status); Controls.Add(body); Controls.Add(tab);
            // Pointer moves smaller than half the system drag size on both axes are ignored so a
            // click still toggles. Once that is crossed, tabMoved stays set until the next press,
            // so Click does not toggle, and the window is clamped to the working area of the
            // monitor under the pointer. Shown reads the DPI before the first layout.
            tab.Click+=delegate{ if(!tabMoved)SetExpanded(!expanded); }; tab.MouseDown+=delegate(object s,MouseEventArgs e){ if(e.Button!=MouseButtons.Left)return; tabPressed=true; tabMoved=false; dragPointer=tab.PointToScreen(e.Location); dragLocation=Location; tab.Capture=true; }; tab.MouseMove+=delegate(object s,MouseEventArgs e){ if(!tabPressed)return; var pointer=tab.PointToScreen(e.Location); var dx=pointer.X-dragPointer.X; var dy=pointer.Y-dragPointer.Y; var drag=SystemInformation.DragSize; if(!tabMoved&&Math.Abs(dx)<drag.Width/2&&Math.Abs(dy)<drag.Height/2)return; tabMoved=true; var area=Screen.FromPoint(pointer).WorkingArea; Location=new Point(Math.Max(area.Left,Math.Min(dragLocation.X+dx,area.Right-Width)),Math.Max(area.Top,Math.Min(dragLocation.Y+dy,area.Bottom-Height))); }; tab.MouseUp+=delegate(object s,MouseEventArgs e){ if(e.Button==MouseButtons.Left){tabPressed=false; tab.Capture=false;} }; tab.MouseCaptureChanged+=delegate { if(!tab.Capture)tabPressed=false; }; DropOn(this); client.Changed+=Changed; Shown+=delegate{ using(var graphics=CreateGraphics())scale=graphics.DpiX/96f; SetExpanded(false); Render(client.Snapshot()); };
        }
        internal static ProcessStartInfo ControlPanelStartInfo() { return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"control.exe")) { UseShellExecute=true }; }
        /// <summary>
        /// Recurses into children and hooks ControlAdded so that rows built later by Render also
        /// accept drops; Copy is offered only for a file list whose source allows copying, and a
        /// drop also expands the panel.
        /// </summary>
        private void DropOn(Control control){ control.AllowDrop=true; DragEventHandler preview=delegate(object s,DragEventArgs e){ e.Effect=e.Data!=null&&e.Data.GetDataPresent(DataFormats.FileDrop)&&(e.AllowedEffect&DragDropEffects.Copy)!=0?DragDropEffects.Copy:DragDropEffects.None; }; control.DragEnter+=preview; control.DragOver+=preview; control.DragDrop+=delegate(object s,DragEventArgs e){ if(e.Data==null||(e.AllowedEffect&DragDropEffects.Copy)==0)return; var paths=e.Data.GetData(DataFormats.FileDrop) as string[]; if(paths==null||paths.Length==0)return; e.Effect=DragDropEffects.Copy; SetExpanded(true); Queue(paths); }; foreach(Control child in control.Controls)DropOn(child); control.ControlAdded+=delegate(object s,ControlEventArgs e){DropOn(e.Control);}; }
        /// <summary>
        /// Queueing runs off the UI thread; only errors are posted back, so on success the status
        /// keeps its text until the next Render.
        /// </summary>
        private void Queue(string[] paths){ status.Text = "Queueing files..."; Task.Run(delegate{ try { queueFiles(paths); } catch(Exception error) { Post(delegate { status.Text = error.Message; }); } }); }
        /// <summary>
        /// Drops the action if the form is disposed or has no handle, and ignores the
        /// InvalidOperationException thrown when the handle goes away mid-call.
        /// </summary>
        private void Post(Action action){ if(IsDisposed||!IsHandleCreated)return; try{BeginInvoke(action);}catch(InvalidOperationException){} }
        /// <summary>
        /// May be raised on any thread, hence the Post.
        /// </summary>
        private void Changed(FileTransferSnapshot snapshot){Post(delegate{Render(snapshot);});}
        private void Render(FileTransferSnapshot snapshot) {
            if(IsDisposed)return;
            // An error takes precedence in the status line. Disposing a child removes it from
            // rows, so index 0 is cleared until the list is empty. A cancel button is added only
            // for states other than Complete, Cancelled and Failed, and it captures its own row
            // id.
            status.Text=snapshot.error??(snapshot.ready?"Drop files to send. Files use this session only.":"Connecting file transfer..."); rows.SuspendLayout(); while(rows.Controls.Count>0)rows.Controls[0].Dispose(); foreach(var file in snapshot.rows){ var group=new FlowLayoutPanel{Width=(int)(270*scale),Height=(int)(64*scale),WrapContents=false}; var label=new Label { Text=file.name+"\n"+file.direction+" · "+file.state+" · "+file.bytes+" / "+file.total+(file.error==null?"":"\n"+file.error), Width=(int)(210*scale),Height=(int)(60*scale) }; group.Controls.Add(label); if(file.state!="Complete"&&file.state!="Cancelled"&&file.state!="Failed"){ var cancel=new Button{Text="×",Width=(int)(36*scale),AccessibleName="Cancel "+file.name}; var id=file.id; cancel.Click+=delegate{Task.Run(() => client.Cancel(id));}; group.Controls.Add(cancel); } rows.Controls.Add(group); } rows.ResumeLayout();
        }
        /// <summary>
        /// The right edge is read before resizing, so expanding grows leftward: with scale 1 and
        /// Right at 1920, the expanded width of 340 gives Left 1580. Size is capped by the working
        /// area.
        /// </summary>
        public void SetExpanded(bool value){ var right=Right; expanded=value; FormBorderStyle=value?FormBorderStyle.Sizable:FormBorderStyle.None; var area=Screen.FromControl(this).WorkingArea; Width=Math.Min(area.Width,(int)Math.Round((value?340:36)*scale)); Height=Math.Min(area.Height,(int)Math.Round((value?500:45)*scale)); tab.Width=(int)Math.Round(36*scale); body.Visible=value; tab.Text=value?"›\nFiles":"‹\nFiles"; Location=new Point(positioned?Math.Max(area.Left,Math.Min(right-Width,area.Right-Width)):area.Right-Width,Math.Max(area.Top,Math.Min(positioned?Top:(area.Top+(int)Math.Round(64*scale)),area.Bottom-Height))); positioned=true; }
        public void ShowForSession()
        {
            if (IsDisposed) return;
            // Setting scale here lets the first SetExpanded size the window for the current DPI.
            if (!IsHandleCreated)
                using (var graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
            SetExpanded(false);
            Show();
        }
        /// <summary>
        /// Hiding also collapses, so the next show starts as the tab.
        /// </summary>
        public void ToggleForSession() { if (IsDisposed) return; if (Visible) { Hide(); SetExpanded(false); } else ShowForSession(); }
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // After base handling, this message re-reads the DPI and lays out again in the same
            // state, and the next one only lays out again.
            if (m.Msg == 0x0002E0) { using (var graphics = CreateGraphics()) scale = graphics.DpiX / 96f; SetExpanded(expanded); }
            else if (m.Msg == 0x7E && IsHandleCreated) SetExpanded(expanded);
        }
        /// <summary>
        /// A user close is turned into hide and collapse; other close reasons, or any close once
        /// disposal has begun, proceed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (!ending && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); SetExpanded(false); return; } base.OnFormClosing(e); }
        /// <summary>
        /// Unhooking Changed stops the client from posting snapshots to the disposed form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { ending = true; client.Changed -= Changed; } base.Dispose(disposing); }
    }
}
