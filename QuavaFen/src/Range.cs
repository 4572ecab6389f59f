/*
 * Contains and Normalize accept either bound order, while Enclose, Intersected and IsEmpty read
 * Min and Max as given, and CompareTo orders by Min, then Max.
 */
using System;

namespace QuavaFen {
    /// <summary>
    /// Range
    /// A pair of doubles Min..Max, as a range of segment parameters (t); Min may be above Max for a reversed range
    /// </summary>
    public struct Range : IComparable<Range>, IComparable {
        public double Min;
        public double Max;

        public Range(double min, double max) {
            Min = min;
            Max = max;
        }

        public static Range UnitRange => new Range(0, 1);

        public static implicit operator Range((double, double) t) => new Range(t.Item1, t.Item2);

        public double Center => (Min + Max) / 2;
        public double Size => Max - Min;
        /// <summary>
        /// A reversed range counts as empty: (0.8, 0.2) is empty, but its Normalize, (0.2, 0.8), is
        /// not.
        /// </summary>
        public bool IsEmpty => Min > Max;
        public bool IsPoint => Min.FuzzyEQ(Max);

        /// <summary>
        /// Both bounds are inclusive in either order, so (0.8, 0.2) contains 0.5.
        /// </summary>
        public bool Contains(double t) => Min <= Max ? t >= Min && t <= Max : t >= Max && t <= Min;

        public Range Normalize() => Min <= Max ? this : new Range(Max, Min);

        public Range Enclose(Range r) => new Range(Math.Min(Min, r.Min), Math.Max(Max, r.Max));

        /// <summary>
        /// Disjoint ranges give Min above Max: (0, 0.3) with (0.5, 1) gives (0.5, 0.3), which
        /// IsEmpty reports.
        /// </summary>
        public Range Intersected(Range r) => new Range(Math.Max(Min, r.Min), Math.Min(Max, r.Max));

        public int CompareTo(Range r) {
            var c = Min.CompareTo(r.Min);
            return c != 0 ? c : Max.CompareTo(r.Max);
        }
        public int CompareTo(object obj) => CompareTo((Range)obj);

        public override string ToString() => $"{Min.Str(6)}..{Max.Str(6)}";
    }
}
