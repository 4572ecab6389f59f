/*
 * Records where two segments meet as a pair of segment references, each tied to a parameter or a
 * parameter range on its own segment, tagged with a kind: crossing, coincident or no crossing. The
 * constructors build those references from points, parameters or ranges, and the range constructor
 * lowers the kind when a range cannot be limited or shrinks to a point. RangeCheck rejects
 * non-crossings and references that fail their own check, and for overlaps snaps range ends lying
 * near a segment end to 0 or 1. FindIx picks, from a list, the intersection of two given segments
 * closest to a point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuavaFen {

    public class Intersection {
        public bool Fuzzy = false;
        public bool Used;

        INTERSECTION _Itype;
        SegRef _Ref1;
        SegRef _Ref2;

        /// <summary>
        /// Both points come from Ref1 alone, as the start and end of its span; Ref2 is never
        /// consulted here.
        /// </summary>
        public Vector2 Point { [DebuggerStepThrough] get { return Ref1.StartPoint; } }
        public Vector2 Point2 { [DebuggerStepThrough] get { return Ref1.EndPoint; } }

        public INTERSECTION Itype {
            [DebuggerStepThrough] get { return _Itype; }
            [DebuggerStepThrough] protected set { _Itype = value; }
        }

        public SegRef Ref1 {
            [DebuggerStepThrough] get { return _Ref1; }
            [DebuggerStepThrough] protected set { _Ref1 = value; }
        }
        public SegRef Ref2 {
            [DebuggerStepThrough] get { return _Ref2; }
            [DebuggerStepThrough] protected set { _Ref2 = value; }
        }

        /// <summary>
        /// Any index other than 0, including negative or large ones, yields Ref2 rather than
        /// throwing.
        /// </summary>
        public SegRef this[int index] {
            get { return index == 0 ? Ref1 : Ref2; }
        }

        /// <summary>
        /// Evaluates each segment at its own T and measures the gap between the two points, showing
        /// how far the two parameters disagree.
        /// </summary>
        public double Dist { get { return Ref1.Seg.TtoPoint(Ref1.T).DistanceTo(Ref2.Seg.TtoPoint(Ref2.T)); } }

        /// <summary>
        /// Ref1 is tested first, so if both references hold the same segment Ref1 wins; null when
        /// neither holds it.
        /// </summary>
        public SegRef RefOfSeg(Segment seg) {
            if(Ref1.Seg != seg) {
                if(Ref2.Seg != seg) {
                    return null;
                }
                return Ref2;
            }
            return Ref1;
        }

        public bool Extended { get { return Ref1.Extended || Ref2.Extended; } }

        /// <summary>
        /// True when pt is within epsilon of either end of Ref1's span.
        /// </summary>
        public bool UsesPoint(Vector2 pt, double epsilon = 0.001) { return Point.FuzzyClose(pt, epsilon) || Point2.FuzzyClose(pt, epsilon); }

        public bool UsesSeg(Segment seg) { return Ref1.Seg == seg || Ref2.Seg == seg; }
        /// <summary>
        /// Order does not matter, and when a equals b a single reference holding it is enough.
        /// </summary>
        public bool UsesSegs(Segment a, Segment b) { return UsesSeg(a) && UsesSeg(b); }

        /// <summary>
        /// Returns false for NO_CROSS or when either reference fails its own RangeCheck; otherwise
        /// returns true, possibly after replacing the references of an overlap.
        /// </summary>
        public bool RangeCheck() {
            if(Itype == INTERSECTION.NO_CROSS || !Ref1.RangeCheck() || !Ref2.RangeCheck()) {
                return false;
            }

            // An overlap end lying Near its segment's matching end is snapped to exactly 0.0 or
            // 1.0, keeping the other bound. The end test runs after the start replacement and
            // reads T1 from the new reference.
            if(Itype == INTERSECTION.COINCIDENT) {
                if(Ref1.StartPoint.Proximity(Ref1.Seg.StartPoint) == PROXIMITY.Near) {
                    Ref1 = new SegRef(Ref1.Seg, new Range(0.0, Ref1.T2));
                }
                if(Ref1.EndPoint.Proximity(Ref1.Seg.EndPoint) == PROXIMITY.Near) {
                    Ref1 = new SegRef(Ref1.Seg, new Range(Ref1.T1, 1.0));
                }
                if(Ref2.StartPoint.Proximity(Ref2.Seg.StartPoint) == PROXIMITY.Near) {
                    Ref2 = new SegRef(Ref2.Seg, new Range(0.0, Ref2.T2));
                }
                if(Ref2.EndPoint.Proximity(Ref2.Seg.EndPoint) == PROXIMITY.Near) {
                    Ref2 = new SegRef(Ref2.Seg, new Range(Ref2.T1, 1.0));
                }
            }

            return true;
        }

        public Intersection(INTERSECTION itype, SegRef ref1, SegRef ref2) {
            Itype = itype;
            Ref1 = ref1;
            Ref2 = ref2;
        }

        public Intersection(INTERSECTION itype,
                            Vector2 point, Segment seg1, double t1, Segment seg2, double t2) :
            this(itype, new SegRef(seg1, point, t1), new SegRef(seg2, point, t2)) { }

        public Intersection(INTERSECTION itype,
                            Segment seg1, double t1, Segment seg2, double t2) :
            this(itype, new SegRef(seg1, t1), new SegRef(seg2, t2)) { }

        public Intersection(INTERSECTION itype,
                            Vector2 point, Segment seg1, Segment seg2) :
            this(itype, new SegRef(seg1, point), new SegRef(seg2, point)) { }

        /// <summary>
        /// Both references take the point seg1 gives at t1; seg2 gets only that point, with no
        /// parameter of its own.
        /// </summary>
        public Intersection(INTERSECTION itype,
                            Segment seg1, double t1, Segment seg2) :
            this(itype, new SegRef(seg1, t1), new SegRef(seg2, seg1.TtoPoint(t1))) { }

        /// <summary>
        /// Starts as COINCIDENT, becomes NO_CROSS and stops if either range cannot be limited, and
        /// becomes CROSS if either reference shrinks to a single point.
        /// </summary>
        public Intersection(Segment seg1, Range rng1,
                            Segment seg2, Range rng2) {
            Itype = INTERSECTION.COINCIDENT;
            Ref1 = new SegRef(seg1, rng1);
            Ref2 = new SegRef(seg2, rng2);
            if(!Ref1.LimitRange() || !Ref2.LimitRange()) {
                Itype = INTERSECTION.NO_CROSS;
                return;
            }
            if(Ref1.IsPoint || Ref2.IsPoint)
                Itype = INTERSECTION.CROSS;
        }


        /// <summary>
        /// References are compared pairwise in order, so a swapped copy of the same meeting does
        /// not match.
        /// </summary>
        public bool Matches(Intersection b) {
            return Itype == b.Itype && Ref1.Matches(b.Ref1) && Ref2.Matches(b.Ref2);
        }

        /// <summary>
        /// Swaps in place and returns this so calls can be chained.
        /// </summary>
        public Intersection Swap() {
            SegRef r = Ref1;
            Ref1 = Ref2;
            Ref2 = r;
            return this;
        }

        /// <summary>
        /// Passes the new segment to Ref1.RepSeg and returns this for chaining.
        /// </summary>
        public Intersection RepSeg1(Segment seg) {
            Ref1.RepSeg(seg);
            return this;
        }

        public Intersection RepSeg2(Segment seg) {
            Ref2.RepSeg(seg);
            return this;
        }

        /// <summary>
        /// Returns (null, MaxValue) for a null segment, a equal to b, or no match. Otherwise it
        /// ranks the intersections using both segments by the squared distance from pt to the
        /// nearer of Point and Point2. The returned Dist is squared: a Point at (3,4) with pt at
        /// the origin gives 25.
        /// </summary>
        public static (Intersection Ix, double Dist) FindIx(List<Intersection> sixList, Segment a, Segment b, Vector2 pt) {
            if(a == null || b == null || a == b)
                return (null, double.MaxValue);

            return
            (from i in sixList
             where i.UsesSegs(a, b)
             let dist = Math.Min((i.Point - pt).SquaredLength, (i.Point2 - pt).SquaredLength)
             orderby dist
             select (i, dist)).DefaultIfEmpty((null, double.MaxValue)).First();
        }

        /// <summary>
        /// A "~" before the point marks a fuzzy intersection.
        /// </summary>
        public override string ToString() { return $"{Itype} @ {(Fuzzy ? "~" : "")}({Point}) with {Ref1} x {Ref2}"; }
    }

}
