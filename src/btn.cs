using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixbezo {
    // A flat dark button: Accent is its colour, Selected fills it as the chosen one
    public class Btn : Button {
        Color accent = Theme.Dim; bool sel;
        public Color Accent { get { return accent; } set { accent = value; Invalidate(); } }
        public bool Selected { get { return sel; } set { sel = value; Invalidate(); } }
        public Btn() { FlatStyle = FlatStyle.Flat; BackColor = Theme.Card; ForeColor = Theme.Text; Font = Theme.F(10); Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; var r = ClientRectangle;
            using (var b = new SolidBrush(sel ? accent : Theme.Card)) g.FillRectangle(b, r);
            using (var p = new Pen(accent, 2)) g.DrawRectangle(p, 1, 1, r.Width - 2, r.Height - 2);
            TextRenderer.DrawText(g, Text, Font, r, sel ? Theme.Bg : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    // An on/off switch; a click flips it
    public class Toggle : Control {
        bool on;
        public bool Checked { get { return on; } set { on = value; Invalidate(); } }
        public Toggle() { Size = new Size(50, 26); DoubleBuffered = true; Cursor = Cursors.Hand; }
        protected override void OnClick(EventArgs e) { Checked = !on; base.OnClick(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; int h = Height - 1;
            using (var b = new SolidBrush(on ? Theme.Green : Theme.Card))
            using (var p = new GraphicsPath()) {
                p.AddArc(0, 0, h, h, 90, 180); p.AddArc(Width - 1 - h, 0, h, h, 270, 180); p.CloseFigure();
                g.FillPath(b, p);
            }
            using (var k = new SolidBrush(on ? Theme.Bg : Theme.Dim)) g.FillEllipse(k, on ? Width - h + 3 : 4, 4, h - 8, h - 8);
        }
    }
}
