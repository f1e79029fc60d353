using System.Windows.Forms;
using Microsoft.Win32;

namespace EvriTix.Bubble
{
    // Starting with Windows: the per-user Run value, so no administrator is needed and it follows
    // the person, not the computer.
    internal static class AutoStart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "EvriTix";

        public static bool On
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(Name) != null;
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // --background: a start at sign-in shows the bubble only, no app window.
                    if (value) k.SetValue(Name, "\"" + Application.ExecutablePath + "\" --background");
                    else k.DeleteValue(Name, false);
                }
            }
        }
    }
}
