/*
 * Zooms the view so that a rectangle dragged with the mouse fills the client area. MouseMove keeps
 * the marquee in view coordinates, and MouseUp fits the view to it, then clears it.
 */
using System.Windows.Forms;

namespace QuavaFen
{
    // Zoom to a marquee rectangle

    public class ToolMarqueeZoom : GraphicViewToolBase
    {
        private static ToolMarqueeZoom _Tool;

        public ToolMarqueeZoom()
        {
            Cursor = ResourceHelper.LoadCursor("MarqueeZoom");
        }

        // Factory

        public static ToolMarqueeZoom Tool
        {
            get { return _Tool ?? (_Tool = new ToolMarqueeZoom()); }
        }

        // Override from Tool

        public override void Stop()
        {
            Marquee = Rect2.Empty;
            base.Stop();
        }

        // Override from GVT

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            Marquee = new Rect2(ptMouseStart, ptMouse).Normalize;
            return true;
        }


        protected override void MouseUp(bool Capture, MouseEventArgs e)
        {
            // The marquee is in view coordinates, so it is mapped back through TransformInverse
            // before FitToClient.
            View.FitToClient(Marquee.Transform(View.TransformInverse));
            Marquee = Rect2.Empty;
        }
    }
}
