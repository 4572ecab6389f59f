using System.Collections.Generic;

namespace QuavaFen
{
    // A 2D view of a document as the tools see it. World y is up.

    public interface IGraphicView
    {
        Vector2 Center { get; set; }            // world point at the centre of the client
        /// <summary>
        /// Handles divide by Scale, so it must not be zero. E.g. Scale 2 draws 10 world units as 20
        /// pixels.
        /// </summary>
        double Scale { get; set; }              // pixels per world unit
        Vector2 ClientSize { get; }             // pixels
        Matrix2 Transform { get; }              // world -> client
        Matrix2 TransformInverse { get; }       // client -> world
        void FitToClient(Rect2 world);

        ISelectionServer SelectionServer { get; }
        /// <summary>
        /// Marquee and RubberBand use different spaces, so map through Transform or
        /// TransformInverse before comparing them.
        /// </summary>
        Rect2 Marquee { get; set; }             // client pixels
        Segment RubberBand { get; set; }        // world units
    }

    // The document as the tools select in it
    public interface ISelectionServer
    {
        ISelection Selection { get; set; }
        ISelection HitTest(Vector2 point, double tolerance);
        ISelection MarqueeSelect(Rect2 marquee);
    }

    public interface ISelection
    {
        int Count { get; }
        void Clear();
        ISelection Clone();
        void Add(ISelection sel);
        void AddFirst(ISelection sel);
        void Remove(ISelection sel);
        bool Contains(ISelection sel);
        /// <summary>
        /// The view is passed in because some grips, such as RotateHandle, place themselves at a
        /// fixed pixel distance.
        /// </summary>
        List<Handle> GetHandles(IGraphicView view);
        void Translate(Vector2 v);
    }
}
