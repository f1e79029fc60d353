/*
 * Builds complete HTML documents for the app's own screens in the web view: connecting to a
 * server, a server that can't be reached, and an untrusted certificate. Each screen passes its
 * body through Page, which adds the shared styles, a header with a close button and a small
 * script. Buttons carry their message as JSON in a data-send attribute, and the setup form sends
 * the typed address. The script posts these messages to the host through the WebView2 postMessage
 * bridge. Every piece of caller text is HTML-encoded by E before it is inserted.
 */
using System.Net;

namespace EvriTix.Bubble
{
    /// <summary>HTML for EvriTix's own screens (first connection, offline, missing certificate),
    /// shown locally instead of an error page.</summary>
    internal static class LocalPages
    {
        // Shared with the strip's own page, so switching screens does not re-establish fonts or colours.
        const string Css = "\n:root{--ink:#0f2a26;--muted:#4e6661;--lane:#f6f9f8;--line:#c9d3d1;--blue:#0867D9;--soft:#eef3f2}\n*{box-sizing:border-box}\nbody{margin:0;background:var(--lane);color:var(--ink);font:16px/1.45 'Atkinson Hyperlegible','Segoe UI',sans-serif;display:flex;flex-direction:column;height:100vh}\nheader{display:flex;align-items:center;gap:10px;padding:14px 16px;background:#fff;border-bottom:1px solid #dfe6e4}\nheader b{font-size:20px;flex:1}\nmain{padding:20px 18px;display:flex;flex-direction:column;gap:14px}\nh1{font-size:21px;margin:0}\np{margin:0;color:var(--muted)}\nlabel{font-weight:700}\ninput{font:inherit;padding:11px 13px;border:1px solid var(--line);border-radius:12px;width:100%}\n.err{color:#a8322b;font-weight:700}\n.row{display:flex;gap:8px;flex-wrap:wrap}\nbutton{font:inherit;font-weight:700;border:1px solid var(--line);background:#fff;border-radius:12px;padding:10px 16px;cursor:pointer;color:var(--ink)}\nbutton.pri{background:var(--blue);border-color:var(--blue);color:#fff}\nbutton:focus-visible,input:focus-visible{outline:3px solid #8bb8f0;outline-offset:1px}\nol{margin:0;padding-left:20px;color:var(--muted)}\n.x{border:0;background:none;font-size:20px;padding:4px 10px}\n";
        /// <summary>
        /// Every element with data-send posts its parsed JSON on click; the form with id f posts
        /// setServer with the value of input u, and preventDefault keeps the page from navigating.
        /// </summary>
        const string Script = "\nfunction send(o){chrome.webview.postMessage(o)}\ndocument.querySelectorAll('[data-send]').forEach(b=>b.onclick=()=>send(JSON.parse(b.dataset.send)));\nconst f=document.getElementById('f');\nif(f)f.onsubmit=e=>{e.preventDefault();send({type:'setServer',url:document.getElementById('u').value})};\n";

        static string Page(string body)
        {
            // The header's close button sends hideLocal, and its title calls this closing to the
            // tray.
            return "<!doctype html><html><head><meta charset=utf-8><title>EvriTix</title><style>" + Css + "</style></head><body>"
                + "<header><b>EvriTix</b><button class=x title=\"Close to the tray\" data-send='{\"type\":\"hideLocal\"}'><svg width=16 height=16 viewBox='0 0 24 24' fill=none stroke=currentColor stroke-width=2 stroke-linecap=round stroke-linejoin=round aria-hidden=true><path d='M18 6 6 18'/><path d='m6 6 12 12'/></svg></button></header>"
                + "<main>" + body + "</main>"
                + "<script>" + Script + "</script></body></html>";
        }

        /// <summary>
        /// Null becomes "", and encoding keeps an address or error message from breaking the
        /// markup.
        /// </summary>
        static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        public static string Setup(string current, string error = null)
        {
            // The current address is prefilled; the error paragraph appears whenever error is not
            // null, even when it is empty. The ids f and u are the ones the script looks for.
            return Page("<h1>Connect to your EvriTix server</h1>"
                + "<p>Use the address your office opens EvriTix with. It's in EvriTix under Global settings › EvriTix app.</p>"
                + "<form id=f class=row style=\"flex-direction:column\">"
                + "<label for=u>EvriTix address</label>"
                + "<input id=u autofocus placeholder=\"https://evritix.local\" value=\"" + E(current) + "\">"
                + (error != null ? "<p class=err>" + E(error) + "</p>" : "")
                + "<div class=row><button class=pri type=submit>Connect</button></div></form>");
        }

        public static string Offline(string server)
        {
            // Offers retry or changeServer, with the unreachable address shown encoded.
            return Page("<h1>Can't reach EvriTix</h1>"
                + "<p>This computer couldn't open <b>" + E(server) + "</b>. Check that the EvriTix server is on and this computer is on the office network.</p>"
                + "<div class=row><button class=pri data-send='{\"type\":\"retry\"}'>Try again</button>"
                + "<button data-send='{\"type\":\"changeServer\"}'>Change address</button></div>");
        }

        public static string CertError(string server)
        {
            // Walks the person through trusting the certificate in a browser, then offers the same
            // retry and changeServer messages as the offline screen.
            return Page("<h1>This computer doesn't trust EvriTix's certificate yet</h1>"
                + "<p>EvriTix only connects securely, so this computer needs to trust the office's EvriTix certificate first:</p>"
                + "<ol><li>On this computer, open <b>" + E(server) + "</b> in Edge or Chrome.</li>"
                + "<li>Follow the steps there to get the certificate (Global settings › Security › Get the certificate).</li>"
                + "<li>Come back here and press Try again.</li></ol>"
                + "<div class=row><button class=pri data-send='{\"type\":\"retry\"}'>Try again</button>"
                + "<button data-send='{\"type\":\"changeServer\"}'>Change address</button></div>");
        }
    }
}
