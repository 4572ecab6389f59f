/*
 * Measures and classifies a point against a Line, and walks a device cursor along a straight line
 * between two points. The distance methods use the projection of the point onto the line's
 * direction vector d, and fall back to the start point when d has zero length. Classify first asks
 * which side of the line the point is on, and only asks for its position along the line when the
 * point lies on it within eps. Plot is a lazy iterator: it yields one MoveTo, then one unit Step
 * per pixel, and nothing is sent to the device until it is enumerated.
 */
using System;
using System.Collections.Generic;

namespace QuavaFen {
    // the members of Vector2 that work with Line and PlotDevice
    public partial struct Vector2 {
        /// <summary>
        /// The perpendicular distance is the absolute cross product of d and the offset from the
        /// start, divided by the length of d. A zero-length line would divide by zero, so it is
        /// measured as a point instead.
        /// </summary>
        public double DistanceToLine(Line line) {
            var d = line.EndPoint - line.StartPoint;
            if (d.IsZero) return DistanceTo(line.StartPoint);
            return Math.Abs(d.Cross(this - line.StartPoint)) / d.Length;
        }
        /// <summary>
        /// t is the projection of (this - start) onto d, divided by |d|² and limited to 0..1 so the
        /// result stays on the segment. For example, with the segment (0,0)-(4,0) and the point
        /// (6,2): the dot product is 24, |d|² is 16, so t is 1.5, which becomes 1 and gives (4,0).
        /// </summary>
        public Vector2 NearestPointOnLineSegment(Line line) {
            var d = line.EndPoint - line.StartPoint;
            var sq = d.SquaredLength;
            if (sq == 0) return line.StartPoint;
            var t = Math2.MinMax((this - line.StartPoint).Dot(d) / sq, 0, 1);
            return line.StartPoint + d * t;
        }
        public double DistanceToLineSegment(Line line) => DistanceTo(NearestPointOnLineSegment(line));

        public CLASSIFYLR ClassifyLR(Line line, double eps) => ClassifyLR(line.StartPoint, line.EndPoint, eps);

        /// <summary> front/back along the line, for a point taken as on it </summary>
        public CLASSIFYFB ClassifyFB(Line line, double eps) {
            // The ends are tested first, so a point within eps of an end reports START or END
            // rather than BETWEEN or BEHIND. The comparison with d.SquaredLength is the same as
            // testing t/|d|² > 1 without dividing. For example, with the line (0,0)-(2,0) and the
            // point (3,0): t is 6, which is more than 4, so the result is BEYOND.
            if (FuzzyClose(line.StartPoint, eps)) return CLASSIFYFB.START;
            if (FuzzyClose(line.EndPoint, eps)) return CLASSIFYFB.END;
            var d = line.EndPoint - line.StartPoint;
            var t = (this - line.StartPoint).Dot(d);
            if (t < 0) return CLASSIFYFB.BEHIND;
            if (t > d.SquaredLength) return CLASSIFYFB.BEYOND;
            return CLASSIFYFB.BETWEEN;
        }

        public CLASSIFY Classify(Line line, double eps) {
            switch (ClassifyLR(line, eps)) {
                case CLASSIFYLR.LEFT: return CLASSIFY.LEFT;
                case CLASSIFYLR.RIGHT: return CLASSIFY.RIGHT;
            }
            switch (ClassifyFB(line, eps)) {
                case CLASSIFYFB.BEHIND: return CLASSIFY.BEHIND;
                case CLASSIFYFB.BEYOND: return CLASSIFY.BEYOND;
                case CLASSIFYFB.START: return CLASSIFY.ORIGIN;
                case CLASSIFYFB.END: return CLASSIFY.DESTINATION;
                default: return CLASSIFY.BETWEEN;
            }
        }

        /// <summary> steps the device cursor along a straight line from here to end (Bresenham) </summary>
        public IEnumerable<PlotCursor> Plot(PlotDevice plotDev, Vector2 end) {
            // For example, going from (0,0) to (2,1): dx=2, dy=-1, err=1. The first pass has e2=2
            // and moves both x and y, giving a step of (1,1). The second has e2=4 and moves only
            // x, giving (1,0), and the cursor then sits on (2,1). dy is negated so that one error
            // term serves both axes, and a diagonal step happens when both tests pass.
            var p1 = plotDev.TransformPoint(this);
            var p2 = plotDev.TransformPoint(end);
            yield return plotDev.MoveTo(p1);
            long dx = Math.Abs(p2.x - p1.x), dy = -Math.Abs(p2.y - p1.y);
            long sx = p1.x < p2.x ? 1 : -1, sy = p1.y < p2.y ? 1 : -1;
            long err = dx + dy, cx = p1.x, cy = p1.y;
            while (cx != p2.x || cy != p2.y) {
                long e2 = 2 * err, stx = 0, sty = 0;
                if (e2 >= dy) { err += dy; cx += sx; stx = sx; }
                if (e2 <= dx) { err += dx; cy += sy; sty = sy; }
                yield return plotDev.Step(new Vector3l(stx, sty, 0));
            }
        }
    }
}
