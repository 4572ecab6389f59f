/*
 * Fits a run of points with a chain of cubic Bézier curves, each built from four control points.
 * FitCurve cleans the input, takes inward unit tangents at both ends and passes the whole index
 * range to FitCubic. FitCubic recurses on index ranges of one shared point list and appends to one
 * shared result list, left half before right, so the curves come out in order from first point to
 * last. Neighbouring curves meet at the split point with opposite tangents there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// CurveFitting
    /// Fits a run of points with cubic Béziers (Philip J. Schneider, "An Algorithm for Automatically Fitting Digitized
    /// Curves", Graphics Gems, 1990): fit one curve by least squares on a chord-length parameterization, refine the
    /// parameters by Newton-Raphson, and split at the point of largest error while that error exceeds the tolerance.
    /// </summary>
    public static class CurveFitting {
        /// <summary>
        /// Newton passes tried on a nearly fitting range before it is split instead.
        /// </summary>
        const int MaxIterations = 4;

        /// <summary> curves through the points, each within error of them </summary>
        public static List<Curve> FitCurve(IList<Vector2> points, double error) {
            // Consecutive points that FuzzyEQ counts as equal are dropped, so neighbouring points
            // never give a zero-length chord.
            var pts = new List<Vector2>();
            foreach (var p in points) {
                if (pts.Count == 0 || !p.FuzzyEQ(pts[pts.Count - 1])) pts.Add(p);
            }
            var result = new List<Curve>();
            // Fewer than two distinct points give an empty list.
            if (pts.Count < 2) return result;
            // Both tangents point inward, from an end toward its neighbour, which is why
            // GenerateBezier adds both with positive weights.
            var tHat1 = (pts[1] - pts[0]).Normalize;
            var tHat2 = (pts[pts.Count - 2] - pts[pts.Count - 1]).Normalize;
            FitCubic(pts, 0, pts.Count - 1, tHat1, tHat2, error, result);
            return result;
        }

        static void FitCubic(List<Vector2> d, int first, int last, Vector2 tHat1, Vector2 tHat2, double error, List<Curve> result) {
            // Two points are joined directly, with handles a third of the chord long: points 3
            // apart get handles of length 1.
            if (last - first == 1) {
                var dist = d[first].DistanceTo(d[last]) / 3;
                result.Add(new Curve(d[first], d[first] + tHat1 * dist, d[last] + tHat2 * dist, d[last]));
                return;
            }
            var u = ChordLengthParameterize(d, first, last);
            var bez = GenerateBezier(d, first, last, u, tHat1, tHat2);
            var maxError = ComputeMaxError(d, first, last, bez, u, out int split);
            if (maxError < error) {
                result.Add(new Curve(bez));
                return;
            }
            // Reparameterizing is only tried when the error is under four times the tolerance; a
            // worse fit is split at once.
            if (maxError < error * 4) {
                for (int i = 0; i < MaxIterations; i++) {
                    u = Reparameterize(d, first, last, u, bez);
                    bez = GenerateBezier(d, first, last, u, tHat1, tHat2);
                    maxError = ComputeMaxError(d, first, last, bez, u, out split);
                    if (maxError < error) {
                        result.Add(new Curve(bez));
                        return;
                    }
                }
            }
            // ComputeMaxError only picks an interior index here, so split - 1 and split + 1 both
            // exist; the right half gets the negated tangent so it also points inward.
            var tHatCenter = (d[split - 1] - d[split + 1]).Normalize;
            FitCubic(d, first, split, tHat1, tHatCenter, error, result);
            FitCubic(d, split, last, -tHatCenter, tHat2, error, result);
        }

        static Vector2[] GenerateBezier(List<Vector2> d, int first, int last, double[] u, Vector2 tHat1, Vector2 tHat2) {
            double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
            Vector2 p0 = d[first], p3 = d[last];
            for (int i = 0; i <= last - first; i++) {
                double t = u[i], mt = 1 - t;
                double b0 = mt * mt * mt, b1 = 3 * t * mt * mt, b2 = 3 * t * t * mt, b3 = t * t * t;
                Vector2 a1 = tHat1 * b1, a2 = tHat2 * b2;
                c00 += a1.Dot(a1);
                c01 += a1.Dot(a2);
                c11 += a2.Dot(a2);
                var tmp = d[first + i] - (p0 * (b0 + b1) + p3 * (b2 + b3));
                x0 += a1.Dot(tmp);
                x1 += a2.Dot(tmp);
            }
            // Solves the 2×2 least-squares system for the two handle lengths; a singular system
            // leaves both at 0, which the next check replaces.
            double det = c00 * c11 - c01 * c01;
            double alpha1 = det == 0 ? 0 : (x0 * c11 - x1 * c01) / det;
            double alpha2 = det == 0 ? 0 : (c00 * x1 - c01 * x0) / det;
            double segLength = p0.DistanceTo(p3), epsilon = 1e-6 * segLength;
            // A handle length that is negative or under a millionth of the chord falls back to a
            // third of the chord.
            if (alpha1 < epsilon || alpha2 < epsilon) {
                // fall back on Wu/Barsky's heuristic
                alpha1 = alpha2 = segLength / 3;
            }
            return new[] { p0, p0 + tHat1 * alpha1, p3 + tHat2 * alpha2, p3 };
        }

        /// <summary>
        /// Cumulative chord length scaled to run from 0 to 1: points (0,0), (1,0), (3,0) give 0,
        /// 1/3, 1.
        /// </summary>
        static double[] ChordLengthParameterize(List<Vector2> d, int first, int last) {
            var u = new double[last - first + 1];
            for (int i = first + 1; i <= last; i++) {
                u[i - first] = u[i - first - 1] + d[i].DistanceTo(d[i - 1]);
            }
            for (int i = first + 1; i <= last; i++) {
                u[i - first] /= u[last - first];
            }
            return u;
        }

        static double[] Reparameterize(List<Vector2> d, int first, int last, double[] u, Vector2[] bez) =>
            Enumerable.Range(first, last - first + 1).Select(i => NewtonRaphsonRootFind(bez, d[i], u[i - first])).ToArray();

        /// <summary>
        /// One Newton step on (Q(u) - p)·Q'(u), using q1 and q2 as the control points of the first
        /// and second derivative curves; a zero denominator keeps u unchanged.
        /// </summary>
        static double NewtonRaphsonRootFind(Vector2[] q, Vector2 p, double u) {
            var q1 = new[] { (q[1] - q[0]) * 3, (q[2] - q[1]) * 3, (q[3] - q[2]) * 3 };
            var q2 = new[] { (q1[1] - q1[0]) * 2, (q1[2] - q1[1]) * 2 };
            var qu = Bezier(q, u);
            var q1u = Bezier(q1, u);
            var q2u = Bezier(q2, u);
            var diff = qu - p;
            double numerator = diff.Dot(q1u), denominator = q1u.Dot(q1u) + diff.Dot(q2u);
            return denominator == 0 ? u : u - numerator / denominator;
        }

        /// <summary>
        /// Evaluates the curve at t by repeated interpolation; it works on a copy, so the caller's
        /// array is left unchanged.
        /// </summary>
        static Vector2 Bezier(Vector2[] v, double t) {
            var tmp = (Vector2[])v.Clone();
            for (int i = 1; i < v.Length; i++) {
                for (int j = 0; j < v.Length - i; j++) {
                    tmp[j] = tmp[j] * (1 - t) + tmp[j + 1] * t;
                }
            }
            return tmp[0];
        }

        static double ComputeMaxError(List<Vector2> d, int first, int last, Vector2[] bez, double[] u, out int split) {
            // The middle index is the default split, and the end points are never tested because
            // they are fixed; with >=, the last of several equal maxima becomes the split.
            split = (last - first + 1) / 2 + first;
            double maxDist = 0;
            for (int i = first + 1; i < last; i++) {
                var dist = Bezier(bez, u[i - first]).DistanceTo(d[i]);
                if (dist >= maxDist) {
                    maxDist = dist;
                    split = i;
                }
            }
            return maxDist;
        }
    }
}
