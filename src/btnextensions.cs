/*
 * Lets code fire a Btn's Click handlers by invoking the protected Control.OnClick through
 * reflection with empty event arguments.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Ixbezo {
    internal static class BtnExtensions {
        public static void RaiseClick(this Btn b) {
            MethodInfo m = typeof(Control).GetMethod("OnClick",
                BindingFlags.NonPublic | BindingFlags.Instance);
            m.Invoke(b, new object[] { EventArgs.Empty });
        }
    }
}
