using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvriTix.Bubble
{
    // Whether the person is at the computer: the keyboard's and mouse's idle time, and the
    // session's lock and unlock, for the pages' away states.
    internal sealed class PcIdle : IDisposable
    {
        public event Action<int> Tick;
        public event Action Locked;
        public event Action Unlocked;

        readonly Control form;
        readonly Timer timer = new Timer { Interval = 15000 };

        // Seconds since the last keyboard or mouse input anywhere in the session.
        public static int Seconds
        {
            get
            {
                LastInput li = new LastInput { Size = 8 };
                if (!GetLastInputInfo(ref li)) return 0;
                // Both are the same millisecond tick; the unsigned difference stays right across
                // its wrap every 49.7 days.
                return (int)((GetTickCount() - li.Time) / 1000);
            }
        }

        public PcIdle(Control form)
        {
            this.form = form;
            timer.Tick += delegate { Action<int> h = Tick; if (h != null) h(Seconds); };
            timer.Start();
            SystemEvents.SessionSwitch += OnSwitch;
        }

        // SystemEvents raises on its own thread; the events go to the form's.
        void OnSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason != SessionSwitchReason.SessionLock && e.Reason != SessionSwitchReason.SessionUnlock) return;
            bool locked = e.Reason == SessionSwitchReason.SessionLock;
            if (!form.IsHandleCreated) return;
            form.BeginInvoke(new Action(delegate
            {
                Action h = locked ? Locked : Unlocked;
                if (h != null) h();
            }));
        }

        public void Dispose()
        {
            SystemEvents.SessionSwitch -= OnSwitch;
            timer.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        struct LastInput { public uint Size; public uint Time; }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LastInput li);
        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();
    }
}
