using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace EvriTix.Bubble
{
    // The app: the page window, the window's states, the tray, and the messages between the
    // page and the program.
    internal class BubbleApp : ApplicationContext
    {
        readonly Prefs prefs = Prefs.Load();
        readonly BubbleForm form;
        readonly Tray tray;
        readonly PatientWatcher watcher;
        readonly Notes notes;
        readonly Fold fold;
        readonly Timer status = new Timer { Interval = 60000 };
        string nowError;
        bool? windowsMode;   // which interface the page last said it shows; null until it says
        int reopened = -1;   // windows reopened at this start (-1: not an automatic restart)
        readonly Timer keepTimer = new Timer { Interval = 30000 };
        readonly Timer aliveTimer = new Timer { Interval = 15000 };
        readonly Timer onTopTimer = new Timer { Interval = 1000 };
        readonly PcIdle pcIdle;
        bool listQueued;
        long startedAt;
        bool leaving;   // the app is closing: nothing new opens a window or asks for a restart

        // Whether the user is working in this app right now; a restart would take the window
        // from under them, so the check waits instead.
        static bool Typing()
        {
            // After two minutes with no input the user counts as away even if this app is in
            // front, so a due restart can go ahead.
            if (PcIdle.Seconds >= 120) return false;   // nobody has touched the keyboard or mouse for a while
            uint pid;
            IntPtr fw = GetForegroundWindow();
            // Only a window of this very process counts; the user typing in another program
            // doesn't hold up a restart.
            return fw != IntPtr.Zero && GetWindowThreadProcessId(fw, out pid) != 0
                && (int)pid == Process.GetCurrentProcess().Id;
        }

        // A copy started with --restart and --reopen takes over the windows; this one steps aside.
        void Restart()
        {
            if (leaving) return;
            // Windows are marked as leaving before the new copy starts, so closing them records no
            // change to the list of open windows; if the start fails the flag is put back and this
            // copy keeps running.
            AppWindow.Leaving = true;
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--restart --reopen --background") { UseShellExecute = false });
            }
            catch { AppWindow.Leaving = false; return; }
            Shutdown();
        }

        // The automatic restart's hour has come; take it at the next quiet time before then.
        void DailyCheck()
        {
            // Once Shutdown has run, the timer's late ticks must not start a second copy.
            if (leaving) return;
            string at = Keep.At;
            if (at == "") return;
            DateTime due = Keep.LastDue(at, DateTime.Now);
            if (due == DateTime.MinValue) return;
            long dueMs = Keep.Ms(due);
            // A copy that began after the due time, such as the copy this restart started, doesn't
            // restart again for the same day.
            if (startedAt >= dueMs) return;            // started since then
            // 72,000,000 ms is 20 hours; a restart more than 20 hours overdue is dropped and waits
            // for the next day's hour.
            if (Keep.Now() - dueMs > 72000000L) return; // missed: waits for tomorrow
            if (Typing()) return;
            Keep.Ending("daily", "");
            Restart();
        }

        // The one window that's allowed: comes forward if it's showing somewhere. after is the
        // window a new one opens behind.
        void OpenWindow(string path, AppWindow after)
        {
            OpenWindow(path, after, false, Rectangle.Empty);
        }

        void OpenWindow(string path, AppWindow after, bool pagePops)
        {
            OpenWindow(path, after, pagePops, Rectangle.Empty);
        }

        // from: where the tap happened on the screen; nothing blooms from a keyboard open.
        void OpenWindow(string path, AppWindow after, bool pagePops, Rectangle from)
        {
            // With no tap point and no window to open behind, the window blooms from the bubble's
            // spot on the screen.
            if (from.IsEmpty && after == null) from = form.Spot;
            // Without clinic settings there is no page to open, so the panel opens instead, where
            // the settings can be given.
            if (Origin == "") { Panel(); return; }
            // With no page asked for, the newest window comes back rather than a new one opening.
            if (path == null && after == null && AppWindow.All.Count > 0)
            {
                AppWindow.All[AppWindow.All.Count - 1].Restore();
                return;
            }
            // A window opened behind another is always new; only a plain open reuses a window
            // already on that page.
            AppWindow w = path != null && after == null ? AppWindow.Showing(path) : null;
            if (w != null) { w.ComeBack(from, path); if (!pagePops && form.Visible && form.Mode == "panel") form.SetMode("bubble"); return; }
            // The limit of 10 windows matches the message shown; the newest window comes forward
            // in place of an eleventh.
            if (AppWindow.All.Count >= 10)
            {
                tray.Note("That's 10 EvriTix windows", "Close one to open another.");
                AppWindow.All[AppWindow.All.Count - 1].Restore();
                return;
            }
            AppWindow fresh = new AppWindow(prefs, Origin, path ?? prefs.WinPath, after);
            if (from.IsEmpty) { fresh.Show(); fresh.Activate(); }
            else fresh.ShowFrom(from);
            // pagePops keeps the panel open when the page asked for that; otherwise it shrinks
            // back to the bubble.
            if (!pagePops && form.Visible && form.Mode == "panel") form.SetMode("bubble");
        }

        // What the people see opens: one app window in the one mode; the bubble in the other.
        void OpenApp()
        {
            // windowsMode stays null until the page says which interface it shows, and only an
            // explicit false means the panel mode.
            if (windowsMode == false) { Panel(); return; }
            OpenWindow(null, null);
        }

        void ListSoon()
        {
            // Many window changes at once send one list: the flag holds further calls until the
            // queued send runs, and nothing is queued before the form has a handle.
            if (listQueued || !form.IsHandleCreated) return;
            listQueued = true;
            form.BeginInvoke(new Action(delegate
            {
                listQueued = false;
                SendWindows();
            }));
        }

        void SendWindows()
        {
            ArrayList l = new ArrayList();
            foreach (AppWindow w in AppWindow.All) l.Add(w.ListItem());
            form.Post(new Dictionary<string, object> { { "type", "windows" }, { "list", l } });
        }

        static AppWindow WindowById(string id)
        {
            foreach (AppWindow w in AppWindow.All) if (w.Id == id) return w;
            return null;
        }

        // The bubble's bloom button: the last app window, brought back on the given page.
        void PopOut(string path)
        {
            // With no clinic settings, or no window yet, this falls back to opening a new window
            // on the path.
            if (Origin != "" && AppWindow.All.Count > 0)
            {
                AppWindow w = AppWindow.All[AppWindow.All.Count - 1];
                w.Go(path);
                w.Restore();
                if (form.Visible && form.Mode == "panel") form.SetMode("bubble");
            }
            else OpenWindow(path, null);
        }

        // The bubble, unfolded and opened as the panel.
        void Panel()
        {
            form.ShowBubble();
            fold.Set(false);
            form.SetMode("panel");
        }

        void SendPatient()
        {
            form.Post(PatientMsg("patient"));
            // and the same patient to the app's windows, who can't hear the bubble
            Dictionary<string, object> od = PatientMsg("odPatient");
            // ToArray gives a copy to walk, so a window that closes while being posted to can't
            // break the loop.
            foreach (AppWindow w in AppWindow.All.ToArray()) w.Post(od);
        }

        // The open chart's patient, for the page; with none, an empty one that names where
        // the watcher looks.
        Dictionary<string, object> PatientMsg(string type)
        {
            PatientInfo c = watcher.Current;
            // With no chart open, patNum and name are empty and source tells the page where the
            // watcher looks.
            Dictionary<string, object> m = c != null ? c.ToJson() : new Dictionary<string, object>
            {
                { "type", "patient" }, { "patNum", "" }, { "name", "" }, { "source", watcher.Source }
            };
            // The type is overwritten afterwards, so the same data can go out as "patient" to the
            // bubble and as "odPatient" to the windows.
            m["type"] = type;
            m["apiSeen"] = watcher.ApiSeen;
            return m;
        }

        void SendKeep()
        {
            form.Post(new Dictionary<string, object> { { "type", "keep" }, { "closes", Keep.Pending() } });
        }

        void SendUpdate()
        {
            Dictionary<string, object> st = Updater.LastState();
            // A failure of this run's Update now takes the place of the last state's error.
            Dictionary<string, object> m = new Dictionary<string, object> {
                { "type", "update" },
                { "state", st != null ? Json.Str(st, "state") : "" },
                { "error", nowError ?? (st != null ? Json.Str(st, "error") : "") }
            };
            if (st != null && st.ContainsKey("run")) m["run"] = st["run"];
            string key = Updater.ReportKey();
            if (key != "") m["key"] = key;
            form.Post(m);
        }

        // Runs the update now, through the app's scheduled update task.
        void UpdateNow()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err = null;
                try
                {
                    ProcessStartInfo si = new ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                        "/Run /TN \"" + Updater.TaskName + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using (Process p = Process.Start(si))
                    {
                        // A task that doesn't exit within 20 seconds or exits nonzero counts as
                        // refused, with the same message as an exception.
                        if (!p.WaitForExit(20000) || p.ExitCode != 0)
                            err = "this computer didn't let the app start its update (it still updates within half an hour)";
                    }
                }
                catch
                {
                    err = "this computer didn't let the app start its update (it still updates within half an hour)";
                }
                // Back on the window's thread: everything in this method touches the form.
                try { form.BeginInvoke(new Action(delegate { nowError = err; SendUpdate(); })); } catch { }
            });
        }

        // Out to the page and to every app window.
        void ToPages(Dictionary<string, object> m)
        {
            form.Post(m);
            foreach (AppWindow w in AppWindow.All.ToArray()) w.Post(m);
        }

        void OnPage(Dictionary<string, object> m)
        {
            string type = Json.Str(m, "type");
            switch (type)
            {
                case "ready":
                    // "ready" comes when the page loads or reloads, so it is sent the whole state
                    // at once: hello, patient, update, keep, fold and windows.
                    form.Post(new Dictionary<string, object> {
                        { "type", "hello" }, { "pc", Environment.MachineName }, { "version", Version.Text },
                        { "autostart", AutoStart.On }, { "listening", watcher.Listening },
                        { "onTop", prefs.OnTop }, { "apiSeen", watcher.ApiSeen }, { "eventUrl", PatientWatcher.Url },
                        { "reopened", reopened }
                    });
                    SendPatient();
                    SendUpdate();
                    SendKeep();
                    form.Post(new Dictionary<string, object> { { "type", "fold" }, { "on", fold.Folded } });
                    SendWindows();
                    break;
                case "keepCfg":
                    // A missing reopen means on; only an explicit false turns reopening off.
                    Keep.SetCfg(!m.ContainsKey("reopen") || Json.Bool(m, "reopen"), Json.Str(m, "at"),
                        m.ContainsKey("ack") ? m["ack"] as ArrayList : null);
                    break;
                case "uiMode":
                    windowsMode = Json.Bool(m, "windows");
                    break;
                case "relaunch":
                    Relaunch(Json.Bool(m, "windows"));
                    break;
                case "win":
                {
                    AppWindow w = WindowById(Json.Str(m, "id"));
                    // A window that no longer exists gets the page a fresh list in place of the
                    // action.
                    if (w == null) { SendWindows(); break; }
                    string act = Json.Str(m, "act");
                    if (act == "front") { w.ComeBack(form.PageToScreen(BubbleForm.Rect(m, "from")), null); if (!Json.Bool(m, "pop") && form.Visible && form.Mode == "panel") form.SetMode("bubble"); }
                    else if (act == "min") w.PutAway();
                    else if (act == "close") w.CloseNow();
                    break;
                }
                case "wins":
                    foreach (AppWindow w in AppWindow.All.ToArray())
                    {
                        if (Json.Str(m, "act") == "show") w.Restore(); else w.PutAway();
                    }
                    break;
                case "follow":
                {
                    string p = Json.Str(m, "path");
                    // Only a path that passes SafePath is followed, and only in a window already
                    // showing the desk.
                    AppWindow w = AppWindow.SafePath(p) ? AppWindow.Showing("/desk") : null;
                    if (w != null) w.Follow(p);
                    break;
                }
                case "hide":
                    form.ShowBubble();
                    if (form.Mode == "panel") form.SetMode("bubble");
                    break;
                case "badge": tray.SetBadge(Json.Int(m, "n", 0)); form.SetCount(Json.Int(m, "n", 0)); break;
                case "who": tray.SetWho(Json.Str(m, "name")); Keep.Who = Json.Str(m, "name"); break;
                case "paused": tray.SetPaused(Json.Bool(m, "on")); break;
                case "autostart":
                    try { AutoStart.On = Json.Bool(m, "on"); } catch { }
                    form.Post(new Dictionary<string, object> { { "type", "autostart" }, { "on", AutoStart.On } });
                    break;
                case "attention": form.ShowBubble(); break;
                case "openFull":
                    OpenWindow(Json.Str(m, "path"), null, Json.Bool(m, "pop"), form.PageToScreen(BubbleForm.Rect(m, "from")));
                    break;
                case "frostAsk":
                {
                    int[] at;
                    // The rect may have negative values; at is null when nothing usable lies
                    // behind it, and then the reply carries no rect.
                    string backdrop = form.Behind(BubbleForm.SignedRect(m, "rect"), out at);
                    Dictionary<string, object> reply = new Dictionary<string, object> {
                        { "type", "frost" }, { "id", Json.Int(m, "id", 0) }, { "src", backdrop }
                    };
                    if (at != null) reply["rect"] = at;
                    form.Post(reply);
                    break;
                }
                case "winThumbs":
                    foreach (AppWindow w in AppWindow.All.ToArray())
                    {
                        string p = w.Thumb();
                        // Windows with no thumbnail are skipped, so the page may get fewer thumbs
                        // than windows.
                        if (p != "") form.Post(new Dictionary<string, object> { { "type", "winThumb" }, { "id", w.Id }, { "src", p } });
                    }
                    break;
                case "popOut":
                    PopOut(Json.Str(m, "path"));
                    break;
                case "unfold":
                    fold.Set(false);
                    break;
                case "updateNow":
                    UpdateNow();
                    break;
                case "notes":
                    notes.Show(m.TryGetValue("notes", out object nv) ? nv as ArrayList : null);
                    break;
            }
        }

        public BubbleApp(bool background, string ask, bool updated, bool reopen)
        {
            // Keep is told of the start before startedAt is read, so DailyCheck compares against
            // this start.
            Keep.Started(updated);
            startedAt = Keep.Now();
            JumpList.SetAppId();
            // First start on this computer the window comes up when the user signs in; after
            // that the choice is the user's, here and in the page's settings.
            if (!prefs.AutostartSet)
            {
                try { AutoStart.On = true; } catch { }
                prefs.AutostartSet = true;
                prefs.Save();
            }
            form = new BubbleForm(prefs);
            // Messages from the page are handled in OnPage.
            form.PageMessage += OnPage;
            tray = new Tray();
            tray.OpenApp += OpenApp;
            tray.ShowBubble += delegate { form.ShowBubble(); };
            tray.TrayAction += delegate(string a)
            {
                form.ShowBubble();
                form.Post(new Dictionary<string, object> { { "type", "tray" }, { "action", a } });
            };
            tray.Quit += Quit;
            watcher = new PatientWatcher(form);
            watcher.Changed += delegate { SendPatient(); };
            // The notes' area: the bubble's screen while it shows, or the primary's.
            notes = new Notes(
                delegate { return form.Visible ? form.ShownArea : Screen.PrimaryScreen.WorkingArea; },
                delegate { return form.OnRight; },
                delegate { return form.Visible && form.Mode == "panel"; });
            notes.Act += delegate(string id, string act, string opt)
            {
                form.Post(new Dictionary<string, object> { { "type", "noteAct" }, { "id", id }, { "act", act }, { "opt", opt } });
            };
            form.Placed += delegate { notes.Arrange(); };
            // A window shrinking to the bubble shows the bubble.
            AppWindow.ShrinkToBubble += delegate(AppWindow w)
            {
                form.ShowBubble();
                // A tucked bubble comes out first.
                if (form.Mode == "tucked") form.SetMode("bubble");
            };
            // Fold is given a test for the bubble's own window handle.
            fold = new Fold(delegate(IntPtr h) { return h == form.Handle; });
            fold.Changed += delegate(bool on) { form.Post(new Dictionary<string, object> { { "type", "fold" }, { "on", on } }); };
            fold.Front += delegate { form.KeepOnTop(); };
            // Every second the bubble is put back on top.
            onTopTimer.Tick += delegate { form.KeepOnTop(); };
            onTopTimer.Start();
            // A summons opens the panel.
            form.Summoned += delegate { if (form.Mode != "panel") Panel(); };
            // An app window asks for another (the desk's storage list's links).
            AppWindow.NewWindow += delegate(string path, AppWindow after) { OpenWindow(path, after); };
            AppWindow.Changed += ListSoon;
            AppWindow.BubbleSpot = delegate { return form.Spot; };
            // Landing on the bubble flashes it: the person sees where the window went.
            AppWindow.Landed += delegate(AppWindow w) { form.Post(new Dictionary<string, object> { { "type", "gulp" } }); };
            // An app window wants the chart's patient the moment it opens.
            AppWindow.PatientAsked += delegate(AppWindow w) { w.Post(PatientMsg("odPatient")); };
            // The computer's own lock and the keyboard's and mouse's idle go to the pages.
            pcIdle = new PcIdle(form);
            pcIdle.Tick += delegate(int sec) { ToPages(new Dictionary<string, object> { { "type", "pcIdle" }, { "sec", sec }, { "unlock", true } }); };
            pcIdle.Locked += delegate { ToPages(new Dictionary<string, object> { { "type", "pcLocked" } }); };
            pcIdle.Unlocked += delegate { ToPages(new Dictionary<string, object> { { "type", "pcUnlocked" } }); };
            form.Show();
            form.Start();
            JumpList.Build();
            // What the start asked for opens as an app window.
            if (ask != null)
                OpenWindow(ask.Length > 7 ? ask.Substring(7) : null, null);
            // Another copy asks for something: handled here, so only one ever runs.
            SingleInstance.Listen(delegate (string what)
            {
                // Requests from another copy arrive off the window's thread and are run on it.
                form.BeginInvoke(new Action(delegate
                {
                    // In panel mode a window request opens the panel instead, through the last
                    // else.
                    bool windowsNow = what.StartsWith("window") && windowsMode != false;
                    if (windowsNow) OpenWindow(what.Length > 7 ? what.Substring(7) : null, null);
                    else if (what == "bubble") { form.ShowBubble(); if (form.Mode == "panel") form.SetMode("bubble"); }
                    else if (what == "settings") {
                        form.ShowBubble();
                        form.Post(new Dictionary<string, object> { { "type", "tray" }, { "action", "settings" } });
                    }
                    else if (what == "quit") Quit();
                    else Panel();
                }));
            });
            status.Tick += (s, e) => SendUpdate();
            status.Start();
            aliveTimer.Tick += (s, e) => Keep.Alive();
            aliveTimer.Start();
            keepTimer.Tick += (s, e) => DailyCheck();
            keepTimer.Start();
            // The browser behind the page was lost: restart, unless that has happened too often.
            // Must be on the window's own thread.
            WebEnv.BrowserGone += why =>
            {
                try { form.BeginInvoke(new Action(delegate
                {
                    if (leaving) return;
                    Keep.Ending("webview", why);
                    // Keep.TooMany stops a run of restarts after repeated browser losses; then the
                    // app just closes.
                    if (Keep.TooMany()) Shutdown();
                    else Restart();
                })); } catch { }
            };
            // Windows signing out or shutting down: note why.
            SystemEvents.SessionEnding += delegate(object s, SessionEndingEventArgs e)
            {
                // Windows closed by sign-out aren't dropped from the saved list, so they reopen
                // next time.
                AppWindow.Leaving = true;
                Keep.Ending(e.Reason == SessionEndReasons.Logoff ? "signout" : "shutdown", "");
            };
            // After an update or an automatic restart, reopen the windows the user had.
            if (updated || reopen)
            {
                if (updated) tray.Note("EvriTix updated", "The EvriTix app on this computer is now " + Version.Text + ". Nothing changed for you.");
                // reopened counts windows started here; it goes back to -1 below unless this start
                // follows an update.
                reopened = 0;
                foreach (string p in prefs.OpenPaths())
                {
                    // The same limit of 10 windows and the need for an origin hold for reopened
                    // windows.
                    if (AppWindow.All.Count >= 10 || Origin == "") break;
                    AppWindow w = new AppWindow(prefs, Origin, p, null);
                    w.Show();
                    reopened++;
                }
                // The open list is saved again so it matches what actually reopened.
                AppWindow.SaveOpen(prefs);
                if (reopen) Keep.Windows(reopened);
                // sign-in and daily restarts say nothing to the user; the panel only speaks
                // about a restart it sees in its own history
                if (!updated) reopened = -1;
            }
        }

        void Relaunch(bool windows)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    windows ? "--restart --window" : "--restart") { UseShellExecute = false });
                // The reason is noted only after the new copy has started; a failed start keeps
                // this copy running.
                Keep.Ending("mode", "");
            }
            catch { return; }
            Shutdown();
        }

        void Quit()
        {
            string at = Keep.At;
            // at is parsed as a time of day for the message; a value TimeSpan can't parse throws
            // here.
            string note = !Keep.ReopenOn ? "" :
                "\n\nIt stays closed until you open it again" +
                (at != "" ? ", sign in to Windows again, " +
                    "or the daily restart at " + DateTime.Today.Add(TimeSpan.Parse(at)).ToString("h:mm tt") + "." : " or sign in to Windows again.");
            DialogResult r = MessageBox.Show(
                "Quit EvriTix?\n\n" +
                "This closes the EvriTix windows too. Requests, chats and sticky notes won't " +
                "pop up on this computer until EvriTix starts again." + note, "EvriTix",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // The default button is No, so pressing Enter doesn't quit.
            if (r != DialogResult.Yes) return;
            Keep.Ending("quit", "");
            Shutdown();
        }

        void Shutdown()
        {
            // leaving is set first so timer ticks and browser losses that arrive while closing
            // start nothing.
            leaving = true;
            keepTimer.Stop();
            aliveTimer.Stop();
            onTopTimer.Stop();
            // Windows close before the form is disposed; ToArray copies the list, since closing
            // changes AppWindow.All.
            foreach (AppWindow w in AppWindow.All.ToArray()) w.Close();
            status.Stop();
            fold.Dispose();
            pcIdle.Dispose();
            notes.Dispose();
            watcher.Dispose();
            tray.Dispose();
            form.Dispose();
            ExitThread();
        }

        // Where the app page lives; empty until there are clinic settings to point it at.
        string Origin
        {
            get
            {
                // The page's own origin wins; otherwise only an absolute https server from prefs
                // gives a scheme, host and port.
                if (form.Origin != "") return form.Origin;
                Uri u;
                return Uri.TryCreate(prefs.Server, UriKind.Absolute, out u) && u.Scheme == "https"
                    ? u.GetLeftPart(UriPartial.Authority) : "";
            }
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    }
}
