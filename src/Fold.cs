using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    // The bubble folds out of the way while a full-screen window (a slideshow, a video call, a
    // game) is in front, and unfolds when another window comes to the front.
    internal sealed class Fold : IDisposable
    {
        public event Action<bool> Changed;
        public event Action Front;

        public bool Folded { get; private set; }

        readonly Func<IntPtr, bool> isBubble;
        // Held in a field: the hook calls it for the app's life, long after the constructor.
        readonly WinEventProc proc;
        readonly IntPtr hook;

        public Fold(Func<IntPtr, bool> isBubble)
        {
            this.isBubble = isBubble;
            proc = OnForeground;
            // Out of context: the calls come through this thread's message loop, so the events
            // are raised on the UI thread.
            hook = SetWinEventHook(3, 3, IntPtr.Zero, proc, 0, 0, 0);   // EVENT_SYSTEM_FOREGROUND, WINEVENT_OUTOFCONTEXT
        }

        public void Set(bool on)
        {
            if (on == Folded) return;
            Folded = on;
            Action<bool> h = Changed;
            if (h != null) h(on);
        }

        void OnForeground(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time)
        {
            Action h = Front;
            if (h != null) h();
            // The bubble coming to the front changes nothing.
            if (hwnd == IntPtr.Zero || isBubble(hwnd)) return;
            Set(FullScreen(hwnd));
        }

        // The window covers its whole monitor, taskbar included. The desktop does too, and counts
        // as an ordinary window.
        static bool FullScreen(IntPtr h)
        {
            StringBuilder cls = new StringBuilder(32);
            GetClassName(h, cls, cls.Capacity);
            if (cls.ToString() == "Progman" || cls.ToString() == "WorkerW") return false;
            Rect r;
            // Screen.FromHandle is MonitorFromWindow (nearest) and GetMonitorInfo's monitor rect.
            return GetWindowRect(h, out r)
                && Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) == Screen.FromHandle(h).Bounds;
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero) UnhookWinEvent(hook);
        }

        delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time);

        [StructLayout(LayoutKind.Sequential)]
        struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint tid, uint flags);
        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr h, out Rect r);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder name, int size);
    }
}
