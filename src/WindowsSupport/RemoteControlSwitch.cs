using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport {

// A paint-only Windows Forms CheckBox. The inherited keyboard, accessibility,
// validation, focus and Checked semantics are unchanged; only the control's
// glyph differs from an ordinary checkbox.
public sealed class RemoteControlSwitch : CheckBox {
    public RemoteControlSwitch() {
        Text = "Remote control";
        AccessibleName = "Remote control";
        AutoSize = false;
        Height = 40;
        Dock = DockStyle.Top;
        Padding = new Padding(16, 0, 0, 0);
        // UserPaint makes OnPaint draw the whole control, and double buffering stops flicker on
        // repaint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // At 96 DPI the track is 36 × 20 px; at 144 DPI it is 54 × 30 px. Padding.Left is used
        // without scaling.
        float scale = e.Graphics.DpiX / 96.0f;
        float width = 36.0f * scale, height = 20.0f * scale, left = Padding.Left, top = (Height - height) / 2.0f;
        using (GraphicsPath path = new GraphicsPath()) {
            path.AddArc(left, top, height, height, 90, 180);
            path.AddArc(left + width - height, top, height, height, 270, 180);
            path.CloseFigure();
            using (SolidBrush track = new SolidBrush(!Enabled ? Color.Silver : Checked ? Color.FromArgb(47, 160, 155) : Color.FromArgb(99, 116, 141)))
                e.Graphics.FillPath(track, path);
        }
        using (SolidBrush knob = new SolidBrush(Color.White))
            e.Graphics.FillEllipse(knob, left + (Checked ? width - height : 0) + 2.0f * scale, top + 2.0f * scale, height - 4.0f * scale, height - 4.0f * scale);
        // Math.Max keeps the label width at zero or more when the control is narrower than the
        // track.
        Rectangle label = new Rectangle((int)(left + width + 8.0f * scale), 0, Math.Max(0, Width - (int)(left + width + 8.0f * scale)), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, label, Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
    }
    /// <summary>
    /// The drawing depends on Checked, Enabled and focus, so any change to them must repaint.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
}
