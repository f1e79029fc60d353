// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge browser control) off Windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // Every view ever made, in order: view n is Views[n - 1] (the bubble is 1).
        public static readonly IList<WebView2> Views = new List<WebView2>();

        private readonly TaskCompletionSource<bool> made = new TaskCompletionSource<bool>();
        private bool asked;

        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            lock (Views)
            {
                Views.Add(this);
                Number = Views.Count;
            }
            // The pages are played from standard input: "<n> <json>" is view n's page posting json.
            if (Number == 1)
                new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = Console.In.ReadLine()) != null) CoreWebView2.Play(line);
                    }
                    catch (Exception) { }   // no usable input: nothing to play
                }) { IsBackground = true }.Start();
        }

        public int Number { get; private set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        // As the real control, the browser comes only once the control has a window.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            asked = true;
            if (IsHandleCreated) Make();
            return made.Task;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (asked) Make();
        }

        private void Make()
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(this);
            made.SetResult(true);
        }

        // Browser events reach the host on the control's thread, as the real control raises them.
        internal void OnUi(Action a)
        {
            // Mono's BeginInvoke drops a handler's exception; a browser event's goes to the thread's
            // exception handler, as on Windows.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { try { a(); } catch (Exception e) { Application.OnThreadException(e); } })); }
            catch (InvalidOperationException) { }   // the window closed meanwhile: its page went with it
        }

        // No page is drawn; the view's number and address show which window is which on a screenshot.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var b = new SolidBrush(DefaultBackgroundColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            string text = "view " + Number + "\n" + (CoreWebView2 == null ? "" : CoreWebView2.Source);
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.Black, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
