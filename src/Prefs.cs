using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EvriTix.Bubble
{
    // This person's settings for the app on this computer, in prefs.json beside keep.json.
    internal class Prefs
    {
        public string Server = "";
        public bool OnTop = true;
        public int X = -1, Y = -1;          // -1: no saved place
        public bool Tucked;
        public bool AutostartSet;
        public string WinPath = "/desk";    // the page a plain open shows
        public List<string> Open = new List<string>();   // the open app windows' paths, for a reopen

        // Made on first use: keep.json is written there before anything else has saved.
        public static string Folder
        {
            get
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvriTix");
                try { Directory.CreateDirectory(f); } catch { }
                return f;
            }
        }

        static string FilePath { get { return Path.Combine(Folder, "prefs.json"); } }

        // Missing or unreadable settings give the defaults; a start never fails on them.
        public static Prefs Load()
        {
            Prefs p = new Prefs();
            try
            {
                Dictionary<string, object> d = Json.Parse(File.ReadAllText(FilePath));
                if (d == null) return p;
                p.Server = Json.Str(d, "server");
                p.OnTop = !d.ContainsKey("onTop") || Json.Bool(d, "onTop");
                p.X = Json.Int(d, "x", -1);
                p.Y = Json.Int(d, "y", -1);
                p.Tucked = Json.Bool(d, "tucked");
                p.AutostartSet = Json.Bool(d, "autostartSet");
                if (Json.Str(d, "winPath") != "") p.WinPath = Json.Str(d, "winPath");
                ArrayList open = d.ContainsKey("open") ? d["open"] as ArrayList : null;
                if (open != null) foreach (object o in open) if (o is string) p.Open.Add((string)o);
            }
            catch { }
            return p;
        }

        public IEnumerable<string> OpenPaths() { return Open.ToArray(); }

        // Best effort, written beside the file and moved into place so a reader never sees half of it.
        public void Save()
        {
            try
            {
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, Json.Write(new Dictionary<string, object> {
                    { "server", Server }, { "onTop", OnTop }, { "x", X }, { "y", Y }, { "tucked", Tucked },
                    { "autostartSet", AutostartSet }, { "winPath", WinPath }, { "open", Open }
                }));
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch { }
        }
    }
}
