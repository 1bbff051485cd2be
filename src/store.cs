using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Ixbezo {
    // The settings, kept in config.json under these names
    public class Cfg {
        public string mode = "balanced", url = Schedule.Url;
        public bool auto;   // true while the start-at-logon task is registered
        public bool sc_on, sc_restore = true;
        public string sc_queue = "4.2", sc_mode = "ups", sc_final = "none";
        public int sc_pre_min = 30, sc_wait_min = 15, sc_final_min = 5, sc_countdown = 60;
        // Progress of the scenario for the outage sc_outage_id, kept so that nothing fires twice
        public string sc_outage_id = "", sc_prev_mode = "";
        public bool sc_s1, sc_s2, sc_s3;
        public long sc_s1_at;   // unix seconds of step 1
    }

    public static class Store {
        public static Cfg C = new Cfg();
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixbezo");

        // A missing or unreadable config.json gives the defaults.
        public static void Load() {
            try { C = new JavaScriptSerializer().Deserialize<Cfg>(File.ReadAllText(Path.Combine(Dir, "config.json"))) ?? new Cfg(); }
            catch (Exception) { C = new Cfg(); }
            Schedule.Url = C.url;
        }
        public static void Save() {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "config.json"), new JavaScriptSerializer().Serialize(C));
        }
        public static void Log(string s) {
            try {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
            } catch (Exception) { }
        }
    }
}
