/*
 * Keeps one borderless note window per note id and syncs that set with each list it is given. Show
 * creates or updates windows for up to six entries and closes the rest, then Arrange stacks them
 * next to a bubble whose bounds, side and panel state come from callbacks. Notes the user dragged
 * keep their dragged spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Native desktop notes (WinForms) for the notes mode, so the content reads
// like sticky notes rather than web cards. Anchored to the bubble.
namespace EvriTix.Bubble
{
    class Notes
    {
        /// <summary>
        /// Raised with the note id, then the action and option reported by that note's window.
        /// </summary>
        public event Action<string, string, string> Act;
        readonly Dictionary<string, NoteForm> open = new Dictionary<string, NoteForm>();
        /// <summary>
        /// Dragged positions by note id; an id found here skips automatic placement in Arrange.
        /// </summary>
        readonly Dictionary<string, Point> moved = new Dictionary<string, Point>();
        readonly Func<Rectangle> anchor;
        readonly Func<bool> rightSide, panelOpen;

        public Notes(Func<Rectangle> bubbleBounds, Func<bool> onRight, Func<bool> isPanel)
        {
            anchor = bubbleBounds; rightSide = onRight; panelOpen = isPanel;
        }

        public void Show(ArrayList list)
        {
            var ids = new HashSet<string>();
            int shown = 0;
            if (list != null)
            {
                foreach (object o in list)
                {
                    var m = o as Dictionary<string, object>;
                    string id = Json.Str(m, "id");
                    // The id and null checks short-circuit before the counter, so only valid
                    // entries are counted; the seventh valid entry and any after it are skipped,
                    // and their windows then close below.
                    if (m == null || id == "" || shown++ >= 6) continue;
                    ids.Add(id);
                    NoteForm f;
                    // An existing window is reused and only refreshed, so its handlers are
                    // attached once per id.
                    if (!open.TryGetValue(id, out f))
                    {
                        f = new NoteForm(id);
                        f.Act += (a, opt) => { if (Act != null) Act(id, a, opt); };
                        f.Moved += (p) => { moved[id] = p; };
                        open[id] = f;
                    }
                    f.Set(Json.Str(m, "name"), Json.Str(m, "text"), Json.Str(m, "meta"), Json.Str(m, "when"), Json.Bool(m, "due"));
                }
            }
            // Keys are copied first because entries are removed while looping; a null list closes
            // every note.
            foreach (var k in new List<string>(open.Keys))
                if (!ids.Contains(k)) { open[k].Close(); open[k].Dispose(); open.Remove(k); }
            Arrange();
        }

        // Stack cascading from the bubble, in from the screen edge, always
        // on-screen; stacking grows along Y and the column never overlaps
        // the panel. A manually moved note stays where it was put.
        public void Arrange()
        {
            var b = anchor();
            Rectangle wa = Screen.FromRectangle(b).WorkingArea;
            bool right = rightSide();
            bool isPanel = panelOpen();
            // Stacking runs upward from the bubble's top, or from its bottom when the panel is
            // open.
            int y = isPanel ? b.Bottom : b.Top;
            foreach (var kv in open)
            {
                var f = kv.Value;
                Point p;
                if (moved.TryGetValue(f.Id, out p)) { f.MoveTo(p); f.ShowNote(); continue; }
                int gap = (int)(10 * Dpi.Of(f) / 96f);
                // With the panel closed, a 500 top, 100-high notes and a 10 gap give y 390, then
                // 280; with the panel open and bottom 700, the first note gets no gap and sits at
                // 600.
                y -= f.Height + (isPanel && y == b.Bottom ? 0 : gap);
                // With the panel open the column goes beside the bubble on the side away from the
                // screen edge; otherwise it lines up with the bubble's outer edge.
                int x = isPanel
                    ? (right ? b.Left - gap - f.Width : b.Right + gap)
                    : (right ? Math.Min(b.Right, wa.Right) - f.Width : Math.Max(b.Left, wa.Left));
                // Clamped so the note stays horizontally inside the work area and never goes above
                // its top.
                f.MoveTo(new Point(Math.Max(wa.Left, Math.Min(x, wa.Right - f.Width)),
                    Math.Max(wa.Top, y)));
                f.ShowNote();
            }
        }

        /// <summary>
        /// Closes and disposes every window; remembered drag positions are kept.
        /// </summary>
        public void Dispose()
        {
            foreach (var f in open.Values) { f.Close(); f.Dispose(); }
            open.Clear();
        }
    }
}
