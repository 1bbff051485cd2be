/*
 * Fetches a JSON outage schedule over HTTP and turns one queue's entries for today and tomorrow
 * into a start-ordered list of non-overlapping outages in Kyiv time. Download reports failure by
 * returning null and storing the exception message in LastError, which it clears on success. Parse
 * throws on malformed input or an unknown queue, and Download catches that too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Ixbezo {
    public class Outage { public DateTime Start, End; }

    public static class Schedule {
        public static string Url = "https://outages.example/svet/data.json";
        public static string LastError = "";

        /// <summary>
        /// Uses the Windows time zone for Kyiv; if it cannot be found, local time is used instead.
        /// </summary>
        public static TimeZoneInfo Kyiv() {
            try { return TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time"); }
            catch (Exception) { return TimeZoneInfo.Local; }
        }
        public static DateTime NowKyiv() {
            return TimeZoneInfo.ConvertTime(DateTime.UtcNow, Kyiv());
        }

        public static List<Outage> Download(string queue) {
            try {
                var req = (HttpWebRequest)WebRequest.Create(Url);
                req.Timeout = 10000; req.UserAgent = "IxbezoOptimizer";
                // The no-cache header asks caches along the way for a fresh copy of the schedule.
                req.Headers["Cache-Control"] = "no-cache";
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    var list = Parse(sr.ReadToEnd(), queue);
                    LastError = ""; return list;
                }
            } catch (Exception ex) { LastError = ex.Message; return null; }
        }

        // Parses {"today":"yyyy-MM-dd","queues":{"X.Y":{"d0":[[start,end],...],"d1":[...]}}}
        public static List<Outage> Parse(string json, string queue) {
            var ser = new JavaScriptSerializer();
            var root = ser.Deserialize<Dictionary<string, object>>(json);
            // Outage times are minutes from midnight of the schedule's own today for d0 and of the
            // following day for d1, so NowKyiv only decides which of them are past.
            DateTime today = DateTime.ParseExact((string)root["today"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var queues = (Dictionary<string, object>)root["queues"];
            if (!queues.ContainsKey(queue)) throw new Exception("unknown queue " + queue);
            var q = (Dictionary<string, object>)queues[queue];
            var outages = new List<Outage>();
            for (int day = 0; day < 2; day++) {
                string key = day == 0 ? "d0" : "d1";
                object o;
                // A missing or null day list is skipped, and entries that are not arrays or hold
                // fewer than two values are ignored.
                if (!q.TryGetValue(key, out o) || o == null) continue;
                foreach (object pair in (IEnumerable)o) {
                    ArrayList pr = pair as ArrayList;
                    if (pr == null || pr.Count < 2) continue;
                    // With today as day D, a d1 pair [480, 720] gives an outage from 08:00 to
                    // 12:00 on day D+1.
                    DateTime baseDay = today.AddDays(day);
                    outages.Add(new Outage {
                        Start = baseDay.AddMinutes(Convert.ToInt32(pr[0])),
                        End = baseDay.AddMinutes(Convert.ToInt32(pr[1]))
                    });
                }
            }
            // Sorting by start before merging gives the ordered list that Scenario scans for the
            // next outage.
            outages.Sort(delegate(Outage a, Outage b) { return a.Start.CompareTo(b.Start); });
            var merged = new List<Outage>();
            foreach (var o in outages) {
                // Touching or overlapping intervals merge: 01:00–02:00 and 02:00–03:00 become
                // 01:00–03:00, and an interval inside another leaves the end unchanged.
                if (merged.Count > 0 && o.Start <= merged[merged.Count - 1].End) {
                    if (o.End > merged[merged.Count - 1].End) merged[merged.Count - 1].End = o.End;
                } else merged.Add(new Outage { Start = o.Start, End = o.End });
            }
            return merged;
        }
    }
}
