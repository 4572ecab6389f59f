using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using static System.Math;

namespace QuavaFen {
    /// <summary> number of decimal places kept for kinds of values </summary>
    public static class PLACES {
        public const int ANGLE = 8;
    }

    /// <summary> display precision (decimal places) for kinds of values, as used by [Formatting] </summary>
    public static class Precision {
        public const int ANGLE = 4;
    }

    /// <summary>
    /// Math2
    /// double helpers (mostly extension methods): rounding, fuzzy compares, degrees and circular ranges
    /// </summary>
    public static class Math2 {
        public const double TAU = 2 * PI;
        public const int PLACES = 10;
        public const double Epsilon = 1e-9;

        public enum ANGLECLASSIFICATION {
            INSIDE,
            OUTSIDE,
            BOUNDARY,           // the angle is (about) on the start or end of the range
            /// <summary>
            /// Same value as BOUNDARY, so tests like "&gt;= BOUNDARY" cover both names and rely on
            /// this member order.
            /// </summary>
            SameAsReverse = BOUNDARY,
        }

        /// <summary>
        /// Math.Round with default midpoint handling rounds halves to even. places must be 0..15,
        /// or Round throws.
        /// </summary>
        public static double Fix(this double a, int places = PLACES) => Round(a, places);
        public static bool FuzzyEQ(this double a, double b, double eps = Epsilon) => Abs(a - b) <= eps;
        public static bool FuzzyEQ0(this double a, double eps = Epsilon) => Abs(a) <= eps;
        public static bool FuzzyEQ1(this double a, double eps = Epsilon) => Abs(a - 1) <= eps;
        /// <summary>
        /// Strict compares need a margin beyond eps. So FuzzyLT is exactly the negation of FuzzyGE,
        /// and FuzzyGT of FuzzyLE.
        /// </summary>
        public static bool FuzzyLT(this double a, double b, double eps = Epsilon) => a < b - eps;
        public static bool FuzzyGT(this double a, double b, double eps = Epsilon) => a > b + eps;
        public static bool FuzzyLE(this double a, double b, double eps = Epsilon) => a <= b + eps;
        public static bool FuzzyGE(this double a, double b, double eps = Epsilon) => a >= b - eps;
        /// <summary> snapTo, if a is within eps of it, else a </summary>
        public static double Fuzzy(this double a, double snapTo, double eps = Epsilon) => Abs(a - snapTo) <= eps ? snapTo : a;

        /// <summary>
        /// At least one '#' is always kept. Trailing zeros are dropped, and the invariant culture
        /// gives a '.' separator: 2.50 with 4 places gives "2.5".
        /// </summary>
        public static string Str(this double a, int places = 4) =>
            a.ToString("0." + new string('#', Max(places, 1)), CultureInfo.InvariantCulture);

        public static double DegToRad(this double deg) => deg * PI / 180;
        public static double RadToDeg(this double rad) => rad * 180 / PI;
        public static double SinD(double deg) => Sin(deg * PI / 180);
        public static double CosD(double deg) => Cos(deg * PI / 180);
        public static double TanD(double deg) => Tan(deg * PI / 180);
        public static double AcosD(double v) => Acos(v) * 180 / PI;
        public static double Atan2D(double y, double x) => Atan2(y, x) * 180 / PI;

