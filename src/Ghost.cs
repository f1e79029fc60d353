using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EvriTix.Bubble
{
    // The outline that flies between the bubble and an app window, so the person sees where a
    // window came from or went to - as Windows' own minimise and restore do.
    internal static class Ghost
    {
        const int Ms = 200;

        // Only when Windows animates its own windows; a person who turned that off gets none here.
        public static bool On { get { return SystemInformation.IsMinimizeRestoreAnimationEnabled; } }

        public static void Fly(Rectangle from, Rectangle to, Action done)
        {
            if (!On || from.IsEmpty || to.IsEmpty) { done(); return; }
            Outline f = new Outline { Bounds = from };
            Timer t = new Timer { Interval = 15 };
            Stopwatch clock = Stopwatch.StartNew();
            t.Tick += delegate
            {
                double p = Math.Min(1.0, clock.ElapsedMilliseconds / (double)Ms);
                double e = 1 - (1 - p) * (1 - p);   // eases out: quick to leave, gentle to land
                f.Bounds = new Rectangle(Step(from.X, to.X, e), Step(from.Y, to.Y, e),
                    Step(from.Width, to.Width, e), Step(from.Height, to.Height, e));
                if (p < 1) return;
                t.Stop();
                t.Dispose();
                f.Close();
                done();
            };
            f.Show();
            t.Start();
        }

        static int Step(int a, int b, double e) { return a + (int)Math.Round((b - a) * e); }

        // A borderless, topmost frame that never takes focus and lets clicks through.
        class Outline : Form
        {
            public Outline()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.FromArgb(246, 249, 248);
                Opacity = 0.6;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    const int WS_EX_TOOLWINDOW = 0x80, WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x08000000;
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
                    return cp;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                using (Pen p = new Pen(Color.FromArgb(90, 110, 120), 2))
                    e.Graphics.DrawRectangle(p, 1, 1, Width - 2, Height - 2);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                Invalidate();
            }
        }
    }
}
