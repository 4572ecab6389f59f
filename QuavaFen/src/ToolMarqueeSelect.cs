/*
 * Drag tool that either moves a handle of the current selection or replaces the selection with
 * whatever lies inside a rubber-band rectangle. MouseDown chooses between the two by hit-testing
 * the selection's handles. MouseMove then either forwards movement to that Handle or rebuilds the
 * marquee and reselects. MouseUp ends any handle drag and hides the marquee; a single shared
 * instance comes from Tool.
 */
using System.Windows.Forms;
using System.Linq;

namespace QuavaFen
{
    // Select a selectable

    public class ToolMarqueeSelect : GraphicViewToolBase
    {
        /// <summary>
        /// Handle grabbed at mouse down; null means the drag draws a marquee instead.
        /// </summary>
        protected Handle Handle;

        private static ToolMarqueeSelect _Tool;

        public ToolMarqueeSelect()
        {
            Cursor = Cursors.Cross;
        }

        // Factory

        public static ToolMarqueeSelect Tool
        {
            get { return _Tool ?? (_Tool = new ToolMarqueeSelect()); }
        }

        // Override from Tool

        public override void Start(IToolHost host)
        {
            base.Start(host);
            Handle = null;
        }

        public override void Stop()
        {
            Marquee = Rect2.Empty;
            Handle = null;
            base.Stop();
        }

        // Override from GVT

        protected override bool MouseDown(MouseEventArgs e)
        {
            // If there is a selection and one of its handles is hit, handle it
            if (SelectionServer.Selection != null)
            {
                // The first handle in GetHandles order that passes its hit test at the view mouse
                // position wins when handles overlap.
                Handle = SelectionServer.Selection.GetHandles(View)
                    .FirstOrDefault(h => h.HitTest(ptViewMouse,View));

                if (Handle != null)
                {
                    Handle.Begin(Arg);
                    return true;
                }
            }

            // Hit outside the current selection -> clear selection
            var sel = SelectionServer.HitTest(ptViewMouse, ToolBase.HitDistance / View.Scale);
            // The hit tolerance is HitDistance divided by View.Scale. A click on an item already
            // in the selection keeps the selection; a click anywhere else clears it before the
            // marquee starts.
            if (SelectionServer.Selection != null && !SelectionServer.Selection.Contains(sel))
                SelectionServer.Selection.Clear();

            return true;
        }

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            if (Handle != null)
            {
                // Handle.Move is skipped when the mouse has not moved since the last event.
                if (!ptDiffLast.IsZero)
                    Handle.Move(this, Arg);
            }
            else
            {
                // Get what is currently inside a selection rect.
                Marquee = new Rect2(ptMouseStart, ptMouse).Normalize;
                // The marquee is normalized in view coordinates and mapped through
                // TransformInverse before selecting. The selection is replaced on every move, so
                // shrinking the rectangle drops items again.
                SelectionServer.Selection = SelectionServer.MarqueeSelect(Marquee.Transform(View.TransformInverse));
            }

            return true;
        }

        protected override void MouseUp(bool Capture, MouseEventArgs e)
        {
            if (Handle != null)
            {
                Handle.End();
                Handle = null;
            } // end of handle move

            // The marquee is cleared whether or not a handle was dragged, and Stop clears it too.
            Marquee = Rect2.Empty;
        }
    }
}
