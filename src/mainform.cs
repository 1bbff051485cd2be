using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Ixbezo {
    // ------------------------------------------------------------------
    // Main window: power modes, the scenario's plan, and the tray icon
    // ------------------------------------------------------------------
    public class MainForm : Form {
        static readonly string[] Keys = { "performance", "balanced", "ups", "eco" };
        readonly Btn[] modes = new Btn[Keys.Length];
        readonly ToolStripMenuItem[] items = new ToolStripMenuItem[Keys.Length];
        Label card; internal NotifyIcon tray;

        Label Lab(string text, int x, int y, int w, int h, Font f, Color col) {
            var l = new Label { Text = text, Font = f, ForeColor = col, BackColor = Color.Transparent };
            l.SetBounds(x, y, w, h); Controls.Add(l); return l;
        }

        public MainForm() {
            Text = "IXBEZO";
            ClientSize = new Size(588, 420);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(10);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Lab("⚡ IXBEZO: режим живлення", 24, 16, 540, 32, Theme.F(15, true), Theme.Text);
            Lab("Режим комп'ютера зараз:", 24, 56, 540, 24, Theme.F(10), Theme.Dim);
            var menu = new ContextMenuStrip();
            Color[] acc = { Theme.Pink, Theme.Cyan, Theme.Amber, Theme.Green };
            for (int i = 0; i < Keys.Length; i++) {
                string k = Keys[i];
                var b = new Btn { Text = Scenario.ModeName(k), Accent = acc[i] };
                b.SetBounds(24 + i * 136, 86, 128, 52); Controls.Add(b); modes[i] = b;
                b.Click += delegate { Engine.ApplyMode(k, false); ShowMode(); };
                // The tray menu clicks the button itself, so it works while the window is hidden.
                items[i] = new ToolStripMenuItem(b.Text, null, delegate { b.RaiseClick(); });
                menu.Items.Add(items[i]);
            }
            ShowMode();

            Lab("Сценарій перед відключенням світла", 24, 162, 540, 26, Theme.F(11, true), Theme.Amber);
            card = new Label {
                Text = "Сценарій вимкнено.", ForeColor = Theme.Text, BackColor = Theme.Card,
                Padding = new Padding(12, 10, 12, 10)
            };
            card.SetBounds(24, 194, 540, 140); Controls.Add(card);
            var sc = new Btn { Text = "Сценарій…", Accent = Theme.Amber };
            sc.SetBounds(24, 352, 170, 42); Controls.Add(sc);
            sc.Click += delegate { using (var f = new ScenarioForm()) f.ShowDialog(this); Check(); };

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Відкрити", null, delegate { Open(); });
            menu.Items.Add("Вихід", null, delegate { Application.Exit(); });
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "IXBEZO", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { Open(); };

            // The scenario is checked once the window is first shown, then each minute.
            var t = new System.Windows.Forms.Timer { Interval = 60000 };
            t.Tick += delegate { Check(); }; t.Start();
            Shown += delegate { Check(); };
        }

        void ShowMode() {
            for (int i = 0; i < Keys.Length; i++) items[i].Checked = modes[i].Selected = Store.C.mode == Keys[i];
        }
        void Open() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        // Mono asks for a visible window whenever it remakes the handle (as the tray start's
        // ShowInTaskbar change does), so a hidden window is kept hidden here.
        protected override CreateParams CreateParams {
            get { var cp = base.CreateParams; if (!Visible) cp.Style &= ~0x10000000; return cp; }
        }

        // Closing the window hides it to the tray and the scenario keeps running; "Вихід" ends the program.
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else tray.Visible = false;
            base.OnFormClosing(e);
        }

        // Downloads the queue's schedule on a worker thread, as ScenarioForm.LoadPreview does.
        internal void Check() {
            Cfg c = Store.C;
            if (!c.sc_on) { card.Text = "Сценарій вимкнено."; return; }
            string q = c.sc_queue;
            ThreadPool.QueueUserWorkItem(delegate {
                var ol = Schedule.Download(q);
                try { BeginInvoke(new Action(delegate { Act(ol); })); } catch (Exception) { }
            });
        }

        // On the UI thread: carries out what Scenario.Step says is due and shows the plan.
        void Act(List<Outage> ol) {
            Cfg c = Store.C; DateTime now = Schedule.NowKyiv();
            var acts = Scenario.Step(c, ol, now, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (Environment.TickCount & int.MaxValue) / 1000);
            Store.Save();
            foreach (string a in acts) {
                Store.Log("scenario: " + a);
                string k = a.Substring(a.IndexOf(':') + 1);
                if (a.StartsWith("mode:")) { Engine.ApplyMode(k, true); continue; }
                var cd = new CountdownForm(Scenario.FinalName(k), c.sc_countdown);
                cd.Finished += go => { if (go) Engine.Final(k); else Store.Log("cancelled: " + k); };
                cd.Show();
            }
            ShowMode(); card.Text = Scenario.Describe(c, ol, now);
        }
    }
}
