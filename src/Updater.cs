using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace EvriTix.Bubble {
    // Runs quietly beside the app: it asks the EvriTix server what the newest app version is, downloads that signed
    // installer from the server when there is one, checks its SHA-256 and installs it silently. A scheduled task running as
    // SYSTEM posts a check every two minutes (`--ping`). The installer can't replace EvriTix.exe while it runs, so the open
    // windows are closed first and the app is started again afterwards in every session it was open in.
    internal static class Updater {
        public const string TaskName = "EvriTix app updates";
        public const string PingTask = "EvriTix app update check";
        const string RunAce = "(A;;GRGX;;;AU)";

        static Dictionary<string, object> run;
        static string via = "";
        static string server = "";

        /// <summary>
        /// Gives signed-in users the right to read and run the updates task, so the task can be
        /// started from outside SYSTEM. Returns 0 when the entry is present or was added, and 1 on
        /// any failure.
        /// </summary>
        static int AllowUpdateNow() {
            try {
                // The Task Scheduler is reached through late-bound COM, so a missing task or a
                // refused change surfaces as an exception and becomes exit code 1.
                object svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); Call(svc, "Connect");
                object folder = Call(svc, "GetFolder", "\\"); object task = Call(folder, "GetTask", TaskName);
                string sddl = (string)Call(task, "GetSecurityDescriptor", 4);
                // The task already carries this entry, so the descriptor is left as it is and the
                // call still counts as done.
                if (sddl.Contains(RunAce)) return 0;
                var sacl = sddl.IndexOf("S:", StringComparison.Ordinal);
                // The new entry goes in before any "S:" part, so it lands in the access list
                // rather than after the audit list. With no "S:", it is appended at the end. For
                // example, "O:BAD:(A;;FA;;;SY)S:(AU;;;;;WD)" gets it inserted just before "S:".
                Call(task, "SetSecurityDescriptor", sacl < 0 ? sddl + RunAce : sddl.Insert(sacl, RunAce), 0);
                return 0;
            } catch { return 1; }
        }
        static object Call(object o, string name, params object[] args) {
            return o.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, o, args);
        }

        static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriTix App"); } }
        public static string StatusDir { get { return Path.Combine(Root, "status"); } }
        static string StateFile { get { return Path.Combine(StatusDir, "update.json"); } }
        static string Updates { get { return Path.Combine(Root, "updates"); } }
        static string Relaunch { get { return Path.Combine(Updates, "relaunch.txt"); } }
        static string Setup { get { return Path.Combine(Updates, "EvriTix-App-Setup.exe"); } }
        static string SetupLog { get { return Path.Combine(Updates, "setup.log"); } }
        static string KeyFile { get { return Path.Combine(StatusDir, "report-key.txt"); } }
        static string Helper { get { return Path.Combine(Updates, "EvriTix-Update.exe"); } }
        static string PingSeen { get { return Path.Combine(StatusDir, "update-now-seen.txt"); } }
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(IntPtr tok, uint access, IntPtr attrs, int level, int type, out IntPtr dup);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO {
            public int cb; public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr token, string app, string cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags,
                                               IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        public static int Run() {
            try { return RunChecked(); }
            catch (Exception e) {
                try { State("error", "", "The updater stopped: " + e.GetType().Name + ": " + e.Message); } catch { }
                return 1;
            }
        }
        static int RunChecked() {
            var args = Environment.GetCommandLineArgs();
            if (args.Contains("--relaunch")) { RelaunchAll(); return 0; }

            if (args.Contains("--allow-update-now")) { EnsureKey(); return AllowUpdateNow(); }

            // A ping that the server doesn't answer with a fresh update request ends the run here.
            // One that does answer that way goes on to a full check, marked as coming from the
            // ping.
            if (args.Contains("--ping")) {
                if (!Ping("")) return 0;
                via = "ping";
            }

            // "--finish" needs two values after it: the app folder and the session list. With
            // fewer than two, both are passed as "", and Finish then returns 1 because no
            // EvriTix.exe exists under "".
            var fin = Array.IndexOf(args, "--finish");
            if (fin >= 0) return Finish(fin + 2 < args.Length ? args[fin + 1] : "", fin + 2 < args.Length ? args[fin + 2] : "");

            // The check posts every two minutes. Another post may still be downloading when the next one arrives: exactly one
            // starts. An app folder that isn't a plain folder is not updated at all.
            FileStream keep;
            try { if (IsLink(Root)) throw new IOException("The EvriTix App folder isn't a plain folder");
                  // FileShare.None makes this lock exclusive: a second check gets an IOException
                  // and exits quietly with 0. DeleteOnClose removes the lock file when the using
                  // block below ends, so no stale lock outlives the process.
                  keep = new FileStream(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 1; }
            using (keep) {
                // These run under the lock on every check, so a deleted task, key or task
                // permission is put back within one interval.
                AllowUpdateNow();
                EnsureKey(); Keep.EnsureTask(); EnsurePingTask();

                // An update that closed the app left a relaunch record behind: open the app again where it was open, unless
                // Setup or the helper is mid-install right now.
                if (File.Exists(Relaunch) &&
                    Process.GetProcessesByName("EvriTix-App-Setup").Length == 0 &&
                    Process.GetProcessesByName("EvriTix-Update").Length == 0) {
                    var reopen = "";
                    try {
                        run = LoadRun();
                        server = ServerOf(AppDomain.CurrentDomain.BaseDirectory);
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                        reopen = RelaunchAll();
                    } catch (Exception e) {
                        reopen = e.Message;
                        State("error", Version.Text, "Couldn't open the app again after the last update: " + e.Message);
                    }
                    // The reopen step is marked done only when reopening succeeded and a run
                    // record was loaded. The earlier "why"/"next" and the run-level error left by
                    // a failed attempt are cleared.
                    if (run != null && reopen == "") {
                        var d = Step("reopen"); d["ok"] = true; d["end"] = Now();
                        d.Remove("why"); d.Remove("next"); run.Remove("error");
                        Save(true);
                    }
                    // Setup's log decides the reported state. A missing log means Setup never got
                    // far enough to write one, yet the app was still started again.
                    if (reopen == "")
                        State(Readable(SetupLog).Contains("Installation process succeeded") ? "updated" : "error",
                            Version.Text, File.Exists(SetupLog) ? "" : "The installer didn't finish: started the app again");
                }
                try { return Check(); }
                catch (Exception e) { State("error", "", e.Message); return 1; }
            }
        }

        // Signed, then written down, then installed — see ReleaseSig. The signature travels with the version, so the app
        // can't be updated into one that nobody at EvriTix signed.
        static int Check() {
            var address = "";
            try { address = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt")).Trim().TrimEnd('/'); } catch { }
            Uri su;
            if (!Uri.TryCreate(address, UriKind.Absolute, out su) || su.Scheme != "https") { State("error", "", "No EvriTix server address"); return 1; }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Dictionary<string, object> v;
            // Only the scheme, host and port of server.txt are used, so a path in that file never
            // changes the endpoint.
            try { using (var wc = new Client()) v = Json.Parse(wc.DownloadString(su.GetLeftPart(UriPartial.Authority) + "/api/bubble/app")); }
            catch (WebException e) {
                // Trust and secure-channel failures are told apart from an unreachable server,
                // because they need a certificate fix rather than waiting.
                var bad = e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure;
                State("error", "", bad ? "This computer doesn't trust the EvriTix server's certificate for all users" : "Can't reach the EvriTix server");
                return 1;
            }
            var latest = Json.Str(v, "version");
            var hash = Json.Str(v, "sha256").ToLowerInvariant();
            // No version, or one that isn't newer, counts as up to date. A leftover installer from
            // an earlier run is removed.
            if (latest == "" || !Newer(latest, Version.Text)) { State("current", latest, ""); TryDelete(Setup); return 0; }

            var t = Now();
            run = new Dictionary<string, object> { { "id", t }, { "seq", 0 }, { "to", latest }, { "from", Version.Text },
                                                   { "steps", new Dictionary<string, object> { { "start", new Dictionary<string, object> { { "at", t } } } } } };
            if (via == "ping") run["via"] = "ping";
            server = su.GetLeftPart(UriPartial.Authority);
            // A SHA-256 in hex is exactly 64 characters. Anything else means the server has no
            // usable installer, and nothing is downloaded.
            if (hash.Length != 64) return Fail("start", latest, "The server has no app installer");
            if (!ReleaseSig.Ok(latest, hash, Json.Str(v, "sig")))
                return Fail("verify", latest, "This update isn't signed by EvriTix, so it wasn't downloaded or installed.");
            // From here on, the run record exists and every step is saved and reported as it
            // happens.
            Step("start")["end"] = Now(); Save(true);
            LockUpdates();                    // from here on, nothing that is not SYSTEM or an administrator gets an update in

            // The download goes to `.part` and only becomes the file the installer runs once its SHA-256 has been
            // checked. A broken download leaves nothing behind: the `.part` is thrown away with it.
            var tmp = Setup + ".part";
            var dl = Step("download"); dl["at"] = Now(); long total = 0, got = 0;
            // A missing or unparsable size leaves total at 0. After the download, total then
            // becomes the byte count received.
            try { total = Convert.ToInt64(v.ContainsKey("size") ? v["size"] : 0); } catch { }
            dl["total"] = total; dl["bytes"] = 0L; Save(true);
            try {
                using (var c = new Client()) using (var s = c.OpenRead(server + "/bubble/download")) using (var f = File.Create(tmp)) {
                    var buf = new byte[65536]; int n, last = Environment.TickCount;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) { f.Write(buf, 0, n); got += n;
                        // Progress is saved at most about every 1.5 seconds, so a large download
                        // doesn't rewrite and re-post the state on every 64 KiB block.
                        if (Environment.TickCount - last > 1500) { last = Environment.TickCount; dl["bytes"] = got; Save(true); }
                    }
                }
            } catch (Exception e) {
                // A dropped connection is not an updater fault: say so plainly, and let the next check try again.
                TryDelete(tmp); dl["bytes"] = got;
                return Fail("download", latest, e is WebException ? "The connection to the EvriTix server dropped. It tries again by itself."
                                                                  : "The download couldn't be saved on this computer: " + e.Message);
            }
            dl["bytes"] = got; dl["end"] = Now(); if (total <= 0) dl["total"] = got;
            var ver = Step("verify"); ver["at"] = Now(); Save(true);
            string got256;
            // The hash is formatted as lowercase hex with no dashes, to match the lowercased
            // server value. For example, bytes 0xAB 0x01 become "ab01".
            using (var f = File.OpenRead(tmp)) using (var sha = System.Security.Cryptography.SHA256.Create()) got256 = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            if (got256 != hash) { TryDelete(tmp); return Fail("verify", latest, "The download didn't match the signed release, so it was thrown away."); }
            ver["end"] = Now();
            // The old installer is deleted first because File.Move won't overwrite an existing
            // file.
            TryDelete(Setup); File.Move(tmp, Setup);

            // Close every instance of the app in a signed-in session. Windows has no way to swap out a program while it is
            // running. This process is skipped: it hands the installer over below.
            var me = Process.GetCurrentProcess();
            var users = new HashSet<int>();
            foreach (var p in Process.GetProcessesByName("EvriTix")) {
                try {
                    // Processes in session 0 aren't a signed-in user's app. Skipping them also
                    // keeps this updater itself alive when it runs as a service-side process.
                    if (p.Id == me.Id || p.SessionId == 0) continue;
                    // Only sessions where an instance was actually closed are recorded, so the app
                    // is reopened where it was open and nowhere else.
                    users.Add(p.SessionId); p.Kill(); p.WaitForExit(5000);
                }
                catch { }                                                       // it had already closed
            }
            // "alone" marks an install with nobody to reopen the app for.
            if (users.Count == 0 && Users() == 0) run["alone"] = true;          // and nobody signed in at all

            Step("install")["at"] = Now(); State("installing", latest, ""); Save(true);
            var app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The installer can't replace the EvriTix.exe this runs from, so a copy of it in the updates folder hands the
            // installer over with `--finish`, along with the sessions to open the app in again.
            try {
                File.Copy(Path.Combine(app, "EvriTix.exe"), Helper, true);
                var cfg = Path.Combine(app, "EvriTix.exe.config");
                if (File.Exists(cfg)) File.Copy(cfg, Helper + ".config", true);
                // The session list is passed as comma-separated ids, or "-" when empty. Finish's
                // parse ignores "-", so it yields no ids.
                Process.Start(new ProcessStartInfo(Helper, "--finish \"" + app + "\" " + (users.Count > 0 ? string.Join(",", users) : "-")) { UseShellExecute = false });
            }
            catch {
                // When the helper can't be started, Setup runs from here without waiting. The
                // relaunch record lets the next check reopen the app.
                Fresh(Relaunch, string.Join(",", users));                   // remember which sessions should open the app again
                RunSetup(false);
            }
            return 0;
        }

        // The installer, silently, logging to setup.log in the updates folder.
        static Process RunSetup(bool wait) {
            TryDelete(SetupLog);
            // /NOCLOSEAPPLICATIONS leaves closing the app to the updater, which has already done
            // it. /LOG writes the setup.log that success is judged by.
            var p = Process.Start(new ProcessStartInfo(Setup,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /UPDATE=1 /LOG=\"" + SetupLog + "\"") { UseShellExecute = false });
            // The wait is capped at ten minutes. After that, the caller sees HasExited false and
            // treats the install as failed.
            if (wait) p.WaitForExit(600000);
            return p;
        }

        // Runs in the helper copy in the updates folder: runs the installer, then opens the app again in the sessions it
        // was closed in.
        static int Finish(string appDir, string list) {
            // The helper does nothing unless both the app it will reopen and the verified
            // installer are present.
            if (!File.Exists(Path.Combine(appDir, "EvriTix.exe")) || !File.Exists(Setup)) return 1;
            FileStream keep = null;
            // The check that started this still holds the update lock for a moment after handing over.
            for (int n = 0; n < 20 && keep == null; n++) {
                try { keep = new FileStream(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException) { Thread.Sleep(500); }
                catch (UnauthorizedAccessException) { return 1; }
            }
            if (keep == null) return 1;
            using (keep) {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                run = LoadRun(); server = ServerOf(appDir);
                var latest = run != null ? Json.Str(run, "to") : "";
                var me = Process.GetCurrentProcess();
                // Waits up to 30 × 0.5 s = 15 s for any session-0 EvriTix, other than this
                // helper, to exit before Setup replaces files.
                for (int n = 0; n < 30; n++) {
                    var busy = false;
                    foreach (var p in Process.GetProcessesByName("EvriTix")) {
                        try { if (p.Id != me.Id && p.SessionId == 0) busy = true; } catch { }
                    }
                    if (!busy) break;
                    Thread.Sleep(500);
                }

                var setup = RunSetup(true);  // success means the log says the installation succeeded, not just a zero exit code.
                // A process still running after the wait counts as a failure, even if it later
                // succeeds.
                var ok = setup.HasExited && setup.ExitCode == 0 && Readable(SetupLog).Contains("Installation process succeeded");

                if (run != null) {
                    if (ok) Step("install")["end"] = Now();
                    else run["error"] = new Dictionary<string, object> {
                        { "step", "install" }, { "at", Now() },
                        { "message", "The installer stopped" + (setup.HasExited ? " (code " + setup.ExitCode + ")" : "") + ". The app stays on " + Json.Str(run, "from") + "." } };
                    Save(true);
                }

                var exe = Path.Combine(appDir, "EvriTix.exe");
                var re = run != null ? Step("reopen") : null;
                if (re != null) { re["at"] = Now(); Save(true); }
                var ids = new List<int>();
                foreach (var s in (list ?? "").Split(',')) if (int.TryParse(s, out var id) && id > 0) ids.Add(id);
                int people = ids.Count;
                var why = StartFor(exe, ids);
                // Sessions still without the app are written to the relaunch record, so a later
                // check retries them.
                if (why != "") { Fresh(Relaunch, string.Join(",", ids)); }
                if (re != null) { re["people"] = people; re["end"] = Now(); re["ok"] = why == ""; if (why != "") re["why"] = why;
                    // "next" tells the report when the task will next run, which is when the
                    // relaunch will be tried again.
                    if (why != "") { var next = NextCheck(); if (next > 0) re["next"] = next; }
                    // An install error is kept in preference to the reopen error, so the report
                    // names the first thing that went wrong.
                    if (why != "" && !run.ContainsKey("error")) run["error"] = new Dictionary<string, object> {
                        { "step", "reopen" }, { "at", Now() }, { "message", why } };
                    Save(true); }

                // With nobody signed in and nothing to reopen, the new version is reported to the
                // server straight away.
                if (ok && ids.Count == 0 && Users() == 0 && latest != "") Ping(latest);
                State(!ok ? "error" : why == "" ? "updated" : "error", latest,
                      !ok ? "The installer stopped, so the app is still on its old version" : why == "" ? "" : "The app didn't open again after updating");
                return ok && why == "" ? 0 : 1;
            }
        }

        // Starts the app again in each of the given sessions, trying once more after 30 seconds for those where it didn't
        // come up. The sessions it still isn't running in are left in `ids`.
        static string StartFor(string exe, List<int> ids) {
            string why = "";
            var pending = new List<int>(ids);
            // At most two rounds, 30 s apart. Each round resets why, so the reason returned is
            // from the last attempt.
            for (int round = 0; round < 2 && pending.Count > 0; round++) {
                if (round > 0) Thread.Sleep(30000);
                why = "";
                foreach (var id in pending.ToArray()) {
                    // A session that already has the app running, for example because the user
                    // opened it, needs no start.
                    if (Running(id)) { pending.Remove(id); continue; }
                    try { StartAs(id, exe, "--updated --background"); }
                    catch (Win32Exception e) { why = e.NativeErrorCode == 1008 ? "Nobody is signed in to Windows there any more" : "Windows wouldn't start it"; continue; }
                    catch { why = "Windows wouldn't start it"; continue; }
                    // Allows up to 20 s for the started app to show up in the session before
                    // counting it as closed again.
                    for (int n = 0; n < 20 && !Running(id); n++) Thread.Sleep(1000);
                    if (Running(id)) pending.Remove(id);
                    else why = "It closed again right after it started";
                }
            }
            // Sessions left pending without a recorded reason still get a message, so a non-empty
            // result always means failure.
            if (pending.Count > 0 && why == "") why = "Windows wouldn't start it";
            // The caller's list is rewritten to hold only the sessions that are still pending.
            ids.Clear(); ids.AddRange(pending);
            return pending.Count > 0 ? why : "";
        }
        static bool Running(int sid) { foreach (var p in Process.GetProcessesByName("EvriTix")) try { if (p.SessionId == sid) return true; } catch { } return false; }
        // The task's own next start, in Unix milliseconds, or 0 when it isn't known.
        static long NextCheck() {
            try {
                var svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); Call(svc, "Connect");
                var task = Call(Call(svc, "GetFolder", "\\"), "GetTask", TaskName);
                var next = (DateTime)task.GetType().InvokeMember("NextRunTime", System.Reflection.BindingFlags.GetProperty, null, task, null);
                // A year of 2000 or earlier is taken as "no next run" and returns 0.
                return next.Year > 2000 ? new DateTimeOffset(next.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeMilliseconds() : 0;
            } catch { return 0; }
        }

        // The text of one of the updater's own files, or "" when there is none. A file this process isn't allowed to read
        // gets the folder's own rules back and is deleted, so it can be written again next time.
        static string Readable(string f) {
            try { return File.Exists(f) ? File.ReadAllText(f) : ""; }
            catch (UnauthorizedAccessException) { /* repaired ourselves, just below */ }
            catch (IOException) { return ""; }             // another process has it open right now
            // This is reached only after an access-denied read.
            Reclaim(f);
            try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }   // the folder's own administrators/SYSTEM rules must be able to write next time
            return "";
        }
        // Only SYSTEM and administrators, with administrators as owner.
        static void Reclaim(string f) {
            try {
                if (IsLink(f)) return;                     // never rewrite a reparse point's target out from under whoever owns it
                var acl = new FileSecurity();
                // The rule protection drops inherited rules, so only the two rules added below
                // apply.
                acl.SetAccessRuleProtection(true, false);
                foreach (var who in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(who, null), FileSystemRights.FullControl, AccessControlType.Allow));
                acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                File.SetAccessControl(f, acl);
            } catch { }
        }
        // Replaces a file with new text: the old one, read-only or not, is deleted first.
        static void Fresh(string f, string text) {
            // A read-only or locked old file that can't be deleted still lets WriteAllText try.
            // That call then throws to the caller.
            try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } } catch { }
            File.WriteAllText(f, text);
        }
        // Signed-in sessions (those with an Explorer shell) where the app isn't running.
        static List<int> SignedIn() {
            var ids = new List<int>();
            foreach (var p in Process.GetProcessesByName("explorer")) {
                try { if (p.SessionId > 0 && !ids.Contains(p.SessionId) && !Running(p.SessionId)) ids.Add(p.SessionId); } catch { }
            }
            return ids;
        }

        // Only SYSTEM and administrators may write the updates folder, and anything already in it is deleted.
        static void LockUpdates() {
            var d = new DirectoryInfo(Updates);
            // Deleting a reparse point removes only the link itself, not the folder it pointed at.
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(Updates);
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);
            var i = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (var who in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(who, null), FileSystemRights.FullControl, i,
                                                           PropagationFlags.None, AccessControlType.Allow));
            acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            Directory.CreateDirectory(Updates, acl);
            // Re-read after creation, so a link swapped in between is caught before rules are set
            // or files deleted.
            d = new DirectoryInfo(Updates);
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The updates folder isn't a plain folder");
            d.SetAccessControl(acl);
            foreach (var f in d.GetFiles()) {
                try { f.Delete(); }
                // A file the folder's rules don't cover: put them back and try again.
                catch (UnauthorizedAccessException) { Reclaim(f.FullName); f.Attributes = FileAttributes.Normal; f.Delete(); }
            }
            // Subfolders are removed with all their contents, so the folder holds only what this
            // run writes.
            foreach (var p in d.GetDirectories()) p.Delete(true);
        }

        // Opens the app again in the sessions the relaunch record names. A record that couldn't be read falls back to
        // every signed-in session the app isn't running in.
        static string RelaunchAll() {
            var had = File.Exists(Relaunch);
            var text = Readable(Relaunch);
            var ids = new List<int>();
            foreach (var s in text.Split(',')) if (int.TryParse(s, out var id) && id > 0) ids.Add(id);
            // The record existed but Readable had to delete it, which means it was unreadable.
            // Every signed-in session without the app is then used instead.
            if (had && !File.Exists(Relaunch) && ids.Count == 0) { ids = SignedIn(); text = string.Join(",", ids); }
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvriTix.exe");
            var why = ids.Count > 0 ? StartFor(exe, ids) : "";
            // Sessions still failing are kept for the next check. An empty list removes the
            // record, so reopening stops.
            try { if (ids.Count > 0) Fresh(Relaunch, string.Join(",", ids)); else TryDelete(Relaunch); } catch { }
            if (text != "" && why == "") State("updated", Version.Text, "");
            return why;
        }

        // Starts the app as the user signed in to that session, on their own desktop.
        static void StartAs(int session, string exe, string args) {
            IntPtr tok, dup = IntPtr.Zero, env = IntPtr.Zero;
            if (!WTSQueryUserToken(session, out tok)) throw new Win32Exception();
            try {
                // A primary token is needed because CreateProcessAsUser takes only primary tokens,
                // not the impersonation token WTSQueryUserToken may give.
                if (!DuplicateTokenEx(tok, 0x02000000 /*MAXIMUM_ALLOWED*/, IntPtr.Zero, 2 /*Impersonation*/, 1 /*Primary*/, out dup)) throw new Win32Exception();
                // The result isn't checked. With no block, env stays zero and the process gets the
                // default environment.
                CreateEnvironmentBlock(out env, dup, false);
                // The named desktop puts the window on the user's interactive desktop rather than
                // on this process's.
                var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = "winsta0\\default" };
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(dup, exe, "\"" + exe + "\" " + args, IntPtr.Zero, IntPtr.Zero, false,
                                         0 /*no console flags is correct for a GUI app*/ | 0x00000400 /*CREATE_UNICODE_ENVIRONMENT*/, env, Path.GetDirectoryName(exe), ref si, out pi))
                    throw new Win32Exception();
                // The handles aren't needed, because running is checked by session instead.
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            } finally { if (env != IntPtr.Zero) DestroyEnvironmentBlock(env); if (dup != IntPtr.Zero) CloseHandle(dup); CloseHandle(tok); }
        }

        // === Update reports === //
        // Every step the updater takes - the check, the download, its verification, the installer and the reopening - is
        // written down with the moment it happened (update.json's "run") and posted to the EvriTix server. A report is
        // best-effort: nothing here may stop an install.

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        // A step is entered exactly once: re-entering keeps the first moment.
        static Dictionary<string, object> Step(string k) {
            var steps = run["steps"] as Dictionary<string, object>;
            if (steps == null) { steps = new Dictionary<string, object>(); run["steps"] = steps; }
            var s = steps.ContainsKey(k) ? steps[k] as Dictionary<string, object> : null;
            if (s == null) { s = new Dictionary<string, object> { { "at", Now() } }; steps[k] = s; }
            return s;
        }
        static int Fail(string step, string latest, string message) {
            if (run != null) { Step(step); run["error"] = new Dictionary<string, object> { { "step", step }, { "message", message }, { "at", Now() } }; Save(true); }
            State("error", latest, message);
            return 1;
        }
        static void Save(bool report) {
            if (run == null) return;
            // seq rises with every save, so the receiver can order reports and drop stale ones.
            run["seq"] = Convert.ToInt32(run.ContainsKey("seq") ? run["seq"] : 0) + 1;
            var last = LastState() ?? new Dictionary<string, object>();
            // Rewrites the last state unchanged, so only the run part of update.json changes.
            State(Json.Str(last, "state"), Json.Str(last, "latest"), Json.Str(last, "error"));
            if (report) Report();
        }
        static Dictionary<string, object> LoadRun() {
            var r = LastState();
            return r != null && r.ContainsKey("run") ? r["run"] as Dictionary<string, object> : null;
        }
        // Where to send a report: `server.txt` in the app folder, https only.
        static string ServerOf(string appDir) {
            // Reads server.txt from the given folder, which for the helper is the app folder
            // passed to --finish rather than its own.
            try { Uri u; var s = File.ReadAllText(Path.Combine(appDir, "server.txt")).Trim(); return Uri.TryCreate(s, UriKind.Absolute, out u) && u.Scheme == "https" ? u.GetLeftPart(UriPartial.Authority) : ""; }
            catch { return ""; }
        }
        static void Report() {
            if (server == "" || run == null) return;
            try {
                var k = Readable(KeyFile).Trim();
                var body = Json.Write(new Dictionary<string, object> { { "pc", Environment.MachineName }, { "key", k }, { "run", run } });
                using (var wc = new Client(5000)) { wc.Headers[HttpRequestHeader.ContentType] = "application/json"; wc.UploadString(server + "/api/bubble/update-report", body); }
            } catch { /* the state file is enough to know it happened */ }
        }

        static void EnsurePingTask() {
            try {
                var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvriTix.exe");
                if (!File.Exists(app)) return;

                var sch = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                    "/Query /TN \"" + PingTask + "\"") { UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                using (var q = Process.Start(sch)) {
                    q.StandardOutput.ReadToEnd();
                    q.StandardError.ReadToEnd();
                    q.WaitForExit(30000);
                    // An existing task is left as it is, so its schedule isn't reset every two
                    // minutes.
                    if (q.ExitCode == 0) return; // still there: don't touch it
                }

                sch = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                    "/Create /F /TN \"" + PingTask + "\" /SC MINUTE /MO 2 /RU SYSTEM /RL HIGHEST /TR \"'" + app + "' --ping\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(sch)) {
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                }
            } catch { }
        }

        // The updater's own cheap check: tells the server this computer's version and how many people are signed in. With
        // an empty version it is the task's check, and says whether the server asks for an update now that this computer
        // hasn't acted on yet and nobody has the app open.
        static bool Ping(string version) {
            try {
                // An install is running right now: another one would overwrite the record it is about to report on.
                if (version == "" && (Process.GetProcessesByName("EvriTix-App-Setup").Length > 0 ||
                                      Process.GetProcessesByName("EvriTix-Update").Length > 0)) return false;

                var address = server != "" ? server : ServerOf(AppDomain.CurrentDomain.BaseDirectory);
                var k = Readable(KeyFile).Trim();
                // Without a server or a 64-character key, there is no ping.
                if (address == "" || k.Length != 64) return false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                var body = Json.Write(new Dictionary<string, object> { { "pc", Environment.MachineName }, { "key", k },
                    { "version", version != "" ? version : Version.Text }, { "users", Users() } });
                Dictionary<string, object> r;
                using (var wc = new Client(10000)) { wc.Headers[HttpRequestHeader.ContentType] = "application/json"; r = Json.Parse(wc.UploadString(address + "/api/bubble/updater-ping", body)); }
                if (version != "" || r == null || !r.ContainsKey("updateNow")) return false;
                long updateNow = 0, seen = 0;
                try { updateNow = Convert.ToInt64(r["updateNow"]); } catch { }
                long.TryParse(Readable(PingSeen).Trim(), out seen);
                // 0 or an updateNow already stored in PingSeen means nothing new is being asked
                // for.
                if (updateNow <= 0 || updateNow == seen) return false;
                // Record it before anything that could fail, so the same request isn't acted on twice.
                if (IsLink(Root) || IsLink(StatusDir) || IsLink(PingSeen)) return false;
                Fresh(PingSeen, updateNow.ToString());
                foreach (var p in Process.GetProcessesByName("EvriTix")) {
                    // A request while someone has the app open is still marked as seen, so it is
                    // not acted on later.
                    try { if (p.SessionId > 0) return false; } catch { }
                }
                return true;
            } catch { return false; }
        }
        // Signed-in sessions: those with an Explorer shell.
        static int Users() {
            var s = new HashSet<int>();
            foreach (var p in Process.GetProcessesByName("explorer")) { try { if (p.SessionId > 0) s.Add(p.SessionId); } catch { } }
            return s.Count;
        }
        static void EnsureKey() {
            try {
                if (IsLink(Root) || IsLink(StatusDir) || IsLink(KeyFile)) return;
                // A valid existing key is kept, so the server keeps recognising this computer.
                if (Readable(KeyFile).Trim().Length == 64) return;
                Directory.CreateDirectory(StatusDir);
                var b = new byte[32];
                // 32 random bytes become a 64-character lowercase hex key.
                using (var g = System.Security.Cryptography.RandomNumberGenerator.Create()) g.GetBytes(b);
                Fresh(KeyFile, BitConverter.ToString(b).Replace("-", "").ToLowerInvariant());
            } catch { }
        }
        public static string ReportKey() {
            try { var k = File.ReadAllText(KeyFile).Trim(); return k.Length == 64 ? k : ""; } catch { return ""; }
        }

        // update.json: the state, the newest version, the error and the current run, written to a temporary file and
        // moved into place.
        static void State(string state, string latest, string error) {
            try {
                if (IsLink(Root) || IsLink(StatusDir) || IsLink(StateFile)) return;
                Directory.CreateDirectory(StatusDir);
                var s = new Dictionary<string, object> { { "state", state }, { "latest", latest }, { "error", error }, { "at", Now() } };
                if (run != null) s["run"] = run;
                else { var last = LastState(); if (last != null && last.ContainsKey("run")) s["run"] = last["run"]; }
                var tmp = StateFile + ".tmp";
                File.WriteAllText(tmp, Json.Write(s));
                // File.Move can't overwrite, so the old file goes first. A crash between the two
                // leaves only the .tmp file.
                if (File.Exists(StateFile)) File.Delete(StateFile);
                File.Move(tmp, StateFile);
            } catch { }
        }
        public static Dictionary<string, object> LastState() {
            try { return Json.Parse(File.ReadAllText(StateFile)); } catch { return null; }
        }
        // Compares major.minor.patch.
        public static bool Newer(string latest, string current) {
            var x = (latest ?? "").Split('.'); var y = (current ?? "").Split('.');
            for (int i = 0; i < 3; i++) {
                int p = 0, q = 0;
                // Missing or non-numeric parts count as 0, and parts after the third are ignored.
                // For example, Newer("1.10.0", "1.9.5") is true, and Newer("2.0", "2.0.0") is
                // false.
                if (i < x.Length) int.TryParse(x[i], out p);
                if (i < y.Length) int.TryParse(y[i], out q);
                if (p != q) return p > q;
            }
            return false;
        }
        static void TryDelete(string f) {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
        static bool IsLink(string p) {
            // A path that doesn't exist isn't a link. A broken link that reports as not existing
            // also returns false.
            if (!new FileInfo(p).Exists && !Directory.Exists(p)) return false;
            return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;
        }

        class Client : WebClient {
            readonly int timeout;
            public Client() : this(120000) { }
            public Client(int ms) { timeout = ms; Headers[HttpRequestHeader.UserAgent] = "EvriTix app updater " + Version.Text; }
            protected override WebRequest GetWebRequest(Uri address) {
                // The timeout defaults to 120 s; reports use 5 s and pings 10 s.
                var r = base.GetWebRequest(address); r.Timeout = timeout;
                // The client keeps to the address it was told to fetch.
                var h = r as HttpWebRequest; if (h != null) h.AllowAutoRedirect = false;
                return r;
            }
        }
    }
}
