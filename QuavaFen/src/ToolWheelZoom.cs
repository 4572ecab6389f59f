/*
 * Zooms by 5 percent of the current scale per wheel event, in or out depending on the sign of the
 * delta.
 */
using System.Windows.Forms;
using System;

namespace QuavaFen
{
    public class ToolWheelZoom : GraphicViewToolBase
    {
        private static ToolWheelZoom _Tool;

        public ToolWheelZoom()
        {
            Cursor = null;
        }

        // Factory

        public static ToolWheelZoom Tool
        {
            get { return _Tool ?? (_Tool = new ToolWheelZoom()); }
        }

        // Override from Tool

        public override void Start(IToolHost host)
        {
            base.Start(host);
        }

        // Override from GVT

        protected override bool MouseWheel(MouseEventArgs e)
        {
            // Only the sign of Delta counts; e.g. a scale of 2.0 becomes 2.1 on a positive delta
            // and 1.9 on a negative one.
            View.Scale = View.Scale + Math.Sign(e.Delta) * View.Scale / 20;
            return true;
        }
    }
}
