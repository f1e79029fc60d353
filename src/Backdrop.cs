using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvriTix.Bubble
{
    // The see-through frost for a Windows 11 window: an acrylic accent with a tint, over DWM's
    // blur behind the whole window. Set switches the accent and the window's rounded corners
    // on or off, with a light or dark tint.
    //
    // Before Windows 11, or without DWM composition, the window keeps its ordinary backdrop.
    internal static class Backdrop
    {
        const int AccentOff = 0;
        const int AccentAcrylic = 4;
        const int WcaAccentPolicy = 19;
        const int DwmCornerPreference = 33;
        const int CornerDefault = 0;
        const int CornerRound = 2;

        // The tints, with their alpha in the top byte.
        const int LightTint = unchecked((int)0x66F6F9F9);
        const int DarkTint = unchecked((int)0x8C1E1A18);

        [DllImport("user32.dll")]
        static extern int SetWindowCompositionAttribute(IntPtr h, ref CompositionData d);

        [DllImport("dwmapi.dll")]
        static extern int DwmEnableBlurBehindWindow(IntPtr h, ref BlurBehind b);

        [DllImport("dwmapi.dll")]
        static extern int DwmIsCompositionEnabled(out bool on);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRectRgn(int l, int t, int r, int b);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        struct CompositionData { public int Attribute; public IntPtr Data; public int Size; }

        [StructLayout(LayoutKind.Sequential)]
        struct AccentPolicy { public int State; public int Flags; public int Color; public int AnimationId; }

        [StructLayout(LayoutKind.Sequential)]
        struct BlurBehind
        {
            public int Flags; public bool Enable; public IntPtr Region; public bool TransitionOnMaximized;
        }

        // Blur behind the whole window first, then the acrylic accent over it. If the accent is
        // refused the blur is turned off again.
        public static bool Apply(IntPtr hwnd)
        {
            // Windows 11 starts at build 22000; Build reads 0 when the registry can't be read, so
            // an unknown build also keeps the ordinary backdrop.
            if (Build < 22000) return false;
            try
            {
                bool on;
                if (DwmIsCompositionEnabled(out on) != 0 || !on) return false;

                // A region of (0,0,-1,-1) is empty, and DWM takes that as blur behind the whole
                // window rather than a rectangle.
                IntPtr everything = CreateRectRgn(0, 0, -1, -1);
                BlurBehind blurAll = new BlurBehind { Flags = 0x3 /* enable | region */, Enable = true, Region = everything };
                int blurHr = DwmEnableBlurBehindWindow(hwnd, ref blurAll);
                // The region is deleted right after the call whatever the result, so the handle is
                // freed before either early return below.
                DeleteObject(everything);
                if (blurHr != 0) return false;

                if (Accent(hwnd, AccentAcrylic, LightTint)) return true;

                // Refused: leave the window as it was before this touch.
                BlurBehind off = new BlurBehind { Flags = 0x1 /* disable */ };
                DwmEnableBlurBehindWindow(hwnd, ref off);
                return false;
            }
            catch (Exception) { return false; }
        }

        public static void Set(IntPtr hwnd, bool on, bool dark)
        {
            try
            {
                // Turning off uses AccentOff with the tint still passed; the tint only shows while
                // the accent is acrylic.
                Accent(hwnd, on ? AccentAcrylic : AccentOff, dark ? DarkTint : LightTint);
                int v = on ? CornerRound : CornerDefault;
                // Rounded corners go with the frost, and the default corners come back when it is
                // off; the result is ignored, as on older builds the attribute is refused.
                DwmSetWindowAttribute(hwnd, DwmCornerPreference, ref v, 4);
            }
            catch (Exception) { }
        }

        static bool Accent(IntPtr hwnd, int state, int tint)
        {
            AccentPolicy policy = new AccentPolicy
            {
                State = state,
                Flags = 2,          // draw the colour
                Color = tint
            };
            int size = Marshal.SizeOf(policy);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(policy, ptr, false);
                CompositionData d = new CompositionData { Attribute = WcaAccentPolicy, Data = ptr, Size = size };
                // SetWindowCompositionAttribute returns nonzero on success, the reverse of the
                // HRESULT checks above, where zero means success.
                return SetWindowCompositionAttribute(hwnd, ref d) != 0;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public static int Build
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        int b;
                        // A missing key or a value that isn't a whole number gives 0, which every
                        // caller treats as too old for the frost.
                        return k != null && int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out b) ? b : 0;
                    }
                }
                catch { return 0; }
            }
        }
    }
}
