// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 browser) off Windows: pages are really
// fetched (GET); the page's own part is played from outside through standard input and output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using View = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Stands in for the WebView2 core for the app's views without a browser: Navigate fetches a
    /// document by GET on a pool thread, NavigateToString takes text, and Go and Loaded then raise
    /// the navigation, source and title events on the view's thread. Messages the app posts go out
    /// as numbered lines on standard output. Lines handed to Play act as the page, held in a shared
    /// list until the numbered view has a page.
    /// </summary>
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, Timeout, ConnectionAborted, CannotConnect,
        HostNameNotResolved, OperationCanceled
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public string UserDataFolder { get; private set; }

        /// <summary>
        /// The browser folder and options are ignored and no runtime is looked for, so this never
        /// fails; without a user data folder UserDataFolder stays null, where WebView2 reports the
        /// default folder it chose.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// These are only stored and nothing here reads them, so turning off menus, keys or dev tools
    /// changes nothing, unlike WebView2.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = ok;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source)
        {
            WebMessageAsJson = json;
            Source = source;
        }
        public string WebMessageAsJson { get; private set; }
        public string Source { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs() { }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public class CoreWebView2
    {
        // Printed and played lines: "<n> <json>" is a message (out: to the page, in: from it),
        // "<n> nav <address> <result>" the end of a navigation.
        public static event Action<string> Printed;
        private static readonly object printing = new object();
        private static readonly List<string> waiting = new List<string>();   // lines for views with no page yet

        private readonly View view;
        private int navId;
        private bool hasPage;
        private string html;            // the last page loaded from a string, for Reload

        internal CoreWebView2(View view)
        {
            this.view = view;
            Source = "about:blank";
            DocumentTitle = "";
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning disable 67  // no played page asks for a permission or starts a download
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67

        public void Navigate(string uri)
        {
            Go(uri, uri, () => Fetch(uri));
        }

        // The HTML becomes a local page: its address is about:blank, not the server's origin.
        public void NavigateToString(string htmlContent)
        {
            string data = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
            Go(data, "about:blank", () => new Page { Address = "about:blank", Html = htmlContent });
        }

        public void Reload()
        {
            if (Source == "about:blank" && html != null) NavigateToString(html);
            else Navigate(Source);
        }

        /// <summary>
        /// Any text is printed as it is, while WebView2 refuses a message that is not valid JSON.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Print(view.Number + " " + webMessageAsJson);
        }

        /// <summary>
        /// Draws the control itself, so the image lacks the page content a WebView2 capture holds.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bmp = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                view.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                bmp.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        // The page's part, for tests (standard input does the same through Play).

        // A line "<n> <json>": view n's page posts json; "<n> go <address>": it follows a link;
        // "<n> open <address>": it asks for a new window; each held until that view has a page.
        // "browser exits": the browser's process ends.
        public static void Play(string line)
        {
            if (line.Trim() == "browser exits")
            {
                BrowserExits();
                return;
            }
            int sp = line.IndexOf(' '), n;
            if (sp < 0 || !int.TryParse(line.Substring(0, sp), out n)) return;
            lock (waiting)
            {
                View v = null;
                lock (View.Views) if (n >= 1 && n <= View.Views.Count) v = View.Views[n - 1];
                if (v == null || v.CoreWebView2 == null || !v.CoreWebView2.hasPage) waiting.Add(line);
                else
                {
                    string rest = line.Substring(sp + 1);
                    if (rest.StartsWith("go ")) v.CoreWebView2.PageNavigates(rest.Substring(3).Trim());
                    else if (rest.StartsWith("open ")) v.CoreWebView2.OpenNew(rest.Substring(5).Trim());
                    else v.CoreWebView2.PageSays(rest);
                }
            }
        }

        public void PageSays(string json)
        {
            view.OnUi(() =>
            {
                var h = WebMessageReceived;
                if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json, Source));
            });
        }

        /// <summary>
        /// Handled is never read afterwards, so an unhandled request opens no window here, where
        /// WebView2 opens a popup.
        /// </summary>
        public void OpenNew(string uri)
        {
            view.OnUi(() =>
            {
                var h = NewWindowRequested;
                if (h != null) h(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
            });
        }

        public void PageNavigates(string uri)
        {
            Navigate(uri);
        }

        public static void BrowserExits()
        {
            View[] all;
            lock (View.Views) { all = new View[View.Views.Count]; View.Views.CopyTo(all, 0); }
            foreach (var v in all)
            {
                var core = v.CoreWebView2;
                if (core == null) continue;
                v.OnUi(() =>
                {
                    var h = core.ProcessFailed;
                    if (h != null) h(core, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited));
                });
            }
        }

        private class Page
        {
            public string Address, Html;
            public CoreWebView2WebErrorStatus Error;
        }

        // NavigationStarting (which may cancel), the load off the UI thread, then its end on the UI thread.
        private void Go(string uri, string address, Func<Page> load)
        {
            view.OnUi(() =>
            {
                var a = new CoreWebView2NavigationStartingEventArgs(uri);
                var h = NavigationStarting;
                if (h != null) h(this, a);
                if (a.Cancel)
                {
                    Completed(address, false, "cancelled", CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
                int id = ++navId;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Page p = load();
                    view.OnUi(() => Loaded(id, address, p));
                });
            });
        }

        private void Loaded(int id, string address, Page p)
        {
            // A later navigation has taken over: this one ends as the browser ends it.
            if (id != navId) p = new Page { Error = CoreWebView2WebErrorStatus.OperationCanceled };
            // The handler's Action is never read: AlwaysAllow does not let the page load here,
            // while WebView2 then goes on with the navigation.
            if (p.Error == CoreWebView2WebErrorStatus.CertificateIsInvalid)
            {
                var h = ServerCertificateErrorDetected;
                if (h != null) h(this, new CoreWebView2ServerCertificateErrorDetectedEventArgs());
            }
            if (p.Html != null)
            {
                html = address == "about:blank" ? p.Html : null;
                if (Source != p.Address)
                {
                    Source = p.Address;
                    var h = SourceChanged;
                    if (h != null) h(this, new CoreWebView2SourceChangedEventArgs());
                }
                Match m = Regex.Match(p.Html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Without a <title> a browser shows the address.
                string title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : Source;
                if (DocumentTitle != title)
                {
                    DocumentTitle = title;
                    var h = DocumentTitleChanged;
                    if (h != null) h(this, null);
                }
                view.Invalidate();
            }
            Completed(address, p.Html != null, p.Html != null ? "ok" : p.Error.ToString(), p.Error);
            if (p.Html == null) return;
            // The page is there now: the lines held for it reach it, in order.
            lock (waiting)
            {
                hasPage = true;
                var held = waiting.ToArray();
                waiting.Clear();
                foreach (string line in held) Play(line);
            }
        }

        private void Completed(string address, bool ok, string result, CoreWebView2WebErrorStatus status)
        {
            var h = NavigationCompleted;
            if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
            Print(view.Number + " nav " + address + " " + result);
        }

        // Any HTTP answer is a page; only a failure to get one is an error. The certificate is
        // checked as the machine trusts it (no validation is changed here).
        private static Page Fetch(string uri)
        {
            try
            {
                var rq = (HttpWebRequest)WebRequest.Create(uri);
                HttpWebResponse rs;
                try { rs = (HttpWebResponse)rq.GetResponse(); }
                catch (WebException e) when (e.Response != null) { rs = (HttpWebResponse)e.Response; }
                // The body is read as UTF-8 whatever charset the answer names, and only the
                // document is fetched, with no scripts, styles or images, unlike a browser.
                using (rs)
                using (var r = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                    return new Page { Address = rs.ResponseUri.ToString(), Html = r.ReadToEnd() };
            }
            catch (WebException e)
            {
                return new Page { Error = Status(e.Status) };
            }
            catch (Exception)
            {
                return new Page { Error = CoreWebView2WebErrorStatus.Unknown };
            }
        }

        private static CoreWebView2WebErrorStatus Status(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.OperationCanceled;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        private static void Print(string line)
        {
            lock (printing)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            var h = Printed;
            if (h != null) h(line);
        }
    }
}
