using System;
using System.Reflection;
using System.Windows.Forms;

namespace Ixbezo {
    internal static class Btn2 {
        public static void PerformClick2(this Btn b) {
            // Fire the Click event directly
            MethodInfo m = typeof(Control).GetMethod("OnClick",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Calls the protected Control.OnClick through reflection, so Click handlers run even
            // when the button is hidden or disabled.
            m.Invoke(b, new object[] { EventArgs.Empty });
        }
    }
}
