using System;
using System.Threading;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    internal static class Program
    {
        // The flags are the ones the program starts itself with: the keep-open task (--watch), the
        // updater's tasks and helper, the jump list and tray (--window, --bubble, --settings, --quit),
        // and a closing copy's successor (--restart, --reopen, --updated, --background).
        [STAThread]
        static int Main(string[] args)
        {
            if (Has(args, "--watch")) return Keep.Watch();
            if (Has(args, "--update") || Has(args, "--ping") || Has(args, "--relaunch") || Has(args, "--allow-update-now") || Has(args, "--finish"))
                return Updater.Run();

            bool background = Has(args, "--background"), restart = Has(args, "--restart");
            int w = Array.IndexOf(args, "--window");
            string ask = null;
            if (w >= 0) ask = w + 1 < args.Length && !args[w + 1].StartsWith("--") ? "window:" + args[w + 1] : "window";
            string request = ask ?? (Has(args, "--bubble") ? "bubble" : Has(args, "--settings") ? "settings" : Has(args, "--quit") ? "quit" : "window");

            // A running copy takes the request; a background start only checks that one runs.
            // A restart never hands its request to the copy that is closing.
            if (!restart && SingleInstance.Send(background ? "" : request)) return 0;
            if (request == "quit") return 0;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Every unhandled exception is recorded as a crash, and the app reopens once.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Keep.Crashed(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Keep.Crashed(e.ExceptionObject as Exception);

            using (Mutex running = new Mutex(false, @"Local\EvriTixApp"))
            {
                // The copy that started this one is closing: up to 10 s for it to let go.
                try { running.WaitOne(restart ? 10000 : 0); }
                catch (AbandonedMutexException) { }
                Application.Run(new BubbleApp(background, ask, Has(args, "--updated"), Has(args, "--reopen")));
            }
            return 0;
        }

        static bool Has(string[] args, string flag) { return Array.IndexOf(args, flag) >= 0; }
    }
}
