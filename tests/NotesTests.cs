using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvriTix.Bubble
{
    // The page's notes as BubbleApp joins them: shown as native notes, acted on, closed.
    public class NotesTests
    {
        static string Note(string id) { return "{\"id\":\"" + id + "\",\"name\":\"N " + id + "\",\"text\":\"t\",\"when\":\"now\"}"; }

        [Fact]
        public void NotesShowActAndClose()
        {
            using (Server s = new Server())
            {
                using (App a = App.On(s))
                {
                    Dictionary<string, NoteForm> open = App.Field<Dictionary<string, NoteForm>>(App.Field<Notes>(a.Ctx, "notes"), "open");
                    string[] ids = { "n1", "n2", "n3", "n4", "n5", "n6", "n7" };
                    // A null and an idless entry take no slot; the seventh note is one too many.
                    a.Say("{\"type\":\"notes\",\"notes\":[null,{\"name\":\"no id\"}," + string.Join(",", ids.Select(Note)) + "]}");
                    Assert.Equal(ids.Take(6), a.Do(() => open.Where(kv => kv.Value.Visible).Select(kv => kv.Key).OrderBy(k => k).ToArray()));

                    // The check of the second note, clicked.
                    NoteForm n2 = a.Do(() => open["n2"]);
                    int m = App.Mark();
                    a.Do(() =>
                    {
                        Rectangle check = App.Field<Rectangle[]>(n2, "buttons")[0];
                        App.Call(n2, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, check.X + check.Width / 2, check.Y + check.Height / 2, 0));
                    });
                    App.Wait(a.View, m, "{\"type\":\"noteAct\",\"id\":\"n2\",\"act\":\"done\",\"opt\":\"\"}");

                    // The page drops the first note: that one closes, the rest stay as they were and the seventh
                    // takes the freed slot.
                    NoteForm n1 = a.Do(() => open["n1"]);
                    a.Say("{\"type\":\"notes\",\"notes\":[" + string.Join(",", ids.Skip(1).Select(Note)) + "]}");
                    Assert.Equal(ids.Skip(1), a.Do(() => open.Keys.OrderBy(k => k).ToArray()));
                    Assert.True(n1.IsDisposed);
                    Assert.Same(n2, a.Do(() => open["n2"]));
                }
            }
        }
    }
}
