/*
 * Lets the document serve as its tools' selection source: Selection is never null, and hit or
 * marquee picks are wrapped in LayerSelection objects.
 */
using System;
using QuavaFen;

namespace DrateVik
{
    // The document root as the tools' selection server
    public partial class Folder : ISelectionServer
    {
        ISelection _Selection = new LayerSelection();

        public event EventHandler SelectionChanged;

        public ISelection Selection
        {
            get { return _Selection; }
            set
            {
                // Null resets to an empty selection, and the event fires on every set.
                _Selection = value ?? new LayerSelection();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ISelection HitTest(Vector2 point, double tolerance)
        {
            NearestHit(point, out var selectable, tolerance);
            // When nothing lies within the tolerance, null is returned.
            return selectable == null ? null : new LayerSelection(selectable);
        }

        ISelection ISelectionServer.MarqueeSelect(Rect2 marquee) => new LayerSelection(MarqueeSelect(marquee));
    }
}
