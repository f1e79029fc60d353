using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    // Listens for the chart program's events: it POSTs {"patNum": ..., "name": ...} each time a
    // chart opens or closes; an empty patNum means no chart is open.
    internal class PatientWatcher : IDisposable
    {
        public const string Url = "http://127.0.0.1:30230/od-event";   // the eventUrl the page is told
        public string Source { get { return Url; } }
        public event Action Changed;
        public PatientInfo Current { get { return current; } }
        public bool Listening { get; private set; }
        public bool ApiSeen { get { return apiSeen; } }

        readonly Control ui;
        readonly HttpListener listener = new HttpListener();
        volatile PatientInfo current;
        volatile bool apiSeen;

        public PatientWatcher(Control ui)
        {
            this.ui = ui;
            listener.Prefixes.Add(Url + "/");
            try
            {
                listener.Start();
                Listening = true;
                new Thread(Serve) { IsBackground = true, Name = "od-event" }.Start();
            }
            catch
            {
                // Another program holds the port (or the address is refused): the page shows
                // that nothing is listening, and the rest of the app runs on.
                listener.Close();
            }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }   // Dispose closed the listener
                // The caller hung up, or the form is gone; the next event is still served.
                try { Answer(ctx); }
                catch { }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            Dictionary<string, object> d;
            try { d = Json.Parse(body); }
            catch { d = null; }
            if (d == null)
            {
                Reply(ctx, 400, "{\"ok\":false,\"error\":\"the body is not a JSON object\"}");
                return;
            }
            // patNum comes as a number or as text; it is kept as the text.
            string patNum = Json.Str(d, "patNum"), name = Json.Str(d, "name");
            PatientInfo now = patNum == "" ? null : new PatientInfo(patNum, name, Url);
            PatientInfo was = current;
            current = now;
            apiSeen = true;
            bool same = now == null ? was == null : was != null && was.PatNum == now.PatNum && was.Name == now.Name;
            Reply(ctx, 200, "{\"ok\":true}");
            if (same) return;
            // Changed is raised on the form's thread, where the page is posted to. Before the form
            // has a window there is nobody to tell (BeginInvoke throws); the page's "ready" is
            // sent Current anyway.
            ui.BeginInvoke(new Action(delegate { var h = Changed; if (h != null) h(); }));
        }

        static void Reply(HttpListenerContext ctx, int status, string json)
        {
            byte[] b = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            // Closing frees the port at once, so another copy (or a restart) can listen there.
            listener.Close();
        }
    }
}
