/*
 * Drag zoom: horizontal mouse motion changes View.Scale, while the world point under the initial
 * click stays at the same screen position. MouseDown records that point in world coordinates along
 * with its offset from the client centre. Each MouseMove rescales and then recomputes View.Center
 * from both.
 */
using System.Windows.Forms;
using System;

namespace QuavaFen
{
    public class ToolZoom : GraphicViewToolBase
    {
        private static ToolZoom _Tool;

        private Vector2 relToCenter;
        private Vector2 wMouseStart;

        public ToolZoom()
        {
            Cursor = ResourceHelper.LoadCursor("magnify");
        }

        // Factory

        public static ToolZoom Tool
        {
            get { return _Tool ?? (_Tool = new ToolZoom()); }
        }


        // Override from GVT

        protected override bool MouseDown(MouseEventArgs e)
        {
            relToCenter = View.ClientSize/2.0 - ptMouseStart;
            wMouseStart = ptMouseStart.TransformPoint(View.TransformInverse);
            return true;
        }

        protected override bool MouseMove(bool Capture, MouseEventArgs e)
        {
            if (!Capture) return false;

            // Zoom on current position relative to start
            double diffX = ptDiffLast.x;
            // Clamps the step to ±99 so that the factor 1 + diffX/100 stays between 0.01 and 1.99;
            // e.g. a step of 20 multiplies the scale by 1.2.
            if (diffX >= 100)
                diffX = 99;
            else if (diffX <= -100)
                diffX = -99;

            double scale = View.Scale*(1+diffX/100);
            // Floor of 0.1: at scale 2, a step of -150 is clamped to -99, which gives 0.02, and
            // that is raised to 0.1.
            scale = Math.Max(scale, 0.1);   // cannot be 0 (div by 0) 
            View.Scale = scale;
            
            // relToCenter is converted to world units at the new scale and added to the stored
            // world point, which keeps that point under the start position.
            View.Center = wMouseStart + relToCenter.TransformVector(View.TransformInverse);

            return true;
        }
    }
}
