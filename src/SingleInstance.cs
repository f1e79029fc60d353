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

        // Serves requests on a background thread, one per connection; an empty one (a start with
        // --background) only learns that this copy runs.
        public static void Listen(Action<string> handle)
        {
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    string what;
                    try
                    {
                        using (NamedPipeServerStream s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                        {
                            s.WaitForConnection();
                            what = new StreamReader(s).ReadToEnd().Trim();
                        }
                    }
                    // The pipe is still held (a closing copy) or a sender went away: try again.
                    catch { Thread.Sleep(200); continue; }
                    // A handler that fails means the app that listened is gone; so is the listener.
                    if (what == "") continue;
                    try { handle(what); }
                    catch { return; }
                }
            }) { IsBackground = true, Name = "SingleInstance" };
            t.Start();
        }

        // True when a running copy took the request within about a second.
        public static bool Send(string what)
        {
            // The running copy's pipe is away for a moment between two requests, so a refused
            // connection is tried again until the second is up.
            DateTime end = DateTime.UtcNow.AddSeconds(1);
            while (true)
            {
                try
                {
                    using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    {
                        c.Connect(Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds));
                        using (StreamWriter w = new StreamWriter(c)) w.Write(what ?? "");
                        return true;
                    }
                }
                catch
                {
                    if (DateTime.UtcNow >= end) return false;
                    Thread.Sleep(50);
                }
            }
        }
    }
}
