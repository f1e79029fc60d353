using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriTix.Bubble
{
    // The office server stand-in (stubs/server), on a free port with its own state folder.
    internal sealed class Server : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public readonly int Port = FreePort();
        public readonly string Dir = Temp("server");
        readonly Process p;

        public Server(bool untrusted = false)
        {
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs/server/server.py") + "\" --port " + Port
                + " --dir \"" + Dir + "\"" + (untrusted ? " --untrusted" : "")) { UseShellExecute = false, RedirectStandardError = true });
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch { Thread.Sleep(100); }
            }
            throw new Exception("the server stand-in didn't start");
        }

        public string Url { get { return "https://localhost:" + Port; } }

        public void Settings(string json) { File.WriteAllText(Path.Combine(Dir, "settings.json"), json); }

        // The bodies the server received on one endpoint, e.g. "keep-report".
        public List<Dictionary<string, object>> Received(string endpoint)
        {
            string f = Path.Combine(Dir, "received", endpoint + ".jsonl");
            return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Trim() != "").Select(Json.Parse).ToList() : new List<Dictionary<string, object>>();
        }

        public void Dispose() { try { p.Kill(); p.WaitForExit(); } catch { } }

        public static string Temp(string what)
        {
            string d = Path.Combine(Path.GetTempPath(), "evritix-test-" + what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }

    // The program as Program.Main joins it: BubbleApp on its own STA thread with a message loop,
    // the bubble's page played through the browser stand-in.
    internal sealed class App : IDisposable
    {
        public BubbleApp Ctx;
        public BubbleForm Form;
        public readonly int View;     // the bubble's view number
        readonly Thread ui;
        static readonly List<string> lines = new List<string>();
        static Exception failed;

        static App()
        {
            CoreWebView2.Printed += l => { lock (lines) { lines.Add(l); Monitor.PulseAll(lines); } };
            Application.ThreadException += (s, e) => failed = e.Exception;
        }

        // A fresh settings folder (Prefs.Folder, keep.json) for what follows.
        public static string NewHome()
        {
            string home = Server.Temp("home");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            return home;
        }

        // Saved settings for the next start: the server, and autostart already settled.
        public static Prefs Settle(string server)
        {
            Prefs p = Prefs.Load();
            p.Server = server;
            p.AutostartSet = true;
            p.Save();
            return p;
        }

        // A start on a fresh settings folder, connected to the server, its page ready.
        public static App On(Server s)
        {
            NewHome();
            Settle(s.Url);
            App a = new App();
            try { a.Ready(); }
            catch { a.Dispose(); throw; }
            return a;
        }

        public App(bool background = true, string ask = null, bool updated = false, bool reopen = false)
        {
            View = WebView2.Views.Count + 1;
            ManualResetEvent up = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Ctx = new BubbleApp(background, ask, updated, reopen);
                Form = Field<BubbleForm>(Ctx, "form");
                up.Set();
                Application.Run(Ctx);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            up.WaitOne();
        }

        public static int Mark() { lock (lines) return lines.Count; }

        // The first line printed since mark for view n that has every part.
        public static string Wait(int n, int mark, params string[] parts)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            lock (lines)
            {
                for (int i = mark; ; )
                {
                    for (; i < lines.Count; i++)
                        if (lines[i].StartsWith(n + " ") && parts.All(lines[i].Contains)) return lines[i];
                    if (failed != null) throw new Exception("the app failed", failed);
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("view " + n + " never printed " + string.Join(" ", parts));
                    Monitor.Wait(lines, left);
                }
            }
        }

        // Whether view n printed a line with every part since mark, waiting a moment for it.
        public static bool Printed(int n, int mark, params string[] parts)
        {
            try { Wait(n, mark, parts); return true; } catch (TimeoutException) { return false; }
        }

        // The page of view n posts a message; the message it answers with, when asked for.
        public static void Page(int n, string json) { CoreWebView2.Play(n + " " + json); }

        public string Say(string json, params string[] answer)
        {
            int m = Mark();
            Page(View, json);
            return answer.Length > 0 ? Wait(View, m, answer) : null;
        }

        // The bubble page has loaded from the server and said ready: the page's whole state back.
        public string Ready()
        {
            Wait(View, 0, " nav ", "/bubble", " ok");
            return Say("{\"type\":\"ready\"}", "\"type\":\"windows\"");
        }

        public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public void Do(Action f) { Form.Invoke(f); }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null,
                args.Select(a => a.GetType()).ToArray(), null).Invoke(o, args);
        }

        public void Dispose()
        {
            try { Form.Invoke(new Action(() => { Call(Ctx, "Shutdown"); Application.ExitThread(); })); } catch { }
            // Mono ends only the first UI thread's loop on ExitThread; a later one is left to idle.
            ui.Join(2000);
            // The listener of the app that is gone ends at its next request, which it can't hand on.
            typeof(BubbleApp).GetField("form", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Ctx, null);
            SingleInstance.Send("bubble");
            AppWindow.Leaving = false;
            failed = null;
            // Each app adds its handlers to these static events, as the one app of a process does;
            // those of the app that is gone are let go, so it answers for nothing.
            foreach (string e in new[] { "NewWindow", "Changed", "Landed", "PatientAsked", "ShrinkToBubble" })
                typeof(AppWindow).GetField(e, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(WebEnv).GetField("BrowserGone", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
