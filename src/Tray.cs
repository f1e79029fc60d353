using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvriTix.Bubble {
  // The notification-area entry you cannot lose, present even with the window shut.
  internal class Tray : IDisposable {
    public event Action OpenApp;
    public event Action ShowBubble;
    public event Action<string> TrayAction;    // pause / resume / signout / settings
    public event Action Quit;

    private readonly NotifyIcon icon = new NotifyIcon();
    private readonly ToolStripMenuItem who = new ToolStripMenuItem("EvriTix") { Enabled = false };
    private readonly ToolStripMenuItem pause;
    private bool paused;

    public Tray() {
      var menu = new ContextMenuStrip();
      menu.Items.Add(who);
      menu.Items.Add(new ToolStripMenuItem("Open EvriTix",
        null, (_, __) => Fire(OpenApp)) { Font = new Font(menu.Font, FontStyle.Bold) });
      menu.Items.Add("Show the bubble", null, (_, __) => Fire(ShowBubble));
      menu.Items.Add("Bubble settings", null, (_, __) => FireAction("settings"));
      pause = new ToolStripMenuItem("Pause cards for 15 minutes",
                                    null, (_, __) => FireAction(paused ? "resume" : "pause"));
      menu.Items.Add(pause);
      menu.Items.Add("Sign out", null, (_, __) => FireAction("signout"));
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("Quit EvriTix", null, (_, __) => Fire(Quit));

      icon.ContextMenuStrip = menu;
      icon.Icon = TrayIcon;
      icon.Text = "EvriTix";
      icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Fire(ShowBubble); };
      icon.Visible = true;
    }

    // The multi-size icon loads at its largest frame; asking for the frame at
    // the window's own size, scaled for its DPI, keeps it crisp.
    public static Icon ForWindow(int dpi) {
      // For example 144 DPI gives a 48-pixel frame, 96 DPI gives 32.
      int side = (int)Math.Round(32 * dpi / 96f);
      return new Icon(BaseIcon, side, side);
    }

    private void Fire(Action a) { if (a != null) a(); }
    /// <summary>
    /// The handler is copied first so a subscriber leaving between the check and the call cannot
    /// cause a null call.
    /// </summary>
    private void FireAction(string name) { var a = TrayAction; if (a != null) a(name); }

    public void SetPaused(bool on) {
      paused = on;
      pause.Text = on ? "Resume cards" : "Pause cards for 15 minutes";
    }

    public void SetWho(string name) {
      who.Text = string.IsNullOrEmpty(name)
        ? "EvriTix · nobody signed in" : "EvriTix · " + name + " signed in";
    }

    public void Note(string title, string text) {
      icon.ShowBalloonTip(8000, title, text, ToolTipIcon.Info);
    }

    // Whether pings are waiting, shown as a red dot on the mark; the count
    // itself goes in the tooltip. The icon is only redrawn when the dot
    // appears or goes away.
    private Icon badgeIcon;
    private int badge;

    public void SetBadge(int n) {
      bool was = badge > 0;
      badge = n;
      // Only a change between zero and non-zero redraws; a count going from 3 to 5 just refreshes
      // the tooltip.
      if ((n > 0) == was) { UpdateTip(); return; }
      // The previous badge icon is kept until the new one is on the tray, so the tray never points
      // at an icon whose handle is already gone.
      var old = badgeIcon;
      if (n > 0) {
        Size size = SystemInformation.SmallIconSize;
        using (var bmp = new Bitmap(size.Width, size.Height)) {
          using (var g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var ico = new Icon(BaseIcon, size)) g.DrawIcon(ico, new Rectangle(Point.Empty, size));
            // At the usual 16-pixel small icon this gives a 7-pixel dot; the floor of 6 keeps it
            // visible on smaller sizes.
            int dot = Math.Max(6, size.Width / 2 - 1);
            // One pixel is trimmed so the white ring stays inside the bitmap.
            Rectangle b = new Rectangle(size.Width - dot, 0, dot - 1, dot - 1);
            using (var red = new SolidBrush(Color.FromArgb(221, 51, 51)))
              g.FillEllipse(red, b);
            using (var ring = new Pen(Color.White, 1.2f))
              g.DrawEllipse(ring, b);
          }
          // GetHicon creates a native handle that Icon.FromHandle does not own, so it has to be
          // released with DestroyIcon when the icon is replaced.
          badgeIcon = Icon.FromHandle(bmp.GetHicon());
        }
        icon.Icon = badgeIcon;
      } else {
        badgeIcon = null;
        icon.Icon = TrayIcon;
      }
      if (old != null) { DestroyIcon(old.Handle); old.Dispose(); }
      UpdateTip();
    }

    private void UpdateTip() {
      icon.Text = badge > 0 ? "EvriTix · " + badge + " waiting" : "EvriTix";
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr h);

    // The multi-resolution icon, loaded at its largest size. Every surface that
    // needs the mark ought to draw this one entry rather than carry its own copy.
    public static readonly Icon BaseIcon = LoadIcon();
    private static Icon LoadIcon() {
      // Reading the resource directly keeps the icon's own sizes.
      Stream s = typeof(Tray).Assembly.GetManifestResourceStream("evritix.ico");
      // Without the embedded resource the stock application icon is used, so the tray still shows
      // something.
      return s != null ? new Icon(s) : SystemIcons.Application;
    }
    private static readonly Icon TrayIcon = new Icon(BaseIcon, SystemInformation.SmallIconSize);

    /// <summary>
    /// Hiding first removes the entry from the notification area at once instead of leaving a dead
    /// icon until the mouse passes over it.
    /// </summary>
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
  }
}
