using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvriTix.Bubble
{
    /// <summary>
    /// The bubble window and, once opened, the panel. A frameless window that hosts
    /// the server's bubble page in a webview and shapes itself to what the page reports.
    /// </summary>
    internal class BubbleForm : Form
    {
        public event Action<Dictionary<string, object>> PageMessage;

        /// <summary>The window was placed - after each layout and at the end of a drag.</summary>
        public event Action Placed;

        /// <summary>The window came to the front because it was picked from the taskbar.</summary>
        public event Action Summoned;

        private const int Edge = 16;                // dip: margin from the work area

        private readonly Prefs prefs;
        private readonly WebView2 web = new WebView2();
        private string mode = "bubble";             // "bubble" | "tucked" | "panel"
        private Size bubbleDip = new Size(340, 84);
        private int aboveDip;                       // top strip excluded from the shown rect
        private int[][] shapeDip;                   // the bubble's parts, [x, y, w, h, r] in dip
        private int panelDip;                       // panel height; 0 = the whole work area
        private bool clipRight;                     // a clip is measured from the window's right
        private int[][] clipMore;                   // further rects that belong to the clip
        private int[] clipDip;                      // [x, y, w, h, r]
        private bool glassOn = true;
        private string origin = "";                 // the server's origin; navigation is confined to it
        private bool ready;

        private bool backdrop, darkOn, fixedW, wide, growNext;
        private int[] growClip;
        private Timer growTimer;
        private bool hidden;
        private Timer hiddenTimer;
        private bool wasFrosted;
        private int PanelWidth = 470, ListWidth = 482;   // dip
        private DateTime downloadAt = DateTime.MinValue;

        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr rgn, uint flags);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);

        public BubbleForm(Prefs p)
        {
            prefs = p;
            Text = "EvriTix";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;                   // every window is on the taskbar, bubble included
            TopMost = p.OnTop;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(246, 249, 248);
            Icon = Tray.ForWindow(DeviceDpi);    // native size for this monitor - a 16 px icon upscales blurry on a 4K/150% screen

            mode = "bubble";   // a panel is never restored
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;     // shows for an instant on a slow navigation
            Controls.Add(web);

            ApplyGeometry();   // settle the window before the webview is created
            // Re-lay out when the display settings change.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (s, e) => {
                if (IsHandleCreated) BeginInvoke(new Action(ApplyGeometry));
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            backdrop = Backdrop.Apply(Handle);
            if (!backdrop) return;
            BackColor = Color.Black;                                   // never shown - the webview always covers it
            web.DefaultBackgroundColor = Color.Transparent;
            ApplyGeometry();
        }

        private bool Frosted { get { return backdrop && glassOn && mode == "panel" && !wide && !fixedW; } }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_APPWINDOW = 0x00040000,
                    WS_SYSMENU = 0x00080000, WS_MINIMIZEBOX = 0x00020000, CS_DROPSHADOW = 0x00020000;
                var cp = base.CreateParams;
                // APPWINDOW keeps the bubble on the taskbar - the one way to reach it again after a close,
                // since it never takes focus and so cannot be alt-tabbed to.
                cp.ExStyle = (cp.ExStyle & ~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW;
                cp.Style |= WS_SYSMENU | WS_MINIMIZEBOX;        // the taskbar button's window menu
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        /// <summary>Create the webview and open the bubble page.</summary>
        public async void Start()
        {
            try { await web.EnsureCoreWebView2Async(await WebEnv.Get()); }
            catch (Exception)
            {
                MessageBox.Show(
                    "EvriTix needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\n" +
                    "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703, then open EvriTix again.",
                    "EvriTix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Application.Exit();
                return;
            }

            CoreWebView2 cwv = web.CoreWebView2;
            WebEnv.Lock(cwv);
            cwv.WebMessageReceived += OnMessage;
            // New windows never open inside the app; their address goes to the browser.
            cwv.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            cwv.NavigationStarting += OnNavigating;
            cwv.DownloadStarting += (s, e) => { downloadAt = DateTime.UtcNow; };
            cwv.NavigationCompleted += OnNavigated;
            cwv.ServerCertificateErrorDetected += (s, e) => {
                // A certificate error is never overridden; the local error page replaces it.
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                BeginInvoke(new Action(() => ShowLocal(LocalPages.CertError(prefs.Server))));
            };

            Navigate();
        }

        /// <summary>Open the server's bubble page, or the setup page while no usable server is set.</summary>
        public void Navigate()
        {
            if (string.IsNullOrEmpty(prefs.Server))
            {
                ShowLocal(LocalPages.Setup("", null));
                return;
            }
            Uri u;
            if (!Uri.TryCreate(prefs.Server.TrimEnd('/') + "/bubble", UriKind.Absolute, out u))
            {
                ShowLocal(LocalPages.Setup(prefs.Server, null));
                return;
            }
            origin = u.GetLeftPart(UriPartial.Authority);
            ready = false;
            // The machine name and version go with each load; the backdrop flag tells the page the
            // window can draw acrylic behind it.
            web.CoreWebView2.Navigate(u.ToString() + "?pc=" + Uri.EscapeDataString(Environment.MachineName)
                + "&v=" + Uri.EscapeDataString(Version.Text) + (backdrop ? "&backdrop=acrylic" : ""));
        }

        private void ShowLocal(string html)
        {
            SetMode("panel");
            ready = false;
            web.CoreWebView2.NavigateToString(html);
        }

        private void OnNavigating(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith("data:") || e.Uri == "about:blank") return;
            // Navigation stays only within the server's origin; the trailing slash stops a host
            // that merely begins with the same name.
            if (origin != "" && e.Uri.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;            // anything off the server opens in the browser
            OpenExternal(e.Uri);
        }

        private void OnNavigated(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // A download ends the navigation with an error status; that case is not treated as
            // offline.
            if (WebEnv.WasDownload(downloadAt, e.WebErrorStatus)) return;
            if (WebEnv.IsCertError(e.WebErrorStatus))
            {
                ShowLocal(LocalPages.CertError(prefs.Server));
                return;
            }
            ShowLocal(LocalPages.Offline(prefs.Server));
        }

        private void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try { m = Json.Parse(e.WebMessageAsJson); }
            catch { return; }
            // a local page (setup, offline, certificate error) is not of the server's origin
            bool local = !e.Source.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase) || origin == "";
            string type = Json.Str(m, "type");

            switch (type)
            {
                case "setServer":
                    // Only a local page may set the server; a server page cannot redirect the app
                    // elsewhere.
                    if (!local) return;
                    string url = Json.Str(m, "url").Trim();
                    if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
                    Uri u;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https")
                    {
                        ShowLocal(LocalPages.Setup(url, "Use the address that starts with https://"));
                        return;
                    }
                    prefs.Server = u.GetLeftPart(UriPartial.Authority);
                    prefs.Save();
                    Navigate();
                    return;
                case "retry":
                    Navigate();
                    return;
                case "changeServer":
                    ShowLocal(LocalPages.Setup(prefs.Server, null));
                    return;
                case "hideLocal":
                    Hide();
                    return;
            }
            // Everything below shapes or places the window and is accepted only from the server's
            // own origin.
            if (local) return;

            switch (type)
            {
                case "ready":
                    ready = true;
                    PostMode();
                    break;
                case "size":
                    // Page sizes are clamped to 56..800 wide and 56..1400 high dip; missing values
                    // fall back to 340 by 84.
                    bubbleDip = new Size(Clamp(Json.Int(m, "w", 340), 56, 800), Clamp(Json.Int(m, "h", 84), 56, 1400));
                    // The above strip can never exceed the bubble's height.
                    aboveDip = Clamp(Json.Int(m, "above", 0), 0, bubbleDip.Height);
                    shapeDip = Rects(m);
                    ApplyGeometry();
                    break;
                case "onTop":
                    prefs.OnTop = Json.Bool(m, "on");
                    prefs.Save();
                    TopMost = prefs.OnTop;
                    KeepOnTop();
                    break;
                case "resetPosition":
                    prefs.X = -1;
                    prefs.Y = -1;
                    // Re-entering the current mode relays out at the default spot.
                    SetMode(mode);
                    prefs.Save();
                    break;
                case "mode":
                    SetMode(Json.Str(m, "mode"), Json.Bool(m, "grow"));
                    break;
                case "fixedW":
                    if (!fixedW)
                    {
                        fixedW = true;
                        if (mode == "panel") ApplyGeometry();
                    }
                    TellFullW();
                    break;
                case "panelH":
                    panelDip = Clamp(Json.Int(m, "h", 0), 0, 4000);
                    if (mode == "panel") ApplyGeometry();
                    break;
                case "panelW":
                    int pw = Clamp(Json.Int(m, "w", 470), 420, 640);
                    if (pw != PanelWidth)
                    {
                        PanelWidth = pw;
                        if (mode == "panel") ApplyGeometry();
                    }
                    break;
                case "clip":
                    clipDip = Rect(m, "rect");
                    clipMore = clipDip != null ? Parts(m, "more") : null;
                    clipRight = Json.Str(m, "anchor") == "right";
                    if (mode == "panel")
                    {
                        // Clearing the clip in the panel means rebuilding the region from the
                        // layout.
                        if (clipDip == null) { ApplyGeometry(); return; }
                        ApplyClip();
                    }
                    // Clip and drag return before PageMessage, so listeners never see them.
                    return;
                case "wide":
                    wide = Json.Bool(m, "on");
                    ListWidth = wide ? Clamp(Json.Int(m, "w", 482), 300, 1800) : 482;
                    ApplyGeometry();
                    break;
                case "painted":
                    EndHidden();
                    break;
                case "drag":
                    BeginDrag();
                    return;
                case "backdrop":
                    glassOn = Json.Bool(m, "on");
                    darkOn = Json.Bool(m, "dark");
                    ApplyGeometry();
                    if (fixedW) TellFullW();
                    return;
                case "openFull":
                    // Forwarded only when AppWindow accepts the path; otherwise dropped.
                    if (!AppWindow.SafePath(Json.Str(m, "path"))) return;
                    break;
                case "show":
                    ShowBubble();
                    break;
            }

            var h = PageMessage;
            if (h != null) h(m);
        }

        public void Post(Dictionary<string, object> msg)
        {
            // Messages sent before the page says ready are dropped, not queued; PostMode is resent
            // on "ready".
            if (!ready || web.CoreWebView2 == null) return;
            try { web.CoreWebView2.PostWebMessageAsJson(Json.Write(msg)); }
            catch { }
        }

        private void TellFullW()
        {
            Post(new Dictionary<string, object> { ["type"] = "fullW", ["on"] = fixedW });
        }

        /// <summary>Whether the page has announced readiness since the last navigation.</summary>
        public bool PageReady { get { return ready; } }

        /// <summary>The origin navigation is confined to.</summary>
        public string Origin { get { return origin; } }

        /// <summary>The open form - bubble or panel.</summary>
        public string Mode { get { return mode; } }

        /// <summary>The part of the window that is actually painted - with a fixed-width
        /// page, only the panel and its list.</summary>
        public Rectangle ShownArea
        {
            get
            {
                if (!fixedW || mode != "panel") return Bounds;
                float k = Dpi96;
                int w = (int)((PanelWidth + (wide ? ListWidth : 0)) * k);

                w = Math.Min(w, Width);
                return OnRight ? new Rectangle(Right - w, Top, w, Height) : new Rectangle(Left, Top, w, Height);
            }
        }

        /// <summary>Where the bubble sits on the screen. Empty while hidden.</summary>
        public Rectangle Spot
        {
            get { return Visible && !bubbleAt.IsEmpty ? bubbleAt : Rectangle.Empty; }
        }

        /// <summary>A page-coordinate rectangle as the bubble paints it on the screen.</summary>
        public Rectangle PageToScreen(int[] r)
        {
            if (r == null || r.Length < 4) return Rectangle.Empty;
            float k = Dpi96;
            return new Rectangle(Left + (int)(r[0] * k), Top + (int)(r[1] * k), Math.Max(1, (int)(r[2] * k)), Math.Max(1, (int)(r[3] * k)));
        }

        /// <summary>The screen behind a page rectangle, at a third of its size, as a JPEG
        /// data URL; got receives the captured rectangle in page coordinates.</summary>
        public string Behind(int[] r, out int[] got)
        {
            const int FACTOR = 3;
            got = null;
            // Rects under 8 dip on either side, or under 8 px once cut to the screen, give an
            // empty string and null got.
            if (r == null || r.Length < 4 || r[2] < 8 || r[3] < 8) return "";
            float k = Dpi96;
            var asked = new Rectangle(Left + (int)(r[0] * k), Top + (int)(r[1] * k), (int)(r[2] * k), (int)(r[3] * k));
            var screen = Rectangle.Intersect(asked, SystemInformation.VirtualScreen);
            if (screen.Width < 8 || screen.Height < 8) return "";
            try
            {
                using (var full = new Bitmap(screen.Width, screen.Height))
                {
                    using (var gr = Graphics.FromImage(full)) gr.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                    int w = Math.Max(1, screen.Width / FACTOR), h = Math.Max(1, screen.Height / FACTOR);
                    using (var bmp = new Bitmap(w, h))
                    using (var ms = new MemoryStream())
                    {
                        using (var gr = Graphics.FromImage(bmp))
                        {
                            gr.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            gr.DrawImage(full, new Rectangle(0, 0, w, h));
                        }
                        ImageCodecInfo jpeg = null;
                        foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jpeg = c;
                        if (jpeg == null) return "";
                        var q = new EncoderParameters(1);
                        q.Param[0] = new EncoderParameter(Encoder.Quality, 70L);
                        bmp.Save(ms, jpeg, q);
                        // got is the captured rect after cropping to the virtual screen, back in
                        // page dip, so it may be smaller than asked.
                        got = new[] { (int)Math.Round((screen.Left - Left) / k), (int)Math.Round((screen.Top - Top) / k),
                            (int)Math.Round(screen.Width / k), (int)Math.Round(screen.Height / k) };
                        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>A rectangle [x, y, w, h] of the message that may be negative; null when absent.</summary>
        internal static int[] SignedRect(Dictionary<string, object> m, string key)
        {
            object v;
            var a = m.TryGetValue(key, out v) ? v as ArrayList : null;
            if (a == null || a.Count < 4) return null;
            var r = new int[4];
            // Values are clamped to -8000..8000; any value that fails to convert makes the whole
            // rect absent.
            try { for (int i = 0; i < 4; i++) r[i] = Clamp(Convert.ToInt32(a[i]), -8000, 8000); }
            catch { return null; }
            return r;
        }

        private bool RightOf(Rectangle wa)
        {
            // No saved X counts as the right side; 170 dip is taken as half a bubble's width to
            // find its centre.
            return prefs.X < 0 || prefs.X + (int)(170f * Dpi96) >= wa.Left + wa.Width / 2;
        }

        /// <summary>Whether the window sits on the right half of its work area.</summary>
        public bool OnRight
        {
            get { return RightOf(WorkArea()); }
        }

        public void ShowBubble()
        {
            if (!Visible) Show();
            ApplyGeometry();
        }

        public void SetMode(string m) { SetMode(m, false); }

        public void SetMode(string m, bool grow)
        {
            // Only when a bubble rect exists to grow from; a panel opened before any bubble layout
            // appears at full size at once.
            growNext = grow && m == "panel" && mode != "panel" && !bubbleAt.IsEmpty;
            // A tuck is a bubble docked to the edge: it stays a mode of its own, and counts as a
            // bubble wherever the code asks for "not the panel".
            if (m != "bubble" && m != "panel" && m != "tucked") return;
            // Only a real change of mode resets the page-reported size and shape; asking for the
            // current mode again keeps them.
            if (m != mode)
            {
                // geometry belongs to one mode
                bubbleDip = m == "tucked" ? new Size(64, 64) : new Size(340, 84);
                aboveDip = 0;
                shapeDip = null;
            }
            // Going back from the panel, show nothing until the bubble page has painted,
            // so the stale panel does not show through the bubble's shape.
            if (m == "bubble" && mode == "panel" && IsHandleCreated && Visible && Ghost.On)
                HideUntilPainted();

            mode = m;
            // The clip is cleared on every call, even when the mode does not change, so a page
            // that set a clip must send it again after its next layout.
            clipDip = null;         // each mode asks again once it has laid out
            clipMore = null;
            clipRight = false;
            if (m != "panel") wide = false;   // the list closes with the panel
            if (m != "panel")
            {
                prefs.Tucked = m == "tucked";
                prefs.Save();
            }
            ApplyGeometry();
            PostMode();
        }

        private void PostMode()
        {
            if (!ready) return;
            Post(new Dictionary<string, object> {
                ["type"] = "mode", ["mode"] = mode, ["side"] = RightOf(WorkArea()) ? "right" : "left",
            });
        }

        private float Dpi96
        {
            // Scale is taken at the centre of the work area, so a window spanning monitors uses
            // that monitor's DPI.
            get { Rectangle wa = WorkArea(); return Dpi.At(new Point(wa.Left + wa.Width / 2, wa.Top + wa.Height / 2), DeviceDpi) / 96f; }
        }

        private Rectangle WorkArea()
        {
            // Without a saved position the work area is the one under the cursor.
            Point pt = prefs.X >= 0 ? new Point(prefs.X, prefs.Y) : Cursor.Position;
            return Screen.FromPoint(pt).WorkingArea;
        }

        // Where the bubble's visible part sits on the screen.
        private Rectangle bubbleAt;
        private bool panelLaid;   // the bounds now set are the panel's

        private void ApplyGeometry()
        {
            Rectangle wa = WorkArea();
            float k = Dpi96;
            Rectangle wanted;

            if (mode == "panel")
            {
                // Panel width in pixels is the panel plus, when the list is open, the list width,
                // both in dip times the scale; at 150% a 470 dip panel with a 482 dip list is 1428
                // px.
                int W = (int)((PanelWidth + (wide ? ListWidth : 0)) * k), margin = (int)(Edge * k);
                // Capped so a margin of Edge dip stays on both sides; a fixed-width page then
                // overrides the cap to exactly the work area minus the margins.
                W = Math.Min(W, wa.Width - 2 * margin);
                // A fixed-width page takes the whole width of the work area.
                if (fixedW) W = wa.Width - 2 * margin;
                bool right = RightOf(wa);
                int x = right ? wa.Right - W - margin : wa.Left + margin;
                int maxH = wa.Height - 2 * margin;
                // A panel height of 0 or less means the whole work area minus the margins;
                // otherwise the page's height, rounded up, never taller than that.
                int H = panelDip <= 0 ? maxH : Math.Min(maxH, (int)Math.Ceiling(panelDip * k));   // the page names its height
                int y = wa.Top + margin;
                // A shorter panel lines up with the bubble: bottom edges match when the bubble's
                // centre is in the lower half of the work area, top edges match otherwise.
                if (H < maxH && !bubbleAt.IsEmpty)
                    y = bubbleAt.Top + bubbleAt.Height / 2 >= wa.Top + wa.Height / 2
                        ? bubbleAt.Bottom - H : bubbleAt.Top;                                // hugging the bubble
                // Whatever the hugging chose is pulled back inside the work area with its margin.
                y = Math.Max(wa.Top + margin, Math.Min(y, wa.Bottom - margin - H));
                wanted = new Rectangle(x, y, W, H);
                // Runs after the panel rect is known, since the grow clip is the bubble's rect
                // measured from the panel's top-left.
                if (growNext) GrowFrom(wanted, k);
            }
            else
            {
                Size b = bubbleDip;
                int W = (int)(b.Width * k), H = (int)(b.Height * k), above = (int)(aboveDip * k);
                int x, y;
                if (prefs.X < 0)
                {
                    // With no saved position the bubble sits 24 dip from the right edge, its
                    // visible part (below the above strip) centred vertically.
                    x = wa.Right - W - (int)(24 * k);
                    y = wa.Top + wa.Height / 2 - (H - above) / 2 - above;
                }
                else
                {
                    bool right = prefs.X + W / 2 >= wa.Left + wa.Width / 2;
                    // On the right half a shown bubble keeps its right edge where it is, so a
                    // width change from the page grows it to the left instead of pushing it off
                    // screen; coming back from the panel, the panel's edge is no bubble's.
                    x = right && Visible && !panelLaid && Bounds.Width > 0 && Bounds.Right > 0 ? Bounds.Right - W : prefs.X;
                    // The saved Y is the top of the visible part, so the window starts the above
                    // strip higher.
                    y = prefs.Y - above;
                }
                if (mode == "tucked")   // dock to the nearer edge
                    x = x + W / 2 >= wa.Left + wa.Width / 2 ? wa.Right - W : wa.Left;
                x = Math.Max(wa.Left, Math.Min(x, wa.Right - W));
                // The window top stays at least 44 dip below the work area's top; the next line
                // wins when the work area is shorter than that plus the bubble.
                y = Math.Max(wa.Top + (int)(44 * k), Math.Min(y, wa.Bottom - H));
                y = Math.Max(wa.Top, y);
                wanted = new Rectangle(x, y, W, H);
                // bubbleAt leaves out the above strip and is at least 1 px high so it is never
                // empty once laid out.
                bubbleAt = new Rectangle(x, y + above, W, Math.Max(1, H - above));   // screen rect
            }

            // Bounds must be set before the region is built, since every region is in coordinates
            // of the new size.
            Bounds = wanted;
            panelLaid = mode == "panel";
            // Corner diameter in pixels: 22 dip for the panel, 26 for the bubble.
            int corner = (int)((mode == "panel" ? 22 : mode == "tucked" ? 32 : 26) * k);

            // Apply the shape AFTER setting Bounds, and to the new size.
            var oldShape = Region;
            if (IsHandleCreated && backdrop)
                Backdrop.Set(Handle, Frosted, darkOn);
            bool frosted = IsHandleCreated && backdrop && Frosted;
            // On the change into frosted, the backdrop is reapplied shortly after to make it take
            // effect.
            if (frosted && !wasFrosted) RefreshFrostSoon();
            wasFrosted = frosted;

            if (mode != "panel" || clipDip == null)
            {
                // A frosted panel has no region; the system draws its rounded backdrop.
                if (Frosted && !fixedW) Region = null;                       // DWM draws the frosted panel
                else if (mode == "panel" && (wide || fixedW)) {
                    // the panel and the list as separate rounded parts
                    bool right = RightOf(wa);
                    // The list part is 12 dip narrower than ListWidth, and with a fixed-width page
                    // sits 12 dip from the panel.
                    int list = wide ? (int)((ListWidth - 12) * k) : 0, content = (int)(PanelWidth * k), gap = (int)(12 * k);
                    var parts = new List<Rectangle> { new Rectangle(right ? wanted.Width - content : 0, 0, content, wanted.Height) };
                    // With a fixed-width page the list sits beside the panel on the inner side;
                    // otherwise it takes the window's far end opposite the panel.
                    if (list > 0) parts.Add(fixedW ? new Rectangle(right ? wanted.Width - content - gap - list : content + gap, 0, list, wanted.Height)
                                                   : new Rectangle(right ? 0 : wanted.Width - list, 0, list, wanted.Height));
                    var merged = new Region(Rectangle.Empty);
                    foreach (Rectangle r in parts) { IntPtr h = CreateRoundRectRgn(r.Left, r.Top, r.Right + 1, r.Bottom + 1, corner, corner); Region p = Region.FromHrgn(h); try { merged.Union(p); } finally { p.Dispose(); } DeleteObject(h); }
                    Region = merged;
                }
                else if (mode != "panel" && shapeDip != null && shapeDip.Length > 0)
                {
                    // The bubble is the union of the parts the page reports.
                    var merged = new Region(Rectangle.Empty);
                    foreach (var p in shapeDip)
                    {
                        // Each part is [x, y, w, h, r] in dip; r is a radius, so the ellipse size
                        // passed is 2r. The +1 makes the right and bottom edges inclusive, as
                        // CreateRoundRectRgn leaves them out.
                        IntPtr h = CreateRoundRectRgn((int)(p[0] * k), (int)(p[1] * k), (int)((p[0] + p[2]) * k) + 1, (int)((p[1] + p[3]) * k) + 1, (int)(p[4] * 2 * k), (int)(p[4] * 2 * k));
                        Region part = Region.FromHrgn(h); try { merged.Union(part); } finally { part.Dispose(); }
                        DeleteObject(h);
                    }
                    Region = merged;
                }
                else
                {
                    IntPtr h = CreateRoundRectRgn(0, 0, wanted.Width + 1, wanted.Height + 1, corner, corner);
                    // Region.FromHrgn copies the handle's region, so the handle is deleted right
                    // after.
                    Region = Region.FromHrgn(h);
                    DeleteObject(h);
                }
            }
            // While hidden the window keeps its bounds but shows no pixels; the computed shape is
            // thrown away and rebuilt by EndHidden.
            if (hidden) {
                Region computed = Region; Region = new Region(Rectangle.Empty);
                // Not disposed when it is still the old region, which is disposed just below.
                if (computed != null && computed != oldShape) computed.Dispose();
            }
            if (oldShape != null) oldShape.Dispose();
            // A pending clip is applied to the bounds just set.
            if (mode == "panel" && clipDip != null) ApplyClip();

            Action placed = Placed;
            if (placed != null) placed();
        }

        /// <summary>Show nothing of the window until the page reports it has painted, or briefly at most.</summary>
        private void HideUntilPainted()
        {
            hidden = true;
            // At most 150 ms blank: the timer ends the hidden pass if the page never sends
            // "painted".
            if (hiddenTimer == null) { hiddenTimer = new Timer { Interval = 150 }; hiddenTimer.Tick += (s, e) => { EndHidden(); }; }
            // Restarting lets a second switch within the window extend the wait rather than stack
            // a second timer.
            hiddenTimer.Stop(); hiddenTimer.Start();
        }

        private void EndHidden()
        {
            if (!hidden) return;
            hidden = false;
            hiddenTimer.Stop();
            ApplyGeometry();
        }

        /// <summary>
        /// Open the panel from the bubble: the panel is clipped to the bubble's rect,
        /// and the clip is let go after a moment unless the page has set one of its own.
        /// </summary>
        private void GrowFrom(Rectangle r, float k)
        {
            growNext = false;
            Rectangle b = bubbleAt;
            // The clip is in dip from the panel's top-left, with a radius of half the bubble's
            // height, so the panel first shows as a pill over the bubble.
            growClip = new[] { (int)((b.X - r.X) / k), (int)((b.Y - r.Y) / k),
                (int)(b.Width / k), (int)(b.Height / k), (int)(b.Height / k / 2f) };
            clipDip = growClip; clipMore = null; clipRight = false;
            if (growTimer == null) { growTimer = new Timer { Interval = 800 };
                growTimer.Tick += (s,e) => { growTimer.Stop();
                // Only if nothing replaced the clip since.
                if (clipDip == growClip && mode == "panel") { clipDip = null; ApplyGeometry(); }
                growClip = null; }; }
            growTimer.Stop(); growTimer.Start();
        }

        /// <summary>Reapply the backdrop a moment after the panel turns frosted, and repaint.</summary>
        private void RefreshFrostSoon()
        {
            var t = new Timer { Interval = 150 };
            t.Tick += (s, e) => {
                t.Stop(); t.Dispose();
                if (!IsHandleCreated || !backdrop || !Frosted) return;
                // Turning the backdrop off and on again forces it to be redrawn on the new bounds.
                Backdrop.Set(Handle, false, darkOn);
                Backdrop.Set(Handle, true, darkOn);
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100 | 0x0400);   // RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME
            };
            t.Start();
        }

        /// <summary>The page's clip, applied to the window as its region.</summary>
        private void ApplyClip()
        {
            float k = Dpi96;
            int[] c = FromRight(clipDip, k);
            IntPtr h = CreateRoundRectRgn((int)(c[0] * k), (int)(c[1] * k), (int)((c[0] + c[2]) * k) + 1, (int)((c[1] + c[3]) * k) + 1, (int)(c[4] * 2 * k), (int)(c[4] * 2 * k));
            var rgn = Region.FromHrgn(h);
            DeleteObject(h);
            if (clipMore != null)
                foreach (int[] mc in clipMore)
                {
                    var mr = FromRight(mc, k);
                    IntPtr mh = CreateRoundRectRgn((int)(mr[0] * k), (int)(mr[1] * k), (int)((mr[0] + mr[2]) * k) + 1, (int)((mr[1] + mr[3]) * k) + 1,
                        (int)(mr[4] * 2 * k), (int)(mr[4] * 2 * k));
                    Region p = Region.FromHrgn(mh); try { rgn.Union(p); } finally { p.Dispose(); }
                    DeleteObject(mh);
                }
            var prev = Region;
            Region = rgn;
            if (prev != null) prev.Dispose();
        }

        /// <summary>A [x, y, w, h, r] array of five ints from the message, or null when absent
        /// or when the rectangle has no area.</summary>
        internal static int[] Rect(Dictionary<string, object> m, string key)
        {
            object v;
            var a = m.TryGetValue(key, out v) ? v as ArrayList : null;
            if (a == null || a.Count < 4) return null;
            var r = new int[5];
            // Values past 4000 or below 0 are clamped; a missing radius is 0, and a rect with no
            // width or height counts as absent.
            for (int i = 0; i < 5; i++) r[i] = i < a.Count ? Clamp(Convert.ToInt32(a[i]), 0, 4000) : 0;
            if (r[2] <= 0 || r[3] <= 0) return null;
            return r;
        }

        /// <summary>The page's clip, measured from the window's right edge when the page
        /// anchors it there.</summary>
        private int[] FromRight(int[] r, float k)
        {
            if (!clipRight) return r;
            // The window width in whole dip, so a right-anchored clip at x dip from the right maps
            // to the same left offset the page computed.
            int dip = (int)(Width / k);               // the same whole-number figure the page measured from
            return new[] { dip - r[0] - r[2], r[1], r[2], r[3], r[4] };
        }

        /// <summary>Up to four further [x, y, w, h, r] rects of the clip; null when none has area.</summary>
        static int[][] Parts(Dictionary<string, object> m, string key)
        {
            object v;
            var a = m.TryGetValue(key, out v) ? v as ArrayList : null;
            if (a == null) return null;
            var parts = new List<int[]>();
            foreach (var o in a)
            {
                var part = o as ArrayList;
                // Parts past the fourth are skipped, not an error.
                if (part == null || part.Count < 4 || parts.Count >= 4) continue;
                var r = new int[5];
                for (int i = 0; i < 5; i++) r[i] = i < part.Count ? Clamp(Convert.ToInt32(part[i]), 0, 4000) : 0;
                if (r[2] > 0 && r[3] > 0) parts.Add(r);
            }
            return parts.Count > 0 ? parts.ToArray() : null;
        }

        private static int[][] Rects(Dictionary<string, object> m)
        {
            object v;
            var a = m.TryGetValue("rects", out v) ? v as ArrayList : null;
            if (a == null) return null;
            var rects = new List<int[]>();
            foreach (var o in a)
            {
                var r = o as ArrayList;
                if (r == null || r.Count < 4 || rects.Count >= 12) continue;
                var one = new int[5];
                // At most twelve parts, each value clamped to 0..1400; a part with no area is
                // still kept and adds nothing to the union.
                for (int i = 0; i < 5; i++) one[i] = i < r.Count ? Clamp(Convert.ToInt32(r[i]), 0, 1400) : 0;
                rects.Add(one);
            }
            return rects.ToArray();
        }

        private void BeginDrag()
        {
            if (mode == "panel") return;      // only the bubble is dragged
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // WM_NCLBUTTONDOWN, caption
        }

        private int count;

        /// <summary>The count shown on the taskbar button.</summary>
        public void SetCount(int n) { count = n; Taskbar.SetCount(IsHandleCreated ? Handle : IntPtr.Zero, n, false); }

        /// <summary>Reassert topmost, without activating, when the preference asks for it.</summary>
        public void KeepOnTop()
        {
            if (!prefs.OnTop || !IsHandleCreated || !Visible) return;
            OnTop.Keep(Handle, ShownArea);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Only an activation from the taskbar button counts as summoned; raised later so the
            // activation completes first.
            if (!Taskbar.FromTaskbar()) return;
            var h = Summoned;
            if (h != null) BeginInvoke(h);
        }

        protected override void WndProc(ref Message m)
        {
            // WM_SYSCOMMAND / SC_RESTORE
            if (m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF120)
            {
                if (mode == "panel") SetMode("bubble");
                else if (Taskbar.FromTaskbar()) { var h = Summoned; if (h != null) BeginInvoke(h); }
                return;
            }
            if (m.Msg == Taskbar.ButtonCreated)
                Taskbar.SetCount(Handle, count, true);
            base.WndProc(ref m);
            // A minimise is undone right after it finishes; the window stays normal and the panel
            // folds to the bubble.
            if (m.Msg == 0x0005 && (int)m.WParam == 1)       // WM_SIZE / SIZE_MINIMIZED
                BeginInvoke(new Action(() => {
                    WindowState = FormWindowState.Normal;
                    if (mode == "panel") SetMode("bubble");
                    else ApplyGeometry();
                }));
            if (m.Msg == 0x0232)                 // WM_EXITSIZEMOVE
            {
                DragEnded();
                Action h = Placed;
                if (h != null) h();
            }
        }

        private void DragEnded()
        {
            prefs.X = Left;
            // Saved Y is the top of the visible part, matching how ApplyGeometry reads it back.
            prefs.Y = Top + (int)(aboveDip * Dpi96);  // the top of the bubble's visible part
            prefs.Save();
            PostMode();
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyGeometry();
        }
#else
        // Mono's Windows Forms has no per-monitor DPI: the screen's DPI stands for the form's.
        private new int DeviceDpi
        {
            get { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return (int)g.DpiX; }
        }
#endif

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only user closes are cancelled; shutdown and Application.Exit still close.
                e.Cancel = true;                     // closing only folds the panel back to the bubble
                if (mode == "panel") SetMode("bubble");
            }
            base.OnFormClosing(e);
        }

        private static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }

        /// <summary>Open a web address in the default browser; anything but http(s) is ignored.</summary>
        public static void OpenExternal(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
