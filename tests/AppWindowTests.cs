/*
 * Drives the app's full windows through messages from the bubble's page, then checks the window
 * list sent back, the views made and the saved list of open paths. Each test starts a Server and
 * an App on it and opens windows with Open. Open posts an openFull message and waits for the new
 * view's navigation to end ok. Window state is read through a.Do. A mark taken before an action
 * limits a wait to lines printed after that mark, so an earlier line that happens to match can't
 * satisfy it.
 */
using System;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace EvriTix.Bubble
{
    // The app's windows as BubbleApp and the bubble's page drive them, each window's page played
    // through the browser stand-in.
    public class AppWindowTests
    {
        /// <summary>
        /// Builds the bubble page's openFull message; the path is inserted unescaped, so callers
        /// pass only plain paths.
        /// </summary>
        static string OpenFull(string path) { return "{\"type\":\"openFull\",\"path\":\"" + path + "\"}"; }

        // Opens a window on path from the bubble's page; the window's view number.
        static int Open(App a, string path)
        {
            // The mark comes before the message, so the wait below matches this window's
            // navigation and not one printed earlier.
            int m = App.Mark();
            a.Say(OpenFull(path), "\"type\":\"windows\"", "\"path\":\"" + path + "\"");
            // The window's view has just been made, so its number equals the count of views so
            // far, since view n is Views[n - 1].
            int w = WebView2.Views.Count;
            App.Wait(w, m, " nav ", path, " ok");
            return w;
        }

        /// <summary>
        /// Window count, read through a.Do like all the other AppWindow state here.
        /// </summary>
        static int Count(App a) { return a.Do(() => AppWindow.All.Count); }

        [Fact]
        public void OpensComesBackPutsAwayAndCloses()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    int w = Open(a, "/desk");
                    // The first window's id is what the later win messages name to minimize it,
                    // bring it forward and close it.
                    string id = a.Do(() => AppWindow.All[0].Id);
                    // The same again brings that window back; a path off the server opens nothing.
                    a.Say(OpenFull("/desk"));
                    a.Say(OpenFull("//evil"));
                    // Still one window and no new view: the repeat reused /desk and //evil was
                    // turned away.
                    Assert.Equal(1, Count(a));
                    Assert.Equal(w, WebView2.Views.Count);
                    a.Say("{\"type\":\"win\",\"id\":\"" + id + "\",\"act\":\"min\"}", "{\"type\":\"gulp\"}");
                    // Minimizing keeps the window in All but leaves it not visible.
                    Assert.False(a.Do(() => AppWindow.All[0].Visible));
                    a.Say("{\"type\":\"win\",\"id\":\"" + id + "\",\"act\":\"front\"}", "\"type\":\"windows\"", "\"min\":false");
                    // Closing the only window empties both the list sent to the page and the saved
                    // Open list.
                    a.Say("{\"type\":\"win\",\"id\":\"" + id + "\",\"act\":\"close\"}", "{\"type\":\"windows\",\"list\":[]}");
                    Assert.Empty(Prefs.Load().Open);
                }
            }
        }

        [Fact]
        public void TenWindowsAtMostAndTheNewestComesForward()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // Ten windows, /p1 to /p10, fill the limit; All[9] is the last one opened.
                    for (int i = 1; i <= 10; i++) Open(a, "/p" + i);
                    string newest = a.Do(() => AppWindow.All[9].Id);
                    // The newest is minimized first so the test can see it come forward when the
                    // limit is hit.
                    a.Say("{\"type\":\"win\",\"id\":\"" + newest + "\",\"act\":\"min\"}", "\"type\":\"windows\"", "\"min\":true");
                    int views = WebView2.Views.Count;
                    // An eleventh open at the limit adds no path and no view. The list then shows
                    // no minimized window, so the newest was brought back instead.
                    string list = a.Say(OpenFull("/p11"), "\"type\":\"windows\"");
                    Assert.DoesNotContain("\"min\":true", list);
                    Assert.DoesNotContain("/p11", list);
                    Assert.Equal(10, Count(a));
                    Assert.Equal(views, WebView2.Views.Count);
                }
            }
        }

        [Fact]
        public void ReadyPageGetsPatientThumbAndFollow()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    int w = Open(a, "/desk");
                    // The mark sits before the early follow, so the later waits would also see
                    // anything that follow printed.
                    int m = App.Mark();
                    // Before the page says ready, a post to it is dropped.
                    a.Say("{\"type\":\"follow\",\"path\":\"/desk/1\"}");
                    // Plays view w's page saying ready; after that the window sends it odPatient.
                    App.Page(w, "{\"type\":\"ready\"}");
                    App.Wait(w, m, "\"type\":\"odPatient\"");
                    a.Say("{\"type\":\"follow\",\"path\":\"/desk/2\"}");
                    // The follow that reaches the page must carry the second path.
                    Assert.Contains("/desk/2", App.Wait(w, m, "\"type\":\"follow\""));
                    // A thumbnail request is answered with a winThumb holding a JPEG data URL.
                    a.Say("{\"type\":\"winThumbs\"}", "\"type\":\"winThumb\"", "data:image/jpeg;base64,");
                }
            }
        }

        [Fact]
        public void PageOpensBehindAndStaysOnTheServer()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    int w = Open(a, "/desk");
                    // The window's page object, used to act as that page navigating or asking for
                    // a new window.
                    Microsoft.Web.WebView2.Core.CoreWebView2 page = WebView2.Views[w - 1].CoreWebView2;
                    int m = App.Mark();
                    page.OpenNew(s.Url + "/desk/stock");
                    // A new-window request for a server address opens another app window as view w
                    // + 1.
                    App.Wait(w + 1, m, " nav ", "/desk/stock", " ok");
                    // The new window is placed below and to the right of the one that opened it.
                    Assert.True(a.Do(() => AppWindow.All[1].Left > AppWindow.All[0].Left && AppWindow.All[1].Top > AppWindow.All[0].Top));
                    // Its page moves on inside the server: the list and the saved list follow.
                    page.PageNavigates(s.Url + "/desk/today");
                    // The updated list goes to the bubble's view, and the new path is also used as
                    // its title.
                    App.Wait(a.View, m, "\"type\":\"windows\"", "\"path\":\"/desk/today\",\"title\":\"/desk/today\"");
                    // Saved order: the first window's new path, then the second window's.
                    Assert.Equal(new[] { "/desk/today", "/desk/stock" }, Prefs.Load().Open);
                    // A file address is cancelled and the window keeps its last server path.
                    page.PageNavigates("file:///etc/hostname");
                    App.Wait(w, m, " nav file:///etc/hostname cancelled");
                    Assert.Equal("/desk/today", a.Do(() => (string)AppWindow.All[0].ListItem()["path"]));
                }
            }
        }

        [Fact]
        public void KilledWithWindowsOpenReopensThem()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // Two windows are still open when this first app is disposed.
                    Open(a, "/desk");
                    Open(a, "/p1");
                    // Nothing of a killed app runs at its end; Leaving keeps the saved list so.
                    AppWindow.Leaving = true;
                }
                // Because Leaving was set, the saved list still holds both paths after the app
                // ended.
                Assert.Equal(new[] { "/desk", "/p1" }, Prefs.Load().Open);
                // With reopen: true the new app opens the saved paths; the second one, /p1, is the
                // bubble's view plus two.
                using (App a = new App(reopen: true))
                {
                    App.Wait(a.View + 2, 0, " nav ", "/p1", " ok");
                    a.Ready();
                    // This start reports reopened as -1 in its hello, and the start with updated:
                    // true below reports 2.
                    Assert.Contains("\"reopened\":-1", App.Wait(a.View, 0, "\"type\":\"hello\""));
                    AppWindow.Leaving = true;
                }
                using (App a = new App(updated: true, reopen: true))
                {
                    a.Ready();
                    Assert.Contains("\"reopened\":2", App.Wait(a.View, 0, "\"type\":\"hello\""));
                }
            }
        }

        [Fact]
        public void SafePathIsOnlyAPathOfTheServer()
        {
            // A server path with a query passes; null, empty, relative, protocol-relative, double
            // slash, backslash, space and control character each fail.
            Assert.True(AppWindow.SafePath("/desk/p/4?tab=2"));
            foreach (string p in new[] { null, "", "desk", "//evil.example", "/a//b", "/a\\b", "/a b", "/a\u0001" })
                Assert.False(AppWindow.SafePath(p));
        }
    }
}
