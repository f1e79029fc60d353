/*
 * Runs the bubble window end to end and checks what comes back. Input is messages played as its
 * page's posts, clicks on its tray menu, and direct calls into private members through App.Field
 * and App.Call. Results are read from printed output lines, the form's bounds and region, saved
 * Prefs and the Keep record. Most tests start a Server and App.On(s); the setup and certificate
 * tests first prepare a fresh home with App.NewHome and App.Settle and then start App themselves.
 * Tests that need outside programs put a directory first on PATH and restore the old value in
 * finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace EvriTix.Bubble
{
    // The bubble's jobs as its page and the person drive them: connecting, the handshake, shape and
    // place, the tray, relaunch, frost and the update state.
    public class BubbleTests
    {
        /// <summary>
        /// Builds the setServer message; the url is inserted as is, without escaping.
        /// </summary>
        static string SetServer(string url) { return "{\"type\":\"setServer\",\"url\":\"" + url + "\"}"; }

        // The local page the bubble shows (setup, offline, certificate), as the browser stand-in holds it.
        static string Html(App a) { return a.Do(() => App.Field<string>(WebView2.Views[a.View - 1].CoreWebView2, "html")); }

        // The message of a printed line "<view> <json>".
        static Dictionary<string, object> Msg(string line) { return Json.Parse(line.Substring(line.IndexOf(' ') + 1)); }

        /// <summary>
        /// The form's bounds, read through a.Do as every form access here is.
        /// </summary>
        static Rectangle Bounds(App a) { return a.Do(() => a.Form.Bounds); }

        // Which of the window's points its region shows.
        static bool[] Shown(App a, params Point[] pts) { return a.Do(() => pts.Select(p => a.Form.Region.IsVisible(p)).ToArray()); }

        [Fact]
        public void ConnectsFromTheSetupPageAndTheReadyPageGetsItsState()
        {
            using (Server s = new Server())
            {
                // A fresh home with an empty server address, so the bubble starts on the
                // about:blank setup page checked below.
                App.NewHome();
                App.Settle("");
                using (App a = new App())
                {
                    App.Wait(a.View, 0, " nav about:blank ok");
                    Assert.Contains("Connect to your EvriTix server", Html(a));
                    a.Say(SetServer("http://localhost:" + s.Port), " nav about:blank ok");
                    Assert.Contains("Use the address that starts with https://", Html(a));
                    // A bare host:port is accepted, completed to s.Url and saved, and the bubble
                    // page then loads from it.
                    a.Say(SetServer("localhost:" + s.Port), " nav " + s.Url + "/bubble?", " ok");
                    Assert.Equal(s.Url, Prefs.Load().Server);
                    // Until ready nothing reaches the page: fixedW's answer is dropped.
                    int m = App.Mark();
                    a.Say("{\"type\":\"fixedW\"}");
                    a.Say("{\"type\":\"ready\"}", "\"type\":\"windows\"");
                    // The first line printed for the view after the mark must not be the fullW
                    // answer, so the fixedW sent before ready produced nothing.
                    Assert.DoesNotContain("fullW", App.Wait(a.View, m, a.View + " {"));
                    var hello = Msg(App.Wait(a.View, m, "\"type\":\"hello\""));
                    // Checks the hello's keys and their order, as Json.Parse keeps them.
                    Assert.Equal(new[] { "type", "pc", "version", "autostart", "listening", "onTop", "apiSeen", "eventUrl", "reopened" }, hello.Keys);
                    // Checks the machine name, the version, onTop as true and the local event URL.
                    Assert.Equal(new object[] { Environment.MachineName, "4.5.0", true, "http://127.0.0.1:30230/od-event" },
                        new[] { hello["pc"], hello["version"], hello["onTop"], hello["eventUrl"] });
                    // After ready, the page also gets patient, update, keep and fold messages,
                    // each found after the mark.
                    foreach (string t in new[] { "patient", "update", "keep", "fold" }) App.Wait(a.View, m, "\"type\":\"" + t + "\"");
                    // A server page can't set the server; Change address shows the one in use.
                    a.Say(SetServer("localhost:1"));
                    // changeServer goes back to the setup page with the address in use filled in.
                    a.Say("{\"type\":\"changeServer\"}", " nav about:blank ok");
                    Assert.Contains("value=\"" + s.Url + "\"", Html(a));
                    a.Say("{\"type\":\"hideLocal\"}");
                    // hideLocal hides the form, and retry then loads the server's bubble page
                    // again.
                    Assert.False(a.Do(() => a.Form.Visible));
                    a.Say("{\"type\":\"retry\"}", " nav " + s.Url + "/bubble?", " ok");
                }
            }
        }

        [Fact]
        public void UntrustedAndGoneServersShowTheirPagesAndOtherAddressesGoToTheBrowser()
        {
            // Mono hands an address to the system by first running it as a program found on PATH
            // (its xdg-open fallback never runs in Mono 6.8): a "browser" at that path records it.
            string bin = Server.Temp("browser"), opened = Path.Combine(bin, "opened"), path = Environment.GetEnvironmentVariable("PATH");
            foreach (string page in new[] { "elsewhere", "other" })
            {
                string f = Path.Combine(bin, "https:", "localhost:1", page);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "#!/bin/sh\necho " + page + " >> '" + opened + "'\n");
                // chmod makes each script executable so it can be started as a program.
                Process.Start("chmod", "+x '" + f + "'").WaitForExit();
            }
            // bin comes first on PATH; the original value is put back in finally.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // untrusted: true gives a server whose certificate the app rejects, so the bubble
                // shows its certificate page.
                using (Server s = new Server(untrusted: true))
                {
                    App.NewHome();
                    // Settle(s.Url) gives the new app this server, so it tries it at once.
                    App.Settle(s.Url);
                    using (App a = new App())
                    {
                        App.Wait(a.View, 0, " nav about:blank ok");
                        Assert.Contains("doesn't trust EvriTix's certificate", Html(a));
                        CoreWebView2 core = a.Do(() => WebView2.Views[a.View - 1].CoreWebView2);
                        int views = WebView2.Views.Count, m = App.Mark();
                        // From the certificate page, a navigation off the server is cancelled and
                        // handed to the system; a new-window request goes the same way.
                        core.PageNavigates("https://localhost:1/elsewhere");
                        App.Wait(a.View, m, " nav https://localhost:1/elsewhere cancelled");
                        core.OpenNew("https://localhost:1/other");
                        // Polls for up to ten seconds until both scripts have written their line.
                        for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(100);
                        // The two "browsers" run at once: either may write first.
                        Assert.Equal(new[] { "elsewhere", "other" }, File.ReadAllLines(opened).OrderBy(l => l));
                        // Neither address made a view.
                        Assert.Equal(views, WebView2.Views.Count);
                        // With the server stopped, retry fails with CannotConnect and the bubble
                        // falls back to its offline page.
                        s.Dispose();
                        m = App.Mark();
                        a.Say("{\"type\":\"retry\"}", " nav " + s.Url + "/bubble?", "CannotConnect");
                        App.Wait(a.View, m, " nav about:blank ok");
                        Assert.Contains("Can't reach EvriTix", Html(a));
                    }
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void PageShapesTheBubbleAndThePanel()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // Every expected place below is relative to the primary screen's working area.
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    // The bubble is its parts' union; its shown part (below the above strip) is centred.
                    a.Say("{\"type\":\"size\",\"w\":300,\"h\":120,\"above\":30,\"rects\":[[0,30,300,90,45],[230,0,60,40,20]]}");
                    Rectangle b = Bounds(a);
                    // Worked: the right edge is 24 in from the work area's right, since 300 + 24 =
                    // 324. The shown part runs from row 30 to 120 and is 90 tall, so its middle is
                    // at 30 + 45 = 75 and the top sits at mid-height minus 75.
                    Assert.Equal(new Rectangle(wa.Right - 324, wa.Top + wa.Height / 2 - 75, 300, 120), b);
                    // (5,5) lies in neither rect; (150,75) is inside [0,30,300,90] and (260,10) is
                    // inside [230,0,60,40].
                    Assert.Equal(new[] { false, true, true }, Shown(a, new Point(5, 5), new Point(150, 75), new Point(260, 10)));
                    // The panel grows from the bubble: a pill over it first, then the whole panel.
                    a.Say("{\"type\":\"mode\",\"mode\":\"panel\",\"grow\":true}", "\"mode\":\"panel\"");
                    Rectangle p = Bounds(a);
                    // The panel is 470 wide and 16 in from the right edge, since 486 = 470 + 16,
                    // with a 16 margin at top and bottom.
                    Assert.Equal(new Rectangle(wa.Right - 486, wa.Top + 16, 470, wa.Height - 32), p);
                    // The bubble's centre, in panel coordinates, shows at once while the panel's
                    // corner doesn't yet.
                    Assert.Equal(new[] { true, false }, Shown(a, new Point(b.X - p.X + 150, b.Y + 75 - p.Y), new Point(10, 10)));
                    // Once the growth has had time to finish, the whole panel shows.
                    Thread.Sleep(1200);
                    Assert.True(Shown(a, new Point(10, 10))[0]);
                    // A shorter panel lines up with the bubble (its bottom: the bubble sits mid-screen).
                    a.Say("{\"type\":\"panelH\",\"h\":500}");
                    a.Say("{\"type\":\"panelW\",\"w\":600}");
                    a.Say("{\"type\":\"wide\",\"on\":true,\"w\":400}");
                    // Width 1000 = panelW 600 + wide 400, 16 in from the right, so 1016. The
                    // height is 500, with its bottom on the bubble's bottom.
                    Assert.Equal(new Rectangle(wa.Right - 1016, b.Bottom - 500, 1000, 500), Bounds(a));
                    // The list (left) and the panel (right) are separate parts.
                    Assert.Equal(new[] { true, false, true }, Shown(a, new Point(200, 250), new Point(394, 250), new Point(700, 250)));
                    // Anchored right on the 1000-wide window: [10,10,200,100] covers x 790 to 990,
                    // so (890,60) shows. The extra [10,150,100,50] covers x 890 to 990 and y 150
                    // to 200, so (940,175) shows. The list at (200,250) is now cut away.
                    a.Say("{\"type\":\"clip\",\"rect\":[10,10,200,100,20],\"more\":[[10,150,100,50,10]],\"anchor\":\"right\"}");
                    Assert.Equal(new[] { true, true, false }, Shown(a, new Point(890, 60), new Point(940, 175), new Point(200, 250)));
                    // fixedW answers fullW on and widens the window to the working area less 16 on
                    // each side.
                    a.Say("{\"type\":\"fixedW\"}", "{\"type\":\"fullW\",\"on\":true}");
                    Assert.Equal(wa.Width - 32, Bounds(a).Width);
                    // No DWM backdrop here: what shows of "backdrop" is the width told again.
                    a.Say("{\"type\":\"backdrop\",\"on\":false}", "{\"type\":\"fullW\",\"on\":true}");
                }
            }
        }

        [Fact]
        public void PageAndPersonPlaceShowAndFoldTheWindow()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // onTop off clears TopMost and is saved to Prefs.
                    a.Say("{\"type\":\"onTop\",\"on\":false}");
                    Assert.False(a.Do(() => a.Form.TopMost));
                    Assert.False(Prefs.Load().OnTop);
                    Rectangle home = Bounds(a);
                    // A place saved by a drag (no window manager here to drag with) is where the bubble
                    // shows; resetPosition puts it back at its default spot.
                    Prefs prefs = App.Field<Prefs>(a.Ctx, "prefs");
                    // Changes the app's own prefs object and saves it; the next show places the
                    // bubble there.
                    a.Do(() => { prefs.X = 100; prefs.Y = 200; prefs.Save(); });
                    a.Say("{\"type\":\"show\"}");
                    Assert.Equal(new Point(100, 200), a.Do(() => a.Form.Location));
                    // A spot on the right half is where the bubble comes back to from the panel.
                    int x = Screen.PrimaryScreen.WorkingArea.Right - 600;
                    a.Do(() => { prefs.X = x; prefs.Save(); });
                    a.Say("{\"type\":\"show\"}");
                    a.Say("{\"type\":\"mode\",\"mode\":\"panel\"}", "\"mode\":\"panel\"");
                    a.Say("{\"type\":\"mode\",\"mode\":\"bubble\"}", "\"mode\":\"bubble\"");
                    // Leaving the panel puts the bubble back at the saved x and y.
                    Assert.Equal(new Point(x, 200), a.Do(() => a.Form.Location));
                    // resetPosition reports the right side, restores the default bounds and saves
                    // X as -1.
                    a.Say("{\"type\":\"resetPosition\"}", "\"side\":\"right\"");
                    Assert.Equal(home, Bounds(a));
                    Assert.Equal(-1, Prefs.Load().X);
                    a.Say("{\"type\":\"mode\",\"mode\":\"panel\"}", "\"mode\":\"panel\"");
                    // hide from the panel falls back to bubble mode.
                    a.Say("{\"type\":\"hide\"}", "\"mode\":\"bubble\"");
                    // Both show and attention make a hidden form visible again.
                    foreach (string shows in new[] { "show", "attention" })
                    {
                        a.Say("{\"type\":\"hideLocal\"}");
                        a.Say("{\"type\":\"" + shows + "\"}");
                        Assert.True(a.Do(() => a.Form.Visible));
                    }
                    // The person's close only folds the panel back to the bubble.
                    a.Say("{\"type\":\"mode\",\"mode\":\"panel\"}", "\"mode\":\"panel\"");
                    int m = App.Mark();
                    // Closing the form in panel mode switches it to bubble mode, and the form
                    // stays shown and undisposed.
                    a.Do(() => a.Form.Close());
                    App.Wait(a.View, m, "\"mode\":\"bubble\"");
                    Assert.True(a.Do(() => a.Form.Visible && !a.Form.IsDisposed));
                }
            }
        }

        [Fact]
        public void TrayOpensShowsTellsThePageAndQuits()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // Reads the tray's private NotifyIcon through App.Field to reach its menu.
                    NotifyIcon icon = App.Field<NotifyIcon>(App.Field<Tray>(a.Ctx, "tray"), "icon");
                    ToolStripItemCollection items = icon.ContextMenuStrip.Items;
                    // Clicks the first menu item whose text matches exactly.
                    Action<string> click = text => a.Do(() => items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
                    a.Say("{\"type\":\"badge\",\"n\":3}");
                    a.Say("{\"type\":\"who\",\"name\":\"Ann\"}");
                    a.Say("{\"type\":\"paused\",\"on\":true}");
                    // The tooltip carries the badge count of 3.
                    Assert.Equal("EvriTix · 3 waiting", a.Do(() => icon.Text));
                    // Samples a pixel near the icon's top right, where the badge dot is drawn.
                    Color dot = a.Do(() => icon.Icon.ToBitmap().GetPixel(icon.Icon.Width - 4, 3));
                    Assert.True(dot.R > 180 && dot.G < 100, "a red dot: " + dot);
                    // After who and paused, the first item names the person and the fifth offers
                    // Resume cards.
                    Assert.Equal(new[] { "EvriTix · Ann signed in", "Resume cards" }, a.Do(() => new[] { items[0].Text, items[4].Text }));
                    // Each pair is a menu text and the tray action the page should then be told.
                    foreach (var c in new[] { new[] { "Bubble settings", "settings" }, new[] { "Resume cards", "resume" }, new[] { "Sign out", "signout" } })
                    {
                        int m = App.Mark();
                        click(c[0]);
                        App.Wait(a.View, m, "{\"type\":\"tray\",\"action\":\"" + c[1] + "\"}");
                    }
                    a.Say("{\"type\":\"hideLocal\"}");
                    click("Show the bubble");
                    Assert.True(a.Do(() => a.Form.Visible));
                    // Open is an app window, or the panel once the page says it shows no windows.
                    int n = App.Mark();
                    // While windows are in use, Open opens /desk as an app window; after uiMode
                    // with windows false it opens the panel.
                    click("Open EvriTix");
                    App.Wait(a.View, n, "\"type\":\"windows\"", "\"path\":\"/desk\"");
                    a.Say("{\"type\":\"uiMode\",\"windows\":false}");
                    n = App.Mark();
                    click("Open EvriTix");
                    App.Wait(a.View, n, "\"mode\":\"panel\"");
                    // Quit asks first (Mono draws the question as a form); Yes closes everything.
                    a.Form.BeginInvoke(new Action(() => items.Cast<ToolStripItem>().First(i => i.Text == "Quit EvriTix").PerformClick()));
                    Button yes = null;
                    // Polls for up to ten seconds for the Yes button of a message box titled
                    // EvriTix.
                    for (int i = 0; i < 100 && yes == null; i++, Thread.Sleep(100))
                        yes = a.Do(() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Text == "EvriTix")
                            .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(x => x.Text == "Yes"));
                    a.Do(() => yes.PerformClick());
                    // (Only the process's first UI thread ends on ExitThread under Mono: what closed is checked.)
                    for (int i = 0; i < 100 && !a.Form.IsDisposed; i++) Thread.Sleep(100);
                    // Keep records this end as a quit.
                    Assert.Equal("quit", Json.Str(Keep.Load(), "endKind"));
                    Assert.True(a.Form.IsDisposed);
                    // Yes also closed every app window, and the tray icon is no longer visible.
                    Assert.Empty(AppWindow.All);
                    Assert.False(icon.Visible);
                }
            }
        }

        [Fact]
        public void RelaunchStartsTheOtherInterfacesCopyAndCloses()
        {
            // As its own process: the relaunch starts Application.ExecutablePath, here EvriTix.exe.
            using (Server s = new Server())
            {
                App.NewHome();
                App.Settle(s.Url);
                // Starts EvriTix.exe from the test directory under mono, with stdin and stdout
                // redirected so pages can be played in and navigations read out.
                ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvriTix.exe") + "\"")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                si.EnvironmentVariables["TMPDIR"] = Server.Temp("tmp");   // its own single-instance pipe
                using (Process p = Process.Start(si))
                {
                    int next = 0;
                    try
                    {
                        // Reads output lines until one contains what, or gives up after 30
                        // seconds; false means time ran out or output ended. Each call carries on
                        // from where the last one stopped reading.
                        Func<string, bool> until = what => Task.Run(() =>
                        {
                            for (string l; (l = p.StandardOutput.ReadLine()) != null; ) if (l.Contains(what)) return true;
                            return false;
                        }).Wait(30000);
                        // View 1 of the first copy has loaded the bubble page.
                        Assert.True(until("1 nav " + s.Url + "/bubble?"));
                        // Played as view 1's page asking for a relaunch with windows.
                        p.StandardInput.WriteLine("1 {\"type\":\"relaunch\",\"windows\":true}");
                        // The first copy must exit within 15 seconds.
                        Assert.True(p.WaitForExit(15000));
                        // The new copy (same output) opens an app window: it was asked with --restart --window.
                        Assert.True(until("2 nav " + s.Url + "/desk ok"));
                        var keep = Keep.Load();
                        // runPid in Keep is the new copy's process id, which finally uses to kill
                        // it.
                        next = Convert.ToInt32(keep["runPid"]);
                        Assert.NotEqual(p.Id, next);
                        // A close for a mode change is no close to report.
                        Assert.Equal(2, ((ArrayList)keep["starts"]).Count);
                        // Nothing is left pending in Keep.
                        Assert.Empty(Keep.Pending());
                    }
                    finally
                    {
                        // Kills both processes if they are still running, so a failed test leaves
                        // none behind.
                        if (!p.HasExited) p.Kill();
                        if (next > 0) try { Process.GetProcessById(next).Kill(); } catch { }
                    }
                }
            }
        }

        [Fact]
        public void FrostIsTheScreenBehindTheRect()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    Rectangle b = Bounds(a);
                    // Something red just left of the bubble; the rect runs from there off the screen.
                    Form red = a.Do(() =>
                    {
                        // A borderless red form 200 wide, ending 20 left of the bubble and as tall
                        // as it.
                        Form f = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Red, ShowInTaskbar = false,
                            StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(b.X - 220, b.Y, 200, b.Height) };
                        f.Show();
                        f.Refresh();
                        return f;
                    });
                    // The rect is in window coordinates: -2000 to -50 from the bubble's left. Cut
                    // to the screen, it starts at screen x 0, which is -b.X, and is b.X - 50 wide.
                    var frost = Msg(a.Say("{\"type\":\"frostAsk\",\"id\":7,\"rect\":[-2000,0,1950,60]}", "\"type\":\"frost\"", "\"id\":7"));
                    // What was captured: cut to the screen, at a third of its size.
                    Assert.Equal(new[] { -b.X, 0, b.X - 50, 60 }, ((ArrayList)frost["rect"]).Cast<int>().ToArray());
                    string src = (string)frost["src"];
                    Assert.StartsWith("data:image/jpeg;base64,", src);
                    using (Bitmap jpeg = new Bitmap(new MemoryStream(Convert.FromBase64String(src.Substring(23)))))
                    {
                        // Worked: a third of b.X - 50 by a third of 60, which is 20, using integer
                        // division.
                        Assert.Equal(new Size((b.X - 50) / 3, 20), jpeg.Size);
                        // A pixel 10 in from the right edge maps to screen x of about b.X - 80,
                        // inside the red form.
                        Color c = jpeg.GetPixel(jpeg.Width - 10, 10);
                        Assert.True(c.R > 200 && c.G < 80 && c.B < 80, "red behind the rect: " + c);
                    }
                    a.Do(() => red.Dispose());
                    // A rect over the bubble itself is answered with an empty src and no rect.
                    Assert.DoesNotContain("rect", a.Say("{\"type\":\"frostAsk\",\"id\":8,\"rect\":[0,0,4,4]}", "\"id\":8,\"src\":\"\""));
                }
            }
        }

        [Fact]
        public void UpdateStateGoesEachMinuteAndUpdateNowRunsTheTask()
        {
            // Saves PATH and SCHTASKS_DIR so finally can restore them, and makes a temp folder for
            // tasks.
            string path = Environment.GetEnvironmentVariable("PATH"), dir = Environment.GetEnvironmentVariable("SCHTASKS_DIR"), tasks = Server.Temp("tasks");
            // Puts the repo's stubs/schtasks directory first on PATH, so schtasks.exe is found
            // there, and points SCHTASKS_DIR at the temp tasks folder.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Server.Repo, "stubs", "schtasks") + ":" + path);
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
            try
            {
                using (Server s = new Server())
                {
                    using (App a = App.On(s))
                    {
                        // The status timer ticks every minute; its OnTick is called directly below
                        // instead of waiting for one.
                        System.Windows.Forms.Timer status = App.Field<System.Windows.Forms.Timer>(a.Ctx, "status");
                        Assert.Equal(60000, status.Interval);
                        int m = App.Mark();
                        a.Do(() => App.Call(status, "OnTick", EventArgs.Empty));
                        App.Wait(a.View, m, "\"type\":\"update\"");
                        // Without the updates task the page hears that the computer refused.
                        a.Say("{\"type\":\"updateNow\"}", "\"type\":\"update\"", "didn\\u0027t let the app start its update");
                        string done = Path.Combine(tasks, "ran");
                        // Creates a task with the updates name whose action touches done;
                        // updateNow then reports an empty error and runs it.
                        Process.Start("schtasks.exe", "/Create /F /TN \"EvriTix app updates\" /TR \"touch '" + done + "'\"").WaitForExit();
                        a.Say("{\"type\":\"updateNow\"}", "\"type\":\"update\"", "\"error\":\"\"");
                        // Waits up to five seconds for the task to create the file.
                        for (int i = 0; i < 50 && !File.Exists(done); i++) Thread.Sleep(100);
                        Assert.True(File.Exists(done));
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SCHTASKS_DIR", dir);
            }
        }
    }
}
