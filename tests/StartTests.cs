/*
 * Checks what happens when the app is started while a copy is already running, and how the tucked
 * mode places and saves the window. Starts go through a local Main that calls the program's own
 * entry point, and each test runs against its own Server and App.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EvriTix.Bubble
{
    public class StartTests
    {
        /// <summary>
        /// Program.Main is non-public, so it is reached by reflection. The args array is wrapped in
        /// an object array so that it arrives as the single string[] parameter.
        /// </summary>
        static int Main(params string[] args)
        {
            return (int)typeof(BubbleApp).Assembly.GetType("EvriTix.Bubble.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void SecondStartHandsItsRequestToTheRunningCopy()
        {
            using (Server s = new Server())
            {
                using (App app = App.On(s))
                {
                    // The view count and mark are taken before either start, so the checks below
                    // count only what those starts caused.
                    int views = Microsoft.Web.WebView2.WinForms.WebView2.Views.Count, m = App.Mark();
                    // A background start finds the copy and hands it nothing.
                    Assert.Equal(0, Main("--background"));
                    Assert.Equal(0, Main("--window", "/desk"));
                    App.Wait(views + 1, m, " nav ", "/desk", " ok");
                    // The view count went up by exactly one, so the background start opened no
                    // view of its own.
                    Assert.Equal(views + 1, Microsoft.Web.WebView2.WinForms.WebView2.Views.Count);
                }
            }
        }

        [Fact]
        public void TuckedDocksAtTheNearerEdgeAndIsSaved()
        {
            using (Server s = new Server())
            {
                using (App app = App.On(s))
                {
                    app.Say("{\"type\":\"mode\",\"mode\":\"tucked\"}", "\"mode\":\"tucked\"");
                    System.Drawing.Rectangle b = app.Do(() => app.Form.Bounds), wa = Screen.PrimaryScreen.WorkingArea;
                    Assert.Equal(new System.Drawing.Size(64, 64), b.Size);
                    // On this screen the right edge is the nearer one, so the 64 by 64 box sits
                    // flush with the working area's right side.
                    Assert.Equal(wa.Right, b.Right);
                    Assert.True(Prefs.Load().Tucked);
                    // resetPosition re-enters the tuck; it doesn't untuck.
                    app.Say("{\"type\":\"resetPosition\"}", "\"mode\":\"tucked\"");
                    Assert.True(Prefs.Load().Tucked);
                }
            }
        }
    }
}
