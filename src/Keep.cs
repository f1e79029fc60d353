/*
 * Records each run of the desktop app in a JSON file under the preferences folder, and doubles as
 * a separate watcher process that starts the app again when a run ended without a quit. The app
 * calls Started when it launches, Alive to refresh its heartbeat, and Ending when it is about to
 * stop. Started turns the previous run's ending into an event, and an ending that was never
 * recorded is checked against the Application event log. Watch is run by the scheduled task that
 * InstallTask registers: it ends a frozen app, then reopens the app unless it was quit, reopening
 * is off, or too many self-closes inside twenty minutes made it give up. Report posts
 * unacknowledged events to the server and stores the reply through SetCfg, and every write to the
 * file goes through Edit's session-wide mutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    /// <summary>App keep open. A small watcher PROCESS, not a second copy of the app: it runs at
    /// sign-in and every two minutes, and if the app has closed without its person pressing Quit it
    /// opens it again. Normal operation puts nothing extra on the work computer - one
    /// two-minute scheduled task and one JSON file under %AppData%.</summary>
    internal static class Keep
    {
        public const string TaskName = "EvriTix app keep open";
        /// <summary>
        /// Self-closes within LoopMs at which reopening stops; SelfCloses counts the close being
        /// handled as one, so three recent crash, webview or unknown events plus the current one
        /// reach this limit.
        /// </summary>
        const int MaxStarts = 4;
        /// <summary>
        /// Twenty-minute window in which self-closes are counted against MaxStarts.
        /// </summary>
        const long LoopMs = 20 * 60000L;
        /// <summary>
        /// A heartbeat older than this (five minutes) is the first condition for EndFrozen; the
        /// process must also fail Process.Responding.
        /// </summary>
        public const long FrozenMs = 5 * 60000L;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so only the first call to Crashed does any work.
        /// </summary>
        static int crashing;

        static string FilePath { get { return Path.Combine(Prefs.Folder, "keep.json"); } }
        /// <summary>
        /// Unix milliseconds in UTC; every time stored in the file uses this scale.
        /// </summary>
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>Read-modify-write under a shared lock. The app and the watcher both touch this file.
        /// A stuck lock never jams sign-out: after the wait it writes anyway (recording is best effort).</summary>
        static Dictionary<string, object> Edit(Func<Dictionary<string, object>, bool> change)
        {
            // The Local\ prefix scopes the mutex to this sign-in session, so the app and its
            // watcher share it but other signed-in people do not.
            using (Mutex m = new Mutex(false, @"Local\EvriTixKeep"))
            {
                bool held = false;
                try
                {
                    // Two 5-second waits give up to ten seconds; if both time out, held stays
                    // false, the change still runs without the lock, and nothing is released. An
                    // abandoned mutex means the last holder died while holding it, and this wait
                    // now owns it.
                    try { held = m.WaitOne(5000) || m.WaitOne(5000); }
                    catch (AbandonedMutexException) { held = true; }
                    Dictionary<string, object> d = Load();
                    // The change returns false to skip writing; the caller still gets the
                    // dictionary as it stands in memory.
                    if (change(d)) Save(d);
                    return d;
                }
                finally { if (held) { try { m.ReleaseMutex(); } catch { } } }
            }
        }

        public static Dictionary<string, object> Load()
        {
            // A missing, unreadable or unparsable file gives an empty dictionary, so every reader
            // falls back to its defaults.
            try { return Json.Parse(File.ReadAllText(FilePath)); }
            catch { return new Dictionary<string, object>(); }
        }

        static void Save(Dictionary<string, object> d)
        {
            // Writing to a side file first means a reader never sees a half-written keep.json; if
            // even that write fails, the change is silently dropped.
            string tmp = FilePath + ".tmp";
            try { File.WriteAllText(tmp, Json.Write(d)); }
            catch { return; }
            // The file can be held for an instant by other programs. Retry a few times, then
            // best effort - this sits on the path of signing out, so it must never strand the person.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // File.Replace swaps the new file in over an existing one, and Move is used
                    // only when none exists yet.
                    if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                    else File.Move(tmp, FilePath);
                    return;
                }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { Thread.Sleep(200); }
                catch { break; }
            }
            // Reached after five failed attempts about 200 ms apart, or after any other error, so
            // no stale .tmp is left behind.
            try { File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// A missing key, a null or a non-numeric value all give 0, and 0 means "not set"
        /// throughout: runPid 0 is a computer that never ran the app, gaveUpAt 0 means not given
        /// up.
        /// </summary>
        static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToInt64(v); } catch { return 0; }
        }

        static ArrayList List(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns the stored list itself, so adding to it changes the dictionary; a missing or
            // wrong-typed value gives a new, detached list that callers must store back, as
            // Started does with "starts".
            if (!d.TryGetValue(k, out v) || !(v is ArrayList)) return new ArrayList();
            return (ArrayList)v;
        }

        static string Clip(string s, int n)
        {
            // Line breaks become spaces so each value stays on one line, then the text is cut to n
            // characters; null becomes "".
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        static void Add(Dictionary<string, object> d, string kind, long at, string why, long back, string who)
        {
            ArrayList events = List(d, "events");
            // The id is the time in hex plus a random value from 4096 to 65534, which is always
            // four hex digits: at = 255 gives "ff" followed by, for example, "1a2b".
            Dictionary<string, object> ev = new Dictionary<string, object> { { "id", at.ToString("x") + new Random().Next(4096, 65535).ToString("x") }, { "at", at }, { "kind", kind } };
            if (why != "") ev["why"] = Clip(why, 120);
            if (back > 0) ev["back"] = back;
            if (who != "") ev["who"] = Clip(who, 60);
            events.Add(ev);
            // A closed week: a PC that never signs in again must not keep its history forever.
            ArrayList keep = new ArrayList();
            foreach (object o in events)
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                // Entries that are not objects or are a week or more old are dropped, then only
                // the newest 40 are kept, which relies on events being appended in time order.
                if (x != null && Now() - Long(x, "at") < 7 * 24 * 3600000L) keep.Add(x);
            }
            while (keep.Count > 40) keep.RemoveAt(0);
            // Stored back explicitly because List may have returned a detached list.
            d["events"] = keep;
        }

        // ---- the app's own record --------------------------------------------------------------

        /// <summary>The bubble app has just started for the current person.</summary>
        public static void Started(bool updated)
        {
            int pid = Process.GetCurrentProcess().Id;
            long now = Now();
            Edit(d =>
            {
                long oldPid = Long(d, "runPid");
                long oldStart = Long(d, "runStart");
                string ended = Json.Str(d, "endKind");
                string why = Json.Str(d, "endWhy");
                // The previous run is written up only if there was one, it was a different
                // process, this start is not an update restart, and it did not end with kind
                // "mode".
                if (oldPid > 0 && oldPid != pid && !updated && ended != "mode")
                {
                    long endAt = Long(d, "endAt");
                    // No ending was recorded, so the run vanished: it is dated at its last
                    // heartbeat (or its start) and becomes a crash only if the event log has a
                    // matching entry since it started.
                    if (ended == "")
                    {
                        ended = "unknown";
                        endAt = Math.Max(oldStart, Long(d, "aliveAt"));
                        string clue = Clue(oldStart);
                        if (clue != "") { ended = "crash"; why = clue; }
                    }
                    if (endAt <= 0) endAt = now;
                    // back = now marks when the app came back; Windows later finds this event by
                    // matching back against runStart.
                    Add(d, ended, endAt, why, now, Json.Str(d, "endWho"));
                }
                // Resets the run state for this process; clearing gaveUpAt lets Watch reopen the
                // app again after a fresh start.
                d["runPid"] = pid; d["runStart"] = now; d["aliveAt"] = now;
                d["endKind"] = ""; d["endWhy"] = ""; d["endAt"] = 0L; d["endWho"] = "";
                d["gaveUpAt"] = 0L;
                ArrayList starts = List(d, "starts");
                starts.Add(now);
                while (starts.Count > 10) starts.RemoveAt(0);
                d["starts"] = starts;
                return true;
            });
        }

        public static void Alive()
        {
            // Heartbeat that EndFrozen compares against FrozenMs.
            Edit(d => { d["aliveAt"] = Now(); return true; });
        }

        /// <summary>How this run ended. A crash or a closed web view must not be overwritten by the
        /// tidying that follows it.</summary>
        public static void Ending(string kind, string why)
        {
            Edit(d =>
            {
                string cur = Json.Str(d, "endKind");
                // Precedence: crash and webview are final, signout and shutdown give way only to a
                // crash, and any other kind is overwritten. Ending("crash") followed by
                // Ending("quit") keeps crash.
                if (cur == "crash" || cur == "webview") return false;
                if ((cur == "signout" || cur == "shutdown") && kind != "crash") return false;
                d["endKind"] = kind; d["endWhy"] = Clip(why, 120);
                d["endAt"] = Now(); d["endWho"] = Keep.Who;
                return true;
            });
        }

        public static void Windows(int n)
        {
            Edit(d =>
            {
                long runStart = Long(d, "runStart");
                foreach (object o in List(d, "events"))
                {
                    Dictionary<string, object> x = o as Dictionary<string, object>;
                    // Only the close recorded when this run started has back equal to runStart, so
                    // the window count lands on that event.
                    if (x != null && Long(x, "back") == runStart) x["windows"] = n;
                }
                return true;
            });
        }

        /// <summary>Closes this computer remembers but has not yet shown the office's report.</summary>
        public static ArrayList Pending()
        {
            // Reads without the mutex; an event counts as pending until its id appears in "acked".
            Dictionary<string, object> d = Load();
            HashSet<string> acked = new HashSet<string>();
            foreach (object o in List(d, "acked")) acked.Add(Convert.ToString(o));
            ArrayList outp = new ArrayList();
            foreach (object o in List(d, "events"))
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                if (x != null && !acked.Contains(Json.Str(x, "id"))) outp.Add(x);
            }
            return outp;
        }

        /// <summary>The office's setting, as this computer is carrying it.</summary>
        public static void SetCfg(bool reopen, string at, ArrayList ack)
        {
            Edit(d =>
            {
                // Compares the raw time before validation, so a change to an invalid value still
                // counts as a change and is stored as "".
                bool changed = !d.ContainsKey("reopen") || Json.Bool(d, "reopen") != reopen || Json.Str(d, "at") != at;
                d["reopen"] = reopen;
                d["at"] = ValidAt(at) ? at : "";
                if (ack != null && ack.Count > 0)
                {
                    // New acks are merged, then only ids still present in events are kept, once
                    // each, so the acked list never grows past the events it refers to.
                    ArrayList prev = List(d, "acked");
                    foreach (object o in ack) prev.Add(Convert.ToString(o));
                    HashSet<string> keep = new HashSet<string>();
                    foreach (object o in List(d, "events"))
                    {
                        Dictionary<string, object> x = o as Dictionary<string, object>;
                        if (x != null) keep.Add(Json.Str(x, "id"));
                    }
                    ArrayList outp = new ArrayList();
                    foreach (object o in prev) if (keep.Contains(Convert.ToString(o)) && !outp.Contains(o)) outp.Add(o);
                    d["acked"] = outp;
                    changed = true;
                }
                return changed;
            });
        }

        public static string At { get { string s = Json.Str(Load(), "at"); return ValidAt(s) ? s : ""; } }
        /// <summary>
        /// Reopening is on by default until the office has sent a setting.
        /// </summary>
        public static bool ReopenOn { get { Dictionary<string, object> d = Load(); return !d.ContainsKey("reopen") || Json.Bool(d, "reopen"); } }

        static bool ValidAt(string a)
        {
            int h, m;
            // Accepts exactly two-digit "HH:MM" in 24-hour form: "07:30" passes, "7:30" fails on
            // length and "24:00" on range.
            return a != null && a.Length == 5 && a[2] == ':' && int.TryParse(a.Substring(0, 2), out h) && int.TryParse(a.Substring(3), out m) && h >= 0 && h < 24 && m >= 0 && m < 60;
        }

        public static DateTime LastDue(string at, DateTime now)
        {
            if (!ValidAt(at)) return DateTime.MinValue;
            // Today at the given time; if that is still ahead, yesterday's is the last one due.
            // With at "07:30", now 06:00 gives yesterday 07:30 and now 08:00 gives today 07:30.
            DateTime today = now.Date.AddHours(int.Parse(at.Substring(0, 2))).AddMinutes(int.Parse(at.Substring(3)));
            return today <= now ? today : today.AddDays(-1);
        }

        /// <summary>
        /// The DateTimeOffset constructor applies the local offset, so a local time such as an
        /// explorer start time lines up with Now().
        /// </summary>
        public static long Ms(DateTime local) { return new DateTimeOffset(local).ToUnixTimeMilliseconds(); }

        static int SelfCloses(Dictionary<string, object> d, long now, bool pending)
        {
            // pending adds one for a close being handled now and not yet in the events list.
            int n = pending ? 1 : 0;
            foreach (object o in List(d, "events"))
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                if (x == null) continue;
                string kind = Json.Str(x, "kind");
                // Only closes the app did not choose are counted, and only inside the
                // twenty-minute window: crashes 5 and 12 minutes ago plus a pending one make 3 and
                // still reopen; a third recent crash makes 4 and gives up.
                if ((kind == "crash" || kind == "webview" || kind == "unknown") && now - Long(x, "at") < LoopMs) n++;
            }
            return n;
        }

        public static bool TooMany()
        {
            Dictionary<string, object> d = Load();
            if (SelfCloses(d, Now(), true) < MaxStarts) return false;
            GaveUp();
            return true;
        }

        /// <summary>The app crashed. Say so, reopen once if trusted, and end - the operating system must
        /// not show its own error message.</summary>
        public static void Crashed(Exception e)
        {
            // A second crash report while the first is being handled returns at once and leaves
            // exiting to the first.
            if (Interlocked.Exchange(ref crashing, 1) == 1) return;
            try
            {
                AppWindow.Leaving = true;
                // The crash is recorded before the limit is checked, but it becomes an event only
                // at the next Started, which is why SelfCloses is told one is pending.
                Ending("crash", Describe(e));
                Dictionary<string, object> d = Load();
                if (ReopenOn)
                {
                    if (SelfCloses(d, Now(), true) >= MaxStarts) GaveUp();
                    else
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--restart --reopen");
                        psi.UseShellExecute = false;
                        Process.Start(psi);
                    }
                }
            }
            catch { }
            // Reached on every path, including a failure above, with exit code 1.
            Environment.Exit(1);
        }

        public static string Describe(Exception e)
        {
            if (e == null) return "An error";
            // Takes the innermost exception and its top stack frame: an InvalidOperationException
            // thrown in Foo.Bar gives "InvalidOperationException in Foo.Bar".
            Exception b = e.GetBaseException() ?? e;
            string place = "";
            try
            {
                StackFrame f = new StackTrace(b, false).GetFrame(0);
                System.Reflection.MethodBase m = f != null ? f.GetMethod() : null;
                if (m != null) place = " in " + (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
            }
            catch { }
            return b.GetType().Name + place;
        }

        /// <summary>What Windows recorded when it ended us. Best effort: the Application log holds
        /// what .NET and Windows write about their own failures, and only a short clue is taken.</summary>
        static string Clue(long sinceMs)
        {
            try
            {
                // No run start means no window to search, so no clue.
                if (sinceMs <= 0) return "";
                DateTime since = DateTimeOffset.FromUnixTimeMilliseconds(sinceMs).LocalDateTime;
                using (EventLog log = new EventLog("Application"))
                {
                    EventLogEntryCollection entries = log.Entries;
                    // Entries run oldest first, so the loop walks back from the newest, stops at
                    // the first entry older than the run's start, and looks at no more than 3000.
                    for (int i = entries.Count - 1, seen = 0; i >= 0 && seen < 3000; i--, seen++)
                    {
                        EventLogEntry e = entries[i];
                        if (e.TimeGenerated < since) break;
                        string msg = e.Message ?? "";
                        // Only entries that name the app's executable are considered.
                        if (msg.IndexOf("EvriTix.exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (e.Source == ".NET Runtime")
                        {
                            // The exception class (qualified - trim to the short name) and the
                            // method that threw it.
                            string c = Between(msg, "Exception Info:", "\n").Trim();
                            int dot = c.LastIndexOf('.');
                            // "System.IO.IOException" becomes "IOException"; a first frame "   at
                            // A.B.C.D(" is cut to "C.D", giving "IOException in C.D".
                            if (dot >= 0) c = c.Substring(dot + 1);
                            string w = Between(msg, "   at ", "(").Trim();
                            string[] parts = w.Split('.');
                            if (parts.Length >= 2) w = parts[parts.Length - 2] + "." + parts[parts.Length - 1];
                            return Clip(c != "" ? c + (w != "" ? " in " + w : "") : "A .NET error", 120);
                        }
                        if (e.Source == "Application Error")
                        {
                            string mod = Between(msg, "Faulting module name:", ",").Trim();
                            // Application Error entries give the faulting module name when one is
                            // present.
                            return Clip(mod != "" ? "Windows part " + mod + " failed" : "Windows ended it after an error", 120);
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        static string Between(string s, string a, string b)
        {
            int i = s.IndexOf(a, StringComparison.Ordinal);
            if (i < 0) return "";
            i += a.Length;
            int j = s.IndexOf(b, i, StringComparison.Ordinal);
            // Text after the first a up to the next b, the rest of the string when b is absent, or
            // "" when a is absent.
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

        // ---- the watcher -----------------------------------------------------------------------

        /// <summary>The regular check. Any reason to stay quiet returns 0 without a sound.</summary>
        public static int Watch()
        {
            try
            {
                Mutex m;
                // The app's own mutex exists, so it is running in this session; the watcher
                // carries on only if EndFrozen found it frozen and ended it.
                if (Mutex.TryOpenExisting("Local\\EvriTixApp", out m))
                {
                    m.Dispose();
                    if (!EndFrozen()) return 0;
                }
                // Stays away while setup or update processes are running.
                if (Process.GetProcessesByName("EvriTix-App-Setup").Length > 0 || Process.GetProcessesByName("EvriTix-Update").Length > 0) return 0;

                Dictionary<string, object> d = Load();
                if (Long(d, "runPid") == 0) return 0;      // this computer has never run the app
                if (d.ContainsKey("reopen") && !Json.Bool(d, "reopen")) return 0;
                if (Long(d, "gaveUpAt") > 0) return 0;
                long now = Now();
                long signed = SignedInAt();
                // Nothing is started in the first 90 seconds after explorer started in this
                // session.
                if (signed > 0 && now - signed < 90000) return 0;   // let the sign-in settle itself

                string endKind = Json.Str(d, "endKind");
                if (endKind == "quit")
                {
                    long endAt = Long(d, "endAt");
                    DateTime last = LastDue(Json.Str(d, "at"), DateTime.Now);
                    // After a quit at 18:00 with at "07:30", the next morning's 07:30 is later
                    // than endAt, so from then the app is opened again; a sign-in after the quit
                    // does the same.
                    bool pastDaily = last != DateTime.MinValue && Ms(last) > endAt;
                    // After a quit, stay quiet unless the daily time has passed or someone signed in since.
                    if (!pastDaily && (signed <= 0 || signed <= endAt)) return 0;
                }
                bool repairable = endKind == "" || endKind == "crash" || endKind == "webview";
                // The limit applies only to endings that were not deliberate; sign-out, shutdown
                // and other kinds skip it.
                if (repairable && SelfCloses(d, now, true) >= MaxStarts) { GaveUp(); return 0; }

                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--background --reopen");
                psi.UseShellExecute = true;
                Process.Start(psi);
                // Returns 0 once the start is requested; only an exception anywhere above gives 1.
                return 0;
            }
            catch { return 1; }
        }

        /// <summary>The app stopped answering but is still running. End it, recorded as a crash the
        /// office will see. False when it is not frozen or it is not in this session running this
        /// same program.</summary>
        static bool EndFrozen()
        {
            Dictionary<string, object> d = Load();
            long pid = Long(d, "runPid");
            long alive = Long(d, "aliveAt");
            long now = Now();
            // Both signs are needed: the heartbeat must be more than five minutes old, and the
            // process must also fail the responding check below.
            if (pid <= 0 || alive <= 0 || now - alive < FrozenMs) return false;
            Process p;
            try { p = Process.GetProcessById((int)pid); }
            catch { return false; }
            using (p)
            {
                Process me;
                try
                {
                    me = Process.GetCurrentProcess();
                    // Same session and same executable path guard against the stored id now
                    // belonging to another program or person.
                    if (p.SessionId != me.SessionId || !string.Equals(p.MainModule.FileName, me.MainModule.FileName, StringComparison.OrdinalIgnoreCase)) return false;
                    p.Refresh();
                    if (p.Responding) return false;
                }
                catch { return false; }
                // Only this run of the app is recorded as crashed.
                Edit(x =>
                {
                    // Marks the crash only if no newer run has taken over the file since it was
                    // read; the end time is the last heartbeat.
                    if (Long(x, "runPid") != pid) return false;
                    x["endKind"] = "crash"; x["endWhy"] = "It stopped answering"; x["endAt"] = alive; x["endWho"] = "";
                    return true;
                });
                try
                {
                    p.Kill();
                    // Waits up to ten seconds for the kill; if the kill throws, false is returned
                    // even though the crash is already recorded.
                    p.WaitForExit(10000);
                }
                catch { return false; }
            }
            return true;
        }

        static long SignedInAt()
        {
            try
            {
                int session = Process.GetCurrentProcess().SessionId;
                // The earliest explorer start in this session stands for the sign-in time; 0 when
                // there is none.
                DateTime earliest = DateTime.MaxValue;
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    try { if (p.SessionId == session && p.StartTime < earliest) earliest = p.StartTime; }
                    catch { }
                }
                return earliest == DateTime.MaxValue ? 0 : Ms(earliest);
            }
            catch { return 0; }
        }

        static void GaveUp()
        {
            long now = Now();
            Edit(x =>
            {
                // Only the first give-up is recorded; gaveUpAt then keeps Watch quiet until
                // Started clears it.
                if (Long(x, "gaveUpAt") > 0) return false;
                x["gaveUpAt"] = now;
                Add(x, "gaveup", now, "", 0, "");
                return true;
            });
            // Reports at once so the office sees the give-up without waiting for another run.
            Report();
        }

        // ---- reporting to the office -----------------------------------------------------------

        /// <summary>Tell the office about anything unshown. Best effort - no support address, wrong
        /// key, or no connection leaves what is waiting waiting.</summary>
        public static void Report()
        {
            try
            {
                Uri server;
                // Only an absolute https address is used; the request goes to its scheme, host and
                // port plus a fixed path.
                if (!Uri.TryCreate(Prefs.Load().Server, UriKind.Absolute, out server) || server.Scheme != "https") return;
                string key = Updater.ReportKey();
                ArrayList pending = Pending();
                if (key == "" || pending.Count == 0) return;
                // Sets the allowed TLS versions for the whole process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                string body = Json.Write(new Dictionary<string, object> { { "pc", Environment.MachineName }, { "key", key }, { "closes", pending } });
                string text;
                using (WebClient c = new WebClient())
                {
                    c.Headers[HttpRequestHeader.ContentType] = "application/json";
                    c.Headers[HttpRequestHeader.UserAgent] = "EvriTix app " + Version.Text;
                    text = c.UploadString(server.GetLeftPart(UriPartial.Authority) + "/api/bubble/keep-report", body);
                }
                Dictionary<string, object> r = Json.Parse(text);
                object ko;
                Dictionary<string, object> keep = r.ContainsKey("keep") ? r["keep"] as Dictionary<string, object> : null;
                // A missing "reopen" in the reply means on; acked ids arrive only with a
                // successful reply, so after any failure the same events are sent again next time.
                if (keep != null) SetCfg(!keep.ContainsKey("reopen") || Json.Bool(keep, "reopen"), Json.Str(keep, "at"), r.TryGetValue("ack", out ko) ? ko as ArrayList : null);
            }
            catch { }
        }

        // ---- the scheduled task ----------------------------------------------------------------

        public static int InstallTask()
        {
            // A unique file name in the temp folder, deleted in finally whatever happens.
            string xml = Path.Combine(Path.GetTempPath(), "evritix-keep-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                string exe = Application.ExecutablePath;
                // The repeating trigger starts at midnight today and repeats every two minutes
                // with no end.
                string start = DateTime.Today.ToString("yyyy-MM-dd") + "T00:00:00";
                string task = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                    + "<Task version=\"1.3\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                    + "  <RegistrationInfo><Description>Opens the EvriTix app again for each person signed in, if it closed without them pressing Quit (EvriTix 4.5.0).</Description></RegistrationInfo>\r\n"
                    + "  <Triggers>\r\n    <LogonTrigger><Enabled>true</Enabled><Delay>PT2M</Delay></LogonTrigger>\r\n"
                    + "    <SessionStateChangeTrigger><Enabled>true</Enabled><StateChange>SessionUnlock</StateChange><Delay>PT10S</Delay></SessionStateChangeTrigger>\r\n"
                    + "    <TimeTrigger><Enabled>true</Enabled><StartBoundary>" + start + "</StartBoundary><Repetition><Interval>PT2M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition></TimeTrigger>\r\n  </Triggers>\r\n"
                    + "  <Principals><Principal id=\"Users\"><GroupId>S-1-5-32-545</GroupId><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n"
                    + "  <Settings>\r\n"
                    + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n"
                    + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n"
                    + "    <AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable>\r\n"
                    + "    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n"
                    + "    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>true</Hidden>\r\n"
                    + "    <ExecutionTimeLimit>PT2M</ExecutionTimeLimit><Priority>7</Priority>\r\n  </Settings>\r\n"
                    + "  <Actions Context=\"Users\"><Exec><Command>" + SecurityElement.Escape(exe) + "</Command><Arguments>--watch</Arguments></Exec></Actions>\r\n</Task>\r\n";
                // Written as UTF-16 to match the XML declaration; the executable path is escaped
                // for XML.
                File.WriteAllText(xml, task, Encoding.Unicode);
                // /F replaces any existing task of the same name; the result is schtasks' exit
                // code, or 1 if anything threw.
                return Schtasks("/Create /F /TN \"" + TaskName + "\" /XML \"" + xml + "\"");
            }
            catch { return 1; }
            finally { try { File.Delete(xml); } catch { } }
        }

        /// <summary>Quietly makes sure the task exists.</summary>
        public static void EnsureTask()
        {
            // Any non-zero query result, including a failed query, leads to a fresh install.
            try { if (Schtasks("/Query /TN \"" + TaskName + "\"") != 0) InstallTask(); }
            catch { }
        }

        static int Schtasks(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Both streams are read to the end before waiting; a run longer than 30 seconds
                // returns 1.
                p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                if (!p.WaitForExit(30000)) return 1;
                return p.ExitCode;
            }
        }

        /// <summary>Who is signed in, for the record's "who".</summary>
        public static string Who = "";
    }
}