        public static double MinMax(this double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static void Swap<T>(ref T a, ref T b) {
            T t = a;
            a = b;
            b = t;
        }
        public static double Lerp(double a, double b, double t) => a + (b - a) * t;
        /// <summary> maps v from the range a..b to the range c..d </summary>
        public static double Map(double v, double a, double b, double c, double d) => c + (v - a) * (d - c) / (b - a);

        /// <summary> a in 0 .. range </summary>
        public static double LimitCircular(this double a, double range) {
            // % keeps the sign of the dividend, so -30 % 360 is -30 and becomes 330. A tiny
            // negative a can round up to exactly range after the addition.
            a %= range;
            return a < 0 ? a + range : a;
        }
        /// <summary> an angle in degrees in 0 .. 360 </summary>
        public static double LimitCircularAngle(this double a) => a.LimitCircular(360);

        /// <summary> the sweep from a0 to a1 in the given direction: 0 .. range for CCW (a full turn when they are equal), -range .. 0 for CW </summary>
        public static double CircularRange(double a0, double a1, double range, bool ccw) {
            var d = (ccw ? a1 - a0 : a0 - a1).LimitCircular(range);
            // Equal endpoints mean a full turn, never an empty sweep: (10, 10) gives 360; (350,
            // 10) gives 20 CCW and -340 CW.
            if (d == 0) d = range;
            return ccw ? d : -d;
        }
        /// <summary> sweep angle in degrees from a to b (CCW positive, CW negative); equal angles give a full turn </summary>
        public static double SweepAngle(double a, double b, bool ccw) => CircularRange(a.Fix(PLACES), b.Fix(PLACES), 360, ccw);
        /// <summary>
        /// t 0 gives a0 and t 1 gives a0 plus the whole sweep, which can exceed range.
        /// </summary>
        public static double LerpCircular(double t, double a0, double a1, bool ccw, double range) => a0 + t * CircularRange(a0, a1, range, ccw);

        /// <summary> whether angle lies on the sweep from start to end (the end is included) </summary>
        public static bool AngleInRange(double angle, double start, double end, bool includeStart, bool sweepCCW) {
            // Rounded so a value within rounding noise of a full turn compares equal to 360 below.
            var rel = (sweepCCW ? angle - start : start - angle).LimitCircularAngle().Fix(PLACES);
            // The start itself counts only when asked, or when start and end coincide and the
            // sweep is a full turn.
            if (rel == 0 || rel == 360) return includeStart || start.LimitCircularAngle().FuzzyEQ(end.LimitCircularAngle());
            // Uses <=, so the end is always inside.
            return rel <= Abs(CircularRange(start, end, 360, sweepCCW)).Fix(PLACES);
        }

        public static ANGLECLASSIFICATION ClassifyAngleInRange(double angle, double start, double end, bool sweepCCW) {
            // Looser than Epsilon, so directions that differ only by rounding count as boundary.
            const double eps = 1e-6;
            var rel = (sweepCCW ? angle - start : start - angle).LimitCircularAngle();
            var sweep = Abs(CircularRange(start, end, 360, sweepCCW));
            // Near zero from either side (hence 360 - eps) means on the start; near the sweep
            // means on the end.
            if (rel <= eps || rel >= 360 - eps || Abs(rel - sweep) <= eps) return ANGLECLASSIFICATION.BOUNDARY;
            return rel < sweep ? ANGLECLASSIFICATION.INSIDE : ANGLECLASSIFICATION.OUTSIDE;
        }

        /// <summary> real roots of a t^2 + b t + c = 0 </summary>
        public static IEnumerable<double> QuadraticRoots(double a, double b, double c) {
            // A near-zero a falls back to the linear root. If b is also near zero nothing is
            // returned, even when c is zero.
            if (a.FuzzyEQ0(1e-12)) {
                if (!b.FuzzyEQ0(1e-12)) yield return -c / b;
                yield break;
            }
            var disc = b * b - 4 * a * c;
            if (disc < 0) yield break;
            // Only an exact zero gives one root. A tiny positive discriminant gives two nearly
            // equal roots.
            if (disc == 0) {
                yield return -b / (2 * a);
                yield break;
            }
            var sq = Sqrt(disc);
            yield return (-b + sq) / (2 * a);
            yield return (-b - sq) / (2 * a);
        }

        /// <summary>
        /// Compares ARGB values only, so a named and an unnamed color with the same components
        /// match, which Color.Equals does not do.
        /// </summary>
        public static bool Matches(this Color a, Color b) => a.ToArgb() == b.ToArgb();
    }
}
