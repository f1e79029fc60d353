/*
 * Each test drives a BubbleApp through the App harness and checks what it changes outside the
 * page. One test flips autostart from page messages and reads the current user's Run registry
 * value. One starts with autostart not yet settled, expecting it to be turned on once and recorded
 * in Prefs. One checks that folding is undone both by the page's unfold message and by Panel. One
 * checks that idle ticks reach both the bubble's view and a window's view. Every test works on a
 * fresh settings folder, so no state carries between them.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace EvriTix.Bubble
{
    // The desktop pieces as BubbleApp joins them: autostart, fold, the idle ticks.
    public class DesktopTests
    {
        /// <summary>
        /// Reads the "EvriTix" value under the current user's Run key, giving null when the key or
        /// the value is missing.
        /// </summary>
        static object RunValue()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k == null ? null : k.GetValue("EvriTix");
        }

        [Fact]
        public void PageTurnsAutostartOffAndOn()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    // Say waits for the app's autostart answer, so the registry read below sees
                    // the change already made.
                    a.Say("{\"type\":\"autostart\",\"on\":false}", "{\"type\":\"autostart\",\"on\":false}");
                    Assert.Null(RunValue());
                    a.Say("{\"type\":\"autostart\",\"on\":true}", "{\"type\":\"autostart\",\"on\":true}");
                    // The expected value is the quoted executable path of this process followed by
                    // --background.
                    Assert.Equal("\"" + System.Windows.Forms.Application.ExecutablePath + "\" --background", RunValue());
                }
            }
        }

        [Fact]
        public void FirstStartTurnsAutostartOnOnce()
        {
            // No Settle call here, so this start is the first one this settings folder sees.
            App.NewHome();
            AutoStart.On = false;
            // Constructing and disposing the app at once is enough: the autostart decision is made
            // during startup.
            using (new App()) { }
            Assert.True(AutoStart.On);
            Assert.True(Prefs.Load().AutostartSet);
            // The person turned it off; later starts leave that alone.
            AutoStart.On = false;
            // Prefs now records autostart as settled, so this start leaves the value off.
            using (new App()) { }
            Assert.False(AutoStart.On);
        }

        [Fact]
        public void UnfoldAndThePanelUnfold()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    Fold fold = App.Field<Fold>(a.Ctx, "fold");
                    // The mark is taken before Set, so Wait skips fold lines from earlier in the
                    // run.
                    int m = App.Mark();
                    // Do runs the call on the form's UI thread through Invoke.
                    a.Do(() => fold.Set(true));
                    App.Wait(a.View, m, "{\"type\":\"fold\",\"on\":true}");
                    a.Say("{\"type\":\"unfold\"}", "{\"type\":\"fold\",\"on\":false}");
                    a.Do(() => fold.Set(true));
                    // The mark is taken after the second fold, so only the unfold line printed by
                    // Panel can match.
                    m = App.Mark();
                    a.Do(() => App.Call(a.Ctx, "Panel"));
                    App.Wait(a.View, m, "{\"type\":\"fold\",\"on\":false}");
                    Assert.False(fold.Folded);
                }
            }
        }

        [Fact]
        public void IdleTickReachesEveryPage()
        {
            using (Server s = new Server())
            {
                // App.On is not used because this start needs ask: "window".
                App.NewHome();
                App.Settle(s.Url);
                // Started with a window asked for: the bubble's view and the window's.
                using (App a = new App(ask: "window"))
                {
                    a.Ready();
                    // Views are numbered in creation order, so the window's view comes right after
                    // the bubble's.
                    int w = a.View + 1;
                    App.Wait(w, 0, " nav ", "/desk", " ok");
                    App.Page(w, "{\"type\":\"ready\"}");
                    App.Wait(w, 0, "\"type\":\"odPatient\"");
                    // The first tick comes 15 s after the start.
                    App.Wait(a.View, 0, "\"type\":\"pcIdle\"", "\"sec\":");
                    App.Wait(w, 0, "\"type\":\"pcIdle\"", "\"sec\":");
                }
            }
        }
    }
}
