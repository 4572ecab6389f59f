/*
 * Adds whatever a marquee drag encloses to the selection that existed when the button went down.
 * MouseDown stores that selection in selInitial. Each MouseMove recomputes the marquee contents
 * from scratch and combines them with the snapshot, so shrinking the rectangle gives items back
 * up. MouseUp and Stop clear both the marquee and the snapshot.
 */
using System.Windows.Forms;

namespace QuavaFen
{
    // Add to the selection with a marquee

    public class ToolMarqueeSelectAdd : GraphicViewToolBase
    {
        /// <summary>
        /// Selection at mouse down; every move starts over from this rather than from the previous
        /// move's result.
        /// </summary>
        protected ISelection selInitial;

        private static ToolMarqueeSelectAdd _Tool;

        public ToolMarqueeSelectAdd()
        {
            Cursor = ResourceHelper.LoadCursor("CrossPlus");
        }

        // Factory

        public static ToolMarqueeSelectAdd Tool
        {
            get { return _Tool ?? (_Tool = new ToolMarqueeSelectAdd()); }
        }

        // Override from Tool

        public override void Start(IToolHost host)
        {
            base.Start(host);
            selInitial = null;
        }

        public override void Stop()
        {
            Marquee = Rect2.Empty;
            selInitial = null;
            base.Stop();
        }

        // Override from GVT

        protected override bool MouseDown(MouseEventArgs e)
        {
            selInitial = SelectionServer.Selection;
            return true;
        }

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            // Get what is currently inside the marquee
            Marquee = new Rect2(ptMouseStart, ptMouse).Normalize;
            var sel = SelectionServer.MarqueeSelect(Marquee.Transform(View.TransformInverse));

            // Nothing inside the marquee: keep the initial selection
            if (sel == null || sel.Count == 0)
            {
                // An empty marquee restores the snapshot, which may itself be null.
                SelectionServer.Selection = selInitial;
                return true;
            }

            // The snapshot is merged into the marquee result rather than the reverse, so
            // selInitial is not grown between moves.
            sel.Add(selInitial);

            SelectionServer.Selection =  sel;

            return true;
        }

        protected override void MouseUp(bool Capture, MouseEventArgs e)
        {
            Marquee = Rect2.Empty;
            selInitial = null;
        }
    }
}
