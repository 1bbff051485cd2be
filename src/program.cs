/*
 * Starts the program after loading stored settings. The --task-on and --task-off switches run one
 * task and exit before any single-instance check. Otherwise a named mutex allows one running
 * instance, which either applies the mode given after --apply and exits, or opens the main window,
 * hidden at first with --tray.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Ixbezo {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            bool own = false;
            Store.Load();
            if (args.Length > 0 && args[0] == "--task-on") {
                Engine.TaskOn(Application.ExecutablePath); return;
            }
            if (args.Length > 0 && args[0] == "--task-off") { Engine.TaskOff(); return; }

            using (Mutex mtx = new Mutex(false, "Ixbezo.PCOptimizer.Single")) {
                // A start with --elevated waits up to 10 seconds for a previous instance to
                // release the mutex; any other start gives up at once.
                int t = Array.IndexOf(args, "--elevated") >= 0 ? 10000 : 0;
                // An abandoned mutex still counts as acquired, so an instance that ended without
                // releasing it does not block later starts.
                try { own = mtx.WaitOne(t); } catch (AbandonedMutexException) { own = true; }
                if (!own) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (args.Length > 0 && args[0] == "--apply" && args.Length > 1) {
                    Engine.ApplyMode(args[1], true); return;
                }
                var f = new MainForm();
                if (Array.IndexOf(args, "--tray") >= 0) {
                    f.ShowInTaskbar = false;
                    f.WindowState = FormWindowState.Minimized;
                    // The tray start hides the form on its first show and then restores the
                    // taskbar entry and normal state, so a later Show appears normally.
                    f.Shown += delegate { f.Hide(); f.ShowInTaskbar = true; f.WindowState = FormWindowState.Normal; };
                }
                Store.Log("started, mode=" + Store.C.mode + " auto=" + Store.C.auto);
                Application.Run(f);
            }
        }
    }
}
