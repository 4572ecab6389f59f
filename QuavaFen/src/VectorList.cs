using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {
    /// <summary> helpers over lists of points </summary>
    public static class VectorList {
        /// <summary> the side of the chord a->b on which all the points lie; LINE if they lie on both sides or on it </summary>
        public static CLASSIFYLR ClassifyLR(List<Vector2> points, Vector2 a, Vector2 b) {
            bool left = false, right = false;
            foreach (var p in points) {
                // Points that the per-point test calls LINE set neither flag.
                switch (p.ClassifyLR(a, b, 1e-10)) {
                    case CLASSIFYLR.LEFT: left = true; break;
                    case CLASSIFYLR.RIGHT: right = true; break;
                }
            }
            // Both flags set gives LINE. So do an empty list and points all on the line, which set
            // neither flag.
            return left == right ? CLASSIFYLR.LINE : left ? CLASSIFYLR.LEFT : CLASSIFYLR.RIGHT;
        }

        /// <summary> the convex hull, counter-clockwise from the lowest-x point (Andrew's monotone chain) </summary>
        public static List<Vector2> ConvexHull(IEnumerable<Vector2> points) {
            // Distinct removes repeated points. Both passes rely on the sort order of Vector2.
            var pts = points.Distinct().OrderBy(p => p).ToList();
            if (pts.Count < 3) return pts;
            var hull = new List<Vector2>();
            for (int pass = 0; pass < 2; pass++) {
                int start = hull.Count;
                foreach (var p in pts) {
                    // "<= 0" also pops collinear points, so only corners remain. Three points on
                    // one line give just the two ends.
                    while (hull.Count >= start + 2 && (hull[hull.Count - 1] - hull[hull.Count - 2]).Cross(p - hull[hull.Count - 2]) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                // The last point of each pass starts the other pass, so it is dropped once per
                // pass.
                hull.RemoveAt(hull.Count - 1);
                pts.Reverse();
            }
            return hull;
        }
    }
}
