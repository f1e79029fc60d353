/*
 * Tests read and write keep.json to check how the app handles the end of a previous run. They
 * cover what the page is told about that end, the daily restart, giving up after repeated browser
 * losses, and whether --watch reopens the app. Prepare writes keep.json before a start. Run
 * launches the built assembly under mono with its own home. Copies finds every process carrying
 * that home in its environment. AfterEnd polls keep.json until a new copy has marked an end event
 * with "back". Tests that spawn processes kill every copy of their home in finally, so none
 * outlives the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace EvriTix.Bubble
{
    // How each run ended and what follows from it, through BubbleApp in-process where nothing new
    // starts; where the program starts itself again (Application.ExecutablePath would be the test
    // host here), through the real EvriTix.exe run with its own settings folder and pipe.
    public class KeepTests
    {
        /// <summary>
        /// Makes sure Prefs.Folder exists, then replaces keep.json wholesale with the given
        /// dictionary.
        /// </summary>
        static void Prepare(Dictionary<string, object> keep)
        {
            Directory.CreateDirectory(Prefs.Folder);
            File.WriteAllText(Path.Combine(Prefs.Folder, "keep.json"), Json.Write(keep));
        }

        /// <summary>
        /// A 24-hour time with leading zeros; 7:05 pm gives "19:05".
        /// </summary>
        static string Minute(DateTime t) { return t.ToString("HH:mm"); }

        // EvriTix.exe started with args, its settings folder and single-instance pipe those of home.
        static Process Run(string home, string args)
        {
            // Standard input is redirected so a test can feed page messages, written as "<view>
            // <json>".
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + typeof(BubbleApp).Assembly.Location + "\" " + args)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            si.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            si.EnvironmentVariables["TMPDIR"] = home;
            Process p = Process.Start(si);
            // Output is read and thrown away so the child never stalls on a full pipe.
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
            return p;
        }

        // The processes running with home's settings: the copies a run started, however it did.
        static List<int> Copies(string home)
        {
            List<int> found = new List<int>();
            // Linux only: each numeric folder under /proc is a process.
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                // environ holds NUL-separated KEY=VALUE entries and is matched on an exact entry;
                // processes that vanish mid-scan or can't be read are skipped.
                try { if (int.TryParse(Path.GetFileName(d), out pid) && File.ReadAllText(d + "/environ").Split('\0').Contains("XDG_CONFIG_HOME=" + home)) found.Add(pid); }
                catch { }
            }
            return found;
        }

        /// <summary>
        /// cmdline ends in a NUL, so the result ends in a space, which is why the expected argument
        /// strings end with one.
        /// </summary>
        static string Args(object pid) { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); }

        /// <summary>
        /// Processes that have already exited make Kill throw, and that is ignored.
        /// </summary>
        static void End(List<int> pids) { foreach (int p in pids) try { Process.GetProcessById(p).Kill(); } catch { } }

        // A new copy has recorded its start after an end of kind: that event.
        static Dictionary<string, object> AfterEnd(string kind, int seconds)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
            {
                object events;
                // No events yet: the loop's step still sleeps before the next look.
                if (!Keep.Load().TryGetValue("events", out events)) continue;
                Dictionary<string, object> e = ((ArrayList)events).Cast<Dictionary<string, object>>().LastOrDefault(x => Json.Str(x, "kind") == kind);
                // An event of the right kind without "back" is not enough; the new copy must have
                // recorded its start in it.
                if (e != null && e.ContainsKey("back")) return e;
            }
            throw new TimeoutException("no new copy after a " + kind + " end");
        }

        [Fact]
        public void AnUnknownEndIsShownWithItsTimeUntilTheOfficeAcksIt()
        {
            using (Server s = new Server())
            {
                App.NewHome();
                App.Settle(s.Url);
                // The last sign of life was 30 s ago, and the run had started a minute before
                // that.
                long alive = Keep.Now() - 30000;
                Prepare(new Dictionary<string, object> { { "runPid", 999999 }, { "runStart", alive - 60000 }, { "aliveAt", alive } });
                using (App app = new App())
                {
                    int m = App.Mark();
                    app.Ready();
                    // The mark comes before Ready, so the keep line printed while the page loads
                    // is found.
                    string keep = App.Wait(app.View, m, "\"type\":\"keep\"");
                    // Printed lines are "<view> <json>", so the text after the first space is
                    // parsed and the first close is taken.
                    Dictionary<string, object> c = (Dictionary<string, object>)((ArrayList)Json.Parse(keep.Substring(keep.IndexOf(' ')))["closes"])[0];
                    Assert.Equal("unknown", Json.Str(c, "kind"));
                    Assert.Equal(alive, Convert.ToInt64(c["at"]));
                    // back is the current run's runStart.
                    Assert.Equal(Keep.Load()["runStart"], c["back"]);

                    // The close is acknowledged by its id; no answer is awaited.
                    app.Say("{\"type\":\"keepCfg\",\"reopen\":true,\"at\":\"7:30\",\"ack\":[\"" + Json.Str(c, "id") + "\"]}");
                    // A second ready brings back the page state, now with no closes left.
                    Assert.Contains("\"closes\":[]", app.Say("{\"type\":\"ready\"}", "\"type\":\"keep\""));
                    Assert.Equal("", Json.Str(Keep.Load(), "at"));
                }
            }
        }

        [Fact]
        public void ACrashIsRecordedAndTheAppReopensOnce()
        {
            // A plain variable, not using, so finally can kill the copies before the server stops.
            Server s = new Server();
            string home = App.NewHome();
            App.Settle(s.Url);
            try
            {
                Process p = Run(home, "");
                // A message from the server's page that throws.
                p.StandardInput.WriteLine("1 {\"type\":\"clip\",\"rect\":[\"word\",0,10,10,0]}");
                // This waits for the reopened copy, which records "back" on the crash event.
                Dictionary<string, object> crash = AfterEnd("crash", 30);
                Assert.Contains("FormatException", Json.Str(crash, "why"));
                Assert.True(p.WaitForExit(5000));
                Assert.Equal(1, p.ExitCode);
                // runPid now belongs to the copy started after the crash.
                Assert.EndsWith("EvriTix.exe --restart --reopen ", Args(Keep.Load()["runPid"]));
            }
            finally { End(Copies(home)); s.Dispose(); }
        }

        [Fact]
        public void TheDailyRestartComesOnceTheHourHasPassed()
        {
            string home = App.NewHome();
            App.Settle("");
            // The next whole minute at least ten seconds away; the app checks every 30 s.
            DateTime due = DateTime.Now.AddSeconds(70);
            Prepare(new Dictionary<string, object> { { "at", Minute(due) } });
            try
            {
                Process p = Run(home, "");
                // 110 s covers up to 70 s until the due minute plus a 30 s check interval. For
                // example, at 10:00:50 the due minute is 10:02, and the check may come as late as
                // about 10:02:30.
                Dictionary<string, object> daily = AfterEnd("daily", 110);
                // The recorded time may not be before the due minute; the seconds are cut off,
                // matching Minute.
                Assert.True(Convert.ToInt64(daily["at"]) >= Keep.Ms(due.Date.AddHours(due.Hour).AddMinutes(due.Minute)));
                Assert.True(p.WaitForExit(5000));
                // Unlike the crash restart, this one also passes --background.
                Assert.EndsWith("EvriTix.exe --restart --reopen --background ", Args(Keep.Load()["runPid"]));
            }
            finally { End(Copies(home)); }
        }

        [Fact]
        public void TheDailyRestartWaitsAfterAStartSinceTheHourOrWhenTooLate()
        {
            App.NewHome();
            App.Settle("");
            // The hour falls two minutes before this start.
            Prepare(new Dictionary<string, object> { { "at", Minute(DateTime.Now.AddMinutes(-2)) } });
            using (App app = new App())
            {
                // This copy started after the hour: not again the same day.
                app.Do(() => App.Call(app.Ctx, "DailyCheck"));
                // An empty endKind means no restart was recorded.
                Assert.Equal("", Json.Str(Keep.Load(), "endKind"));
                // A copy running since before an hour 21 hours ago: too late, tomorrow's then.
                Keep.SetCfg(true, Minute(DateTime.Now.AddHours(-21)), null);
                // startedAt is pushed back 22 h, so the run began before an hour that passed 21 h
                // ago.
                typeof(BubbleApp).GetField("startedAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app.Ctx, Keep.Now() - 22 * 3600000L);
                app.Do(() => App.Call(app.Ctx, "DailyCheck"));
                Assert.Equal("", Json.Str(Keep.Load(), "endKind"));
            }
        }

        [Fact]
        public void TheFourthLostBrowserIn20MinutesGivesUpAndTellsTheOffice()
        {
            using (Server s = new Server())
            {
                App.NewHome();
                App.Settle(s.Url);
                // A 64-character report-key.txt is put in Updater.StatusDir before the start.
                Directory.CreateDirectory(Updater.StatusDir);
                File.WriteAllText(Path.Combine(Updater.StatusDir, "report-key.txt"), new string('b', 64));
                long now = Keep.Now();
                ArrayList closes = new ArrayList();
                // Three earlier ends, one, two and three minutes ago, all within the 20 minutes.
                foreach (string kind in new[] { "crash", "webview", "unknown" })
                    closes.Add(new Dictionary<string, object> { { "id", kind }, { "at", now - 60000 * (closes.Count + 1) }, { "kind", kind } });
                Prepare(new Dictionary<string, object> { { "events", closes } });
                using (App app = new App())
                {
                    app.Ready();
                    // This browser loss is the fourth.
                    CoreWebView2.BrowserExits();
                    // Polls for up to 15 s until the server has received a keep-report.
                    for (DateTime end = DateTime.UtcNow.AddSeconds(15); s.Received("keep-report").Count == 0 && DateTime.UtcNow < end; ) Thread.Sleep(100);
                    Assert.True(Convert.ToInt64(Keep.Load()["gaveUpAt"]) > 0);
                    // Exactly one report must arrive, and its body must carry the gaveup kind.
                    Assert.Contains("\"kind\":\"gaveup\"", Json.Write(s.Received("keep-report").Single()["body"]));
                }
                // Deletes StatusDir's parent folder, so later tests start without it.
                Directory.Delete(Path.GetDirectoryName(Updater.StatusDir), true);
            }
        }

        [Fact]
        public void TheWatcherReopensAfterAnEndWithoutAQuitOnly()
        {
            string home = App.NewHome();
            App.Settle("");
            long now = Keep.Now();
            DateTime hour = DateTime.Now.AddHours(-1);
            // keep.json as a run left it, and whether the watcher opens the app again.
            var cases = new[]
            {
                Tuple.Create("{\"endKind\":\"\"}", true),
                Tuple.Create("{\"endKind\":\"quit\",\"endAt\":" + now + ",\"at\":\"" + Minute(hour) + "\"}", false),
                Tuple.Create("{\"endKind\":\"quit\",\"endAt\":" + (now - 2 * 3600000L) + ",\"at\":\"" + Minute(hour) + "\"}", true),
                Tuple.Create("{\"endKind\":\"crash\",\"gaveUpAt\":" + now + "}", false),
                Tuple.Create("{\"endKind\":\"crash\",\"reopen\":false}", false),
            };
            // A quit with endAt now stays closed. A quit two hours ago, before the hour one hour
            // ago, is reopened.
            foreach (var c in cases)
            {
                Dictionary<string, object> keep = Json.Parse(c.Item1);
                // A pid assumed not to belong to a running copy.
                keep["runPid"] = 999999;
                Prepare(keep);
                // The watcher must finish within 30 s; the copies are counted only after that.
                using (Process w = Run(home, "--watch")) Assert.True(w.WaitForExit(30000));
                List<int> started = Copies(home);
                // The arguments are read before End kills the copy.
                string args = started.Count == 1 ? Args(started[0]) : "";
                End(started);
                // The keep.json text is the assertion message, naming the failing case.
                Assert.True(c.Item2 == (started.Count == 1), c.Item1);
                if (c.Item2) Assert.EndsWith("EvriTix.exe --background --reopen ", args);
            }
        }
    }
}
