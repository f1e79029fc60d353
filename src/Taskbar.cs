using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    // The bubble's taskbar button: its count badge, and whether a click came from a taskbar.
    internal static class Taskbar
    {
        // Sent when Explorer (re)creates the button: an overlay set before then, or before an
        // Explorer restart, is gone and has to be set again.
        public static readonly int ButtonCreated = RegisterWindowMessage("TaskbarButtonCreated");

        static int shown;   // the count on the button now; 0 is no badge
        static ITaskbarList3 list;

        public static void SetCount(IntPtr hwnd, int n, bool force)
        {
            // No handle yet: the button's creation sets it later.
            if (hwnd == IntPtr.Zero || (n == shown && !force)) return;
            shown = n;
            IntPtr icon = IntPtr.Zero;
            try
            {
                if (list == null)
                {
                    list = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                    list.HrInit();
                }
                if (n > 0) icon = Badge(n);
                list.SetOverlayIcon(hwnd, icon, n > 0 ? n + " waiting" : null);
            }
            catch { }   // no taskbar COM object (Explorer not running, or not Windows)
            // The taskbar keeps its own copy of the icon.
            if (icon != IntPtr.Zero) DestroyIcon(icon);
        }

        // A red disc with the count in white, at the small icon size the overlay is drawn at.
        static IntPtr Badge(int n)
        {
            Size size = SystemInformation.SmallIconSize;
            string text = n > 99 ? "99+" : n.ToString();
            using (var bmp = new Bitmap(size.Width, size.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var red = new SolidBrush(Color.FromArgb(221, 51, 51)))
                using (var font = new Font("Segoe UI", size.Height * (text.Length > 1 ? 0.4f : 0.55f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.FillEllipse(red, 0, 0, size.Width - 1, size.Height - 1);
                    g.DrawString(text, font, Brushes.White, new RectangleF(0, 0, size.Width, size.Height), mid);
                }
                return bmp.GetHicon();
            }
        }

        // The taskbar sits where a screen's bounds and its working area differ.
        public static bool FromTaskbar()
        {
            Point p = Cursor.Position;
            foreach (Screen s in Screen.AllScreens)
                if (s.Bounds.Contains(p) && !s.WorkingArea.Contains(p)) return true;
            return false;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);

        // HrInit and SetOverlayIcon are called; the methods between them only hold their vtable
        // slots, so they are declared without parameters.
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            void HrInit();
            void AddTab(); void DeleteTab(); void ActivateTab(); void SetActiveAlt(); void MarkFullscreenWindow();
            void SetProgressValue(); void SetProgressState(); void RegisterTab(); void UnregisterTab(); void SetTabOrder();
            void SetTabActive(); void ThumbBarAddButtons(); void ThumbBarUpdateButtons(); void ThumbBarSetImageList();
            void SetOverlayIcon(IntPtr h, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        }
    }
}
