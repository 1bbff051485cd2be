using System.Drawing;

namespace Ixbezo {
    // The dark palette shared by every window
    public static class Theme {
        public static readonly Color Bg = Color.FromArgb(22, 24, 31), Card = Color.FromArgb(36, 39, 50),
            Text = Color.FromArgb(234, 236, 242), Dim = Color.FromArgb(150, 156, 174),
            Amber = Color.FromArgb(255, 183, 64), Green = Color.FromArgb(76, 200, 120),
            Pink = Color.FromArgb(240, 92, 142), Cyan = Color.FromArgb(64, 198, 232);
        public static Font F(float size, bool bold = false) {
            return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        }
    }
}
