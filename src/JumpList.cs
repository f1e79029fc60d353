using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Shell;

namespace EvriTix.Bubble
{
    // The taskbar button's identity and its right-click tasks.
    internal static class JumpList
    {
        // One id for the process, set before any window exists, so every window groups under one
        // button and the jump list belongs to it.
        public static void SetAppId()
        {
            SetCurrentProcessExplicitAppUserModelID("EvriTix");
        }

        // The tray's entries, each starting the program with a flag that the running copy takes.
        public static void Build()
        {
            // Without WPF (Mono) the call fails when it is compiled, which is caught here.
            try { Apply(); } catch { }
        }

        // Kept out of Build so that a missing PresentationFramework fails at this call, not Build's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Apply()
        {
            string exe = Application.ExecutablePath;
            var list = new System.Windows.Shell.JumpList();
            list.JumpItems.Add(new JumpTask { Title = "Open EvriTix", Arguments = "--window", IconResourcePath = exe });
            list.JumpItems.Add(new JumpTask { Title = "Show the bubble", Arguments = "--bubble", IconResourcePath = exe });
            list.JumpItems.Add(new JumpTask { Title = "Bubble settings", Arguments = "--settings", IconResourcePath = exe });
            list.JumpItems.Add(new JumpTask { Title = "Quit EvriTix", Arguments = "--quit", IconResourcePath = exe });
            list.Apply();
        }

        [DllImport("shell32.dll")]
        static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);
    }
}
