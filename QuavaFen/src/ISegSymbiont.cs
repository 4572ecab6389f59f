namespace QuavaFen {
    /// <summary>
    /// The links of a segment that belongs to no SegPath (DrateVik's Poly keeps its segments this way): Segment's link
    /// properties, Detach and change notices go through it
    /// </summary>
    public interface ISegSymbiont {
        Segment NextCircular { get; }
        Segment PrevCircular { get; }
        Segment Next { get; }
        Segment Prev { get; }
        Segment NextLoop { get; }
        Segment PrevLoop { get; }
        /// <summary>
        /// Segment passes itself in, and propertyName may be left null.
        /// </summary>
        void PropertyChanged(Segment seg, string propertyName = null);
        /// <summary> take the segment out of its owner </summary>
        void Detach(Segment seg);
    }
}
