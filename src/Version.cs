namespace EvriTix.Bubble
{
    // The program's own version, as the page, the server and the updater see it.
    internal static class Version
    {
        public static string Text
        {
            get { System.Version v = typeof(Version).Assembly.GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }
    }
}
