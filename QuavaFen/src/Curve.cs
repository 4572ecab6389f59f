/*
 * Models one cubic Bezier segment from its start point, two control points and end point. Derived
 * values (direction, bounds, linearity, shape class and canonical end point) are cached on first
 * read, and every point change clears them through Update. Evaluation (TtoPoint, the derivatives,
 * the Gauss-Legendre length) feeds parameter search (PointToT), de Casteljau splitting and shape
 * classification. Atomize cuts a curve into pieces without loops, cusps or interior inflections,
 * and those pieces drive intersection by box subdivision, offsetting and arc approximation.
 * Elliptical arcs become curves by cutting them into sections of at most 90 degrees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace QuavaFen
{
    #region Curve

    /// <summary>
    /// Cubic bezier curve segment.  The bounding box is found by limit-testing the curve's derivative,
    /// then running an enclose against the start and end points.
    /// </summary>
    public class Curve : Segment
    {
        /// <summary>
        /// A new array is built on each read, so writing into it does not change the curve. The
        /// order (start, control 1, control 2, end) matches the indexer and the array constructor.
        /// </summary>
        public Vector2[] Points
        {
            get { return new[] { StartPoint, ControlPoint1, ControlPoint2, EndPoint }; }
        }

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector2 _StartPoint;

        public override sealed Vector2 StartPoint
        {
            [DebuggerStepThrough]
            get { return _StartPoint; }
            set
            {
                // The value is rounded to Math2.PLACES before it is stored. The callback runs
                // Update, which clears every cached derived value.
                SetProperty(ref _StartPoint, value.Fix(Math2.PLACES), nameof(StartPoint), () =>
                {
                    Update();
                });
            }
        }

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector2 _EndPoint;

        public override sealed Vector2 EndPoint
        {
            [DebuggerStepThrough]
            get { return _EndPoint; }
            set
            {
                // Update runs after the store, so an end point assigned within EpsilonEndPoint of
                // the start point is replaced by the start point itself.
                SetProperty(ref _EndPoint, value.Fix(Math2.PLACES), nameof(EndPoint), () =>
                {
                    Update();
                });
            }
        }

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector2 _ControlPoint1;

        public Vector2 ControlPoint1
        {
            [DebuggerStepThrough]
            get { return _ControlPoint1; }
            set
            {
                // The control-point setters round and reset the caches just as the end-point
                // setters do. A control point is never snapped, though, because Update compares
                // only the start and end points.
                SetProperty(ref _ControlPoint1, value.Fix(Math2.PLACES), nameof(ControlPoint1), () =>
                {
                    Update();
                });
            }
        }

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector2 _ControlPoint2;

        public Vector2 ControlPoint2
        {
            [DebuggerStepThrough]
            get { return _ControlPoint2; }
            set
            {
                SetProperty(ref _ControlPoint2, value.Fix(Math2.PLACES), nameof(ControlPoint2), () =>
                {
                    Update();
                });
            }
        }

        public override bool IsLoop
        {
            // LengthEQ0 also needs fuzzy-equal end points, so this is true only for a closed curve
            // that still has measurable length.
            [DebuggerStepThrough]
            get { return _StartPoint.FuzzyEQ(_EndPoint, EpsilonEndPoint) && !LengthEQ0; }
        }

        /// <summary>
        /// Maintained as a temporary as-needed variable.  The stored value is reset any time a cp is changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DIR? _Direction;

        /// <summary>
        /// Maintained as a temporary as-needed variable.  The stored value is reset any time a cp is changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Rect2? _Bounds;

        /// <summary>
        /// Maintained as a temporary as-needed variable.  The stored value is reset any time a cp is changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? _Linear;

        /// <summary>
        /// Maintained as a temporary as-needed variable.  The stored value is reset any time a cp is changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CubicShapes? _CubicShape;

        /// <summary>
        /// Maintained as a temporary as-needed variable.  The stored value is reset any time a cp is changed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector2? _CanonicalEndPoint;

        /// <summary>
        /// This 90 degree limit is used in several places: the most sweep FromSmallEllipticalArc
        /// accepts, the endpoint normal angle an atomic curve must stay below, and the folding
        /// threshold when tangent angles are compared in IntersectCurves.
        /// </summary>
        private const double AtomicAngle = 90.0;

        public override Segment Clone()
        {
            // Clone goes through the array constructor, so the copy's points are rounded again and
            // its caches start empty. CopySettings then carries over the settings of the base
            // segment.
            return CopySettings(new Curve(Points));
        }

        /// <summary>
        /// Constructs a linear bezier.
        /// </summary>
        public Curve()
        {
            // The fields are written directly, so no setter runs. The four points lie evenly
            // spaced on the x axis from the origin to (1,0), which makes the default curve
            // straight.
            _StartPoint = Vector2.Zero;
            _ControlPoint1 = new Vector2(0.25, 0.0);
            _ControlPoint2 = new Vector2(0.75, 0.0);
            _EndPoint = Vector2.UnitX;
            Update();
        }

        public Curve(Vector2[] points)
        {
            // At least four points are needed; a shorter array throws IndexOutOfRangeException and
            // extra entries are ignored. Fix rounds the fields afterwards and runs Update.
            _StartPoint = points[0];
            _ControlPoint1 = points[1];
            _ControlPoint2 = points[2];
            _EndPoint = points[3];
            Fix();
        }

        public Curve(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4) : this(new[] { p1, p2, p3, p4 })
        {

        }

        /// <summary>
        /// The sequence is turned into an array once, and the array constructor reads its first
        /// four items.
        /// </summary>
        public Curve(IEnumerable<Vector2> points) : this(points.ToArray())
        {

        }

        protected static Curve FromSmallCircularArc(EllipticalArc arc)
        {
            // The tolerance here is 1e-5 degrees, tighter than the 1e-3 used by
            // FromSmallEllipticalArc before it hands circular arcs to this method.
            if (Math2.FuzzyGT(Math.Abs(arc.SweepAngle), AtomicAngle, 1e-5))
            {
                throw new ArgumentException(
                    $"arc SweepAngle must be {AtomicAngle} degrees or less",
                    nameof(arc));
            }

            // The clone is reversed when it is CCW, so the formula below always works in CW order.
            // The caller's arc is never changed.
            var s = (EllipticalArc)arc.Clone();
            if (s.Direction == DIR.CCW)
            {
                s.Reverse();
            }

            // d1 and d2 are the radius vectors to the two ends. (d1 * d2).SumXY sums the products
            // of their components, so a is r² plus their dot product.
            var d1 = s.StartPoint - s.Center;
            var d2 = s.EndPoint - s.Center;
            var r2 = d1.SquaredLength;
            var a = r2 + (d1 * d2).SumXY;
            // b is the control-point distance along each end tangent as a fraction of the radius.
            // For a quarter circle of radius 1 with d1=(1,0) and d2=(0,1): r2=1 and a=1, so
            // sqrt(2)−1=0.4142, times 4/3 gives 0.5523, and dividing by the cross product 1 leaves
            // b≈0.5523.
            var b = 4.0 * (
                        Math.Sqrt(2.0 * r2 * a) - a
                    ) / 3.0 / d1.Cross(d2);
            var v = new Vector2(-b, b);
            // SwapXY times (−b, b) gives (−b·y, b·x), which is d1 turned a quarter turn and scaled
            // by b. In the quarter-circle example, cp1=(1, 0.5523) and cp2=(0.5523, 1).
            var cp1 = s.Center + d1 + d1.SwapXY * v;
            var cp2 = s.Center + d2 - d2.SwapXY * v;
            var pts = new[] { s.StartPoint, cp1, cp2, s.EndPoint };

            // The points were built in CW order. For a CCW source arc they are reversed back, so
            // the curve starts where the arc starts, and the arc's settings are copied onto the
            // result.
            return ((arc.Direction == DIR.CW) ? (Curve)arc.CopySettings(new Curve(pts)) : (Curve)arc.CopySettings(new Curve(pts.Reverse())));
        }

        /// <summary>
        /// Returns a cubic Bezier curve representing a 90 degree or less elliptical or circular arc.
        /// </summary>
        /// <param name="arc">The arc.</param>
        /// <returns>Cuve.</returns>
        public static Curve FromSmallEllipticalArc(EllipticalArc arc)
        {
            // If the arc's radii are equal, build a segment to make a perfect circle.  
            if (arc.IsCircular)
            {
                return FromSmallCircularArc(arc);
            }

            // Circular arcs have already returned above, so this 1e-3 degree tolerance applies
            // only to truly elliptical arcs.
            if (Math2.FuzzyGT(Math.Abs(arc.SweepAngle), AtomicAngle, 1e-3))
            {
                throw new ArgumentException(
                    $"arc SweepAngle must be {AtomicAngle} degrees or less",
                    nameof(arc));
            }

            // Set up the math with the arc's start and end definitions.
            var a = (EllipticalArc)arc.Clone();

            // I hate duplicated code, but consolidating these 
            // Atomic creators into one DIR-independent method is harder.
            if (a.Direction == DIR.CW)
            {
                // This method mirrors the circular one with the opposite orientation. It works on
                // a CCW copy and restores the caller's direction at the end.
                a.Reverse();
            }

            // Compute U-Ranges
            double ustart = a.TtoU(0.0);
            // dtheta is the angle in radians between the start and end, taken against TAU.
            double uend = a.TtoU(1.0);

            // Compute the circumferential arc
            double dtheta = Math2.CircularRange(ustart, uend, Math2.TAU, true);

            // compute control points
            double f = Math.Tan(dtheta / 2.0);
            // f holds tan²(dθ/2). For dθ=π/2, tan=1 so f=1, and h = sin(π/2)·(sqrt(7)−1)/3 ≈
            // 0.5486. h scales the arc's own tangent vectors, not unit vectors.
            f *= f;
            double h = Math.Sin(dtheta) * (Math.Sqrt(4.0 + 3.0 * f) - 1) / 3.0;

            // Each control point sits along the arc's tangent at its end, the first ahead of the
            // start and the second behind the end, so the cubic matches the arc's direction at
            // both ends.
            Vector2 cp1 = a.StartPoint + h * a.TangentAtT(0.0);
            Vector2 cp2 = a.EndPoint - h * a.TangentAtT(1.0);
            var pts = new[] { a.StartPoint, cp1, cp2, a.EndPoint };

            // The points were built in CCW order, so for a CW source arc they are reversed and the
            // curve follows the source arc's direction.
            return arc.Direction == DIR.CCW ? (Curve)arc.CopySettings(new Curve(pts)) : (Curve)arc.CopySettings(new Curve(pts.Reverse()));
        }

        public static IEnumerable<Curve> FromEllipticalArc(EllipticalArc arc)
        {
            double LastAngle = Math.Abs(arc.SweepAngle);
            // The arc is cut into equal sections of at most 90 degrees. A 200 degree sweep gives
            // NumSides=3 and sections of 66.67 degrees. A zero sweep gives no sections, so nothing
            // is yielded.
            int NumSides = (int)Math.Ceiling(LastAngle / AtomicAngle);

            if (NumSides == 1)
            {
                yield return FromSmallEllipticalArc(arc);
                yield break;
            }

            // This is a lazy iterator, so the arc is read only as the sections are enumerated.
            // Each section ends at the cumulative angle, turned into the arc's t by AngleToT.
            var sectionAngle = LastAngle / NumSides;
            var angle = sectionAngle;
            var lambda1 = 0.0;
            for (var i = NumSides - 1; i >= 0; i--)
            {
                if (i == 0)
                {
                    // The last section ends exactly at the full sweep, so rounding in the repeated
                    // additions cannot leave a gap at the arc's end.
                    angle = LastAngle;
                }

                // lambda1 carries the previous section's end t forward, so consecutive sections
                // share their end points. For 200 degrees the cuts fall at 66.67, 133.33 and 200.
                var lambda2 = arc.AngleToT(angle);
                var a = FromSmallEllipticalArc((EllipticalArc)arc.SubSegment(lambda1, lambda2));
                lambda1 = lambda2;
                angle += sectionAngle;
                yield return a;
            }
        }

        /// <summary>
        /// Index 0 to 3 follows the order of Points. Any other index throws
        /// IndexOutOfRangeException in both the getter and the setter.
        /// </summary>
        public Vector2 this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return StartPoint;
                    case 1:
                        return ControlPoint1;
                    case 2:
                        return ControlPoint2;
                    case 3:
                        return EndPoint;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            // Writes go through the public properties, so each assigned point is rounded and the
            // caches are reset. Transform depends on this.
            set
            {
                switch (index)
                {
                    case 0:
                        StartPoint = value;
                        break;
                    case 1:
                        ControlPoint1 = value;
                        break;
                    case 2:
                        ControlPoint2 = value;
                        break;
                    case 3:
                        EndPoint = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }

        public DIR Direction
        {
            get
            {
                if (_Direction == null)
                {
                    // A linear curve has no turning sense, so it is reported as CW. The curved
                    // case first tests whether control 2 sits off the line from start through
                    // control 1. If it does not, the initial heading cannot show the turn, and the
                    // final heading (end through control 2, tested against control 1) is used
                    // instead. If both headings are degenerate, the result falls back to CW.
                    if (Linear)
                    {
                        _Direction = DIR.CW;
                    }
                    else
                    {
                        // Test the initial heading.
                        if ((StartPoint == ControlPoint1) ||
                            ControlPoint2.ClassifyLR(
                                StartPoint,
                                ControlPoint1,
                                0.00025) == CLASSIFYLR.LINE)
                        {
                            // Test the final heading.
                            if ((EndPoint == ControlPoint2) ||
                                ControlPoint1.ClassifyLR(
                                    EndPoint,
                                    ControlPoint2,
                                    0.00025) == CLASSIFYLR.LINE)
                            {
                                _Direction = DIR.CW;
                            }
                            else
                            {
                                var angle = Vector2.Angle(EndPoint, StartPoint, ControlPoint2);
                                // In this case the angle is measured from the end side, so a
                                // positive sign maps to CCW, the reverse of the initial-heading
                                // test.
                                _Direction = (angle > 0) ? DIR.CCW : DIR.CW;
                            }
                        }
                        else
                        {
                            // When the initial heading is usable, the sign of the angle at the
                            // start decides the result: positive gives CW, anything else gives
                            // CCW.
                            var angle = Vector2.Angle(StartPoint, EndPoint, ControlPoint1);
                            _Direction = (angle > 0) ? DIR.CW : DIR.CCW;
                        }
                    }
                }

                return _Direction.Value;
            }
        }

        public override Rect2 Bounds
        {
            get
            {
                if (_Bounds == null)
                {
                    // DerivativePoints gives the curve points where dx/dt or dy/dt is zero, which
                    // are the axis extremes. Enclosing the two end points finishes a tight box.
                    // The control points are never enclosed, so the box can be smaller than the
                    // control polygon.
                    var r = new Rect2(DerivativePoints());
                    r.Enclose(StartPoint);
                    r.Enclose(EndPoint);
                    _Bounds = r;
                }

                return _Bounds.Value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Linear
        {
            get
            {
                if (_Linear == null)
                {
                    var dev = MaxDeviation();
                    // Linear means the farthest point from the chord is at most 0.001 away, or at
                    // most 0.1% of the chord length. A 10-unit chord with a deviation of 0.008
                    // gives a ratio of 0.0008, so it counts as linear.
                    _Linear = ((dev <= 0.00100) || ((dev / Chord.Length) <= 0.001));
                }

                return _Linear.Value;
            }
        }

        public CubicShapes CubicShape
        {
            get
            {
                // The curve is classified by where its end point lands after the affine map that
                // sends start, control 1 and control 2 to (0,0), (0,1) and (1,1). Each branch
                // stores its result in the cache before returning.
                if (_CubicShape == null)
                {
                    if (Linear)
                    {
                        _CubicShape = CubicShapes.Linear;
                    }
                    else
                    {
                        Vector2 pt = CanonicalEndPoint;
                        // A canonical end point above y=1 means exactly one inflection.
                        if (pt.y > 1)
                        {
                            _CubicShape = CubicShapes.OneInflection;
                            return _CubicShape.Value;
                        }

                        // These three tests mark the regions with no inflection, loop or cusp. The
                        // degenerate value (2,0) from CanonicalEndPoint lands here because x ≥ 1.
                        if ((pt.x >= 1) || ((pt.y < 0) && (pt.x > 0)))
                        {
                            _CubicShape = CubicShapes.Arch;
                            return _CubicShape.Value;
                        }

                        if ((pt.x >= 0) && ((pt.x * pt.x) + (pt.y * pt.y) + (pt.x * pt.y) - (3.0 * pt.x) < 0))
                        {
                            _CubicShape = CubicShapes.Arch;
                            return _CubicShape.Value;
                        }

                        if ((pt.y <= 0) && ((pt.x * pt.x) - (3.0 * pt.x) + (3.0 * pt.y) < 0))
                        {
                            _CubicShape = CubicShapes.Arch;
                            return _CubicShape.Value;
                        }

                        // d=0 is the boundary where a cusp forms; inside it (d<0) the curve loops,
                        // and outside it has two inflections. For the point (−1, 0.5), none of the
                        // Arch tests match and d = 1+2+2−3 = 2, so the result is TwoInflections.
                        double d = (pt.x * pt.x) - (2.0 * pt.x) + (4.0 * pt.y) - 3.0;
                        if (Math2.FuzzyEQ0(d, 0.000001))
                        {
                            _CubicShape = CubicShapes.Cusp;
                            return _CubicShape.Value;
                        }

                        if (d < 0)
                        {
                            _CubicShape = CubicShapes.Loop;
                            return _CubicShape.Value;
                        }

                        _CubicShape = CubicShapes.TwoInflections;
                    }
                }

                return _CubicShape.Value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Vector2 CanonicalEndPoint
        {
            get
            {
                if (_CanonicalEndPoint == null)
                {
                    // The map needs control 2 to sit off the line from start through control 1.
                    // When it does not, the reversed curve is classified instead. Its first
                    // control point is the old control 2, so the reversed clone passes this test
                    // and does not recurse again. When both ends are degenerate, (2,0) is
                    // returned.
                    if ((StartPoint == ControlPoint1) ||
                        ControlPoint2.ClassifyLR(
                            StartPoint,
                            ControlPoint1,
                            0.00025) == CLASSIFYLR.LINE)
                    {
                        if ((EndPoint == ControlPoint2) ||
                            ControlPoint1.ClassifyLR(
                                EndPoint,
                                ControlPoint2,
                                0.00025) == CLASSIFYLR.LINE)
                        {
                            _CanonicalEndPoint = new Vector2(2, 0);
                            return _CanonicalEndPoint.Value;
                        }

                        var clone = (Curve)Clone();
                        clone.Reverse();
                        _CanonicalEndPoint = clone.CanonicalEndPoint;
                        return _CanonicalEndPoint.Value;
                    }

                    // The formulas below divide by control1.y − start.y. Swapping x and y for
                    // every point is an affine reflection that keeps the shape class and removes
                    // the zero divisor. The points cannot be equal here, since that case was
                    // caught above.
                    if (StartPoint.y == ControlPoint1.y)
                    {
                        var clone = new Curve(StartPoint.SwapXY, ControlPoint1.SwapXY, ControlPoint2.SwapXY, EndPoint.SwapXY);
                        _CanonicalEndPoint = clone.CanonicalEndPoint;
                        return _CanonicalEndPoint.Value;
                    }

                    // With u = cp1−start, v = cp2−start and w = end−start, the code solves w = y·u
                    // + x·(v−u). d1 and d2 are the x parts of w and v after the u component is
                    // removed, so x = d1/d2. The code then recovers y from the y equation.
                    double d1 = -StartPoint.x + EndPoint.x - ((-StartPoint.x + ControlPoint1.x) * (-StartPoint.y + EndPoint.y) / (-StartPoint.y + ControlPoint1.y));
                    double d2 = -StartPoint.x + ControlPoint2.x - ((-StartPoint.x + ControlPoint1.x) * (-StartPoint.y + ControlPoint2.y) / (-StartPoint.y + ControlPoint1.y));
                    double x = d1 / d2;
                    double qt = (-StartPoint.y + EndPoint.y) / (-StartPoint.y + ControlPoint1.y);
                    double q2 = ((1 - ((-StartPoint.y + ControlPoint2.y) / (-StartPoint.y + ControlPoint1.y))) * d1 / d2);
                    double y = qt + q2;
                    _CanonicalEndPoint = new Vector2(x, y).Fix();
                }

                return _CanonicalEndPoint.Value;
            }
        }

        public void Update()
        {
            // Any direct write to the point fields must be followed by this call, or the cached
            // direction, bounds and shape go stale. The constructors, Fix and Reverse all do this.
            _Direction = null;
            _Bounds = null;
            _Linear = null;
            _CubicShape = null;
            _CanonicalEndPoint = null;
            // End points within EpsilonEndPoint are made exactly equal. IsLoop, and exact
            // comparisons against StartPoint elsewhere, depend on this.
            if (_StartPoint.FuzzyEQ(_EndPoint, EpsilonEndPoint))
            {
                _EndPoint = _StartPoint;
            }
        }

        public override void Fix(int places = Math2.PLACES)
        {
            _StartPoint = _StartPoint.Fix(places);
            _EndPoint = _EndPoint.Fix(places);
            _ControlPoint1 = _ControlPoint1.Fix(places);
            _ControlPoint2 = _ControlPoint2.Fix(places);
            Update();
        }

        public override CLASSIFYLR ClassifyPoint(double t)
        {
            // A NaN radius reports LINE. GetCurvatureRadius returns ±infinity for a near-zero
            // denominator, and that sign still counts as LEFT or RIGHT here.
            double radius = GetCurvatureRadius(t);
            if (double.IsNaN(radius))
            {
                return CLASSIFYLR.LINE;
            }
            switch (Math.Sign(radius))
            {
                case -1:
                    return CLASSIFYLR.LEFT;
                case 1:
                    return CLASSIFYLR.RIGHT;
                default:
                    return CLASSIFYLR.LINE;
            }
        }

        /// <summary>
        /// Returns true if the curve is atomic.  Atomic means that it does not possess a loop segment,
        /// an inconsistent convex / concave flip, a cusp or an endpoint normal angle of ≥ 90° except
        /// for the case of an S curve with only one inflection, but that has a flip at t=0 or t=1.
        /// </summary>
        public bool Atomic
        {
            get
            {
                // Loop, Cusp and TwoInflections are never atomic, and Linear always is. Arch, and
                // OneInflection with its inflection at t≈0 or t≈1, fall through to the
                // normal-angle test.
                switch (CubicShape)
                {
                    case CubicShapes.Loop:
                    case CubicShapes.Cusp:
                    case CubicShapes.TwoInflections:
                        return false;
                    case CubicShapes.OneInflection:
                        // FirstOrDefault yields 0 when no inflection lies in range, and 0 passes
                        // the terminal test below.
                        double ip = InflectionPointsT().FirstOrDefault();
                        if (!Math2.FuzzyEQ0(ip) && !Math2.FuzzyEQ1(ip))
                        {
                            return false;
                        }
                        break;
                    case CubicShapes.Linear:
                        return true;
                }

                // The unit normals at t=0 and t=1 must differ by less than 90 degrees.
                return EndpointNormalAngle < AtomicAngle;
            }
        }

        public override Vector2 StartTrendPoint
        {
            get
            {
                // The search starts about 0.002 along the curve and doubles t until the sampled
                // point is more than 0.002 from the start. For a length-1 curve it tries t=0.002,
                // 0.004, 0.008 and so on. Beyond t=1, TtoPoint keeps going along the end tangent,
                // so the loop still moves away from the start.
                var t = 0.002 / Length;
                while (true)
                {
                    var p = TtoPoint(t);
                    if (!p.FuzzyClose(StartPoint, 0.002))
                    {
                        return p;
                    }
                    t *= 2;
                }
            }
        }

        public override Vector2 EndTrendPoint
        {
            get
            {
                var t = 0.002 / Length;
                while (true)
                {
                    var p = TtoPoint(1 - t);
                    if (!p.FuzzyClose(EndPoint, 0.002))
                    {
                        return p;
                    }
                    t *= 2;
                }
            }
        }

        public override double Length
        {
            // Length is the Gauss-Legendre integral of |B′(t)| over the whole parameter range.
            get { return SubLength(0, 1); }
        }

        public override bool LengthEQ0
        {
            // Both conditions must hold: the end points must coincide and the integrated length
            // must be fuzzy zero.
            get { return StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint) && Math2.FuzzyEQ0(Length); }
        }

        /// <summary>
        /// Gauss-Legendre abscissae and weights.
        /// </summary>
        static readonly double[] Tvalues =
        {
            -0.06405689286260563, 0.06405689286260563, -0.1911188674736163, 0.1911188674736163, -0.3150426796961634,
            0.3150426796961634, -0.4337935076260451, 0.4337935076260451, -0.5454214713888396, 0.5454214713888396,
            -0.6480936519369755, 0.6480936519369755, -0.7401241915785544, 0.7401241915785544, -0.820001985973903,
            0.820001985973903, -0.8864155270044011, 0.8864155270044011, -0.9382745520027328, 0.9382745520027328,
            -0.9747285559713095, 0.9747285559713095, -0.9951872199970213, 0.9951872199970213
        };

        /// <summary>
        /// These weights pair index for index with Tvalues, so both arrays must keep the same
        /// length and order. Each weight appears twice, once for each sign of its abscissa.
        /// </summary>
        static readonly double[] Cvalues =
        {
            0.12793819534675216, 0.12793819534675216, 0.1258374563468283, 0.1258374563468283, 0.12167047292780339,
            0.12167047292780339, 0.1155056680537256, 0.1155056680537256, 0.10744427011596563, 0.10744427011596563,
            0.09761865210411388, 0.09761865210411388, 0.08619016153195327, 0.08619016153195327, 0.0733464814110803,
            0.0733464814110803, 0.05929858491543678, 0.05929858491543678, 0.04427743881741981, 0.04427743881741981,
            0.028531388628933663, 0.028531388628933663, 0.0123412297999872, 0.0123412297999872
        };

        public double SubLength(double ts, double te)
        {
            // Each abscissa in [−1,1] is mapped to u = 0.5x + 0.5 in [0,1], and then to tx between
            // ts and te. The final factor z is the 0.5 Jacobian of that first map. For the default
            // straight curve, the derivative is the chord (1,0) and the weights sum to 2, so the
            // result is 0.5·2·1 = 1. If te < ts, the length comes out negative.
            var z = 0.5;
            var l = 0.0;
            int len = Tvalues.Length;
            var g = te - ts;
            for (var i = 0; i < len; i++)
            {
                var t = z * Tvalues[i] + z;
                var tx = Math2.Lerp(ts, te, t);
                l += Cvalues[i] * g * GetDerivative(tx).Length;
            }

            return Math2.Fix(z * l, Math2.PLACES);
        }

        public override string ToString()
        {
            return $"Curve ({StartPoint})-({EndPoint})";
        }

        /// <summary>
        /// This is shared static state. When it is non-null, IntersectCurves appends the box pairs
        /// of each subdivision round, plus the final pairs. Null turns the recording off.
        /// </summary>
        public static List<List<(Rect2, Rect2)>> CurveDump = null;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override sealed string DisplayName { get { return "Curve"; } }

        public override void Transform(Matrix2 mat)
        {
            // The original points are read first. Each indexer write rounds one point and resets
            // the caches, and Fix then rounds all four once more.
            var points = Points;
            for (var i = 0; i < 4; i++)
            {
                this[i] = points[i].TransformPoint(mat);
            }

            Fix();
        }

        public override double DistanceToPoint(Vector2 p)
        {
            return Math2.Fix((NearestPointToPoint(p) - p).Length);
        }

        public override Vector2 NearestPointToPoint(Vector2 p)
        {
            // PointToT can return t outside [0,1] for points beyond the ends, so the nearest point
            // is clamped to the start or end point.
            double t = PointToT(p);

            if (t <= 0.0)
            {
                return StartPoint;
            }

            if (t >= 1.0)
            {
                return EndPoint;
            }

            return TtoPoint(t);
        }

        // steps along short lines of about 4 device units
        public override IEnumerable<PlotCursor> Plot(PlotDevice plotDev)
        {
            // unit is the length in curve space of one device unit along x. Each run of 4·unit
            // along the curve is drawn as a straight piece from the previous point.
            var unit = ((Vector2)plotDev.InverseTransformVector(new Vector3l(1, 0, 0))).Length;
            var pt = StartPoint;
            foreach (var t in ToLines(4 * unit))
            {
                var next = TtoPoint(t);
                foreach (var cursor in pt.Plot(plotDev, next))
                {
                    yield return cursor;
                }
                pt = next;
            }
        }

        public override IEnumerable<double> ToLines(double len)
        {
            if (Linear)
            {
                yield return 1.0;
            }
            else
            {
                // The t steps are equal in parameter, not in arc length. A length of 10 with len 4
                // gives ceil(2.5)=3, so the values are 0.333333…, 0.666666… and then exactly 1.
                // Start t=0 is never yielded, so callers begin from StartPoint.
                int nsides = (int)Math.Ceiling(Length / len);
                if (nsides < 1)
                {
                    nsides = 1;
                }

                // The inner values are rounded to Math2.PLACES. The last value is the exact 1.0,
                // so rounding drift cannot stop the walk short of the end.
                double inc = (1.0 / nsides), t2 = 0.0;
                for (int i = 1; i < nsides; i++)
                {
                    t2 += inc;
                    yield return Math2.Fix(t2, Math2.PLACES);
                }
                yield return 1.0;
            }
        }

        public override double PathIncrement(ref double t, double distance)
        {
            if (t < 0 || t > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(t), "value must be between 0 and 1, inclusive");
            }

            // This is a bisection on the end parameter d in [l, r], starting with d=1. It looks
            // for SubLength(t, d) within 0.001 of the requested distance. On return, t holds the
            // new position and the return value is the distance still left over.
            var l = t;
            var r = 1.0;
            var d = 1.0;
            var e = 1e-6;
            while (true)
            {
                // t1 is the shortfall. A positive value means the stretch from t to d is shorter
                // than the requested distance, so d must move right.
                var x = SubLength(t, d);
                var t1 = distance - x;
                if (Math.Abs(t1) <= 0.001)
                {
                    // Don't overshoot
                    t = Math2.Fuzzy(d, 1.0, e);
                    return 0.0;
                }

                // Trap for overstepping

                if (Math2.FuzzyEQ(r, l, e))
                {
                    // The search interval has collapsed. Take d and report the remaining
                    // shortfall, or jump to the end if d fell below the start.
                    if (d >= t)
                    {
                        t = d;
                        return t1;
                    }

                    t = 1.0;
                    return 0.0;
                }

                // Don't overstep
                if (Math2.FuzzyEQ1(d, e))
                {
                    // Even the whole remainder of the curve is too short. For length 10 from t=0
                    // with distance 15, this sets t=1 and returns 5, for the next segment to use.
                    if (t1 > 0)
                    {
                        t = 1.0;
                        return Math2.Fuzzy(t1, 0.0, e);
                    }
                }


                if (t1 > 0)
                {
                    l = d;
                }
                else
                {
                    r = d;
                }
                d = (l + r) / 2.0;
            }

        }

        public override Segment Reverse()
        {
            // Reverse changes this curve in place and returns it. The fields are written directly,
            // so Update is needed to clear the cached direction and shape.
            var points = Points.Reverse().ToArray();
            _StartPoint = points[0];
            _ControlPoint1 = points[1];
            _ControlPoint2 = points[2];
            _EndPoint = points[3];
            Update();
            return this;
        }

        public override IEnumerable<Intersection> Intersect(Segment seg)
        {
            // Lines and elliptical arcs go through the general subdivision intersector, using this
            // curve's atomic pieces. Other curves first get the coincidence check in
            // IntersectCurve. Any other segment type throws.
            var line = seg as Line;
            if (line != null)
            {
                return IntersectLine(line);
            }

            var ell = seg as EllipticalArc;
            if (ell != null)
            {
                return IntersectCurves(AtomizeToRefs().ToList(), this, ell.ToSmallArcs(), ell);
            }

            var curve = seg as Curve;
            if (curve != null)
            {
                return IntersectCurve(curve);
            }

            throw new ArgumentException("Unknown Class type for intersection");
        }

        protected IEnumerable<Intersection> IntersectLine(Line line)
        {
            return IntersectCurves(AtomizeToRefs().ToList(), this, new List<SegRef> { new SegRef(line) }, line);
        }

        protected IEnumerable<Intersection> IntersectCurve(Curve crv)
        {
            // We need to test for the cases where the curve is entirely or partially coincident with the other
            // curve as a subset.  This can easily happen the other way around as the drawn curve completes.
            // Without this check, the resulting intersections don't pair correctly and produce a CJOINT
            // that fails when the junction is ultimately turned into a true shape.

            double t1 = Math2.MinMax(Math2.Fix(crv.PointToT(StartPoint), 8), 0.0, 1.0);
            // Each curve's end points are projected onto the other curve. The results are rounded
            // to 8 places and clamped to [0,1], giving the stretch of each curve that could
            // overlap the other.
            double t2 = Math2.MinMax(Math2.Fix(crv.PointToT(EndPoint), 8), 0.0, 1.0);

            double p1 = Math2.MinMax(Math2.Fix(PointToT(crv.StartPoint), 8), 0.0, 1.0);
            double p2 = Math2.MinMax(Math2.Fix(PointToT(crv.EndPoint), 8), 0.0, 1.0);

            if (p2 < p1)
            {
                Math2.Swap(ref p1, ref p2);
            }

            // flipped records that the two curves run in opposite directions, so the other curve's
            // control points are reversed before they are compared.
            var flipped = t2 < t1;
            if (flipped)
            {
                Math2.Swap(ref t1, ref t2);
            }

            var curSub = (Curve)SubSegment(p1, p2);
            var crvSub = (Curve)crv.SubSegment(t1, t2);

            // If either overlap stretch has zero length, the curves share no stretch, and the
            // general intersector runs instead.
            if (!Math2.FuzzyEQ0(curSub.Length) && !Math2.FuzzyEQ0(crvSub.Length))
            {
                var curPts = curSub.Points;
                var crvPts = flipped ? crvSub.Points.Reverse() : crvSub.Points;
                // The four control points of the two sub-curves are paired in order, and their
                // distances are averaged. An average under 0.002 means the sub-curves nearly
                // coincide.
                var gaps = curPts.Zip(crvPts, (a, b) => { return a.DistanceTo(b); }).ToArray();
                var avggap = gaps.Average();

                if (avggap < 0.002)
                {
                    var line = new Line(TtoPoint(p1), TtoPoint(p2));
                    var other = new Line(crv.TtoPoint(t1), crv.TtoPoint(t2));
                    var angle = line.AngleTo(other, true);

                    // The chords must also be parallel or anti-parallel within 1 degree before one
                    // COINCIDENT intersection is returned that spans both t ranges.
                    if (Math2.FuzzyEQ0(angle, 1) || Math2.FuzzyEQ(angle, 360, 1) || Math2.FuzzyEQ(angle, 180, 1))
                    {
                        var ix = new Intersection(this, new Range(p1, p2), crv, new Range(t1, t2));
                        return new[] { ix };
                    }
                }
            }
            return IntersectCurves(AtomizeToRefs().ToList(), this, crv.AtomizeToRefs().ToList(), crv);
        }

        public IEnumerable<Segment> Deloop()
        {
            if (CubicShape != CubicShapes.Loop)
            {
                yield break;
            }

            // The split falls at the sharpest point, which for a loop lies at its far tip. Each
            // half then contains one side of the crossing.
            var tx = MinCurvatureRadiusT();
            var (Left, Right) = SplitCurve(tx);
            var ixs = Left.Intersect(Right).ToList();
            foreach (var ix in ixs)
            {
                switch (ix.Itype)
                {
                    case INTERSECTION.CROSS:
                        // A crossing at both halves' terminals is the shared split point itself,
                        // so it is skipped.
                        if (ix.Ref1.AtOrNearTerminal && ix.Ref2.AtOrNearTerminal)
                        {
                            continue;
                        }

                        // A crossing at only one half's terminal gives no usable cut, so nothing
                        // is yielded.
                        if (ix.Ref1.AtOrNearTerminal ^ ix.Ref2.AtOrNearTerminal)
                        {
                            yield break;
                        }

                        // The curve is rebuilt from the start to the crossing and from the
                        // crossing to the end, which drops the loop between.
                        yield return Left.SubSegment(StartPoint, ix.Point);
                        yield return Right.SubSegment(ix.Point, EndPoint);
                        yield break;

                    case INTERSECTION.COINCIDENT:
                        yield return Left.SubSegment(StartPoint, ix.Point);
                        yield return Right.SubSegment(ix.Point, EndPoint);
                        yield break;
                }
            }
        }

        Vector2 GetDerivative(double t)
        {
            // A linear curve returns the chord vector for every t. Integrating that over [0,1]
            // gives exactly the chord length.
            if (Linear)
            {
                return EndPoint - StartPoint;
            }

            // These catch coincident and parallel segments.
            if (Math2.FuzzyEQ1(t) && ControlPoint2.FuzzyClose(EndPoint, 0.003))
            {
                // When a control point coincides with its end point, the cubic derivative vanishes
                // at that end. A quadratic derivative that skips the collapsed control point is
                // used instead. At t=1 this gives 2·(EndPoint − ControlPoint1).
                return 2.0 * ((1.0 - t) * (ControlPoint1 - StartPoint) + t * (EndPoint - ControlPoint1));
            }
            if (Math2.FuzzyEQ0(t) && StartPoint.FuzzyClose(ControlPoint1, 0.003))
            {
                return 2.0 * ((1.0 - t) * (ControlPoint2 - StartPoint) + t * (EndPoint - ControlPoint2));
            }

            // n1 to n4 are the t-derivatives of the four Bernstein weights. At t=0 they are −3, 3,
            // 0 and 0, giving 3·(ControlPoint1 − StartPoint).
            var t2 = t * t;
            var n1 = -3.0 + (6.0 * t) - (3.0 * t2);
            var n2 = 3.0 - (12.0 * t) + (9 * t2);
            var n3 = (6.0 * t) - (9.0 * t2);
            var n4 = 3.0 * t2;

            var v = (StartPoint * n1) + (ControlPoint1 * n2) + (ControlPoint2 * n3) + (EndPoint * n4);

            return v.Fix();
        }

        Vector2 GetSecondDerivative(double t)
        {
            // These weights sum to zero for every t. At t=0 they give 6·StartPoint −
            // 12·ControlPoint1 + 6·ControlPoint2.
            var n1 = 6 - 6 * t;
            var n2 = -12 + 18 * t;
            var n3 = 6 - 18 * t;
            var n4 = 6 * t;
            return StartPoint * n1 + ControlPoint1 * n2 + ControlPoint2 * n3 + EndPoint * n4;
        }

        /// <summary>
        /// Computes curvature radius at the given t-value.
        /// </summary>
        /// <param name="t">Curve branch position, 0 &lt; t &lt; 1</param>
        /// <returns>The curvature radius at that point of the bezier.</returns>
        public double GetCurvatureRadius(double t)
        {
            var d = GetDerivative(t);
            var dd = GetSecondDerivative(t);
            var l = d.Length;
            l *= l * l;
            // The radius is |B′|³ / −(B′ × B″). Its sign shows which side the curve turns toward,
            // and ClassifyPoint reads that sign.
            double den = -d.Cross(dd);
            // A near-zero denominator (a straight stretch or an inflection) returns infinity.
            // Since l is never negative, a positive den gives +∞, while zero or negative gives −∞.
            if (Math2.FuzzyEQ0(den))
            {
                if ((l * den) > 0.0)
                {
                    return double.PositiveInfinity;
                }
                return double.NegativeInfinity;
            }
            return (l / den);
        }

        public double MinCurvatureRadiusT()
        {
            var n = 1000;
            // The search samples 1001 t values at a step of 0.001 and returns the t with the
            // smallest absolute radius. If no sample is below double.MaxValue (every radius NaN or
            // infinite), it returns −1.
            double t = 0, step = 1.0 / n, min = double.MaxValue, tmin = -1;
            for (var i = 0; i <= n; i++)
            {
                // Near 1, t is snapped to exactly 1, so float drift from the repeated additions
                // still samples the end point.
                if (Math2.FuzzyEQ1(t))
                {
                    t = 1.0;
                }
                var la = Math.Abs(GetCurvatureRadius(t));
                if (la < min)
                {
                    min = la;
                    tmin = t;
                }
                t = t + step;
            }

            return tmin;
        }

        public override Vector2 TtoPoint(double t)
        {
            if (t < 0)
            {
                // Outside [0,1], the curve extends along a line from the nearer end in the
                // direction of its end tangent. The line's direction vector has the curve's
                // length, so one unit of t past the end spans one curve length.
                return Line.FromPtDirection(StartPoint, TangentAtT(0.0).Normalize * Length).TtoPoint(t);
            }

            if (t > 1)
            {
                return Line.FromPtDirection(EndPoint, TangentAtT(1.0).Normalize * Length).TtoPoint(t - 1.0);
            }

            if (t == 0)
            {
                return StartPoint;
            }

            if (t == 1)
            {
                return EndPoint;
            }

            // n1 to n4 are the cubic Bernstein weights (1−t)³, 3t(1−t)², 3t²(1−t) and t³.
            var u = 1 - t;
            var k2 = u * u;
            var t2 = t * t;
            var n1 = k2 * u;
            var n2 = k2 * t * 3.0;
            var n3 = u * t2 * 3.0;
            var n4 = t * t2;

            var v = (n1 * StartPoint + n2 * ControlPoint1 + n3 * ControlPoint2 + n4 * EndPoint).Fix();
            // Results within EpsilonEndPoint of an end are snapped to it, so callers can compare
            // against StartPoint and EndPoint exactly.
            if (v.FuzzyEQ(StartPoint, EpsilonEndPoint))
            {
                return StartPoint;
            }
            if (v.FuzzyEQ(EndPoint, EpsilonEndPoint))
            {
                return EndPoint;
            }
            return v;
        }

        public override double PointToT(Vector2 pt)
        {
            if (pt.FuzzyEQ(StartPoint, EpsilonEndPoint))
            {
                return 0.0;
            }
            if (pt.FuzzyEQ(EndPoint, EpsilonEndPoint))
            {
                return 1.0;
            }

            // Curves at least 0.2 long are sampled coarsely at a step of 0.01, and shorter ones at
            // 0.1.
            var step = Length / 0.002 >= 100.0 ? .01 : .1;

            var (tx, dMin) = Refine(pt, 0, 1, step);

            // 6.25e-8 is the squared distance for 0.00025. Once the best sample is that close, the
            // search stops.
            if (dMin <= 6.25e-8)
            {
                return Math2.Fix(tx);
            }

            while (true)
            {
                if (step < 1e-10)
                {
                    break;
                }

                var stepx = step;
                step = step / 10.0;
                // Each round searches ±(previous step) around the best t at a tenth of that step.
                // It ends when the step drops below 1e-10 or the distance is close enough. It also
                // ends when a round fails to improve while its best sample sits at 0 or 1, which
                // means the point lies beyond an end.
                var (tx2, d) = Refine(pt, tx - stepx, tx + stepx, step);
                if (d < dMin)
                {
                    dMin = d;
                    tx = tx2;
                }
                else if (tx2 == 0 || tx2 == 1)
                {
                    break;
                }

                if (dMin <= 6.25e-8)
                {
                    break;
                }
            }

            // A best t of exactly 0 or 1 is replaced by a projection onto the tangent extension,
            // giving t < 0 or t > 1. This matches how TtoPoint extrapolates.
            if (tx == 0)
            {
                tx = Line.FromPtDirection(StartPoint, TangentAtT(0.0).Normalize * Length).PointToT(pt);
            }
            else if (tx == 1)
            {
                var liner = Line.FromPtDirection(EndPoint, TangentAtT(1.0).Normalize * Length);
                tx = 1.0 + liner.PointToT(pt);
            }

            return Math2.Fix(tx);
        }

        (double, double) Refine(Vector2 point, double ts, double te, double step)
        {
            // The window is clamped to [0,1]. There are n = round(width/step) evenly spaced
            // samples, and the last is forced to te. For ts=0.3, te=0.5 and step 0.01, that is
            // 0.30 to 0.49 and then 0.5. On ties the earlier sample is kept.
            ts = Math.Max(0.0, ts);
            te = Math.Min(1.0, te);
            var dMin = double.MaxValue;
            var tx = 0.0;
            var n = (int)Math.Round((te - ts) / step);
            var t = ts;
            for (var i = 0; i <= n; i++)
            {
                if (i == n)
                {
                    t = te;
                }

                var p = TtoPoint(t);
                var d = (point - p).SquaredLength;
                if (d < dMin)
                {
                    dMin = d;
                    tx = t;
                }
                t = t + step;
            }

            return (tx, dMin);
        }

        public IEnumerable<Vector2> InflectionPoints()
        {
            foreach (var t in InflectionPointsT())
            {
                yield return TtoPoint(t);
            }
        }

        IEnumerable<double> InflectionPointsT()
        {
            // a, b and c are ControlPoint1−StartPoint, ControlPoint2−2·ControlPoint1+StartPoint,
            // and EndPoint−3·ControlPoint2+3·ControlPoint1−StartPoint.
            var a = ControlPoint1 - StartPoint;
            var b = ControlPoint2 - ControlPoint1 - a;
            var c = EndPoint - ControlPoint2 - a - (2.0 * b);
            // B′ × B″ is proportional to (b×c)t² + (a×c)t + a×b. Its roots within TRange are the
            // inflections.
            var aa = b.Cross(c);
            var bb = a.Cross(c);
            var cc = a.Cross(b);
            return Math2.QuadraticRoots(aa, bb, cc).Where(tx => TRange.Contains(tx));
        }

        public override Vector2 NormalAtT(double t)
        {
            var v = TangentAtT(t);
            v = v.Normal;
            return v.Fix();
        }

        public override Vector2 TangentAtT(double t)
        {
            // The tangent is the raw derivative and is not normalized, so callers normalize it
            // when they need a direction.
            return GetDerivative(t).Fix();
        }

        public IEnumerable<Vector2> DerivativePoints()
        {
            return DerivativePointsT().Select(t => TtoPoint(t));
        }

        IEnumerable<double> DerivativePointsTX(IEnumerable<int> range)
        {
            foreach (var i in range)
            {
                // For axis i (0 or 1), the derivative of that coordinate is d·t² + e·t + f. Its
                // roots within TRange are where that coordinate peaks. When the x and y extremes
                // share a t, that t can appear twice.
                double d = 3 * EndPoint[i] - 9 * ControlPoint2[i] + 9 * ControlPoint1[i] - 3 * StartPoint[i];
                double e = 6 * ControlPoint2[i] - 12 * ControlPoint1[i] + 6 * StartPoint[i];
                double f = 3 * ControlPoint1[i] - 3 * StartPoint[i];

                foreach (var t in Math2.QuadraticRoots(d, e, f).Where(tx => TRange.Contains(tx)))
                {
                    yield return t;
                }
            }
        }

        public override IEnumerable<double> DerivativePointsT()
        {
            return DerivativePointsTX(new[] { 0, 1 });
        }

        public IEnumerable<double> DeviationPointsT()
        {
            // Align moves the start to the origin and rotates the chord onto the x axis, so y
            // becomes the signed distance from the chord. The roots for axis 1 are the farthest
            // points.
            var points = Align(Points, new Line(StartPoint, EndPoint)).ToArray();
            var aligned = new Curve(points);
            return aligned.DerivativePointsTX(new[] { 1 });
        }

        public double MaxDeviation()
        {
            var points = Align(Points, new Line(StartPoint, EndPoint)).ToArray();
            var aligned = new Curve(points);
            var dpts = aligned.DerivativePointsTX(new[] { 1 });

            if (dpts.Any())
            {
                return dpts.Select(d => { return Math.Abs(aligned.TtoPoint(d).y); }).Max();
            }

            // With both ends at y=0 and no interior y extreme, y cannot vary, so the deviation is
            // 0.
            return 0;
        }

        public double EndpointNormalAngle
        {
            get { return NormalAngle(0, 1); }
        }

        public double NormalAngle(double t1, double t2)
        {
            var n1 = NormalAtT(t1).Normalize;
            var n2 = NormalAtT(t2).Normalize;
            // The result is the angle in degrees between the unit normals, from 0 to 180, rounded
            // to 6 places. A dot product pushed past ±1 by rounding can make it NaN, and
            // ReduceEndpointNormalAngleT checks for that.
            return Math2.Fix(Math.Abs(Math2.AcosD(n1.Dot(n2))), 6);
        }

        /// <summary>
        /// Splits the segment at the given t-value.
        /// </summary>
        /// <param name="t">Segment t position</param>
        /// <returns>2-way tuple.  If t is 0 or 1, Left or Right will be null.  Otherwise both members will exist.</returns>
        public override (Segment, Segment) SplitSegment(double t)
        {
            // A t at either end returns a clone on one side and null on the other, so callers must
            // check both members.
            if (TisStart(t))
            {
                return (null, Clone());
            }
            if (TisEnd(t))
            {
                return (Clone(), null);
            }

            return SplitCurve(t);
        }

        public override Segment SubSegment(double t1, double t2)
        {
            return Split(t1, t2);
        }

        public override Segment SubSegment(Vector2 pt1, Vector2 pt2)
        {
            // Fuzzy-equal points give null. Otherwise the exact input points are then assigned as
            // the result's ends, which absorbs PointToT error. Those assignments go through the
            // setters, so the points are rounded and the caches reset.
            if (pt1.FuzzyEQ(pt2))
            {
                return null;
            }
            var t1 = PointToT(pt1);
            var t2 = PointToT(pt2);
            Curve c = Split(t1, t2);

            c.StartPoint = pt1;

            c.EndPoint = pt2;

            return c;
        }

        (Curve Left, Curve Right) SplitCurve(double t)
        {
            // This is de Casteljau's algorithm. pts collects the 4 original points (indices 0 to
            // 3), then 3, 2 and 1 interpolated points (4 to 6, 7 to 8, and 9). At t=0.5 on the
            // default curve, the x values are 0.125, 0.5, 0.875, then 0.3125, 0.6875, then 0.5.
            var points = Points.ToList();
            var pts = new List<Vector2>(Points);
            while (points.Count > 1)
            {
                var next = new List<Vector2>();
                for (var i = 0; i < points.Count - 1; i++)
                {
                    var v = Vector2.Lerp(points[i], points[i + 1], t);
                    pts.Add(v);
                    next.Add(v);
                }
                points = next;
            }
            // The left half is points 0, 4, 7, 9 and the right half is 9, 8, 6, 3. In the example,
            // the left half runs 0, 0.125, 0.3125, 0.5 along x.
            var left = (Curve)CopySettings(new Curve(pts[0], pts[4], pts[7], pts[9]));
            var right = (Curve)CopySettings(new Curve(pts[9], pts[8], pts[6], pts[3]));
            return (left, right);
        }

        public Curve Split(double t1, double t2)
        {
            if (t1 == 0)
            {
                return SplitCurve(t2).Left;
            }

            if (t2 == 1)
            {
                return SplitCurve(t1).Right;
            }

            var right = SplitCurve(t1).Right;
            // After cutting at t1, t2 is remapped from [t1,1] to the right half's [0,1]. With
            // t1=0.2 and t2=0.6, the second cut falls at 0.5.
            t2 = Math2.Map(t2, t1, 1, 0, 1);
            return right.SplitCurve(t2).Left;
        }

        public List<Curve> Split(IEnumerable<double> tvalues)
        {
            var list = new List<Curve>();
            var tvals = tvalues.ToList();
            // The t values are expected in ascending order. One 1 is removed and a 1 is appended,
            // so the list ends exactly at 1.
            tvals.Remove(1);
            tvals.Add(1);
            double t1 = 0;
            foreach (var tx in tvals)
            {
                var section = Split(t1, tx);
                // Pieces of length 0.001 or less are dropped without advancing t1, so they merge
                // into the next piece. The final piece is always kept.
                if ((tx == 1) || (section.Length > 0.001))
                {
                    list.Add(section);
                    t1 = tx;
                }
            }

            return list;
        }

        public IEnumerable<SegRef> SplitToRefs(IEnumerable<double> tvalues)
        {
            // This normalizes the list the same way as Split. Each range refers back to this curve
            // instead of copying it, and no length filter applies.
            var tvals = tvalues.ToList();
            tvals.Remove(1);
            tvals.Add(1);
            double t1 = 0;
            foreach (var tx in tvals)
            {
                yield return new SegRef(this, new Range(t1, tx));
                t1 = tx;
            }
        }

        /// <summary>
        /// Traverses a bezier to find positions along the curve where the endpoint normal angle is expected to be
        /// less than 90 degrees.
        /// </summary>
        /// <param name="ts">Start T-Value</param>
        /// <param name="te">End T-Value</param>
        /// <returns>List&lt;double&gt;</returns>
        List<double> ReduceEndpointNormalAngleT(double ts, double te)
        {
            var list = new List<double>();
            while (true)
            {
                var angle = NormalAngle(ts, te);
                // AcosD keeps the angle at or below 180, so parts is at most 2 here. A 150 degree
                // span gives 2 parts and a target of 75 degrees per piece.
                var parts = (int)Math.Ceiling(angle / AtomicAngle);
                if (parts <= 1)
                {
                    list.Add(te);
                    return list;
                }

                var a = angle / parts;
                double t1 = ts, t2 = te;
                double t;
                while (true)
                {
                    // This bisection looks for t where the normal angle from ts reaches the target
                    // within 1 degree. If the interval shrinks below 5e-6 first, or the angle is
                    // NaN, the method gives up and ends the list at te.
                    if (Math2.FuzzyEQ(t1, t2, 5e-6))
                    {
                        list.Add(te);
                        return list;
                    }

                    t = (t2 + t1) / 2.0;

                    var nx = NormalAngle(ts, t);
                    if (double.IsNaN(nx))
                    {
                        list.Add(te);
                        return list;
                    }
                    if (Math2.FuzzyEQ(nx, a, 1))
                    {
                        break;
                    }
                    if (nx < a)
                    {
                        t1 = t;
                    }
                    else if (nx > a)
                    {
                        t2 = t;
                    }
                }
                // The found t is recorded and becomes the new start, and the remaining span [t,
                // te] is checked again.
                list.Add(t);
                ts = t;
            }
        }

        /// <summary>
        /// Filters a list of t-values by removing those t-values representing points separated by less than 0.001.
        /// </summary>
        /// <param name="tlist">List of t-values that are expected to be incremental.</param>
        public List<double> CleanTValues(List<double> tlist)
        {
            // The caller's list is changed here, and one 1 is removed from it.
            tlist.Remove(1);

            var ts = new List<double>();
            var prev = Vector2.NaN;
            foreach (var t in tlist)
            {
                var p = TtoPoint(t);
                // A t is dropped when its point is within 0.001 of the previous kept point or of
                // the start. At the first point near the end, the loop stops. The result always
                // ends with exactly 1 and never contains 0.
                if (p.FuzzyClose(prev, 0.001))
                {
                    continue;
                }
                if (p.FuzzyClose(StartPoint, 0.001))
                {
                    continue;
                }
                if (p.FuzzyClose(EndPoint, 0.001))
                {
                    break;
                }
                ts.Add(Math2.Fix(t));
                prev = p;
            }

            ts.Add(1);
            return ts;
        }

        public List<double> AtomizeT()
        {
            var tlist = new List<double>();
            // An atomic curve needs no cuts, so only the end t is returned.
            if (Atomic)
            {
                tlist.Add(1);
                return tlist;
            }

            switch (CubicShape)
            {
                case CubicShapes.Loop:
                case CubicShapes.Cusp:
                    // A loop or cusp is cut at its sharpest point. Inflecting curves are cut at
                    // their inflections. Arch and Linear curves get only the normal-angle cuts
                    // below.
                    tlist.Add(MinCurvatureRadiusT());
                    break;

                case CubicShapes.OneInflection:
                case CubicShapes.TwoInflections:
                    tlist.AddRange(InflectionPointsT());
                    break;

                case CubicShapes.Arch:
                case CubicShapes.Linear:
                    break;
            }

            tlist.Add(1);
            var tlist2 = new List<double>();
            double ts = 0.0;
            foreach (var te in tlist)
            {
                // Each interval between cuts is subdivided further until every piece's endpoint
                // normal angle is at most 90 degrees.
                var tl = ReduceEndpointNormalAngleT(ts, te);
                tlist2.AddRange(tl);
                ts = te;
            }

            return CleanTValues(tlist2);
        }

        /// <summary>
        /// Returns an array of subcurves that are guaranteed to have an endpoint normal angle of less than 90
        /// and not form loops.
        /// </summary>
        /// <returns>An array of curves.</returns>
        public List<Curve> Atomize()
        {
            return Split(AtomizeT());
        }

        public IEnumerable<SegRef> AtomizeToRefs()
        {
            return SplitToRefs(AtomizeT());
        }

        public Curve Dehook()
        {
            if (StartPoint.FuzzyEQ(EndPoint))
            {
                return null;
            }

            // step is how many moves in a row may fail to improve before the search stops, and it
            // is at least 10. A chord of 1 gives round(1/4/0.002) = 125.
            var step = (int)Math.Max(10.0, Math.Round(Chord.Length / 4 / 0.002));

            var cp1 = ControlPoint1;
            var cp2 = ControlPoint2;

            var clone = (Curve)Clone();
            // Control 2 moves back along the chord by 0.002 per pass while the normal angle over
            // the last 4% of t stays above 20 degrees. The best position is kept, and the patience
            // counter resets on every improvement.
            var angle = clone.NormalAngle(.96, 1.0);
            var step2 = step;
            while (angle > 20)
            {
                clone.ControlPoint2 += (-Chord.Direction.Normalize * 0.002);
                var c = clone.NormalAngle(.96, 1.0);
                if (c <= angle)
                {
                    angle = c;
                    cp2 = clone.ControlPoint2;
                    step2 = step;
                }
                else
                {
                    step2--;
                    if (step2 == 0)
                    {
                        break;
                    }
                }
            }

            // The first control point is then adjusted the same way over the first 4% of t,
            // starting from the improved control 2. The result is null unless either control point
            // moved.
            clone = new Curve(StartPoint, ControlPoint1, cp2, EndPoint);
            angle = clone.NormalAngle(.0, 0.04);
            step2 = step;
            while (angle > 20)
            {
                clone.ControlPoint1 += (Chord.Direction.Normalize * 0.002);
                var c = clone.NormalAngle(.0, 0.04);
                if (c <= angle)
                {
                    angle = c;
                    cp1 = clone.ControlPoint1;
                    step2 = step;
                }
                else
                {
                    step2--;
                    if (step2 == 0)
                    {
                        break;
                    }
                }
            }

            if ((ControlPoint1 != cp1) || (ControlPoint2 != cp2))
            {
                return new Curve(StartPoint, cp1, cp2, EndPoint);
            }
            return null;
        }

        /// <summary>
        /// Reduces branches by altering the t-vaues of the range to exclude the excessive normal angle.
        /// Returns True if the range was altered.
        /// </summary>
        public bool Dehook(ref double ts, ref double te)
        {
            var altered = false;
            // With ts at 0, ts moves forward in steps of 0.02 until the normal angle from ts to te
            // is at most 90. The true result means a qualifying t was found, even if it equals the
            // original value.
            if (ts == 0)
            {
                for (var t = 0.0; t < te; t = t + 0.02)
                {
                    var nrm = NormalAngle(t, te);
                    if (nrm <= AtomicAngle)
                    {
                        ts = t;
                        altered = true;
                        break;
                    }
                }
            }

            if (te == 1)
            {
                // With te at 1, te moves back in steps of 0.02 against the possibly moved ts,
                // under the same 90 degree test.
                for (var t = 1.0; t > ts; t = t - 0.02)
                {
                    var nrm = NormalAngle(ts, t);
                    if (nrm <= AtomicAngle)
                    {
                        te = t;
                        altered = true;
                        break;
                    }
                }
            }

            return altered;
        }

        public IEnumerable<EllipticalArc> ArcApproximation(double epsilon = .1)
        {
            foreach (var curve in Atomize())
            {
                foreach (var arc in curve.AtomicArcApproximation(epsilon))
                {
                    yield return arc;
                }
            }
        }

        public IEnumerable<EllipticalArc> AtomicArcApproximation(double epsilon)
        {
            // Tolerances below 0.001 are raised to 0.001.
            epsilon = Math.Max(epsilon, 0.001);
            var t1 = 0.0;
            // il flips the normals for CCW curves, so the rays from both points point toward the
            // same side of the curve.
            var il = Direction == DIR.CCW ? -1 : 1;
            while (true)
            {
                // Two normal rays cross at the center of a circle through both points only when
                // the distances from the two points to the crossing match. The error is the
                // difference of those distances.
                var tangent = Line.FromPtDirection(TtoPoint(t1), il * NormalAtT(t1).Normalize, LINETYPE.Ray);
                EllipticalArc arc;
                var error = double.MaxValue;
                var tmin = 1.0;
                var tl = t1;
                var tr = 1.0;
                var tz = 1.0;
                var vmin = Vector2.NaN;
                var nmin = Vector2.NaN;
                while ((tr - tl) >= 0.001)
                {
                    // This bisection over tz in [t1, 1] starts by trying the whole remainder. It
                    // extends while the error stays under epsilon and shrinks otherwise, keeping
                    // the lowest-error candidate. If the rays do not meet, the whole approximation
                    // stops.
                    var normal = Line.FromPtDirection(TtoPoint(tz), il * NormalAtT(tz).Normalize, LINETYPE.Ray);
                    var ix = tangent.Intersect(normal).FirstOrDefault();
                    if (ix == null || ix.Itype == INTERSECTION.NONE)
                    {
                        yield break;
                    }
                    var a = (tangent.StartPoint - ix.Point).Length;
                    var b = (normal.StartPoint - ix.Point).Length;
                    var errorx = Math.Abs(a - b);
                    if (errorx < error)
                    {
                        error = errorx;
                        tmin = tz;
                        vmin = ix.Point;
                        nmin = normal.StartPoint;
                    }
                    if (errorx < epsilon)
                    {
                        tl = tz;
                    }
                    else
                    {
                        tr = tz;
                    }
                    tz = (tl + tr) / 2.0;
                }
                if (error == double.MaxValue)
                {
                    break;
                }

                // The arc is built from the best crossing point and the two curve points, and it
                // takes this curve's direction. The next arc starts at tmin, and the process ends
                // once tmin reaches 1.
                arc = new EllipticalArc(vmin, tangent.StartPoint, nmin, Direction);
                yield return arc;
                if (tmin >= 1)
                {
                    break;
                }

                t1 = tmin;
            }
        }

        public static List<(SegRef, Rect2, SegRef, Rect2)> IntersectCurvesStep(List<(SegRef, Rect2, SegRef, Rect2)> pairs, List<(SegRef, Rect2, SegRef, Rect2)> finals)
        {
            var list = new List<(SegRef, Rect2, SegRef, Rect2)>();
            foreach (var p in pairs)
            {
                var r1 = p.Item2;
                var r2 = p.Item4;
                if (r1.IntersectsWith(r2))
                {
                    var minSize = 0.05;
                    var w1 = (r1.Width + r1.Height);
                    var w2 = (r2.Width + r2.Height);
                    // Size is width plus height. A pair whose boxes both measure under 0.05 is
                    // final. Pairs with disjoint boxes are dropped altogether.
                    if ((w1 < minSize) && (w2 < minSize))
                    {
                        finals.Add(p);
                    }
                    else
                    {
                        var l1 = new List<(SegRef, Rect2)>();
                        // A side is halved in t when its size is at least 0.05 and more than half
                        // the other side's size. A non-final pair always splits at least one side,
                        // because the larger size is then at least 0.05 and more than half the
                        // smaller. With sizes 0.4 and 0.1, only the first side splits.
                        if ((w1 >= minSize) && (w1 > 0.5 * w2))
                        {
                            double m = (p.Item1.T1 + p.Item1.T2) / 2.0;
                            var ref1 = new SegRef(p.Item1.Seg, new Range(p.Item1.T1, m));
                            var ref2 = new SegRef(p.Item1.Seg, new Range(m, p.Item1.T2));
                            l1.Add((ref1, ref1.SubSegment().Bounds));
                            l1.Add((ref2, ref2.SubSegment().Bounds));
                        }
                        else
                        {
                            l1.Add((p.Item1, p.Item2));
                        }

                        var l2 = new List<(SegRef, Rect2)>();
                        if ((w2 >= minSize) && (w2 > 0.5 * w1))
                        {
                            double m = (p.Item3.T1 + p.Item3.T2) / 2.0;
                            var ref1 = new SegRef(p.Item3.Seg, new Range(p.Item3.T1, m));
                            var ref2 = new SegRef(p.Item3.Seg, new Range(m, p.Item3.T2));
                            l2.Add((ref1, ref1.SubSegment().Bounds));
                            l2.Add((ref2, ref2.SubSegment().Bounds));
                        }
                        else
                        {
                            l2.Add((p.Item3, p.Item4));
                        }

                        // All combinations of the kept or halved sides go to the next round, which
                        // gives up to four pairs.
                        foreach (var r in l1)
                        {
                            foreach (var s in l2)
                            {
                                list.Add((r.Item1, r.Item2, s.Item1, s.Item2));
                            }
                        }
                    }
                }
            }

            return list;
        }

        public static List<Intersection> IntersectCurves(List<SegRef> c1, Segment geoseg1, List<SegRef> c2, Segment geoseg2)
        {
            var pairs = new List<(SegRef, Rect2, SegRef, Rect2)>();
            foreach (var s1 in c1)
            {
                foreach (var s2 in c2)
                {
                    pairs.Add((s1, s1.SubSegment().Bounds, s2, s2.SubSegment().Bounds));
                }
            }
            var finals = new List<(SegRef, Rect2, SegRef, Rect2)>();
            // Rounds repeat until every pair is either dropped or final.
            while (pairs.Count != 0)
            {
                DumpPairs(pairs.Select(p => (p.Item2, p.Item4)));
                pairs = IntersectCurvesStep(pairs, finals);
            }

            DumpPairs(finals.Select(p => (p.Item2, p.Item4)));

            var inters = new List<Intersection>();

            foreach (var pair in finals)
            {
                var ref1 = pair.Item1;
                var ref2 = pair.Item3;
                var ln1 = ref1.Chord;
                var ln2 = ref2.Chord;
                // If the chords intersect, map their local T's to T's in the original segments corresponding to the replaced interval.
                var ixs = ln1.Intersect(ln2).ToList();
                // Each final pair is treated as two straight chords. Chord-local t values are
                // mapped back with Lerp over each reference's range, and RangeCheck filters the
                // results.
                foreach (var ix in ixs)
                {
                    switch (ix.Itype)
                    {
                        case INTERSECTION.CROSS:
                        {
                            var t1 = Math2.Lerp(ref1.T1, ref1.T2, ix.Ref1.T);
                            var t2 = Math2.Lerp(ref2.T1, ref2.T2, ix.Ref2.T);

                            var ax = new Intersection(INTERSECTION.CROSS, geoseg1, t1, geoseg2, t2)
                            {
                                Fuzzy = ix.Fuzzy
                            };
                            if (ax.RangeCheck())
                            {
                                inters.Add(ax);
                            }
                        }
                            break;
                        case INTERSECTION.COINCIDENT:
                        {
                            var t1 = Math2.Lerp(ref1.T1, ref1.T2, ix.Ref1.T1);
                            var t2 = Math2.Lerp(ref1.T1, ref1.T2, ix.Ref1.T2);
                            var t1x = Math2.Lerp(ref2.T1, ref2.T2, ix.Ref2.T1);
                            var t2x = Math2.Lerp(ref2.T1, ref2.T2, ix.Ref2.T2);
                            var ay = new Intersection(geoseg1, new Range(t1, t2), geoseg2, new Range(t1x, t2x))
                            {
                                Fuzzy = ix.Fuzzy
                            };
                            if (ay.RangeCheck())
                            {
                                inters.Add(ay);
                            }
                        }
                            break;
                    }
                }
            }

            var ixs2 = new List<Intersection>();
            if (inters.Count > 0)
            {
                // Hits are sorted along the first segment and then merged. A hit whose point lies
                // within 0.05 (squared 0.0025) of the previous hit's second point is combined with
                // that hit.
                var ixs3 = inters.OrderBy(i => i.Ref1.TRange).ToList();

                // Combine Adjacent Endpoint Near Hits
                var ixs4 = new List<Intersection> { ixs3.First() };
                foreach (var ix3 in ixs3.Skip(1))
                {
                    var pr = ixs4.Last();
                    var d = (pr.Point2 - ix3.Point).SquaredLength;
                    if (d < 0.0025)
                    {
                        // Two crossings within 0.008 (squared 6.4e-5), exactly one of them fuzzy,
                        // keep only the non-fuzzy one.
                        if (d < 6.4e-5 && ix3.Fuzzy != pr.Fuzzy && pr.Itype == INTERSECTION.CROSS && ix3.Itype == INTERSECTION.CROSS)
                        {
                            if (!ix3.Fuzzy)
                            {
                                ixs4.Remove(pr);
                                ixs4.Add(ix3);
                            }
                        }
                        else if (d < 1e-6 && pr.Itype == INTERSECTION.CROSS && ix3.Itype == INTERSECTION.CROSS)
                        {
                            // Crossings within 0.001 keep a near-terminal newcomer. If neither is
                            // near a terminal, they are averaged in t. If only the previous one is
                            // near a terminal, it is kept.
                            if (ix3.Ref1.AtOrNearTerminal)
                            {
                                ixs4.Remove(pr);
                                ixs4.Add(ix3);
                            }
                            else if (!pr.Ref1.AtOrNearTerminal)
                            {
                                var ix = new Intersection(INTERSECTION.CROSS, geoseg1, (pr.Ref1.T + ix3.Ref1.T) / 2, geoseg2)
                                {
                                    Fuzzy = ix3.Fuzzy && pr.Fuzzy
                                };
                                ixs4.Remove(pr);
                                ixs4.Add(ix);
                            }
                        }
                        else
                        {
                            // Any other near pair becomes one range intersection that covers both
                            // ranges on each segment.
                            var ix = new Intersection(geoseg1, pr.Ref1.TRange.Enclose(ix3.Ref1.TRange), geoseg2,
                                pr.Ref2.TRange.Enclose(ix3.Ref2.TRange))
                            {
                                Fuzzy = ix3.Fuzzy && pr.Fuzzy
                            };
                            ixs4.Remove(pr);
                            ixs4.Add(ix);
                        }
                    }
                    else
                    {
                        ixs4.Add(ix3);
                    }
                }

                foreach (var ix in ixs4)
                {
                    switch (ix.Itype)
                    {
                        case INTERSECTION.CROSS:
                            ix.Fuzzy = false;
                            ixs2.Add(ix);
                            break;

                        case INTERSECTION.COINCIDENT:
                        {
                            var v1 = geoseg1.TangentAtT(ix.Ref1.TRange.Center);
                            var v1x = geoseg2.PointToT(geoseg1.TtoPoint(ix.Ref1.TRange.Center));
                            var v2 = geoseg2.TangentAtT(v1x);
                            // Polar angles are folded into [0,180] so opposite directions compare
                            // as equal. For example, 179 against 1 gives a difference of 178,
                            // which exceeds 90 and folds to |178−180| = 2.
                            var a1 = v1.PolarAngle;
                            if (a1 > 180)
                            {
                                a1 -= 180;
                            }

                            var a2 = v2.PolarAngle;
                            if (a2 > 180)
                            {
                                a2 -= 180;
                            }

                            var d = Math.Abs(a1 - a2);
                            if (d > AtomicAngle)
                            {
                                d = Math.Abs(d - 180);
                            }

                            var straight = d <= 1.0;
                            // An overlap is kept only if its directions agree within 1 degree and
                            // it is at least 0.002 long. Otherwise it becomes one point hit at
                            // whichever end passes RangeCheck, preferring the smaller Dist. That
                            // hit is TANGENT if the directions match and NODE if not.
                            if (!straight || ix.Point.DistanceTo(ix.Point2) < 0.002)
                            {
                                var i1 = new Intersection((straight ? INTERSECTION.TANGENT : INTERSECTION.NODE), geoseg1, ix.Ref1.T1, geoseg2);
                                var i2 = new Intersection((straight ? INTERSECTION.TANGENT : INTERSECTION.NODE), geoseg1, ix.Ref1.T2, geoseg2);
                                var v1Hit = i1.RangeCheck();
                                var v2Hit = i2.RangeCheck();
                                Intersection xx = null;
                                if (v1Hit && v2Hit)
                                {
                                    xx = i1.Dist < i2.Dist ? i1 : i2;
                                }
                                else if (v1Hit)
                                {
                                    xx = i1;
                                }
                                else if (v2Hit)
                                {
                                    xx = i2;
                                }
                                if (xx != null)
                                {
                                    xx.Fuzzy = false;
                                    ixs2.Add(xx);
                                }
                            }
                            else
                            {
                                ix.Fuzzy = false;
                                ixs2.Add(ix);
                            }
                        }
                            break;
                    }
                }
            }

            // Duplicates are removed using Matches, and CheckEndPoints then adjusts hits against
            // both segments' ends.
            ixs2 = ixs2.Distinct((a, b) => a.Matches(b)).ToList();

            Segment.CheckEndPoints(ixs2, geoseg1, geoseg2);

            if (ixs2.Any(i => i.Itype != INTERSECTION.CROSS))
            {
                var ixs3 = ixs2.OrderBy(i => i.Ref1.T).ToList();
                for (var q = 0; q < ixs3.Count - 1; q++)
                {
                    var i1 = ixs3[q];
                    var i2 = ixs3[q + 1];
                    // if one or the other Intersection is a CROSS and the other one is not, check for a short segment producing false positive or negative.
                    if ((i1.Itype == INTERSECTION.CROSS) ^ (i2.Itype == INTERSECTION.CROSS))
                    {
                        // Neighbouring hits of mixed type (one CROSS and one not) are checked for
                        // a spurious partner. Pairs where both hits lie near terminals are left
                        // alone.
                        if ((i1.Ref1.AtOrNearTerminal || i1.Ref2.AtOrNearTerminal) &&
                            (i2.Ref1.AtOrNearTerminal || i2.Ref2.AtOrNearTerminal))
                        {
                            continue;
                        }

                        var ss1 = new SegRef(geoseg1, i1.Point2, i1.Ref1.T2, i2.Point, i2.Ref1.T1);
                        var ss2 = i1.Ref2.T2 < i2.Ref2.T1
                            ? new SegRef(geoseg2, i1.Point2, i1.Ref2.T2, i2.Point, i2.Ref2.T1)
                            : new SegRef(geoseg2, i2.Point, i2.Ref2.T1, i1.Point2, i1.Ref2.T2);
                        // Now - see if they are big enough to fool the system.
                        var s1 = ss1.SubSegment();
                        var s2 = ss2.SubSegment();
                        var cv1 = s1 as Curve;
                        var cv2 = s2 as Curve;
                        // A null as-cast makes the lifted comparison false. A side counts as small
                        // when it is an atomic curve or an arc of at most 180 degrees.
                        var c1lok = (cv1 != null && cv1.Atomic) || ((s1 as EllipticalArc)?.SweepAngle <= 180.0);
                        var c2lok = (cv2 != null && cv2.Atomic) || ((s2 as EllipticalArc)?.SweepAngle <= 180.0);
                        if (!c1lok && !c2lok)
                        {
                            continue;
                        }

                        Intersection ix;
                        // If both hits, or neither, lie near a terminal, the TANGENT one (else the
                        // first) is chosen. Otherwise the interior hit is chosen. A COINCIDENT hit
                        // is never removed.
                        if ((i1.Ref1.AtOrNearTerminal || i1.Ref2.AtOrNearTerminal) == (i2.Ref1.AtOrNearTerminal || i2.Ref2.AtOrNearTerminal))
                        {
                            ix = i2.Itype == INTERSECTION.TANGENT ? i2 : i1;
                        }
                        else if (i1.Ref1.AtOrNearTerminal || i1.Ref2.AtOrNearTerminal)
                        {
                            ix = i2;
                        }
                        else
                        {
                            ix = i1;
                        }

                        if (ix.Itype != INTERSECTION.COINCIDENT)
                        {
                            ixs2.Remove(ix);
                            ixs3.Remove(ix);
                        }
                    }
                }
            }

            return ixs2;
        }

        static void DumpPairs(IEnumerable<(Rect2, Rect2)> pairs)
        {
            CurveDump?.Add(pairs.ToList());
        }

        public override IEnumerable<Segment> Offset(double d)
        {
            var ts = 0.0;
            // One offset segment is produced lazily for each atomic interval.
            var ti = AtomizeT();
            foreach (var te in ti)
            {
                yield return AtomOffset(ts, te, d);
                ts = te;
            }
        }

        public Segment AtomOffset(double ts, double te, double d)
        {
            var seg = (Curve)SubSegment(ts, te);
            if (!seg.Atomic)
            {
                // For a non-atomic piece, Dehook can trim an end that sits at t=0 or t=1. seg
                // keeps its untrimmed control points.
                Dehook(ref ts, ref te);
            }

            var l1 = Line.FromPtDirection(TtoPoint(ts), NormalAtT(ts).Normalize * d);
            var l2 = Line.FromPtDirection(TtoPoint(te), NormalAtT(te).Normalize * d);

            // Offset normals that cross each other mean the offset folds over. A straight line
            // between the offset ends is returned instead, marked Phantom when those ends
            // coincide.
            if (l1.IntersectLineRaw(l2) != null)
            {
                var ln = CopySettings(new Line(l1.EndPoint, l2.EndPoint));
                ln.Phantom = l1.EndPoint.FuzzyEQ(l2.EndPoint);
                return ln;
            }

            if (seg.Linear || seg.Length <= 0.001)
            {
                return CopySettings(new Line(l1.EndPoint, l2.EndPoint));
            }

            // Starting points for regular curves
            var vi = l1.IntersectInfiniteLines(l2);

            var vs = new Vector2[4];
            for (var i = 0; i <= 1; i++)
            {
                var t = (i == 0 ? ts : te);
                // Each offset end point is moved d along the unit normal. Its inner control point
                // is where the offset tangent line meets the line from vi through the matching
                // control point of seg.
                vs[0 + (i * 3)] = TtoPoint(t) + (d * NormalAtT(t).Normalize);
                l1 = Line.FromPtDirection(vs[0 + (i * 3)], GetDerivative(t));
                l2 = new Line(vi, seg[i + 1]);
                vs[i + 1] = l1.IntersectInfiniteLines(l2);
            }

            return CopySettings(new Curve(vs));
        }

        static IEnumerable<Vector2> Align(IEnumerable<Vector2> points, Line line)
        {
            // The points are translated so the line's start is the origin, then rotated by minus
            // the line's polar angle, which puts the line on the positive x axis.
            var tx = -line.PolarAngle;
            foreach (var p in points)
            {
                yield return (p - line.StartPoint).Rotate(tx);
            }
        }

        static double CubeRoot(double v)
        {
            // The sign is handled separately because Math.Pow returns NaN for a negative base with
            // a fractional exponent. For example, −8 gives −2.
            return (v < 0.0) ? -Math.Pow(-v, 1.0 / 3.0) : Math.Pow(v, 1.0 / 3.0);
        }

        static IEnumerable<double> CubicRoots(IEnumerable<Vector2> points, Line line)
        {
            var pts = Align(points, line).ToArray();
            double a = pts[0].y;
            double b = pts[1].y;
            double c = pts[2].y;
            double d = pts[3].y;
            // e, f, g and h are the power-basis coefficients of the aligned y(t). Its roots are
            // where the curve meets the line, and they are not limited to [0,1]. When e is near
            // zero, the cubic drops to a quadratic.
            double e = -a + (3.0 * b) - (3.0 * c) + d;
            double f = (3.0 * a) - (6.0 * b) + (3.0 * c);
            double g = (-3.0 * a) + (3.0 * b);
            double h = a;

            if (Math2.FuzzyEQ0(e, 1e-5))
            {
                return Math2.QuadraticRoots(f, g, h);
            }

            f /= e;
            g /= e;
            h /= e;
            // i and k are the depressed cubic's p and q, and m = (q/2)² + (p/3)³ is its
            // discriminant.
            var i = ((3.0 * g) - (f * f)) / 3.0;
            var j = i / 3.0;
            var k = ((2.0 * f * f * f) - (9.0 * f * g) + (27.0 * h)) / 27.0;
            var l = k / 2.0;
            var m = (l * l) + (j * j * j);
            double n, o, p, q, r, s, t, u, v, w;
            // A negative discriminant gives three real roots by the trigonometric formula. u is
            // clamped to [−1,1] so Acos cannot return NaN from rounding.
            if (Math2.FuzzyLT(m, 0.0, 1e-5))
            {
                s = -i / 3.0;
                t = Math.Sqrt(s * s * s);
                u = -k / (2.0 * t);
                v = Math.Acos(u < -1.0 ? -1.0 : u > 1.0 ? 1.0 : u);
                w = CubeRoot(t);
                var z = 2.0 * w;
                p = (z * Math.Cos(v / 3.0)) - (f / 3.0);
                q = (z * Math.Cos(((v) + Math2.TAU) / 3.0)) - (f / 3.0);
                r = (z * Math.Cos(((v) + (2 * Math2.TAU)) / 3.0)) - (f / 3.0);
                return (new[]
                {
                    Math2.Fix(p, 9),
                    Math2.Fix(q, 9),
                    Math2.Fix(r, 9),
                }).Distinct();
            }

            // A near-zero discriminant gives a repeated root, and Distinct removes the duplicate
            // when the roots agree after rounding to 9 places.
            if (Math2.FuzzyEQ0(m, 1e-5))
            {
                n = l < 0.0 ? CubeRoot(-l) : -CubeRoot(l);
                p = (2.0 * n) - (f / 3.0);
                q = (-n) - (f / 3.0);
                return (new[]
                {
                    Math2.Fix(p, 9),
                    Math2.Fix(q, 9)
                }).Distinct();
            }

            // A positive discriminant leaves one real root, found with Cardano's formula.
            var x = Math.Sqrt(m);
            n = CubeRoot(-l + x);
            o = CubeRoot(l + x);
            var y = (n - o) - (f / 3.0);
            return (new[] { Math2.Fix(y, 9) });
        }
    }
    #endregion
}
