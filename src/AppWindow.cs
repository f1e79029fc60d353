using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvriTix.Bubble
{
    // One window of the server's app on one of its pages, with its own taskbar button and a
    // standard frame. The bubble keeps the list of them and can put them away into itself.
    internal class AppWindow : Form
    {
        // The open windows, oldest first.
        public static readonly List<AppWindow> All = new List<AppWindow>();
        // The app is closing for a restart, a crash or a sign-out: windows closing then leave the
        // saved list as it is, so they reopen.
        public static bool Leaving;
        public static event Action<string, AppWindow> NewWindow;
        public static event Action Changed;
        public static event Action<AppWindow> Landed, PatientAsked, ShrinkToBubble;
        public static Func<Rectangle> BubbleSpot = delegate { return Rectangle.Empty; };
        static int made;

        public readonly string Id;
        readonly Prefs prefs;
        readonly string origin;
        readonly WebView2 web = new WebView2();
        AppWindow behind;           // opened behind this one; given the front back once shown
        string path;
        string thumb = "";
        bool ready;

        public AppWindow(Prefs p, string origin, string path, AppWindow after)
        {
            prefs = p;
            this.origin = origin;
            this.path = path;
            behind = after;
            Id = "w" + (++made);
            Text = "EvriTix";
            StartPosition = FormStartPosition.Manual;
            Point at = after != null ? after.Location : Cursor.Position;
            Rectangle wa = Screen.FromPoint(at).WorkingArea;
            int dpi = Dpi.At(at, 96);
            float k = dpi / 96f;
            Icon = Tray.ForWindow(dpi);
            // 1280 x 860 dip fits the app's pages; a smaller screen gets most of itself, with room
            // left to offset a window opened behind another.
            Size s = new Size(Math.Min((int)(1280 * k), wa.Width * 9 / 10), Math.Min((int)(860 * k), wa.Height * 9 / 10));
            Point l = after != null ? new Point(after.Left + (int)(32 * k), after.Top + (int)(32 * k))
                : new Point(wa.Left + (wa.Width - s.Width) / 2, wa.Top + (wa.Height - s.Height) / 2);
            Bounds = new Rectangle(Math.Max(wa.Left, Math.Min(l.X, wa.Right - s.Width)),
                Math.Max(wa.Top, Math.Min(l.Y, wa.Bottom - s.Height)), s.Width, s.Height);
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            All.Add(this);
            Changed?.Invoke();
            Save();
        }

        public static AppWindow Showing(string path)
        {
            foreach (AppWindow w in All) if (w.path == path) return w;
            return null;
        }

        // A path of the server: anything else (another host, a file, a broken address) could
        // take the window off the server.
        public static bool SafePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p[0] != '/' || p.Contains("//") || p.Contains("\\")) return false;
            foreach (char c in p) if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
            return true;
        }

        public static void SaveOpen(Prefs p)
        {
            p.Open = new List<string>();
            foreach (AppWindow w in All) p.Open.Add(w.path);
            p.Save();
        }

        void Save()
        {
            if (!Leaving) SaveOpen(prefs);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Opened behind another window: that one keeps the front, this waits below it.
            if (behind != null && !behind.IsDisposed && behind.Visible) behind.Activate();
            behind = null;
        }

        async void Start()
        {
            try { await web.EnsureCoreWebView2Async(await WebEnv.Get()); }
            catch (Exception)
            {
                // The bubble already told the person about a missing browser; this window just goes.
                Close();
                return;
            }
            CoreWebView2 cwv = web.CoreWebView2;
            WebEnv.Lock(cwv);
            cwv.WebMessageReceived += OnMessage;
            cwv.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                string p = PathOf(e.Uri);
                if (p == null) BubbleForm.OpenExternal(e.Uri);
                else if (SafePath(p)) NewWindow?.Invoke(p, this);
            };
            cwv.NavigationStarting += (s, e) =>
            {
                if (PathOf(e.Uri) == null)
                {
                    e.Cancel = true;            // anything off the server opens in the browser
                    BubbleForm.OpenExternal(e.Uri);
                    return;
                }
                // Each page says ready again; until then posts are dropped.
                ready = false;
            };
            cwv.SourceChanged += (s, e) =>
            {
                string p = PathOf(cwv.Source);
                if (p == null || p == path) return;
                path = p;
                Changed?.Invoke();
                Save();
            };
            cwv.DocumentTitleChanged += (s, e) =>
            {
                Text = string.IsNullOrEmpty(cwv.DocumentTitle) ? "EvriTix" : cwv.DocumentTitle;
                Changed?.Invoke();
            };
            cwv.Navigate(origin + path);
        }

        // The path and query of an address on the server; null for any other address. The
        // trailing slash stops a host that merely begins with the same name.
        string PathOf(string uri)
        {
            Uri u;
            if (uri == null || !uri.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(uri, UriKind.Absolute, out u)) return null;
            return u.PathAndQuery;
        }

        void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (PathOf(e.Source) == null) return;
            Dictionary<string, object> m;
            try { m = Json.Parse(e.WebMessageAsJson); }
            catch { return; }
            if (Json.Str(m, "type") != "ready") return;
            ready = true;
            PatientAsked?.Invoke(this);
            _ = Snap();
        }

        public void Post(Dictionary<string, object> msg)
        {
            // As the bubble's: posts before the page says ready are dropped, not queued.
            if (!ready || web.CoreWebView2 == null) return;
            try { web.CoreWebView2.PostWebMessageAsJson(Json.Write(msg)); }
            catch { }
        }

        public void Go(string p)
        {
            if (!SafePath(p) || p == path) return;
            // Before the view has started, it starts on this path.
            if (web.CoreWebView2 == null) path = p;
            else web.CoreWebView2.Navigate(origin + p);
        }

        public void Follow(string p)
        {
            Post(new Dictionary<string, object> { { "type", "follow" }, { "path", p } });
        }

        public void Restore()
        {
            if (IsDisposed) return;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        public void ComeBack(Rectangle from, string p)
        {
            if (p != null) Go(p);
            if (Visible && WindowState != FormWindowState.Minimized) { Restore(); return; }
            Ghost.Fly(from, WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, Restore);
        }

        public void ShowFrom(Rectangle from)
        {
            Ghost.Fly(from, Bounds, delegate
            {
                if (IsDisposed) return;
                Show();
                Activate();
            });
        }

        // Into the bubble: the bubble shows first so there is somewhere to land.
        public async void PutAway()
        {
            if (!Visible) return;
            ShrinkToBubble?.Invoke(this);
            bool shown = WindowState != FormWindowState.Minimized;
            // The picture is taken while the page still shows; a hidden view has none to give.
            if (shown) await Snap();
            if (IsDisposed || !Visible) return;
            Rectangle from = shown ? Bounds : Rectangle.Empty;
            Hide();
            Ghost.Fly(from, BubbleSpot(), delegate { Landed?.Invoke(this); });
        }

        public void CloseNow()
        {
            Close();
        }

        public Dictionary<string, object> ListItem()
        {
            return new Dictionary<string, object> { { "id", Id }, { "path", path }, { "title", Text }, { "min", !Visible } };
        }

        public string Thumb()
        {
            return thumb;
        }

        // The page as a small JPEG, for the bubble's list of windows.
        async Task Snap()
        {
            if (web.CoreWebView2 == null) return;
            try
            {
                using (MemoryStream full = new MemoryStream())
                {
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, full);
                    full.Position = 0;
                    using (Image img = Image.FromStream(full))
                    using (Bitmap small = new Bitmap(240, Math.Max(1, img.Height * 240 / Math.Max(1, img.Width))))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(small)) g.DrawImage(img, 0, 0, small.Width, small.Height);
                        small.Save(ms, ImageFormat.Jpeg);
                        thumb = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { }
        }

        // Putting away and bringing back change how the window is listed.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Changed?.Invoke();
        }

        // A close by the person, by the app or before the window ever showed: it leaves the list.
        protected override void Dispose(bool disposing)
        {
            if (disposing && All.Remove(this))
            {
                Changed?.Invoke();
                Save();
            }
            base.Dispose(disposing);
        }
    }
}
