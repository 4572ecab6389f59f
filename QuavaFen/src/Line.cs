/*
 * Models a 2D straight segment that can be a finite line, a ray or an infinite line, selected by
 * LineType. Positions are parameterized by t, with point = StartPoint + t * Direction, so t = 0 is
 * the start and t = 1 is the end. Point setters round through Fix. Most operations return new
 * lines, but Reverse, Transform, Fix and the PolarAngle setter change this instance in place.
 * Intersect dispatches on the other segment's type, filters candidates with
 * Intersection.RangeCheck, and passes them through CheckEndPoints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;


namespace QuavaFen
{
    /// <summary>
    /// A segment defined by two points; LineType decides whether t is limited to 0..1, 0 upward, or
    /// unbounded.
    /// </summary>
    public class Line : Segment
    {
        #region constructors

        /// <summary>
        /// The default is a finite unit segment starting at the origin.
        /// </summary>
        public Line()
        {
            StartPoint = Vector2.Zero;
            EndPoint = Vector2.UnitX;
            LineType = LINETYPE.Line;
        }

        /// <summary>
        /// The points are assigned through the property setters, so they are rounded by Fix before
        /// being stored.
        /// </summary>
        public Line( Vector2 startPoint, Vector2 endPoint, LINETYPE lineType = LINETYPE.Line )
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineType = lineType;
        }

        /// <summary>
        /// Direction becomes exactly the given vector, so t = 1 lands on pt + direction; e.g. pt
        /// (1,2) with direction (3,0) gives the end point (4,2).
        /// </summary>
        public static Line FromPtDirection( Vector2 pt, Vector2 direction,
                                            LINETYPE lineType = LINETYPE.Line )
        {
            return new Line( pt, pt + direction, lineType );
        }


        /// <summary>
        /// Returns a new line over the same two points and leaves this one unchanged; MakeRay below
        /// does the same.
        /// </summary>
        public Line MakeInfinite()
        {
            return new Line( StartPoint, EndPoint, LINETYPE.Infinite );
        }

        public Line MakeRay()
        {
            return new Line( StartPoint, EndPoint, LINETYPE.Ray );
        }

        #endregion constructors

        #region operators

        public override string ToString()
        {
            // Produces text such as "Ray (start)-(end)", with the enum name first.
            return string.Format( "{0} ({1})-({2})", LineType, StartPoint, EndPoint );
        }

        public override bool Equals( object obj )
        {
            return obj is Line l && this == l;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Translates both points by v; the result is always LINETYPE.Line whatever this line's
        /// type was.
        /// </summary>
        public static Line operator +( Line l, Vector2 v )
        {
            return new Line( l.StartPoint + v, l.EndPoint + v, LINETYPE.Line );
        }


        #endregion operators

        #region methods

        /// <summary>
        /// Shifts the whole line sideways by offset along the unit normal, and the sign of offset
        /// picks the side. Because operator + is used, the yielded copy has LINETYPE.Line. It is an
        /// iterator, so nothing is computed until the result is enumerated.
        /// </summary>
        public override IEnumerable<Segment> Offset( double offset )
        {
            var n = Direction.Normal.Normalize;
            yield return CopySettings( this + offset * n );
        }


        public double Dot( Line l )
        {
            // Both operands are negated directions, and the two negations cancel, so the value
            // equals Direction.Dot(l.Direction).
            return ( StartPoint - EndPoint ).Dot( l.StartPoint - l.EndPoint );
        }

        public double Cross( Line l )
        {
            return Direction.Cross( l.Direction );
        }

        /// <summary>
        /// direction of the line
        /// </summary>
        public Vector2 Direction => ( EndPoint - StartPoint );

        /// <summary>
        /// The average of the endpoints, rounded; e.g. (0,0)-(4,2) gives (2,1).
        /// </summary>
        public Vector2 MidPoint => ( ( EndPoint + StartPoint ) / 2 ).Fix();

        /// <summary>
        /// squared length of this line
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        public double SquaredLength => Direction.SquaredLength.Fix();

        /// <summary>
        /// length of this line
        /// </summary>
        public override double Length => Direction.Length.Fix();

        /// <summary>
        /// Tolerant zero-length test using EpsilonEndPoint, unlike IsZero, which needs exact
        /// equality.
        /// </summary>
        public override bool LengthEQ0 => StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint);

        /// <summary>
        /// distance to a point
        /// if line is Ray or Line, return the distance to the line segment
        /// if line is Infinite, return the distance to the whole infinite line
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override double DistanceToPoint( Vector2 pt )
        {
            return pt.DistanceToLineSegment(this).Fix(); 
        }

        public override Vector2 NearestPointToPoint( Vector2 pt )
        {
            return pt.NearestPointOnLineSegment(this).Fix(); 
        }

        /// <summary>
        /// Exact t = 0 returns the stored start for finite lines and rays, and exact t = 1 returns
        /// the stored end only for finite lines. Every other t is computed and then snapped to an
        /// endpoint when it falls within EpsilonEndPoint, infinite lines included; e.g. t = 0.5 on
        /// (0,0)-(2,0) gives (1,0).
        /// </summary>
        public override Vector2 TtoPoint( double t )
        {
            // knock off any imprecision in the extents
            if (LineType != LINETYPE.Infinite && t == 0.0)
                return StartPoint;
            if (LineType == LINETYPE.Line && t == 1.0)
                return EndPoint;
            var p = (StartPoint + t * Direction).Fix();
            if (p.FuzzyEQ(StartPoint, EpsilonEndPoint))
                return StartPoint;
            if (p.FuzzyEQ(EndPoint, EpsilonEndPoint))
                return EndPoint;
            return p;
        }

        /// <summary>
        /// point to percentage
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override double PointToT( Vector2 pt )
        {
            // Points near an endpoint map straight to 0 or 1 before classification, so no rounding
            // error reaches the ratios below.
            if (pt.FuzzyEQ(StartPoint, EpsilonEndPoint)) return 0.0;
            if (pt.FuzzyEQ(EndPoint, EpsilonEndPoint)) return 1.0;
            // The t value is the distance from StartPoint divided by Length, and the sign comes
            // only from the classification. For (0,0)-(2,0), the point (-1,0) is BEHIND and gives
            // -0.5, while (3,0) is BEYOND and gives 1.5.
            switch (pt.ClassifyFB(this, 2e-10))
            {
                case CLASSIFYFB.BEHIND:
                    return (-((pt - StartPoint).Length) / Length).Fix();
                case CLASSIFYFB.BETWEEN:
                    return ((pt - StartPoint).Length / Length).Fix();
                case CLASSIFYFB.BEYOND:
                    return ((pt - StartPoint).Length / Length).Fix();
                case CLASSIFYFB.START:
                    return 0.0;
                case CLASSIFYFB.END:
                    return 1.0;
            }

            // Reached only if ClassifyFB returns a value that none of the cases handle.
            throw new Exception( "unexpected ClassifyFB return" );
        }

        public override Vector2 NormalAtT( double t )
        {
            // The tangent is the same for every t, so the normal is too.
            Vector2 tangent = TangentAtT( t );
            var normal = tangent.Normal;
            return normal.Fix();
        }

        public override Vector2 TangentAtT( double t )
        {
            // Ignores t and returns the unnormalized direction, whose length equals the line's
            // length.
            return Direction;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override Range TRange
        {
            get
            {
                // Finite lines keep the base range; infinite lines span the whole double range,
                // and rays run from 0 upward.
                switch (LineType)
                {
                    case LINETYPE.Line:
                        return base.TRange;
                    case LINETYPE.Infinite:
                        return new Range( double.MinValue, double.MaxValue );
                    case LINETYPE.Ray:
                        return new Range( 0, double.MaxValue );
                }

                // Fallback for any LineType value not listed above.
                return base.TRange;
            }
        }

        /// <summary>
        /// Each trend point lies 0.002 units inside its end, toward the other end; for (0,0)-(10,0)
        /// they are (0.002,0) and (9.998,0).
        /// </summary>
        public override Vector2 StartTrendPoint => StartPoint + TangentAtT( 0.0 ).Normalize * 0.002;
        public override Vector2 EndTrendPoint => EndPoint - TangentAtT( 1.0 ).Normalize * 0.002;

        public override CLASSIFYLR ClassifyPoint( double t )
        {
            // Every t on a straight line is classified as LINE.
            return CLASSIFYLR.LINE;
        }

        public override (Segment, Segment) SplitSegment( double t )
        {
            // Splitting at an end leaves one side empty: that side is null and the other is a full
            // clone.
            if (TisStart(t)) return (null, Clone());
            if (TisEnd(t)) return (Clone(), null);
            // Splits where t lands. A finite line gives two finite halves; for (0,0)-(4,0) at t =
            // 0.25 these are (0,0)-(1,0) and (1,0)-(4,0). An infinite line gives two rays starting
            // at p that point opposite ways. A ray gives a finite piece up to p plus a ray from p
            // onward. New rays get a unit-length direction.
            var p = TtoPoint( t );
            switch (LineType)
            {
                case LINETYPE.Line:
                    return (CopySettings(new Line( StartPoint, p, LINETYPE.Line )),
                            CopySettings(new Line( p, EndPoint, LINETYPE.Line )));
                case LINETYPE.Infinite:
                    return (CopySettings(new Line( p, p + Direction.Normalize, LINETYPE.Ray )),
                            CopySettings(new Line( p, p - Direction.Normalize, LINETYPE.Ray )));
                case LINETYPE.Ray:
                    return (CopySettings(new Line( StartPoint, p, LINETYPE.Line )),
                            CopySettings(new Line( p, p + Direction.Normalize, LINETYPE.Ray )));
            }

            // Any other LineType value is split like a finite line.
            return (CopySettings(new Line( StartPoint, p, LINETYPE.Line )),
                    CopySettings(new Line( p, EndPoint, LINETYPE.Line )));
        }

        /// <summary>
        /// return a new Line which is a subsegment of this one
        /// note that infinite line produces a Line
        /// and a ray produces a Line or null
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns>a Line or null</returns>
        public override Segment SubSegment( double t1, double t2 )
        {
            // Both t values are turned into points first, so a slice of a ray or infinite line is
            // always finite.
            return SubSegment( TtoPoint( t1 ), TtoPoint( t2 ) );
        }

        public override Segment SubSegment( Vector2 pt1, Vector2 pt2 )
        {
            // Keeps the order pt1 to pt2, so swapped inputs give a reversed line. Returns null
            // when the points are within 1e-10 of each other.
            return pt1.FuzzyEQ(pt2, 1e-10) ? null : CopySettings(new Line(pt1, pt2, LINETYPE.Line)); 
        }

        public override IEnumerable<double> ToLines( double len )
        {
            // A straight line is already a single line piece, so the only break is at t = 1.
            yield return 1.0;
        }

        /// <summary>
        /// Walks distance along the line from t and returns what is left past the end. With Length
        /// 10 and t = 0.2, a distance of 3 moves t to 0.5 and returns 0. A distance of 9 clamps t
        /// to 1 and returns 1. When the distance exactly equals what remains, t becomes 1 and the
        /// result is 0. Only t is checked against 0..1.
        /// </summary>
        public override double PathIncrement( ref double t, double distance )
        {
            if (t < 0 || t > 1) throw new ArgumentOutOfRangeException( nameof(distance), @"value must be between 0 and 1, inclusive" );
            var lenTodo = (1 - t) * Length;
            if (lenTodo > distance)
            {
                t += distance / Length;
                return 0;
            }

            t = 1;
            return distance - lenTodo;
        }

        #endregion methods

        #region angles

        /// <summary>
        /// the normal to the line
        /// this is the normal at any t along the line
        /// </summary>
        public Vector2 Normal
        {
            // Derived from Direction, so it is the same at every point, as NormalAtT also shows.
            [DebuggerStepThrough]
            get => Direction.Normal;
        }

        /// <summary>
        /// the angle of this line to from the postitive x axis
        /// in counterclockwise degrees from 0 to 360
        /// </summary>
        public double PolarAngle
        {
            // Rounded so that angles compare consistently.
            [DebuggerStepThrough]
            get => Direction.PolarAngle.Fix();
            set
            {
                // Rotates EndPoint about StartPoint by the difference from the current angle,
                // which keeps the start and the length. E.g. going from 30 to 90 rotates the end
                // by 60. The assignment goes through the EndPoint setter and is rounded.
                Matrix2 rotMat = Matrix2.RotateAtMatrix(value - PolarAngle, StartPoint, true);
                EndPoint = EndPoint.TransformPoint( rotMat );
            }
        }

        /// <summary>
        /// the angle between this line and another line
        /// CCW Or CW
        /// </summary>
        /// <param name="line"></param>
        /// <param name="ccw"></param>
        public double AngleTo( Line line, bool ccw = true )
        {
            // Uses only the two polar angles, so the lines' positions and lengths do not affect
            // the result.
            return Math2.SweepAngle(PolarAngle, line.PolarAngle, ccw).Fix();
        }

        #endregion angles

        #region transformations

        public override void Fix( int places = Math2.PLACES )
        {
            // Writes the backing fields directly so that the requested places apply; the setters
            // would round with the default places.
            _StartPoint = _StartPoint.Fix(places);
            _EndPoint = _EndPoint.Fix(places);
        }

        /// <summary>
        /// return true if the line is zero length
        /// this will just be both endpoints equal
        /// </summary>
        /// <returns></returns>
        public bool IsZero()
        {
            // Exact comparison: endpoints that differ only by noise count as non-zero here but can
            // pass LengthEQ0.
            return StartPoint == EndPoint;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsNaN => StartPoint.IsNaN || EndPoint.IsNaN;

        /// <summary>
        /// A new finite line with swapped ends, whatever the type; Reverse instead flips this
        /// instance and keeps its type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Line Inverse => new Line( EndPoint, StartPoint, LINETYPE.Line );


        /// <summary>
        /// reverse the line in place and return it
        /// </summary>
        public override Segment Reverse()
        {
            // Swaps the backing fields without going through the setters and keeps LineType.
            // Returning this lets calls be chained.
            Math2.Swap(ref _StartPoint, ref _EndPoint);
            return this;
        }

        /// <summary>
        /// transform the points of the line
        /// </summary>
        /// <param name="mat"></param>
        public override void Transform( Matrix2 mat )
        {
            // Changes this line in place, and each point is rounded by its setter.
            StartPoint = StartPoint.TransformPoint(mat);
            EndPoint = EndPoint.TransformPoint(mat);
        }

        /// <summary>
        /// produce a new line, which is the transform of this line
        /// </summary>
        /// <param name="mat"></param>
        public Line Transformed( Matrix2 mat )
        {
            // The result is a plain LINETYPE.Line, and CopySettings is not applied.
            return new Line( StartPoint.TransformPoint( mat ), EndPoint.TransformPoint( mat ) );
        }

        /// <summary>
        /// return a copy of this line rotated about the given point
        /// </summary>
        /// <param name="angle">degrees</param>
        /// <param name="pt"></param>
        public Line RotateAt( double angle, Vector2 pt = new Vector2() )
        {
            // The angle is in degrees, and pt defaults to the origin. As with Transformed, the
            // copy is a plain LINETYPE.Line.
            Matrix2 rotMat = Matrix2.RotateAtMatrix( angle, pt, true );
            return new Line( StartPoint.TransformPoint( rotMat ), EndPoint.TransformPoint( rotMat ) );
        }


        /// <summary>
        /// Yields no t values at all.
        /// </summary>
        public override IEnumerable<double> DerivativePointsT()
        {
            // this is here for good completeness but a straight line does not have derivatives
            //  other than its endpoints.
            yield break;
        }

        #endregion transformations

        #region bounds

        /// <summary>
        /// return the bounding rectangle of the line segment
        /// </summary>
        public override Rect2 Bounds
        {
            // Uses only the two stored points, whatever the LineType; TrueBounds accounts for rays
            // and infinite lines.
            get { return new Rect2(new[] { StartPoint, EndPoint }); }
        }

        /// <summary>
        /// return the true enclosing bounding rectangle of the line segment
        /// takes into acount line-type
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Rect2 TrueBounds
        {
            get
            {
                switch (LineType)
                {
                    case LINETYPE.Line:
                        return new Rect2(new[] { StartPoint, EndPoint });
                    case LINETYPE.Infinite:
                        return new Rect2(Vector2.MinValue, Vector2.MaxValue);
                    case LINETYPE.Ray:
                        // Pushes each axis toward the extreme the ray heads to, and an axis on
                        // which the points are equal stays at the start coordinate. E.g. the ray
                        // (1,1) toward (2,1) gives the box from (1,1) to (double.MaxValue, 1).
                        double lx, ly;
                        (lx, ly) = StartPoint;
                        if (EndPoint.x > StartPoint.x)
                        {
                            lx = double.MaxValue;
                        }
                        else if (EndPoint.x < StartPoint.x)
                        {
                            lx = double.MinValue;
                        }

                        if (EndPoint.y > StartPoint.y)
                        {
                            ly = double.MaxValue;
                        }
                        else if (EndPoint.y < StartPoint.y)
                        {
                            ly = double.MinValue;
                        }

                        return new Rect2( new[] { StartPoint, new Vector2( lx, ly ) } );
                    default:
                        return new Rect2(new[] { StartPoint, EndPoint });
                }
            }
        }

        #endregion bounds

        #region Intersections

        /// <summary>
        /// Finds where this line's infinite extension meets the other's. For S + t*D to lie on the
        /// other line, its offset from line.StartPoint must have a zero dot product with n, the
        /// other line's normal, which gives t = n·(S - S') / -(n·D). For example, (0,0)-(2,2)
        /// against (0,2)-(2,0) gives t = 0.5, the point (1,1).
        /// </summary>
        internal Vector2 IntersectInfiniteLines( Line line )
        {
            // test if lines are colinear
            if (LengthEQ0 || line.LengthEQ0) return Vector2.NaN;
            var normal = line.Normal;
            normal = normal.Fix(8);
            var denominator = normal.Dot( Direction.Fix(8) );
            // A near-zero n·D means the lines are parallel, so there is no single crossing and NaN
            // is returned; the tolerance here is 1e-8.
            if (Math2.FuzzyEQ0(denominator, 1e-8)) return Vector2.NaN;
            normal = line.Normal;
            normal = normal.Fix(8);
            var t = normal.Dot( StartPoint - line.StartPoint ) / -denominator;
            // TtoPoint snaps results near an endpoint onto the exact endpoint.
            return TtoPoint( t );
        }

        /// <summary>
        /// compute the intersection between 2 infinite lines
        /// </summary>
        /// <param name="line"></param>
        internal (double, double) IntersectInfiniteLinesT( Line line )
        {
            // test if lines are colinear
            if (LengthEQ0 || line.LengthEQ0) return (double.NaN, double.NaN);
            // Same construction as IntersectInfiniteLines, but returns the parameter on each line;
            // e.g. the two diagonals above give (0.5, 0.5).
            var normal = line.Normal;
            normal = normal.Fix(8);
            var denominator = normal.Dot( Direction.Fix(8) );
            // Parallel or degenerate pairs give NaN for both values, and this tolerance is the
            // looser 1e-6.
            if (Math2.FuzzyEQ0(denominator, 1e-6)) return (double.NaN, double.NaN);
            normal = line.Normal;
            normal = normal.Fix(8);
            var t1 = normal.Dot( StartPoint - line.StartPoint ) / -denominator;
            normal = Normal;
            normal = normal.Fix(8);
            // The other line's parameter comes from this line's normal and reuses the shared
            // denominator.
            var t2 = normal.Dot( line.StartPoint - StartPoint ) / denominator;
            return (t1, t2);
        }


        /// <summary>
        /// check to see if the finite lines cross
        /// </summary>
        /// <param name="line"></param>
        internal Intersection IntersectLineRaw( Line line )
        {
            (var lt, var otherT) = IntersectInfiniteLinesT( line );

            // NaN means the lines are parallel or degenerate; otherwise the crossing is kept only
            // if RangeCheck accepts both parameters.
            if (double.IsNaN(lt)) return null;
            var iSect = new Intersection( INTERSECTION.CROSS, this, lt, line, otherT );

            if (!iSect.RangeCheck()) return null;
            return iSect;
        }


        /// <summary>
        /// compute the intersection with another line
        /// returns all intersections
        /// </summary>
        /// <param name="line"></param>
        protected IEnumerable<Intersection> IntersectLine( Line line )
        {
            // Lines shorter than 1e-8 give an empty result straight away, without going through
            // CheckEndPoints.
            if (Length.FuzzyEQ0(1e-8) || line.Length.FuzzyEQ0(1e-8)) return new List<Intersection>();
            List<Intersection> intersections = new List<Intersection>();
            Range lt;
            Range otherT;
            // Treated as collinear when both of this line's endpoints are within 1e-3 of the other
            // line. The overlap is then one Intersection that holds a t range on each line.
            if (StartPoint.DistanceToLine(line) <= 1e-3 && EndPoint.DistanceToLine(line) <= 1e-3)
            {
                // lines are colinear
                switch (line.LineType)
                {
                    // An infinite other line covers all of this line.
                    case LINETYPE.Infinite:
                        lt = (0.0, 1.0);
                        break;
                    // For a ray, the overlap runs from the ray's start to 1 if the ray points the
                    // same way as this line, and from 0 to the ray's start otherwise.
                    case LINETYPE.Ray:
                        lt = line.AngleTo( this ).FuzzyEQ0(1e-10)
                                 ? ( PointToT( line.StartPoint ), 1.0)
                                 : ( 0.0, PointToT( line.StartPoint ) );
                        break;
                    case LINETYPE.Line:
                    default:
                        // The other line's endpoints mapped to this line's t; Normalize is applied
                        // so that reversed lines give a consistent range.
                        lt = ( PointToT( line.StartPoint ), PointToT( line.EndPoint ) );
                        lt = lt.Normalize(); // not sure if this is needed
                        break;
                }

                // The same three cases, with the roles of the two lines swapped to get the other
                // line's range.
                switch (LineType)
                {
                    case LINETYPE.Infinite:
                        otherT = (0.0, 1.0);
                        break;
                    case LINETYPE.Ray:
                        otherT = AngleTo( line ).FuzzyEQ0(1e-10)
                                     ? ( line.PointToT( this.StartPoint ), 1.0)
                                     : ( 0.0, line.PointToT( this.StartPoint ) );
                        break;
                    case LINETYPE.Line:
                    default:
                        otherT = ( line.PointToT( StartPoint ), line.PointToT( EndPoint ) );
                        otherT = otherT.Normalize(); // not sure if this is needed
                        break;
                }

                // This constructor takes ranges and no INTERSECTION type, and the overlap is kept
                // only if RangeCheck passes.
                var iSect1 = new Intersection( this, lt, line, otherT );
                if (iSect1.RangeCheck()) intersections.Add( iSect1 );
            }
            else
            {
                // lines are not colinear
                var normal = line.Normal;
                normal = normal.Fix(8);
                var denominator1 = normal.Dot( Direction.Fix(8) );
                normal = Normal;
                normal = normal.Fix(8);
                var denominator2 = normal.Dot( line.Direction.Fix(8) );
                // Both denominators must be clear of zero at 1e-6, otherwise no crossing is
                // recorded.
                if (!denominator1.FuzzyEQ0(1e-6) && !denominator2.FuzzyEQ0(1e-6))
                {
                    normal = line.Normal;
                    normal = normal.Fix(8);
                    // t1 is on this line and t2 on the other, each solved against the opposite
                    // line's normal; both are rounded to 8 places before the range check.
                    var t1 = normal.Dot( StartPoint - line.StartPoint ) / -denominator1;
                    normal = Normal;
                    normal = normal.Fix(8);
                    var t2 = normal.Dot( line.StartPoint - StartPoint ) / -denominator2;
                    // note that two cross product values will be T values for the incoming lines
                    var iSect2 = new Intersection( INTERSECTION.CROSS, this, t1.Fix(8), line, t2.Fix(8) );
                    if (iSect2.RangeCheck()) intersections.Add( iSect2 );
                }
            }

            return CheckEndPoints(intersections, this, line);
        }


        protected IEnumerable<Intersection> IntersectCircularArc( EllipticalArc arc )
        {
            if (Length.FuzzyEQ0(1e-8) || arc.Radius.FuzzyEQ0(1e-8) || arc.Length.FuzzyEQ0(1e-8))return new List<Intersection>();
            // ***** note: This code only works for a LINETYPE.Line *****

            List<Intersection> intersections = new List<Intersection>();
            // Substituting S + t*D into |P - C|² = r² gives A*t² + B*t + C = 0, with A = |D|², B =
            // 2*D·(S - C) and C = |S - C|² - r².
            var fromCenter = (StartPoint - arc.Center).Fix(8);
            var direction = Direction;
            double A = direction.SquaredLength;
            double B = 2 * ( direction.Dot( fromCenter ) );
            var r = arc.Radius.Fix(9);
            double C = fromCenter.SquaredLength - ( r * r );
            var D = ( B * B - 4 * A * C ).Fix(6);

            // if D is zero then there is only 1 intersection between line and circle - the source is tangent
            // if D is less than zero then there is no intersection
            // otherwise there are 2 intersections

            if (D >= 0 && !A.FuzzyEQ0(1e-10))
            {
                if (D.FuzzyEQ0(1e-8))
                {
                    // The double root of a tangent line.
                    double t = -B / ( 2 * A );
                    var i = new Intersection( INTERSECTION.TANGENT, this, t, arc );
                    if (i.RangeCheck()) intersections.Add( i );
                }
                else
                {
                    // E.g. for (-2,0)-(2,0) and the unit circle at the origin: A = 16, B = -16 and
                    // C = 3, so D = 64. Its root 8 gives t = 0.75 at (1,0) and t = 0.25 at (-1,0).
                    var rootD = Math.Sqrt(D).Fix();

                    // first intersection
                    var t = ( -B + rootD ) / ( 2 * A );
                    Intersection i = new Intersection( INTERSECTION.CROSS, this, t, arc );
                    if (i.RangeCheck()) intersections.Add( i );

                    // second intersection
                    t = ( -B - rootD ) / ( 2 * A );
                    i = new Intersection( INTERSECTION.CROSS, this, t, arc );
                    if (i.RangeCheck()) intersections.Add( i );
                }
            }

            return CheckEndPoints(intersections, this, arc);
        }

        protected IEnumerable<Intersection> IntersectEllipticalArc( EllipticalArc arc )
        {
            if (Length.FuzzyEQ0(1e-8) || arc.XRadius.FuzzyEQ0(1e-8) || arc.YRadius.FuzzyEQ0(1e-8) || arc.Length.FuzzyEQ0(1e-8))return new List<Intersection>();
            // Circular arcs use the simpler quadratic above.
            if (arc.IsCircular) return IntersectCircularArc(arc);

            // ***** note: This code only works for a LINETYPE.Line *****

            // create a transform matrix from arc to normalized and normalize our line in that manner
            var nm = arc.NormalizingMatrix();
            // Works on a clone so that this line is not moved into the arc's frame.
            var thisLine = (Line) Clone();
            thisLine.Transform( nm );
            // Inverted only after the clone has been transformed; from here on, nm maps solutions
            // back to the original coordinates.
            nm.Invert(); // for de-transforming the results

            var a = arc.XRadius;
            var b = arc.YRadius;

            List<Intersection> intersections = new List<Intersection>();

            // special case for where the points are the same x value
            if (thisLine.EndPoint.x == thisLine.StartPoint.x)
            {
                // A vertical line has no slope, so y comes from x²/a² + y²/b² = 1. E.g. with a = 2
                // and b = 1, x = 0 gives y² = 1 and the points (0,±1) before mapping back.
                var x = thisLine.EndPoint.x;
                var y2 = ( ( 1 - ( x * x ) / ( a * a ) ) * ( b * b ) ).Fix(6);
                if (y2 >= 0)
                {
                    y2 = Math.Sqrt(y2);
                    var pt = new Vector2( x, y2 ).TransformPoint( nm );
                    // y = 0 means the two solutions coincide, so the line is recorded as a
                    // tangent.
                    if (y2.FuzzyEQ0(1e-8))
                    {
                        var i1 = new Intersection( INTERSECTION.TANGENT, pt, this, arc );
                        if (i1.RangeCheck()) intersections.Add( i1 );
                    }
                    else
                    {
                        var i1 = new Intersection( INTERSECTION.CROSS, pt, this, arc );
                        if (i1.RangeCheck()) intersections.Add( i1 );
                        pt = new Vector2( x, -y2 ).TransformPoint( nm );
                        i1 = new Intersection( INTERSECTION.CROSS, pt, this, arc );
                        if (i1.RangeCheck()) intersections.Add( i1 );
                    }
                }
            }
            else // general case
            {
                // calculate the y-intercept (b-value) and slope (m)
                var m = ( thisLine.EndPoint.y - thisLine.StartPoint.y ) / ( thisLine.EndPoint.x - thisLine.StartPoint.x );
                // bb is the y-intercept of y = m*x + bb; it is a different quantity from bb2,
                // which is b².
                var bb = thisLine.EndPoint.y - m * thisLine.EndPoint.x;

                // create single common denominators to simplify the calculation

                var aa = a * a;
                var bb2 = b * b;
                var bbSquared = bb * bb;
                var mm = m * m;
                var denom = bb2 + aa * mm;
                var linear = 2 * aa * bb * m;
                // Substituting y = m*x + bb into the ellipse gives denom*x² + linear*x + a²*bb² -
                // a²*b² = 0. D is the squared half-distance between its roots. E.g. with a = 2, b
                // = 1 and the line y = 0, D = 4, so x = ±2.
                var D = ( ( aa * bb2 - aa * bbSquared ) / denom + ( linear * linear ) / ( 4 * denom * denom ) ).Fix(6);

                // if D is zero then there is only 1 intersection between line and circle - the source is tangent
                // if D is less than zero then there is no intersection
                // otherwise there are 2 intersections

                if (D >= 0)
                {
                    // From here on, D holds the square root, so the tangent test below compares
                    // the half-distance to 1e-10.
                    D = Math.Sqrt(D);

                    // first intersection
                    var x = -linear / ( 2 * denom ) + D;
                    // The solution is built in the normalized frame and mapped back with nm; the
                    // Intersection takes a point rather than a t.
                    var pt = new Vector2( x, m * x + bb ).TransformPoint( nm );

                    if (D.FuzzyEQ0(1e-10))
                    {
                        var i = new Intersection( INTERSECTION.TANGENT, pt, this, arc );
                        if (i.RangeCheck()) intersections.Add( i );
                    }
                    else
                    {
                        var i = new Intersection( INTERSECTION.CROSS, pt, this, arc );
                        if (i.RangeCheck()) intersections.Add( i );

                        // second intersection
                        x = -linear / ( 2 * denom ) - D;
                        pt = new Vector2( x, m * x + bb ).TransformPoint( nm );

                        i = new Intersection( INTERSECTION.CROSS, pt, this, arc );
                        if (i.RangeCheck()) intersections.Add( i );
                    }
                }
            }

            return CheckEndPoints(intersections, this, arc);
        }

        #endregion Intersections

        #region overrides

        /// <summary>
        /// Chooses the routine by the runtime type of the other segment.
        /// </summary>
        public override IEnumerable<Intersection> Intersect( Segment seg )
        {
            switch (seg)
            {
                case Line l:
                    return IntersectLine( l );
                case EllipticalArc a:
                    return a.IsCircular
                               ? IntersectCircularArc(a)
                               : IntersectEllipticalArc(a);

                case Curve cu:
                    // just reverse the intersections and calls these for Curves
                    return cu.Intersect(this).Select(ix => ix.Swap());

                default:
                    // Any other segment type is rejected.
                    throw new ArgumentException("Unknown Class type for intersection");
            }
        }

        public override IEnumerable<PlotCursor> Plot( PlotDevice plotDev )
        {
            // Only the two stored points are passed, so rays and infinite lines are plotted as
            // their stored span.
            return StartPoint.Plot( plotDev, EndPoint );
        }

        #endregion overrides

        #region serializable interface

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override string DisplayName => "Line";

        public override Vector2 StartPoint
        {
            [DebuggerStepThrough]
            get => _StartPoint;
            // Every assignment is rounded and then goes through SetProperty with the property
            // name.
            set => SetProperty(ref _StartPoint, value.Fix(), "StartPoint");
        }

        public override Vector2 EndPoint
        {
            [DebuggerStepThrough]
            get => _EndPoint;
            set => SetProperty(ref _EndPoint, value.Fix(), "EndPoint");
        }

        /// <summary>
        /// A plain auto-property: changing it does not go through SetProperty, and no rounding is
        /// involved.
        /// </summary>
        [SerializableProperty]
        public LINETYPE LineType { get; set; }

        #endregion serializable interface

        #region static items

        /// <summary>
        /// One shared instance; in-place methods such as Reverse or Transform called on it would
        /// change it for every caller.
        /// </summary>
        public static Line UnitX = new Line( Vector2.Zero, Vector2.UnitX, LINETYPE.Line );

        #endregion static items

        #region private members

        /// <summary>
        /// Backing field; Fix and Reverse write it directly, while everything else goes through the
        /// StartPoint setter.
        /// </summary>
        [SerializableProperty]
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Vector2 _StartPoint;

        [SerializableProperty]
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private Vector2 _EndPoint;

        #endregion private members

        #region public members

        public override Segment Clone()
        {
            // Uses the property initializers, so the points pass through the setters again;
            // CopySettings is applied, as for the other derived results.
            return CopySettings( new Line {StartPoint = StartPoint, EndPoint = EndPoint, LineType = LineType} );
        }

        #endregion public members
    }
}
