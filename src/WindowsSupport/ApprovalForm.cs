/*
 * Shows a topmost, fixed-size dialog that asks the local user to allow a remote support session as
 * view only or with control, or to decline it. Each button reports its choice to the controller
 * and then closes the form. Every way of closing the form runs OnFormClosing, which also reports
 * Decline to the controller. The Shown handler and a half-second timer close the dialog once the
 * controller stops listing the session as pending.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport {
    public sealed class ApprovalForm : Form {
        private readonly SessionController controller;
        private readonly SessionRequest request;
        /// <summary>
        /// Polls twice a second, but only after Shown has started it.
        /// </summary>
        private readonly Timer expiry = new Timer{Interval=500};
        public ApprovalForm(SessionController controller, SessionRequest request, string counterName, bool uac = false) {
            this.controller = controller; this.request = request;
            Icon = HelperIcon.Image;
            Text = "TELTELIN remote support request";
            // The UAC variant is taller so the extra warning line in the label fits.
            Width = 420; Height = uac ? 380 : 340; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            var panel = new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16),AutoScroll=true};
            var label = new Label{Text="Support requests access to this Windows desktop.\n" + request.productId + " / " + counterName + (String.IsNullOrEmpty(request.operatorLabel)?"":"\n"+request.operatorLabel) + "\nChoose access for this session only." + (uac?"\nSharing includes administrator / UAC dialogs.":""), AutoSize=false, Width=365, Height=uac?100:70};
            panel.Controls.Add(label);
            Add(panel, "View only", Consent.ViewOnly);
            Add(panel, uac?"Allow control (includes UAC)":"Allow control", Consent.AllowControl);
            Add(panel, "Decline", Consent.Decline);
            Controls.Add(panel);
            // This note is added after the buttons, so the top-down flow places it below them.
            panel.Controls.Add(new Label{Text="Files can be sent and received during this session.",Width=365,Height=40});
            expiry.Tick += delegate{ if(!controller.IsPending(request.sessionId)) Close(); };
            // If the session was already resolved before the dialog appeared, it closes at once
            // and the timer is never started.
            Shown += delegate{ if(!controller.IsPending(request.sessionId)) Close(); else expiry.Start(); };
        }
        private void Add(Control parent, string text, Consent choice) {
            var button=new Button{Text=text,Width=360,Height=36};
            // If the request names a capture but does not allow control, the control button is
            // still shown but disabled, leaving View only and Decline.
            if(choice==Consent.AllowControl && request.captureId!=null && !request.controlAllowed) button.Enabled=false;
            button.Click += delegate{ controller.Decide(request.sessionId, choice); Close(); };
            parent.Controls.Add(button);
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The timer is stopped first so that no further Tick can call Close while the form is
            // closing.
            expiry.Stop();
            controller.Decide(request.sessionId, Consent.Decline); // closing prompt rejects safely
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing) { if(disposing) expiry.Dispose(); base.Dispose(disposing); }
    }
}
