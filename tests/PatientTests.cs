using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace EvriTix.Bubble
{
    // The chart program's patient events as BubbleApp joins them: posted to the watcher, sent to the bubble.
    public class PatientTests
    {
        // The chart program posting an event; the HTTP status it is answered with.
        static int Post(string body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:30230/od-event");
            req.Method = "POST";
            req.Proxy = null;
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            try { using (HttpWebResponse r = (HttpWebResponse)req.GetResponse()) return (int)r.StatusCode; }
            catch (WebException e) when (e.Response != null) { return (int)((HttpWebResponse)e.Response).StatusCode; }
        }

        [Fact]
        public void ChartEventsSendThePatientToTheBubble()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    App.Wait(a.View, 0, "\"type\":\"hello\"", "\"listening\":true", "\"apiSeen\":false");
                    PatientWatcher w = App.Field<PatientWatcher>(a.Ctx, "watcher");

                    // patNum as a number is kept as its text.
                    int m = App.Mark();
                    Assert.Equal(200, Post("{\"patNum\":42,\"name\":\"Ada Lovelace\"}"));
                    App.Wait(a.View, m, "{\"type\":\"patient\",\"patNum\":\"42\",\"name\":\"Ada Lovelace\"", "\"apiSeen\":true");

                    // A body that isn't JSON is an error and leaves the patient as it was.
                    Assert.Equal(400, Post("not json"));
                    Assert.Equal("42", w.Current.PatNum);

                    // An empty patNum: no chart open, and the page is told where the watcher looks.
                    m = App.Mark();
                    Assert.Equal(200, Post("{\"patNum\":\"\"}"));
                    App.Wait(a.View, m, "{\"type\":\"patient\",\"patNum\":\"\",\"name\":\"\",\"source\":\"http://127.0.0.1:30230/od-event\"");
                    Assert.Null(w.Current);
                }
            }
        }

        [Fact]
        public void PortTakenIsNotListening()
        {
            TcpListener other = new TcpListener(IPAddress.Loopback, 30230);
            other.Start();
            try
            {
                using (Server s = new Server())
                {
                    using (App a = App.On(s))
                    {
                        App.Wait(a.View, 0, "\"type\":\"hello\"", "\"listening\":false");
                    }
                }
            }
            finally { other.Stop(); }
        }
    }
}
