/*
 * Click tool that selects items, drags the handles of the current selection and nudges the
 * selection with arrow keys. The token from the ToolMap that started it sets its mode:
 * SelectToggle toggles items and changes the cursor and name, and any other token, null included,
 * acts as plain Select. MouseDown tries the selection's handles first and returns true only when
 * one is hit. After such a hit, MouseMove forwards motion to that handle and MouseUp ends the
 * drag.
 */
using System.Windows.Forms;
using System.Linq;

namespace QuavaFen
{
    // Select, move and resize selectables.

    public class ToolSelect : GraphicViewToolBase
    {
        protected Handle Handle;

        private static ToolSelect _Tool;

        /// <summary>
        /// Stores the first handle hit at the mouse position and calls Begin on it; returns true
        /// only when one was hit.
        /// </summary>
        protected bool TestHandle()
        {
            // If there is a selection and one of its handles is hit, handle it
            if (SelectionServer.Selection != null)
            {
                Handle = SelectionServer.Selection.GetHandles(View)
                    .FirstOrDefault(h => h.HitTest(ptViewMouse, View));

                if (Handle != null)
                {
                    Handle.Begin(Arg);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any token that is not a ToolSelectOps value, null included, falls back to Select.
        /// </summary>
        ToolSelectOps OpOfToken(object token)
        {
            if (!(token is ToolSelectOps)) return ToolSelectOps.Select;
            return (ToolSelectOps)token;
        }

        ToolSelectOps Op { get { return OpOfToken(Token); } }

        public override void Start(IToolHost host)
        {
            // The cursor is chosen again on each Start because this one instance serves both the
            // Select and the SelectToggle mappings.
            Cursor = Op == ToolSelectOps.SelectToggle
                ? ResourceHelper.LoadCursor("ArrowEquals") : Cursors.Arrow;
            base.Start(host);
        }

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;
            // Handle.Move runs only when the mouse moved since the last event.
            if (!ptDiffLast.IsZero)  Handle.Move(this, Arg);
            return true;
        }

        protected override void MouseUp(bool Capture, MouseEventArgs e)
        {
            // End of handle move
            if (Handle != null)
            {
                Handle.End();
                Handle = null;
            }
        }

        public ToolSelect()
        {
            Cursor = Cursors.Arrow;
        }

        // Factory

        public static ToolSelect Tool
        {
            get { return _Tool ?? (_Tool = new ToolSelect()); }
        }

        // Override from Tool

        public override string Name(object token)
        {
            return OpOfToken(token) == ToolSelectOps.SelectToggle ? "Select Toggle" : "Select";
        }

        // Override from GVT

        protected override bool MouseDown(MouseEventArgs e)
        {
            if (TestHandle()) return true;

            // Items near the click, within HitDistance divided by View.Scale.
            var sel = SelectionServer.HitTest(ptViewMouse, ToolBase.HitDistance / View.Scale);

            switch (Op)
            {
                // Plain select: empty space clears the selection, and a hit already in the
                // selection keeps the whole selection; otherwise the hit replaces the selection.
                case ToolSelectOps.Select:
                    if (sel == null || sel.Count == 0)
                    {
                        SelectionServer.Selection?.Clear();
                        return false;
                    }
                    if (SelectionServer.Selection != null && SelectionServer.Selection.Contains(sel)) return false;
                    SelectionServer.Selection = sel;
                    break;

                // Toggle: a hit already in the selection is removed and a new hit is added at the
                // front. With no selection, the hit becomes the selection.
                case ToolSelectOps.SelectToggle:
                    if (sel == null) break;
                    if (SelectionServer.Selection == null)
                        SelectionServer.Selection = sel;
                    else if (SelectionServer.Selection.Contains(sel))
                        SelectionServer.Selection.Remove(sel);
                    else
                        SelectionServer.Selection.AddFirst(sel);
                    break;
            }

            // Selection changes are applied at once, so false is returned everywhere except the
            // handle case.
            return false;
        }


        protected override bool KeyDown(KeyEventArgs e)
        {
            // Move selected contents with arrows
            if (SelectionServer.Selection == null) return false;
            // The step is the snap grid increment, a tenth of it with Shift; e.g. an increment of
            // 1.0 becomes 0.1.
            double Increment = TransHandle.SnapGridIncrement;

            // Fine increment with shift
            if (e.Modifiers.HasFlag(Keys.Shift)) Increment /= 10;

            switch (e.KeyCode)
            {
                case Keys.Left:
                    SelectionServer.Selection.Translate((-Increment, 0.0));
                    break;

                case Keys.Right:
                    SelectionServer.Selection.Translate((Increment, 0.0));
                    break;

                case Keys.Up:
                    SelectionServer.Selection.Translate((0.0, Increment));
                    break;

                case Keys.Down:
                    SelectionServer.Selection.Translate((0.0, -Increment));
                    break;

                // Other keys return false and move nothing.
                default:
                    return false;       // not an arrow key
            }

            return true;
        }

    }
}
