/*
 * Plans and runs the steps taken before a scheduled power outage. Scenario.Step takes the outage
 * list and current Kyiv time and returns action tokens, keeping per-outage progress flags in the
 * Cfg it is given so repeated calls fire each step once. Describe renders the same settings as a
 * readable plan. ScenarioForm edits those Cfg fields, resets the progress flags on save and
 * previews the plan from a fresh download on a worker thread. CountdownForm shows the warning
 * before a final action and reports through Finished whether to go ahead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Ixbezo {
    // ------------------------------------------------------------------
    // The decision engine: no windows and no I/O; its progress is kept in Cfg
    // ------------------------------------------------------------------
    public static class Scenario {
        /// <summary>
        /// Order matches the mode combo in ScenarioForm: index 0 none, 1 ups, 2 eco.
        /// </summary>
        public static readonly string[] ModeKeys = { "none", "ups", "eco" };
        /// <summary>
        /// Order matches the final-action combo in ScenarioForm: index 0 none, 1 shutdown, 2
        /// hibernate, 3 sleep.
        /// </summary>
        public static readonly string[] FinalKeys = { "none", "shutdown", "hibernate", "sleep" };

        // Returns the actions due now: tokens like "mode:ups", "final:shutdown".
        // All step flags are kept in cfg so nothing fires twice.
        public static List<string> Step(Cfg c, List<Outage> outages, DateTime nowKyiv, long nowUnix, int uptimeSeconds) {
            var a = new List<string>();
            // A null list, which Schedule.Download returns on failure, yields no actions and
            // leaves the progress flags untouched, so a failed fetch does not reset any step.
            if (outages == null) return a;
            Outage next = null;
            // Takes the first outage not yet over, relying on the start order Schedule.Parse
            // returns; an outage already in progress is selected too.
            foreach (var o in outages) if (o.End > nowKyiv) { next = o; break; }

            // The outage is identified by its start time to the minute, so a schedule change that
            // moves the start counts as a new outage, while a change to the end alone does not.
            string id = next == null ? "" : next.Start.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
            // When the target outage changes, all progress resets; a mode that step 1 applied and
            // step 2 has not yet restored is put back first.
            if (c.sc_outage_id != id) {
                // a new, later outage (or none) -> revert mode if we were the one who changed it
                if (c.sc_s1 && !c.sc_s2 && !string.IsNullOrEmpty(c.sc_prev_mode))
                    a.Add("mode:" + c.sc_prev_mode);
                c.sc_outage_id = id; c.sc_s1 = c.sc_s2 = c.sc_s3 = false;
                c.sc_prev_mode = ""; c.sc_s1_at = 0;
            }
            if (next == null) return a;
            // Nothing fires during an outage; the flags stay set for this id until it ends and the
            // next outage becomes the target.
            if (next.Start <= nowKyiv) return a;   // already inside the outage

            // Minutes left until the start, always positive here: now 17:35 and start 18:00 give
            // 25.
            double m = (next.Start - nowKyiv).TotalMinutes;

            // Step 1: reduce consumption
            if (!c.sc_s1 && c.sc_mode != "none" && m <= c.sc_pre_min && m > 0) {
                // With sc_pre_min 30, step 1 fires on the first call within 30 minutes of the
                // start. The current mode is saved first so step 2 or an outage change can restore
                // it; if the mode already equals the target, no token is emitted but the step
                // still counts as done.
                c.sc_prev_mode = c.mode; c.sc_s1 = true; c.sc_s1_at = nowUnix;
                if (c.mode != c.sc_mode) a.Add("mode:" + c.sc_mode);
            }
            // Step 2: restore the mode (only if the user asked for it)
            if (c.sc_s1 && !c.sc_s2 && c.sc_restore && nowUnix - c.sc_s1_at >= c.sc_wait_min * 60L) {
                // The wait counts wall time since step 1 actually fired, not time before the
                // outage: sc_wait_min 10 means 600 seconds after sc_s1_at. The step is marked done
                // even when nothing needs restoring.
                c.sc_s2 = true;
                if (!string.IsNullOrEmpty(c.sc_prev_mode) && c.sc_prev_mode != c.sc_mode)
                    a.Add("mode:" + c.sc_prev_mode);
            }
            // Step 3: final action
            if (!c.sc_s3 && c.sc_final != "none" && m <= c.sc_final_min && m > 0.2 && uptimeSeconds >= 90) {
                c.sc_s3 = true; a.Add("final:" + c.sc_final);
            }
            // Tokens come out in step order, so a restore caused by an outage change precedes the
            // new outage's tokens in the same call.
            return a;
        }

        /// <summary>
        /// Maps a mode key to its Ukrainian display name; any unrecognised key, including "none",
        /// reads as "nothing".
        /// </summary>
        public static string ModeName(string k) {
            if (k == "ups") return "Економія"; if (k == "eco") return "Супер-ефективність";
            if (k == "performance") return "Максимум"; if (k == "balanced") return "Збалансований";
            return "нічого";
        }
        /// <summary>
        /// Maps a final-action key the same way, with every unrecognised key reading as "nothing".
        /// </summary>
        public static string FinalName(string k) {
            if (k == "shutdown") return "вимкнути ПК"; if (k == "hibernate") return "гібернація";
            if (k == "sleep") return "сон"; return "нічого";
        }

        // Human-readable plan for the card and health notes
        public static string Describe(Cfg c, List<Outage> outages, DateTime nowKyiv) {
            // Picks the target outage exactly as Step does, so the text describes what Step will
            // act on.
            if (outages == null) return "Не вдалося отримати графік. Перевірте інтернет.";
            Outage next = null;
            foreach (var o in outages) if (o.End > nowKyiv) { next = o; break; }
            if (next == null) return "Найближчих відключень у графіку немає.";
            var sb = new StringBuilder();
            // The day is labelled today, tomorrow or as a dd.MM date, judged against the Kyiv date
            // passed in.
            string day = next.Start.Date == nowKyiv.Date ? "сьогодні"
                : next.Start.Date == nowKyiv.Date.AddDays(1) ? "завтра" : next.Start.ToString("dd.MM");
            // During an outage only its end is reported and no step times are listed.
            if (next.Start <= nowKyiv) return "Зараз відключення до " + next.End.ToString("HH:mm") + ". Кроки спрацюють перед наступним.";
            sb.Append("Найближче відключення: " + day + " " + next.Start.ToString("HH:mm") + "–" + next.End.ToString("HH:mm") + ".\n");
            // Step times are derived from the outage start: start 18:00, sc_pre_min 30 and
            // sc_wait_min 10 give step 1 at 17:30 and the restore at 17:40.
            if (c.sc_mode != "none")
                sb.Append(next.Start.AddMinutes(-c.sc_pre_min).ToString("HH:mm") + "  →  режим «" + ModeName(c.sc_mode) + "»\n");
            if (c.sc_mode != "none" && c.sc_restore)
                sb.Append(next.Start.AddMinutes(-c.sc_pre_min + c.sc_wait_min).ToString("HH:mm") + "  →  повернути попередній режим\n");
            // The stored countdown is shown as saved; CountdownForm itself raises anything below
            // 10 seconds to 10.
            if (c.sc_final != "none")
                sb.Append(next.Start.AddMinutes(-c.sc_final_min).ToString("HH:mm") + "  →  " + FinalName(c.sc_final) + " (попередження " + c.sc_countdown + " с, можна скасувати)\n");
            if (c.sc_mode == "none" && c.sc_final == "none") sb.Append("Жодного кроку не вибрано.");
            // TrimEnd drops the newline left by the last appended line.
            return sb.ToString().TrimEnd();
        }
    }

    // ------------------------------------------------------------------
    // Countdown before shutdown / hibernate / sleep
    // ------------------------------------------------------------------
    public class CountdownForm : Form {
        Label big, sub;
        System.Windows.Forms.Timer t;
        /// <summary>
        /// Seconds still to count; the tick that brings it to 0 finishes with go-ahead.
        /// </summary>
        int left;
        /// <summary>
        /// Set by Finish so the result is reported once, whether it comes from a button or from the
        /// timer.
        /// </summary>
        bool done;
        public event Action<bool> Finished;   // true = go ahead, false = cancelled
        public CountdownForm(string what, int seconds) {
            // Never fewer than 10 seconds: a requested 5 becomes 10.
            left = Math.Max(10, seconds);
            Text = "IXBEZO: відключення світла";
            ClientSize = new System.Drawing.Size(480, 250);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            TopMost = true; StartPosition = FormStartPosition.CenterScreen;
            // Without a control box the dialog has no close button, so only the two buttons or the
            // timer end it.
            ControlBox = false;
            var title = new Label { Text = "⚡ Скоро відключення світла", Font = Theme.F(14, true), ForeColor = Theme.Amber };
            title.SetBounds(24, 18, 430, 30); Controls.Add(title);
            big = new Label { Font = Theme.F(20, true), ForeColor = Theme.Text };
            big.SetBounds(24, 62, 430, 44); Controls.Add(big);
            sub = new Label { Text = "Збережіть роботу. Дію " + what + " можна скасувати.", ForeColor = Theme.Dim };
            sub.SetBounds(24, 112, 430, 40); Controls.Add(sub);
            var cancel = new Btn { Text = "Скасувати", Accent = Theme.Green };
            cancel.SetBounds(24, 170, 200, 48); cancel.Click += delegate { Finish(false); }; Controls.Add(cancel);
            var now = new Btn { Text = "Виконати зараз", Accent = Theme.Pink };
            now.SetBounds(240, 170, 216, 48); now.Click += delegate { Finish(true); }; Controls.Add(now);
            ShowLeft(what);
            // A WinForms timer ticks on the UI thread every second, so the tick handler updates
            // the labels directly.
            t = new System.Windows.Forms.Timer(); t.Interval = 1000;
            t.Tick += delegate {
                left--; ShowLeft(what);
                // In the last 10 seconds the warning sound plays on every tick; any sound failure
                // is ignored.
                if (left <= 10) { try { System.Media.SystemSounds.Exclamation.Play(); } catch (Exception) { } }
                if (left <= 0) Finish(true);
            };
            t.Start();
            try { System.Media.SystemSounds.Exclamation.Play(); } catch (Exception) { }
        }
        void ShowLeft(string what) { big.Text = what + " через " + left + " с"; }
        void Finish(bool go) {
            // Stopping the timer before closing keeps further ticks from reaching Finish; the done
            // flag turns any second call into a no-op, and subscribers are told the result after
            // Close.
            if (done) return; done = true; t.Stop(); Close();
            if (Finished != null) Finished(go);
        }
    }

    // ------------------------------------------------------------------
    // Scenario window: choose what happens before a scheduled outage
    // ------------------------------------------------------------------
    public class ScenarioForm : Form {
        /// <summary>
        /// Editors for the sc_* fields of Store.C; the constructor fills them from Cfg and SaveAll
        /// writes them back.
        /// </summary>
        Toggle tgOn; ComboBox cbQueue, cbMode, cbFinal; NumericUpDown nPre, nWait, nFinal, nCount;
        CheckBox ckRestore; Label preview;

        /// <summary>
        /// Builds a drop-down that only allows choosing listed items; callers add it to Controls
        /// themselves, unlike Lab.
        /// </summary>
        static ComboBox Combo(int x, int y, int w, string[] items) {
            var cb = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.F(10)
            };
            cb.Items.AddRange(items); cb.SetBounds(x, y, w, 28); return cb;
        }
        /// <summary>
        /// Numeric field limited to min..max, 66 pixels wide; callers add it to Controls.
        /// </summary>
        static NumericUpDown Num(int x, int y, int min, int max, int val) {
            var n = new NumericUpDown {
                Minimum = min, Maximum = max, Value = val, BackColor = Theme.Card,
                ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.F(10)
            };
            n.SetBounds(x, y, 66, 28); return n;
        }
        /// <summary>
        /// Creates a label, adds it to the form at once and returns it so callers can still change
        /// its font or height.
        /// </summary>
        Label Lab(string text, int x, int y, int w, bool bold, System.Drawing.Color col) {
            var l = new Label { Text = text, Font = Theme.F(bold ? 11 : 10, bold), ForeColor = col,
                BackColor = System.Drawing.Color.Transparent };
            l.SetBounds(x, y, w, bold ? 26 : 24); Controls.Add(l); return l;
        }

        public ScenarioForm() {
            var c = Store.C;
            Text = "Сценарій перед відключенням світла";
            ClientSize = new System.Drawing.Size(640, 690);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            Lab("⚡ Сценарій перед відключенням світла", 24, 16, 590, true, Theme.Text).Font = Theme.F(15, true);
            Lab("Програма дивиться на графік ЗОЕ для вашої черги й сама виконує кроки: змінює режим, чекає, повертає режим і вимикає комп'ютер.", 24, 52, 592, false, Theme.Dim).Height = 44;

            tgOn = new Toggle(); tgOn.Location = new System.Drawing.Point(24, 108); tgOn.Checked = c.sc_on; Controls.Add(tgOn);
            Lab("Увімкнути сценарій", 86, 106, 300, true, Theme.Text);
            Lab("Моя черга:", 360, 108, 90, false, Theme.Dim);
            var queues = new List<string>();
            // Offers queues 1.1 through 6.2, twelve in all.
            for (int i = 1; i <= 6; i++) { queues.Add(i + ".1"); queues.Add(i + ".2"); }
            cbQueue = Combo(452, 105, 90, queues.ToArray());
            cbQueue.SelectedItem = c.sc_queue;
            // A stored queue that is not in the list falls back to 4.2.
            if (cbQueue.SelectedIndex < 0) cbQueue.SelectedItem = "4.2";
            Controls.Add(cbQueue);

            // stage 1
            Lab("Крок 1 · зменшити споживання", 24, 164, 420, true, Theme.Amber);
            Lab("За", 24, 200, 30, false, Theme.Text);
            nPre = Num(56, 197, 1, 240, c.sc_pre_min); Controls.Add(nPre);
            Lab("хв до відключення перейти в режим:", 132, 200, 270, false, Theme.Text);
            cbMode = Combo(406, 197, 200, new string[] { "нічого не робити", "Економія (60 Гц, без ефектів)", "Супер-ефективність" });
            // Combo index 1 means ups, 2 eco and anything else none, the same mapping SaveAll uses
            // in reverse.
            cbMode.SelectedIndex = c.sc_mode == "ups" ? 1 : c.sc_mode == "eco" ? 2 : 0; Controls.Add(cbMode);

            // stage 2
            Lab("Крок 2 · повернути режим", 24, 258, 420, true, Theme.Green);
            ckRestore = new CheckBox { Text = "Через", Checked = c.sc_restore, ForeColor = Theme.Text, BackColor = System.Drawing.Color.Transparent };
            ckRestore.SetBounds(24, 292, 70, 26); Controls.Add(ckRestore);
            nWait = Num(98, 292, 1, 240, c.sc_wait_min); Controls.Add(nWait);
            Lab("хв повернути попередній режим (потім можна вимкнути ПК)", 172, 295, 440, false, Theme.Text);

            // stage 3
            Lab("Крок 3 · вимкнути комп'ютер", 24, 350, 420, true, Theme.Pink);
            Lab("За", 24, 386, 30, false, Theme.Text);
            nFinal = Num(56, 383, 1, 240, c.sc_final_min); Controls.Add(nFinal);
            Lab("хв до відключення:", 132, 386, 150, false, Theme.Text);
            cbFinal = Combo(286, 383, 200, new string[] { "нічого не робити", "Вимкнути ПК", "Гібернація", "Сон" });
            // Index 1 is shutdown, 2 hibernate, 3 sleep and 0 none, matching SaveAll.
            cbFinal.SelectedIndex = c.sc_final == "shutdown" ? 1 : c.sc_final == "hibernate" ? 2 : c.sc_final == "sleep" ? 3 : 0; Controls.Add(cbFinal);
            Lab("Попередити за", 24, 428, 130, false, Theme.Text);
            // The 10-second minimum matches the floor CountdownForm applies.
            nCount = Num(158, 425, 10, 600, c.sc_countdown); Controls.Add(nCount);
            Lab("с: з'явиться вікно з відліком і кнопкою «Скасувати»", 232, 428, 380, false, Theme.Text);

            Lab("Що станеться", 24, 478, 400, true, Theme.Text);
            preview = new Label {
                Text = "Завантажую графік…", ForeColor = Theme.Dim, BackColor = Theme.Card,
                Padding = new System.Windows.Forms.Padding(12, 10, 12, 10)
            };
            preview.SetBounds(24, 510, 592, 110); Controls.Add(preview);

            var save = new Btn { Text = "Зберегти", Accent = Theme.Cyan, Selected = true };
            save.SetBounds(24, 634, 170, 42); save.Click += delegate { SaveAll(true); }; Controls.Add(save);
            var plan = new Btn { Text = "Показати план" };
            // The plan button saves first because Describe reads Store.C, not the controls; that
            // save also resets the step progress flags.
            plan.SetBounds(208, 634, 170, 42); plan.Click += delegate { SaveAll(false); LoadPreview(); }; Controls.Add(plan);
            var close = new Btn { Text = "Закрити" };
            close.SetBounds(446, 634, 170, 42); close.Click += delegate { Close(); }; Controls.Add(close);

            // The preview starts loading once the window is shown, so the download does not hold
            // up opening it.
            Shown += delegate { LoadPreview(); };
        }

        void SaveAll(bool close) {
            Cfg c = Store.C;
            // Confirmation appears only when the scenario was off in Cfg and is being turned on
            // with a final action; declining unticks the toggle and returns without saving any
            // field.
            if (tgOn.Checked && cbFinal.SelectedIndex > 0 && !c.sc_on) {
                // just enabled a final action: make sure the user knows what will happen
                DialogResult dr = MessageBox.Show(this,
                    "Увімкнено дію «" + cbFinal.Text + "»: комп'ютер вимкнеться перед відключенням світла (за " + nFinal.Value +
                    " хв), але спочатку покаже вікно з відліком, де можна скасувати.\n\nПродовжити?",
                    "IXBEZO", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr != DialogResult.Yes) { tgOn.Checked = false; return; }
            }
            c.sc_on = tgOn.Checked;
            c.sc_queue = (string)cbQueue.SelectedItem;
            c.sc_pre_min = (int)nPre.Value;
            c.sc_mode = cbMode.SelectedIndex == 1 ? "ups" : cbMode.SelectedIndex == 2 ? "eco" : "none";
            c.sc_restore = ckRestore.Checked;
            c.sc_wait_min = (int)nWait.Value;
            c.sc_final_min = (int)nFinal.Value;
            c.sc_countdown = (int)nCount.Value;
            c.sc_final = cbFinal.SelectedIndex == 1 ? "shutdown" : cbFinal.SelectedIndex == 2 ? "hibernate" : cbFinal.SelectedIndex == 3 ? "sleep" : "none";
            // Any save resets the progress flags, so steps already fired for the current outage
            // can fire again. While step 1's mode is in effect (step 2 has not put it back), step 1
            // and the saved previous mode stay, so that mode is still restored. sc_s1_at is not
            // cleared here; step 1 sets it again before step 2 reads it.
            if (!c.sc_s1 || c.sc_s2) { c.sc_outage_id = ""; c.sc_s1 = false; c.sc_prev_mode = ""; }
            c.sc_s2 = c.sc_s3 = false;
            Store.Save();
            if (close) Close();
        }

        void LoadPreview() {
            // The queue and Cfg are read on the UI thread before the work item starts, so the
            // worker never touches controls to get them.
            string q = (string)cbQueue.SelectedItem;
            Cfg c = Store.C;
            preview.ForeColor = Theme.Dim; preview.Text = "Завантажую графік…";
            // Download and Describe run on a thread-pool thread so the window stays responsive;
            // after a failed download Describe gets null and returns the no-schedule message.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                var ol = Schedule.Download(q);
                string txt = Scenario.Describe(c, ol, Schedule.NowKyiv());
                // The text is passed back to the UI thread; if the form has already closed,
                // BeginInvoke throws and the result is dropped.
                try { BeginInvoke(new Action(delegate { preview.Text = txt; preview.ForeColor = Theme.Text; })); } catch (Exception) { }
            });
        }
    }
}
