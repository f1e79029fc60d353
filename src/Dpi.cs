using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    // Per-monitor DPI: each monitor can have its own scale, so sizes follow the one a window is on.
    internal static class Dpi
    {
        // The monitor's effective DPI (MDT_EFFECTIVE_DPI); shcore.dll is Windows 8.1 and later, so
        // older systems, or any failure, give the fallback.
        public static int At(Point p, int fallback)
        {
            try
            {
                IntPtr mon = MonitorFromPoint(p, 2);   // MONITOR_DEFAULTTONEAREST
                uint x, y;
                if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0, out x, out y) == 0 && x > 0) return (int)x;
            }
            catch { }
            return fallback;
        }

        // The window's own DPI once it has a handle (Windows 10 1607 and later); before that, the
        // monitor at its centre. The controls asked about are top-level, so Bounds are on the screen.
        public static int Of(Control c)
        {
            if (c.IsHandleCreated)
            {
                try { int d = GetDpiForWindow(c.Handle); if (d > 0) return d; }
                catch { }
            }
            Rectangle b = c.Bounds;
            return At(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2), 96);
        }

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(Point p, uint flags);
        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
        [DllImport("user32.dll")]
        static extern int GetDpiForWindow(IntPtr h);
    }
}
