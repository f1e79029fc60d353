using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace EvriTix.Bubble
{
    //  The browser environment is created once and shared by every view, so the
    //  very first call sets the options for all of them: media may play without a
    //  user gesture, and the browser data lives in a private folder.
    internal static class WebEnv
    {
        /// <summary>
        /// The cached task, not its result, is shared, so callers arriving before creation finishes
        /// await the same environment.
        /// </summary>
        private static Task<CoreWebView2Environment> env;

        public static Task<CoreWebView2Environment> Get()
        {
            // Options and folder take effect only on this first call; later calls return the
            // cached task unchanged.
            if (env == null)
            {
                var o = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");
                // A null browser folder selects the installed runtime.
                env = CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Prefs.Folder, "WebView2"), o);
            }
            return env;
        }

        /// <summary>Switch off everything a host must not see: the right-click
        /// Back/Refresh/Print/Save menu, the developer tools, the status bar, zoom,
        /// the browser's own shortcut keys and password/form autofill.</summary>
        public static void Lock(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            //  Pages may not ask to show notifications.
            core.PermissionRequested += (s, e) =>
            {
                // Only notification requests are answered here; every other permission keeps its
                // default handling.
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    e.State = CoreWebView2PermissionState.Deny;
            };
            core.ProcessFailed += (s, e) =>
            {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    // Copied to a local so a handler removed between the check and the call cannot
                    // cause a null call.
                    var a = BrowserGone;
                    if (a != null) a("The Edge WebView2 part stopped");
                }
                else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    //  A page whose renderer died or hangs is loaded again.
                    try { core.Reload(); } catch { }
                }
            };
        }

        /// <summary>Raised when the browser process behind the views has exited.</summary>
        public static event Action<string> BrowserGone;

        /// <summary>True when a navigation error comes within five seconds of a
        /// download starting and is not a certificate error.</summary>
        public static bool WasDownload(DateTime downloadAt, CoreWebView2WebErrorStatus s)
        {
            // Example: a download at 12:00:00 and an error at 12:00:04 gives 4 seconds, which
            // counts; at 12:00:05 it no longer does.
            return (DateTime.UtcNow - downloadAt).TotalSeconds < 5
                && !IsCertError(s);
        }

        public static bool IsCertError(CoreWebView2WebErrorStatus s)
        {
            return s == CoreWebView2WebErrorStatus.CertificateIsInvalid
                || s == CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                || s == CoreWebView2WebErrorStatus.CertificateExpired
                || s == CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
                || s == CoreWebView2WebErrorStatus.CertificateRevoked;
        }
    }
}
