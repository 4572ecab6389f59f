using System.Windows.Forms;

namespace QuavaFen
{
    // Remove from the selection with a marquee

    public class ToolMarqueeSelectRemove : GraphicViewToolBase
    {
        protected ISelection selInitial;

        private static ToolMarqueeSelectRemove _Tool;

        public ToolMarqueeSelectRemove()
        {
            Cursor = ResourceHelper.LoadCursor("CrossMinus");
        }

        // Factory

        public static ToolMarqueeSelectRemove Tool
        {
            get { return _Tool ?? (_Tool = new ToolMarqueeSelectRemove()); }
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

        // Override from Viewer Tool

        protected override bool MouseDown(MouseEventArgs e)
        {
            // The press is declined when nothing is selected, so selInitial is set only when there
            // is something to remove.
            if (SelectionServer.Selection == null || SelectionServer.Selection.Count == 0)
                return false;

            selInitial = SelectionServer.Selection;
            return true;
        }

        /// <summary>
        /// Mouse move events.
        /// 
        /// Keep on getting the cumulative difference from start set.
        /// </summary>
        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            // Get what is currently inside the marquee
            Marquee = new Rect2(ptMouseStart, ptMouse).Normalize;
            var sel = SelectionServer.MarqueeSelect(Marquee.Transform(View.TransformInverse));

            // Nothing inside the marquee: keep the initial selection
            if (sel == null || sel.Count == 0)
            {
                SelectionServer.Selection = selInitial;
                return true;
            }

            // Removal works on a clone so the snapshot stays intact. Each move starts again from
            // the full initial set, so shrinking the marquee restores items.
            var s = selInitial.Clone();
            s.Remove(sel);

            SelectionServer.Selection =  s;

            return true;
        }

        protected override void MouseUp(bool Capture, MouseEventArgs e)
        {
            Marquee = Rect2.Empty;
            selInitial = null;
        }
    }
}
