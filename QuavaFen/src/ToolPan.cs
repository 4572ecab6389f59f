/*
 * Drag tool that pans by shifting View.Center against each mouse step.
 */
using System.Windows.Forms;

namespace QuavaFen
{
    // Pan the diagram

    public class ToolPan : GraphicViewToolBase
    {
        private static ToolPan _Tool;

        public ToolPan()
        {
            Cursor = Cursors.SizeAll;
        }

        // Factory

        public static ToolPan Tool
        {
            get { return _Tool ?? (_Tool = new ToolPan()); }
        }

        // Override from GVT

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            // The step is mapped to world units with TransformVector and subtracted from the
            // centre, so the content follows the cursor.
            View.Center -= ptDiffLast.TransformVector(View.TransformInverse);
            return true;
        }
    }
}
