/*
 * Walks a distance along a segment path, tracking the current segment and parameter together with
 * the distance travelled.
 */
using System;
using System.Linq;

namespace QuavaFen {
    public class PathCursor {
        public SegRef Ref;
        public Double Position; // relative to Path
        public Double Length;
        /// <summary>
        /// Fraction of the whole path length travelled so far.
        /// </summary>
        public Double T => Position / Length;
        public PathCursor(SegPath path, Double t = 0) {
            // Out-of-range starting fractions are clamped, so t = 1.5 starts at the end.
            t = Math2.MinMax(t, 0, 1);
            Ref = new SegRef(path.First, 0);
            Length = Ref.Seg.Path.Length;
            if(t > 0) {
                Increment(Length * t);
            }
        }
        public void Reset() {
            Ref = new SegRef(Ref.Seg.Path.First, 0);
            Position = 0;
        }
        public Double Increment(Double distance) {
            var remainder = Math.Max(0, distance);
            var seg = Ref.Seg;
            var t = Ref.T;
            while(remainder > 0) {
                var used = seg.PathIncrement(ref t, remainder);
                // What PathIncrement hands back is the distance still to go, so the difference is
                // what was actually travelled.
                Position += remainder - used;
                remainder = used;
                if(t == 1) {
                    if(seg.Next == null) {
                        // Past the last segment the cursor pins to the end.
                        Position = Length;
                        break;
                    }
                    t = 0;
                    seg = seg.Next;
                }
            }
            Ref = new SegRef(seg, t);
            // Nonzero only when the path ended first, e.g. 3 left over after asking for 5 with 2
            // remaining.
            return(remainder);
        }
    }
}
