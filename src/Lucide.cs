/*
 * Draws a small fixed set of line icons by name with GDI+, mapping points from a 24-unit grid into
 * the given box and stroking them with a round-capped pen. A private helper builds the
 * rounded-rectangle outlines that some icons share.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Lucide icons drawn as vector paths (self-contained, no fonts).
// Coordinates are the standard 24x24 Lucide design scaled to the box.
namespace EvriTix.Bubble
{
    static class Lucide
    {
        /// <summary>
        /// Strokes the icon called name inside box; sw is the stroke width in grid units, and the
        /// caller's smoothing mode is put back once drawing ends.
        /// </summary>
        public static void Draw(Graphics g, string name, RectangleF box, Color color, float sw)
        {
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One scale factor serves both axes and is taken from the width alone, so the height
            // of box is ignored; for a 48-wide box k is 2 and grid point 12 lands 24 pixels in.
            float k = box.Width / 24f;
            Func<float, float> X = v => box.X + v * k;
            Func<float, float> Y = v => box.Y + v * k;
            // The pen width scales with the icon but never drops below one pixel; sw 2 in a
            // 48-wide box gives a 4-pixel stroke, and sw 2 in a 6-wide box gives 1.
            using (var pen = new Pen(color, Math.Max(1f, sw * k))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // A name with no matching case draws nothing, though smoothing is still restored
                // afterwards.
                switch (name)
                {
                    case "minus":
                        g.DrawLine(pen, X(5), Y(12), X(19), Y(12));
                        break;
                    case "plus":
                        g.DrawLine(pen, X(5), Y(12), X(19), Y(12));
                        g.DrawLine(pen, X(12), Y(5), X(12), Y(19));
                        break;
                    case "x":
                        g.DrawLine(pen, X(18), Y(6), X(6), Y(18));
                        g.DrawLine(pen, X(6), Y(6), X(18), Y(18));
                        break;
                    case "square":
                        // An 18-unit square inset 3 units on every side with 2-unit corner radii,
                        // so in a 24-pixel box it spans pixels 3 to 21.
                        using (var p = RoundRect(X(3), Y(3), 18 * k, 18 * k, 2 * k))
                            g.DrawPath(pen, p);
                        break;
                    case "copy":
                        using (var p = RoundRect(X(8), Y(8), 14 * k, 14 * k, 2 * k))
                            g.DrawPath(pen, p);
                        // The back sheet is an open path: it starts at the lower-left corner, runs
                        // up the left edge and across the top, and stops after the top-right arc
                        // without closing.
                        using (var p = new GraphicsPath())
                        {
                            p.AddArc(X(2), Y(12), 4 * k, 4 * k, 90, 90);
                            p.AddLine(X(2), Y(14), X(2), Y(4));
                            p.AddArc(X(2), Y(2), 4 * k, 4 * k, 180, 90);
                            p.AddLine(X(4), Y(2), X(14), Y(2));
                            p.AddArc(X(12), Y(2), 4 * k, 4 * k, 270, 90);
                            g.DrawPath(pen, p);
                        }
                        break;
                    case "check":
                        g.DrawLines(pen, new[] { new PointF(X(20), Y(6)), new PointF(X(9), Y(17)), new PointF(X(4), Y(12)) });
                        break;
                    case "alarm-clock":
                        // A 16-unit circle centred at grid point 12,13, with two hands, two short
                        // strokes above it for the bells and two feet below.
                        g.DrawEllipse(pen, X(4), Y(5), 16 * k, 16 * k);
                        g.DrawLines(pen, new[] { new PointF(X(12), Y(9)), new PointF(X(12), Y(13)), new PointF(X(14), Y(15)) });
                        g.DrawLine(pen, X(5), Y(3), X(2), Y(6));
                        g.DrawLine(pen, X(22), Y(6), X(19), Y(3));
                        g.DrawLine(pen, X(6.38f), Y(18.7f), X(4), Y(21));
                        g.DrawLine(pen, X(17.64f), Y(18.67f), X(20), Y(21));
                        break;
                }
            }
            // Runs after the pen's using block, so the caller's smoothing mode comes back for
            // every name.
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Builds a closed rounded rectangle by adding four quarter arcs clockwise from the
        /// top-left; AddArc links each arc to the previous one with straight edges.
        /// </summary>
        static GraphicsPath RoundRect(float x, float y, float w, float h, float r)
        {
            var p = new GraphicsPath();
            // Each corner arc needs a bounding square of twice the radius, so r 2 gives 4-unit
            // corner squares.
            float d = r * 2;
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
