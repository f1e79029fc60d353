using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace EvriTix.Bubble
{
    // One copy of the app per person: a second start hands its request to the running copy through
    // a named pipe and ends.
    internal static class SingleInstance
    {
        // One pipe per signed-in user, so two people on one computer each keep their own copy.
        static string PipeName { get { return "EvriTix-" + Environment.UserDomainName + "-" + Environment.UserName; } }

        // Serves requests on a background thread, one per connection, each answered once it is
        // taken; an empty one (a start with --background) only learns that this copy runs.
        public static void Listen(Action<string> handle)
        {
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    string what;
                    try
                    {
                        using (NamedPipeServerStream s = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                        {
                            s.WaitForConnection();
                            StreamReader r = new StreamReader(s);
                            what = (r.ReadLine() ?? "").Trim();
                            StreamWriter w = new StreamWriter(s);
                            w.WriteLine("ok");
                            w.Flush();
                        }
                    }
                    // The pipe is still held (a closing copy) or a sender went away: try again.
                    catch { Thread.Sleep(200); continue; }
                    if (what == "") continue;
                    // A handler that fails means the app that listened is gone; so is the listener.
                    try { handle(what); }
                    catch { return; }
                }
            }) { IsBackground = true, Name = "SingleInstance" };
            t.Start();
        }

        // True when a running copy took the request within about a second. A pipe that is away for
        // a moment between two requests is tried again until then.
        public static bool Send(string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(1);
            while (true)
            {
                try
                {
                    using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    {
                        c.Connect(Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds));
                        StreamWriter w = new StreamWriter(c);
                        w.WriteLine(what ?? "");
                        w.Flush();
                        // Only the copy's answer says it took the request.
                        if (new StreamReader(c).ReadLine() == "ok") return true;
                    }
                }
                catch { }
                if (DateTime.UtcNow >= end) return false;
                Thread.Sleep(50);
            }
        }
    }
}
