using System;

namespace QuavaFen
{
    // Base of the tools that work in an IGraphicView host

    public class GraphicViewToolBase : ToolBase
    {
        /// <summary>
        /// Null when the host isn't an IGraphicView. Marquee and RubberBand then read as empty and
        /// ignore sets.
        /// </summary>
        public IGraphicView View => Host as IGraphicView;

        public ISelectionServer SelectionServer => View?.SelectionServer;

        public Rect2 Marquee
        {
            get { return View?.Marquee ?? Rect2.Empty; }
            set { if (View != null) View.Marquee = value; }
        }

        public Segment RubberBand
        {
            get { return View?.RubberBand; }
            set { if (View != null) View.RubberBand = value; }
        }

        // Mouse position in world units
        public Vector2 ptViewMouse => ptMouse.TransformPoint(View.TransformInverse);
    }

    public enum ToolSelectOps
    {
        Select,
        SelectToggle
    }

    // Grid snapping of the tools and handles (ToolBase.ConstrainPoint)
    public partial struct Vector2
    {
        /// <summary>
        /// Math.Round rounds halves to even: 2.5 → 2 and 3.5 → 4.
        /// </summary>
        public Vector2 Round => new Vector2(Math.Round(x), Math.Round(y));
    }
}
