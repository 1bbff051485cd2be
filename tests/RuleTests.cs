using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Ixbezo;
using Xunit;

namespace Ixbezo.Tests {
    public class RuleTests : Fresh {
        static readonly DateTime Day = new DateTime(2026, 12, 13);
        static List<Outage> At(int startMin, int endMin) {
            return new List<Outage> { new Outage { Start = Day.AddMinutes(startMin), End = Day.AddMinutes(endMin) } };
        }
        static List<string> Step(Cfg c, List<Outage> o, int nowMin, int uptime = 3600) {
            return Scenario.Step(c, o, Day.AddMinutes(nowMin), nowMin * 60L, uptime);
        }

        [Fact] public void Parse_MergesRanges_D1IsTomorrow_UnknownQueueFails() {
            string j = "{\"today\":\"2026-12-13\",\"queues\":{\"1.1\":{\"d0\":[[720,840],[600,720],[630,660],[5]],\"d1\":[[60,120]]}}}";
            var o = Schedule.Parse(j, "1.1");
            Assert.Equal(2, o.Count);
            Assert.Equal(Day.AddMinutes(600), o[0].Start); Assert.Equal(Day.AddMinutes(840), o[0].End);
            Assert.Equal(Day.AddDays(1).AddHours(1), o[1].Start);
            Assert.Throws<Exception>(() => Schedule.Parse(j, "9.9"));
        }

        [Fact] public void Download_GivesOutages_OrNullWithTheError() {
            Serve(Feed(30));
            Assert.Single(Schedule.Download("4.2")); Assert.Equal("", Schedule.LastError);
            Schedule.Url = "http://127.0.0.1:1/data.json";
            Assert.Null(Schedule.Download("4.2")); Assert.NotEqual("", Schedule.LastError);
        }

        [Fact] public void Step_EachStepFiresOnceAtItsTime() {
            var c = new Cfg { sc_final = "shutdown" };   // 30 min before: ups, 15 min later back, 5 min before: shutdown
            var o = At(600, 720);
            Assert.Empty(Step(c, o, 569));
            Assert.Equal(new[] { "mode:ups" }, Step(c, o, 570));
            Assert.Empty(Step(c, o, 571));
            c.mode = "ups";
            Assert.Equal(new[] { "mode:balanced" }, Step(c, o, 585));
            Assert.Empty(Step(c, o, 594, 89));   // step 3 waits for 90 s of uptime
            Assert.Equal(new[] { "final:shutdown" }, Step(c, o, 595, 90));
            Assert.Empty(Step(c, o, 596));
            Assert.Empty(Step(c, o, 610));   // nothing during the outage
        }

        [Fact] public void Step_PutsBackItsModeWhenTheOutageChanges() {
            var c = new Cfg { sc_restore = false };
            Assert.Equal(new[] { "mode:ups" }, Step(c, At(600, 720), 580));
            c.mode = "ups";
            Assert.Equal(new[] { "mode:balanced" }, Step(c, At(900, 960), 590));
            Assert.Equal("", c.sc_prev_mode);
            c.mode = "ups";   // already in the scenario's mode: step 1 changes nothing, nor does the revert
            Assert.Empty(Step(c, At(900, 960), 880));
            Assert.True(c.sc_s1);
            Assert.Empty(Step(c, null, 890));
        }

        [Fact] public void Describe_TellsThePlan() {
            var c = new Cfg { sc_final = "sleep", sc_countdown = 30 };
            Assert.Equal("Найближче відключення: завтра 10:00–12:00.\n09:30  →  режим «Економія»\n09:45  →  повернути попередній режим\n"
                + "09:55  →  сон (попередження 30 с, можна скасувати)", Scenario.Describe(c, At(2040, 2160), Day.AddMinutes(600)));
            Assert.Equal("Зараз відключення до 12:00. Кроки спрацюють перед наступним.", Scenario.Describe(c, At(600, 720), Day.AddMinutes(610)));
            Assert.Equal("Найближчих відключень у графіку немає.", Scenario.Describe(c, At(600, 720), Day.AddMinutes(720)));
            Assert.Equal("Не вдалося отримати графік. Перевірте інтернет.", Scenario.Describe(c, null, Day));
            c.sc_mode = c.sc_final = "none";
            Assert.EndsWith("\nЖодного кроку не вибрано.", Scenario.Describe(c, At(700, 720), Day.AddMinutes(600)));
        }

        [Fact] public void Engine_UnknownModeChangesNothing_FinalActionsReachWindows() {
            Assert.False(Engine.ApplyMode("turbo", true)); Assert.Equal("balanced", Store.C.mode);
            Assert.True(Engine.Final("hibernate")); Assert.True(Engine.Final("sleep")); Assert.False(Engine.Final("none"));
            Assert.Equal("shutdown.exe /h\nrundll32.exe powrprof.dll,SetSuspendState 0,1,0\n", PowerLog());
        }

        [Fact] public void Countdown_CancelOrGoAhead_NeverUnder10s() {
            foreach (var b in new[] { "Скасувати", "Виконати зараз" }) {
                var got = new List<bool>();
                var cd = new CountdownForm("сон", 3); cd.Finished += got.Add; cd.Show();
                Assert.Contains(cd.Controls.OfType<Label>(), l => l.Text == "сон через 10 с");
                var btn = Find<Btn>(cd, b); btn.RaiseClick(); btn.RaiseClick();
                Assert.Equal(new[] { b != "Скасувати" }, got);
            }
        }

        [Fact] public void Store_MissingOrBrokenFileGivesDefaults_UrlReachesSchedule() {
            Store.C.url = "http://127.0.0.1:9/x.json"; Store.C.sc_queue = "1.2"; Store.Save(); Store.Load();
            Assert.Equal("1.2", Store.C.sc_queue); Assert.Equal("http://127.0.0.1:9/x.json", Schedule.Url);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Store.Dir, "config.json"), "{broken");
            Store.Load(); Assert.Equal("4.2", Store.C.sc_queue);
        }
    }
}
