using System;
using System.Collections.Generic;
using System.Linq;


namespace QuavaFen {
  /// <summary>
  /// Elliptical or circular arc stored as center, end points, radii, rotation and direction. A
  /// start equal to the end within EpsilonEndPoint means a full ellipse.
  /// </summary>
  public class EllipticalArc : Segment {

    [SerializableProperty]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    Vector2 _Center;
    [SerializableProperty]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    Vector2 _StartPoint;
    [SerializableProperty]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    Vector2 _EndPoint;
    [SerializableProperty]
    protected DIR _Direction;
    [SerializableProperty]

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    double _Rotation; // degrees from Xaxis
    [SerializableProperty]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    double _XRadius;
    [SerializableProperty]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    double _YRadius;

    #region this[set/get]
    public Vector2 Center {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _Center; }
      set {
        // Moving the center goes through Translate, so the end points move with it and the shape
        // is kept.
        SetProperty(ref _Center, value.Fix(), "Center", () => {
          Translate(value.Fix() - Center);
        }, true);
      }
    }

    public override Vector2 StartPoint {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _StartPoint; }
      set {
        Vector2 newStartPoint = value.Fix();
        if (StartPoint == newStartPoint) return;

        // A full ellipse or a zero chord cannot be refit from end points, so the point is only
        // stored and the center and radii stay as they were.
        if (IsFull
          || newStartPoint.FuzzyEQ(EndPoint, 1e-05)) {
          _StartPoint = newStartPoint;
          OnChange("StartPoint");
          return;
        }

        // The refit keeps the radii, rotation, large-arc choice (|sweep| > 180) and direction.
        // EndpointParams may enlarge the radii when the new chord is too long for them. The
        // returned angles are not needed.
        var (xRadius, yRadius,
          center,
          startAngle,
          sweepAngle) = EndpointParams(newStartPoint, EndPoint, XRadius, YRadius, Rotation,
            Math.Abs(SweepAngle) > 180,
            Direction == DIR.CW);

        _StartPoint = newStartPoint;
        _Center = center.Fix();
        _XRadius = xRadius.Fix();
        _YRadius = yRadius.Fix();

        // Snaps to the exact end point so IsFull compares equal values.
        if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;

        OnChange("StartPoint");
      }
    }

    public override Vector2 EndPoint {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _EndPoint; }
      set {
        var newEndPoint = value.Fix();
        if (EndPoint == newEndPoint) return;


        // Same rule as StartPoint: there is no refit for a full ellipse or a zero chord.
        if (IsFull
          || newEndPoint.FuzzyEQ(StartPoint, 1e-05)) {
          _EndPoint = newEndPoint;
          OnChange("EndPoint");
          return;
        }

        var (xRadius, yRadius,
          center,
          startAngle,
          sweepAngle) = EndpointParams(StartPoint, newEndPoint, XRadius, YRadius, Rotation,
            Math.Abs(SweepAngle) > 180,
            Direction == DIR.CW);

        _EndPoint = newEndPoint;
        _Center = center.Fix();
        _XRadius = xRadius.Fix();
        _YRadius = yRadius.Fix();

        if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _StartPoint = _EndPoint;
        OnChange("EndPoint");
      }
    }

    public DIR Direction {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _Direction; }
      set { SetProperty(ref _Direction, value); }
    }

    [System.ComponentModel.TypeConverter(typeof(FormattingConverter))]
    [Formatting(Precision.ANGLE)]
    /// <summary>
    /// Degrees from X axis
    /// </summary>
    public double Rotation {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _Rotation; }
      set {
        // Rotation changes nothing on a full circle, so it is ignored.
        if (IsCircle) return;
        // C# % keeps the sign, so −30 stays −30 and 400 becomes 40.
        double newVal = (value % 360.0).Fix(PLACES.ANGLE);
        if (_Rotation == newVal) return;

        // The stored rotation is not set directly. The arc is rotated about its center and
        // Transform derives the new value, which lands in [0, 180), or at 0 when the transformed
        // axes line up with X and Y.
        Matrix2 m = Matrix2.RotateAtMatrix(newVal - _Rotation, Center);
        Transform(m);
      }
    }

    [System.ComponentModel.TypeConverter(typeof(FormattingConverter))]
    [Formatting(Precision.ANGLE)]
    public double XRadius {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _XRadius; }
      set { SetRadii(value, YRadius); }
    }
    [System.ComponentModel.TypeConverter(typeof(FormattingConverter))]
    [Formatting(Precision.ANGLE)]
    public double YRadius {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _YRadius; }
      set { SetRadii(XRadius, value); }
    }
    public double Radius {
      get { return (XRadius + YRadius) / 2; }
      set { SetRadii(value, value); }
    }
    void SetRadii(double newXRadius, double newYRadius) {
      bool wasFull = IsFull;
      // Radii are clamped to at least 0.01, and the change is dropped when both already match
      // within 1e-10.
      newXRadius = Math.Max(0.01, newXRadius.Fix());
      newYRadius = Math.Max(0.01, newYRadius.Fix());
      if (_XRadius.FuzzyEQ(newXRadius, 1e-10) && _YRadius.FuzzyEQ(newYRadius, 1e-10))
        return;
      double ratio = newYRadius / newXRadius;
      if (ratio < 1.0) ratio = 1 / ratio;
      // A ratio above 100 either way is refused silently. For example, radii 0.01 and 2 (ratio
      // 200) leave the arc unchanged.
      if (ratio > 100.0) return; // avoid huge ellipses that cause problems

      // A full ellipse has no chord to refit. Radii are stored first so AbsAngleToU and UtoPoint
      // use the new shape, and the start keeps its polar angle from the unchanged center.
      if (wasFull) {
        _XRadius = newXRadius;
        _YRadius = newYRadius;

        var startUAng = AbsAngleToU(StartAngle);
        _StartPoint = _EndPoint = UtoPoint(startUAng);
        Fix();
        OnChange("Radius");
        return;
      }

      // For a partial arc the end points stay fixed and the center moves. Radii too small for the
      // chord come back enlarged, so the stored radii can exceed the requested ones.
      var (xRadius, yRadius,
        center,
        startAngle,
        sweepAngle) = EndpointParams(StartPoint, EndPoint, newXRadius, newYRadius, Rotation,
        Math.Abs(SweepAngle) > 180,
        Direction == DIR.CW);

      _Center = center.Fix();
      _XRadius = xRadius.Fix();
      _YRadius = yRadius.Fix();

      Fix();
      OnChange("Radius");
    }
    public bool IsFull {
      [System.Diagnostics.DebuggerStepThrough]
      get { return StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint); }
    }
    public override bool IsLoop { get { return IsFull; } }

    #endregion this[set/get]

    /// <summary>
    /// Fields are copied directly, bypassing the setters, so no refit, rounding or change
    /// notification happens.
    /// </summary>
    public override Segment Clone() {
      return CopySettings(new EllipticalArc() {
        _Center = Center,
        _StartPoint = StartPoint,
        _EndPoint = EndPoint,
        _Direction = Direction,
        _Rotation = Rotation,
        _XRadius = XRadius,
        _YRadius = YRadius
      });
    }

    #region Constructors

    /// <summary>
    /// Defaults to the upper half of the unit circle, from (1,0) to (−1,0) counterclockwise.
    /// </summary>
    public EllipticalArc() {
      _Center = Vector2.Zero;
      _StartPoint = Vector2.UnitX;
      _EndPoint = -Vector2.UnitX;
      _Direction = DIR.CCW;
      _XRadius = _YRadius = 1;
    }

    /// <summary>
    /// Full general purpose arc constructor. All angles are in degrees
    /// </summary>
    /// <param name="center">center of the ellipse</param>
    /// <param name="xRadius">radius of the x axis</param>
    /// <param name="yRadius">radius of the y axis</param>
    /// <param name="startPoint">arc start point</param>
    /// <param name="endPoint">arc end point</param>
    /// <param name="rotation">the rotation of the ellipse along it's major axis</param>
    /// <param name="direction">the direction of the arc: CCW or CW</param>
    public EllipticalArc(Vector2 center, double xRadius, double yRadius,
      Vector2 startPoint, Vector2 endPoint,
      // ReSharper disable RedundantArgumentName
      double rotation = 0,
      DIR direction = DIR.CCW) {
      // ReSharper restore RedundantArgumentName
      _Center = center;
      // Points are taken as given and are not projected onto the ellipse; only rounding is
      // applied.
      _XRadius = xRadius;
      _YRadius = yRadius;
      _Rotation = rotation;
      _Direction = direction;
      _StartPoint = startPoint;
      _EndPoint = endPoint;
      Fix();

      if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;
    }
    /// <summary>
    /// Angles in degrees from the X axis.
    /// </summary>
    /// <param name="center">center of the ellipse</param>
    /// <param name="xRadius">radius of the x axis</param>
    /// <param name="yRadius">radius of the y axis</param>
    /// <param name="startAngle">arc start angle</param>
    /// <param name="endAngle">arc end angle</param>
    /// <param name="rotation">the rotation of the ellipse along it's major axis. Best if in the range of 0 to 90. When set to 0 the major axis is along Y</param>
    /// <param name="direction">the direction of the arc: CCW or CW</param>
    [System.Diagnostics.Contracts.Pure]
    public EllipticalArc(Vector2 center, double xRadius, double yRadius,
      double startAngle, double endAngle,
      // ReSharper disable RedundantArgumentName
      double rotation = 0,
      DIR direction = DIR.CCW,
      bool uAngles = false) {
      // ReSharper restore RedundantArgumentName
      startAngle = startAngle.LimitCircular(uAngles ? Math2.TAU : 360.0);
      endAngle = endAngle.LimitCircular(uAngles ? Math2.TAU : 360.0);

      #region Explanation of Constructor
      /****************
        *        someone had the bright idea that all ellipses should be rotated at
        * 0 degrees the major axis should run down the Y axis which has no reason to have.
        * If all ellipses had 0 as the rotation the major axis would be the x-axis as they should.
        * 
        * So I have a U parameter.  The ellipse is computed straight up and down with the
        * major axis on the y axis. 
        * Angle Parameters:             U
        *   0 = 90                      0   0      0   
        *   90 = 0                      90  90     1
        *   180 = -90 or 270            180 180    2     
        *   270 = -180 or 180           270 270    3
        *      0                        360 360    4
        *      
        */
      #endregion
      _Center = center;
      _XRadius = xRadius;
      _YRadius = yRadius;
      _Rotation = rotation;
      _Direction = direction;
      // With uAngles the values are U parameters in radians, wrapped by τ, and go straight to
      // UtoPoint. Otherwise they are polar angles in degrees, converted so the points land on the
      // ellipse at those angles.
      double u = uAngles ? startAngle : AbsAngleToU(startAngle);
      _StartPoint = UtoPoint(u);
      u = uAngles ? endAngle : AbsAngleToU(endAngle);
      _EndPoint = UtoPoint(u);


      // Equal start and end angles, such as 0 and 360, collapse to one point here, which makes the
      // arc full.
      if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;

      Fix();
    }
    /// <summary>
    /// An Ellipse
    /// </summary>
    /// <param name="center">center of the ellipse</param>
    /// <param name="xRadius">radius of the x axis</param>
    /// <param name="yRadius">radius of the y axis</param>
    /// <param name="direction">the direction of the arc: CCW or CW</param>
    /// <param name="rotation">the rotation of the ellipse along it's major axis. Best if in the range of 0 to 90. When set to 0 the major axis is along Y</param>
    public EllipticalArc(Vector2 center, double xRadius, double yRadius,
      DIR direction = DIR.CCW,
      double rotation = 0)
      : this(center, xRadius, yRadius, 0.0, 360, rotation, direction) { }
    /// <summary>
    /// Circular Arc
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public EllipticalArc(Vector2 center, Vector2 startPoint, Vector2 endPoint, DIR direction) {
      _Center = center;
      _StartPoint = startPoint;
      _EndPoint = endPoint;
      // Snapping happens before the center solve. Radii are still zero at this point, so
      // IsCircular holds and a full circle keeps the given center in circAdjustedCenter.
      if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;

      _Direction = direction;
      // The given center is replaced by one equidistant from both points, so the radius taken from
      // the start also fits the end.
      this._Center = circAdjustedCenter();
      _XRadius = _YRadius = (StartPoint - Center).Length;
      Fix();
    }
    /// <summary>
    /// Circular Arc
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public EllipticalArc(Vector2 center, double radius, double startAngle, double endAngle, DIR direction = DIR.CCW) {

      _Center = center;
      _XRadius = _YRadius = radius;
      _StartPoint = (Vector2.FromAngle(startAngle) * radius) + center;
      _EndPoint = (Vector2.FromAngle(endAngle) * radius) + center;
      if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;

      _Direction = direction;

      // move the center of the cirlce to keep circle the same but make solvable
      // ie approximately fix the center
      this._Center = circAdjustedCenter();
      Fix();
    }
    /// <summary>
    /// Circular Arc
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public EllipticalArc(Vector2 center, double radius, DIR direction = DIR.CCW)
      : this(center, radius, 0.0, 360, direction) { }

    public EllipticalArc(Vector2 startPoint, Vector2 endPoint, double sweepAngle) {
      // ±360 is kept as a full turn rather than reduced to 0. Other values keep their sign, so
      // −450 becomes −90.
      sweepAngle = (Math.Abs(sweepAngle) == 360.0 ? 360.0 : sweepAngle % 360.0).Fix(PLACES.ANGLE);
      if (sweepAngle.FuzzyEQ(360, EpsilonEndPoint)) {
        // A full turn through one point gives a unit circle centered one unit to its left. Through
        // two distinct points, they are taken as opposite ends of a diameter.
        if (startPoint.FuzzyEQ(endPoint, 1E-10)) {
          _EndPoint = _StartPoint = (startPoint + endPoint) / 2;
          _Center = _StartPoint - Vector2.UnitX;
          _Direction = DIR.CCW;
        } else {
          _StartPoint = startPoint;
          _EndPoint = endPoint;
          _Center = (_StartPoint + _EndPoint) / 2;
          _Direction = DIR.CW;
        }
        _XRadius = _YRadius = (StartPoint - Center).Length;
        Fix();
        return;
      }
      _StartPoint = startPoint;
      _EndPoint = endPoint;
      if (StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint)) _EndPoint = _StartPoint;

      // A zero sweep would divide by tan(0), so it is replaced by a slight clockwise bend.
      if (Math2.FuzzyEQ0(sweepAngle, EpsilonEndPoint)) sweepAngle = -0.01;

      Line chord = new Line(StartPoint, EndPoint, LINETYPE.Line);
      this._Center = chord.MidPoint;
      Vector2 n = chord.Normal;
      Vector2 nNorm = n.Normalize;
      // The distance from chord midpoint to center is (chord/2)/tan(sweep/2). For example, chord 2
      // with sweep 90 gives 1 and a radius of √2. Past 180 the tangent turns negative and the
      // center crosses to the other side of the chord.
      double centerDist = chord.Length / 2 / Math2.TanD(sweepAngle / 2);
      nNorm *= centerDist;
      // Negative sweeps run clockwise.
      _Direction = sweepAngle < 0 ? DIR.CW : DIR.CCW;
      _Center = (_Center - nNorm).Fix();
      _XRadius = _YRadius = (StartPoint - Center).Length;
      Fix();
    }
    /// <summary>
    /// return normal point from the cpoint to the chord
    /// used to get the center for a circular arc constructor
    /// </summary>
    protected Vector2 circAdjustedCenter() {
      // A full circle keeps its center. Otherwise the radius is the mean distance from the current
      // center to both end points, and the center moves onto the chord's perpendicular bisector,
      // on the side where the current center lies. A chord of 6 with mean radius 5 puts it 4 from
      // the midpoint; a radius no larger than half the chord puts it at the midpoint.
      if (IsCircle) return this.Center;
      // put the point normal to the chord same distance as the usual center 
      var chord = new Line(StartPoint, EndPoint, LINETYPE.Line);
      Vector2 chordPoint = chord.MidPoint;
      Vector2 normalVector = chord.Normal.Normalize;
      if (Center.ClassifyLR(chord, 0.00025) == CLASSIFYLR.LEFT) {
        normalVector = -normalVector;
      }
      double chordToCenterDist = chord.Length / 2;
      double currRadius = (Center - StartPoint).Length + (Center - EndPoint).Length;
      currRadius /= 2;
      if (Math2.FuzzyLE(currRadius, chordToCenterDist, 1E-10)) {
        return chordPoint;
      }
      double newDist = Math.Sqrt(currRadius * currRadius - chordToCenterDist * chordToCenterDist);
      return chordPoint + normalVector * newDist;
    }
    /// <summary>
    /// Ellipse from a Rectangle
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public EllipticalArc(Rect2 rect) : this(rect.Center, rect.Width / 2, rect.Height / 2, DIR.CCW, 0) { }

    #endregion Constructors

    #region Factory Functions
    /// <summary>
    /// Return a circle defined by the three points 
    /// </summary>
    public static EllipticalArc Create3PointCircle(Vector2 v1, Vector2 v2, Vector2 v3) {
      // Circumcenter of the three points; the radius is measured to v1.
      var A = v2 - v1;
      var B = v3 - v1;
      var C = v3 - v2;
      Vector2 Pp2 = v2 + v1;
      Vector2 Pp3 = v3 + v1;
      double md = 2 * (A.Cross(C));
      Vector2 CC;
      double rad;
      // Only exactly collinear points reach this branch, giving a zero circle at the origin.
      // Nearly collinear points give a very large radius.
      if (md == 0) {
        CC = Vector2.Zero;
        rad = 0;
      } else {
        double al = A.Dot(Pp2);
        double bl = B.Dot(Pp3);
        CC = new Vector2((B.y * al - A.y * bl) / md, (A.x * bl - B.x * al) / md);
        rad = (v1 - CC).Length;
      }
      // Equal start and end angles make the result a full circle.
      return new EllipticalArc(CC, rad, (0.0), (0.0), DIR.CCW);
    }
    #endregion Factory Functions

    #region Utility Functions
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsNaN => StartPoint.IsNaN || EndPoint.IsNaN || Center.IsNaN || double.IsNaN(XRadius) || double.IsNaN(YRadius);

    public override string ToString() {
      if (!IsCircular)
        return $"Arc ({StartPoint})-({EndPoint}) C:({Center}) Radii:({XRadius.Str(4)}, {YRadius.Str(4)}) Rot: {Rotation.Str(4)} {Direction}";
      return $"Arc ({StartPoint})-({EndPoint}) C:({Center}) Radius:{XRadius.Str(4)} {Direction}";
    }
    /// <summary>
    /// Rounds every stored value, Rotation included, to the same number of places.
    /// </summary>
    public override void Fix(int places = Math2.PLACES) {
      _StartPoint = _StartPoint.Fix(places);
      _EndPoint = _EndPoint.Fix(places);
      _Center = _Center.Fix(places);
      _XRadius = _XRadius.Fix(places);
      _YRadius = _YRadius.Fix(places);
      _Rotation = _Rotation.Fix(places);
    }
    /// <summary>
    /// A matrix that translates an ellipse to the origin and then rotates it so
    /// the major and minor axis run along the Y and X axis.
    /// </summary>
    /// <returns></returns>
    public Matrix2 NormalizingMatrix() {
      var mat = new Matrix2();

      // Translation comes first so the rotation turns about the origin, which is the old center.
      mat.Translate(-Center);
      mat.Rotate(-Rotation);
      return mat;
    }
    /// <summary>
    /// Starting angle in degrees from positive X axis going positive in the direction of arc.
    /// </summary>
    public double StartAngle {
      // Polar angle of the start from the center, in degrees. For an ellipse this is not the U
      // parameter.
      get => (StartPoint - Center).PolarAngle.Fix(PLACES.ANGLE);
      // Moves only the start point, to the ellipse point at that polar angle. Center, radii and
      // end stay unchanged.
      set {
        double val = value.Fix(PLACES.ANGLE);
        if (StartAngle == val) return;
        double u = AbsAngleToU(val);
        _StartPoint = UtoPoint(u);
        OnChange();
      }
    }
    public double EndAngle {
      get {
        // A full arc reports its start angle as the end angle.
        if (IsFull) return StartAngle;
        var angle = (EndPoint - Center).PolarAngle;
        return Math2.Fix(angle, PLACES.ANGLE);
      }
      set {
        double val = value.Fix(PLACES.ANGLE);
        if (EndAngle == val) return;

        double u = AbsAngleToU(val);
        _EndPoint = UtoPoint(u);
        OnChange();
      }
    }
    public double SweepAngle {
      get {
        double ret = Math2.SweepAngle(StartAngle, EndAngle, Direction == DIR.CCW);
        return ret.Fix(PLACES.ANGLE);
      }
    }

    public override IEnumerable<Double> DerivativePointsT() {
      var ptsUs = new List<double>();
      // These are the extremes of x and y on the rotated ellipse. dx/du = 0 gives tan u =
      // −(Y/X)·tan(rot), and dy/du = 0 gives tan u = (Y/X)·cot(rot), each with a second solution π
      // later. At rotation 0 the cotangent is infinite and Atan gives ±π/2, so the y extremes
      // still come out.
      double u = Math.Atan(-YRadius / XRadius * Math2.TanD(Rotation));
      ptsUs.Add(u);
      ptsUs.Add(u + Math.PI);

      u = Math.Atan(YRadius / XRadius * (1 / Math2.TanD(Rotation)));
      ptsUs.Add(u);
      ptsUs.Add(u + Math.PI);
      // Only extremes inside the arc are kept; Bounds adds the end points itself.
      return ptsUs.Select(uu => UtoT(uu)).Where(t => TinRange(t) && !TisStart(t) && !TisEnd(t)).Distinct();
    }
    public override Rect2 Bounds {
      get {
        var rect = new Rect2(DerivativePointsT().Select(t => TtoPoint(t)));
        rect.Enclose(StartPoint);
        rect.Enclose(EndPoint);
        return rect;
      }
    }

    public bool IsCircular {
      get => Math2.FuzzyEQ(XRadius, YRadius);
    }
    /// <summary>
    /// returns true if Circular and IsFull
    /// </summary>
    public bool IsCircle => IsCircular && IsFull;
    /// <summary>
    /// returns true if not circular and IsFull
    /// </summary>
    public bool IsEllipse => !IsCircular && IsFull;
    public void MakeCircular() {
      SetRadii(Radius, Radius);
    }

    /// <summary>
    /// Convert angle (in degrees) from the startpoint to the T value (0 to 1).
    /// </summary>
    public double AngleToT(double angle) {
      // The angle is measured from the start along the arc direction, then made relative to the
      // ellipse axes.
      double relAngle = Direction == DIR.CCW ? StartAngle + angle : StartAngle - angle;
      relAngle -= Rotation;
      double u = RelAngleToU(relAngle);
      return UtoT(u);
    }
    /// <summary>
    /// Convert angle which is considered rooted on the center.  
    /// Angle must be relative to the ellipse before applying Rotation. ie angle 0 on the uncorrected ellipse is rotated to the rotation of the uncorrered ellipse.
    /// </summary>
    /// <param name="angle"></param>
    /// <returns></returns>
    double RelAngleToU(double angle) {
      // A point (X cos u, Y sin u) has polar angle θ with tan θ = (Y/X)·tan u, so u =
      // atan((X/Y)·tan θ). 90 and 270 are returned directly because the tangent is infinite there.
      angle = angle.LimitCircular(360);

      #region Explanation of Constructor
      /****************
        *        someone had the bright idea that all ellipses should be rotated at
        * 0 degrees the major axis should run down the Y axis which has no reason to have.
        * If all ellipses had 0 as the rotation the major axis would be the x-axis as they should.
        * 
        * So I have a U parameter.  The ellipse is computed straight up and down with the
        * major axis on the y axis. 
        * Angle Parameters:             U
        *   0  degrees =  90            0   0      0   
        *   90 degrees =  0             90  90     1
        *   180 degrees = -90 or 270    180 180    2     
        *   270 degrees = -180 or 180   270 270    3
        *   0  degrees  =  0            360 360    4
        *      
        */
      #endregion Explanation of Constructor
      if (angle == 90) return Math.PI / 2;
      if (angle == 270) return Math.PI * 3 / 2;
      var u = Math.Atan(XRadius / YRadius * Math2.TanD(angle));
      // Atan only covers (−90°, 90°), so the quadrant is restored here. On a circle, 135° gives
      // atan(−1) + π = 3π/4.
      if (angle > 90 && angle < 270) return u + Math.PI;
      if (angle > 270 && angle < 360) return u + Math2.TAU;
      return u.LimitCircular(Math2.TAU);
    }
    /// <summary>
    /// Convert absolute angle to U.  angle used in computations for actual arc drawing when there is a Rotation.
    /// </summary>
    double AbsAngleToU(double angle) {
      return RelAngleToU(angle - Rotation);
    }
    /// <summary>
    /// Convert angle to relative angle. 
    /// Relative angle is relative to start angle and then rotated to Rotation.
    /// For circular arc abs and rel angles are the same.
    /// angle needs to be an actual angle on the arc ex 225 is not valid for some arcs.
    /// </summary>
    public double AbsAngleToRelAngle(double absAngle) {
      if (Direction == DIR.CCW) {
        return (absAngle.Fix() - StartAngle).LimitCircularAngle();
      }
      return -(-SweepAngle - absAngle.Fix() + EndAngle).LimitCircularAngle();
    }
    /// <summary>
    /// Rotated parametric ellipse: XRadius lies along the axis at Rotation degrees from X, and
    /// YRadius lies perpendicular to it. The result is rounded.
    /// </summary>
    public Vector2 UtoPoint(double u) => (
       new Vector2(
         XRadius * Math2.CosD(Rotation) * Math.Cos(u) - YRadius * Math2.SinD(Rotation) * Math.Sin(u),
         XRadius * Math2.SinD(Rotation) * Math.Cos(u) + YRadius * Math2.CosD(Rotation) * Math.Sin(u))
       + Center)
         .Fix();

    public double TtoU(double t) {
      double a0 = AbsAngleToU(StartAngle);
      double a1 = IsFull ? a0 : AbsAngleToU(EndAngle);
      // For non-circular arcs, t is linear in U, not in arc length or polar angle.
      return Math2.LerpCircular(t, a0, a1, Direction == DIR.CCW, Math2.TAU);
    }
    double UtoT(double u) {
      // u is an angle relative to the stored center of the Ellipse
      double a0 = AbsAngleToU(StartAngle);
      double a1 = IsFull ? a0 : AbsAngleToU(EndAngle);
      // t is the offset along the direction divided by the U sweep. Points in the gap after the
      // end get t > 1 when nearer the end and t < 0 when nearer the start. With a sweep of π/2 the
      // split falls at 5π/4, so an offset of π gives 2 and 3π/2 gives −1.
      double sweepu = Math.Abs(Math2.CircularRange(a0, a1, Math2.TAU, Direction == DIR.CCW));
      double uangle = u - a0;
      if (Direction == DIR.CW) uangle = -uangle;
      if (uangle < 0) uangle += Math2.TAU;

      double half = sweepu + (Math2.TAU - sweepu) / 2;
      double t; // this isn't fuzzied so may be slithtly out of range of 0 to 1
      if (uangle <= half) t = uangle / sweepu;
      else t = (uangle - Math2.TAU) / sweepu;
      return t.Fix();
    }
    public override Vector2 TtoPoint(double t) {
      // Exact ends return the stored points, so neighbours that share them stay identical.
      if (t == 0) return StartPoint;
      if (t == 1) return EndPoint;
      Vector2 pt;
      if (IsCircular) {
        // Circular arcs interpolate the angle, which is proportional to length.
        double angle = (t * SweepAngle + StartAngle).Fix();
        pt = (Center + Radius * Vector2.FromAngle(angle)).Fix();
      } else {
        var u = TtoU(t);
        pt = UtoPoint(u);
      }

      // Results that round near the ends are snapped back to the stored points.
      if (pt.FuzzyEQ(StartPoint, EpsilonEndPoint)) return StartPoint;
      if (pt.FuzzyEQ(EndPoint, EpsilonEndPoint)) return EndPoint;
      return pt;
    }
    public override double PointToT(Vector2 pt) {
      if (pt.FuzzyEQ(StartPoint, EpsilonEndPoint)) return 0;
      if (pt.FuzzyEQ(EndPoint, EpsilonEndPoint)) return 1;
      // Uses the same near/far split of the gap as UtoT, but in degrees.
      if (IsCircular) {
        double ptAngle = (pt - Center).PolarAngle;
        double angle = Math.Abs(AbsAngleToRelAngle(ptAngle));
        double sweep = Math.Abs(SweepAngle);
        // works with negative angles.  Sign positions the point left or right
        double half = sweep + (360 - sweep) / 2;
        var t = angle <= half ? angle / sweep : (angle - 360) / sweep;
        return t.Fix();
      }
      // For an ellipse this finds the curve point at the same polar angle from the center, which
      // is not always the nearest one.
      double ptU = (pt - Center).PolarAngle;
      ptU = AbsAngleToU(ptU);
      return UtoT(ptU);
    }
    public override Vector2 NormalAtT(double t) {
      if (IsCircular) {
        var pt = TtoPoint(t);
        // Radial with length Radius: outward for CCW and inward for CW.
        return (Direction == DIR.CW ? Center - pt : pt - Center).Fix();
      }
      return TangentAtT(t).Normal;
    }
    public override Vector2 TangentAtT(double t) {
      // parametric so Tangent2 // \mathbf{T}\left( U \right) = \left[ \begin{array}{l}-{X_{\mathrm{rotation}}} {X_{\mathrm{max}}} \sin\left( U \right) \cos\left( \mathit{Rot} \right) - {Y_{\mathrm{max}}} \sin\left( U \right) \sin\left( \mathit{Rot} \right)\\-{X_{\mathrm{maxzz}}} {X_{\mathrm{rotation}}} \sin\left( U \right) \sin\left( \mathit{Rot} \right) + {Y_{\mathrm{max}}} \cos\left( U \right) \cos\left( \mathit{Rot} \right)\end{array} \right] 

      // could use point slope but what about when it is vertical or horizontal
      if (IsCircular) {
        Vector2 norm = NormalAtT(t);
        norm = norm.Normal;
        return -norm.Fix();
      } else {
        double u = TtoU(t);

        // Derivative of UtoPoint with respect to u, not normalized, and negated for clockwise
        // travel.
        Vector2 pt = new Vector2(
         -XRadius * Math2.CosD(Rotation) * Math.Sin(u) - YRadius * Math2.SinD(Rotation) * Math.Cos(u),
         -XRadius * Math2.SinD(Rotation) * Math.Sin(u) + YRadius * Math2.CosD(Rotation) * Math.Cos(u));
        Vector2 tan = pt.Fix();
        if (Direction != DIR.CCW) return -tan;
        return tan;
      }
    }
    public override Vector2 StartTrendPoint {
      // About 0.002 units along the arc; for ellipses t is not proportional to length, so this is
      // approximate. A zero length gives an infinite quotient, which clamps to the opposite end.
      get { return TtoPoint(Math.Min(1, 0.002 / Length)); }
    }
    public override Vector2 EndTrendPoint {
      get { return TtoPoint(Math.Max(0, 1 - 0.002 / Length)); }
    }

    /// <summary>
    /// The length of the full arc.  Compute t value for partial. 
    /// </summary>
    public override double Length {
      get {
        if (IsCircular) {
          // For example, a sweep of 90 with radius 2 gives π.
          return (Math.Abs(SweepAngle.DegToRad()) * Radius).Fix();
        }
        return SubLength(0, 1);
      }
    }
    public override bool LengthEQ0 {
      get => StartPoint.FuzzyEQ(EndPoint, EpsilonEndPoint) && 0.0.FuzzyEQ(Length);
    }
    /// <summary>
    /// Length along the curve from t0 to t1.
    /// </summary>
    protected double SubLength(double t1, double t2) {
      // The full ellipse perimeter is 4·a·E(e²), with a the larger radius. A unit circle gives
      // 4·1·π/2 = 2π.
      if (IsFull && Math2.FuzzyEQ0(t1) && Math2.FuzzyEQ1(t2)) {
        // full ellipse
        var para = Math.Max(XRadius, YRadius);
        var perp = Math.Min(XRadius, YRadius);
        var ecc2 = 1 - Math.Pow(perp / para, 2); // eccentricity squared
        return (4 * para * EllipticFunctions.CompleteEllipticIntegralSecondKind(ecc2)).Fix();
      }

      double xRad = XRadius;
      double yRad = YRadius;
      double u1 = TtoU(t1);
      double u2 = TtoU(t2);
      // Axes are swapped so xRad is the major radius and e² stays below 1. U is shifted by π/2 so
      // it is still measured from that axis.
      if (XRadius < YRadius) {
        Math2.Swap(ref xRad, ref yRad);
        u1 = (u1 - (Math.PI / 2)).LimitCircular(Math2.TAU);
        u2 = (u2 - (Math.PI / 2)).LimitCircular(Math2.TAU);
      }
      // Clockwise arcs are measured backwards, so U always increases from u1 to u2.
      if (Direction == DIR.CW) (u1, u2) = (u2, u1);
      // compute u1 and u2 in along the arcs from 0  - increaes direction

      var ecc = 1 - Math.Pow(yRad / xRad, 2); // eccentricity squared
      var part = xRad * EllipticFunctions.CompleteEllipticIntegralSecondKind(ecc); // a quarter of the ellipse
      var d1 = ArcLen(u1, xRad, ecc, part);
      var d2 = ArcLen(u2, xRad, ecc, part);

      // A span crossing U = 0 wraps, so the full perimeter 4·part is added back.
      if (u2 >= u1) {
        return (d2 - d1).Fix();
      }
      return (4 * part - d1 + d2).Fix();
    }
    /// <summary>
    /// Length from U = 0 to u on an ellipse with major radius a. Whole quarters count c each, plus
    /// the remainder. E(φ) measures from a minor-axis end, so even quarters, which start on the
    /// major axis, count back from the quarter's end, and odd quarters count forward. A u exactly
    /// on a quarter boundary needs no integral.
    /// </summary>
    static double ArcLen(double u, double a, double ksquared, double c) {
      // find number of quarter sections
      double uq = u / (Math.PI / 2);
      int nq = (int)Math.Floor(uq);
      double d = nq * c;
      if (uq.FuzzyEQ(nq, EpsilonEndPoint)) return d;
      u -= nq * Math.PI / 2;
      double extra;
      if (nq % 2 == 0) {
        extra = c - a * EllipticFunctions.IncompleteEllipticIntegralSecondKind(Math.PI / 2 - u, ksquared);
      } else {
        extra = a * EllipticFunctions.IncompleteEllipticIntegralSecondKind(u, ksquared);
      }
      return d + extra;
    }

    /// <summary>
    /// chordheight is the distance between the chord midpoint and the curve
    /// </summary>
    /// <returns></returns>
    public double ChordHeight() => DistanceToPoint(Chord.MidPoint);
    public override double DistanceToPoint(Vector2 pt) => (pt - NearestPointToPoint(pt)).Length.Fix();
    public override Vector2 NearestPointToPoint(Vector2 pt) {
      // Off the arc, this falls back to the nearer end point, with ties going to the start.
      if (IsCircular) {
        Vector2 v = pt - Center;
        var angle = v.PolarAngle;
        // Radial projection, used only if its angle lies on the arc.
        if (Math2.AngleInRange(angle, StartAngle, EndAngle,
          includeStart: true, sweepCCW: Direction == DIR.CCW)) {
          return Center + v.Normalize * Radius;
        }
      } else {
        // PointToT is polar-angle based, so for ellipses this is the radially matching point, not
        // necessarily the closest one.
        var t = PointToT(pt);
        if (TinRange(t)) return TtoPoint(t);
      }
      // closer of two endpoints
      if ((StartPoint - pt).SquaredLength <= (EndPoint - pt).SquaredLength) {
        return StartPoint;
      } else {
        return EndPoint;
      }
    }
    /// <summary>
    /// Mutates this arc and returns it. The traced points stay the same; only the travel order
    /// changes.
    /// </summary>
    public override Segment Reverse() {
      Math2.Swap(ref _StartPoint, ref _EndPoint);
      Direction = Direction.not();
      return this;
    }
    public override (Segment, Segment) SplitSegment(double t) {
      // Splitting at an end returns null for the empty side and a copy for the other.
      if (TisStart(t)) return (null, this.Clone());
      if (TisEnd(t)) return (this.Clone(), null);
      var midPoint = TtoPoint(t);
      // Both pieces reuse this center, radii and rotation through the point constructor, so no
      // refit happens. A piece whose ends coincide would read as a full ellipse, so it is returned
      // as null.
      var sega = (EllipticalArc)CopySettings(new EllipticalArc(Center, XRadius, YRadius, StartPoint, midPoint,
        Rotation, Direction));
      var segb = (EllipticalArc)CopySettings(new EllipticalArc(Center, XRadius, YRadius, midPoint, EndPoint,
        Rotation, Direction));
      // reject zero length arcs/sweeps
      return (sega.IsFull ? null : sega,
        segb.IsFull ? null : segb);
    }
    public override Segment SubSegment(double t1, double t2) {
      var startPoint = TtoPoint(t1);
      var endPoint = TtoPoint(t2);
      return CopySettings(new EllipticalArc(Center, XRadius, YRadius, startPoint, endPoint, Rotation, Direction));
    }
    public override Segment SubSegment(Vector2 pt1, Vector2 pt2) {
      // Equal points would produce a full ellipse instead of an empty piece.
      if (pt1.FuzzyEQ(pt2, 1E-10)) return null;
      return CopySettings(new EllipticalArc(Center, XRadius, YRadius, pt1, pt2, Rotation, Direction));
    }

    public override IEnumerable<double> ToLines(double len) {
      // Pieces are equal in t, so only circular arcs get equal lengths. Length 10 with len 3 gives
      // 4 pieces ending at t 0.25, 0.5, 0.75 and 1; the last is exactly 1.
      var nsides = (int)Math.Ceiling(Length / len);
      if (nsides < 1) nsides = 1;
      double inc = 1.0 / nsides;
      var stt = 0.0;
      for (int i = 1; i < nsides; i++) {
        var endT = stt + inc;
        yield return endT.Fix();
        stt = endT;
      }
      yield return 1;
    }

    /// <summary>
    /// Convert the Segment into small arcs of no more than 90 degrees.
    /// use .TtoPoint(SegRef.T1 and .T2) to get 3D points of min and max arcs segment.
    /// </summary>
    public List<SegRef> ToSmallArcs() {
      var totalSweep = Math.Abs(SweepAngle);
      // A 200° sweep gives 3 arcs of about 66.7°. A zero sweep gives no arcs.
      var nArcs = (int)Math.Ceiling(totalSweep / 90.0);
      var sweep = totalSweep / nArcs;
      var angle = sweep;
      var stt = 0.0;
      var retVal = new List<SegRef>();
      // Counting down makes the last piece end at exactly t = 1 rather than at a computed value.
      for (int i = nArcs - 1; i >= 0; i--) {
        double et = (i == 0 ? 1 : AngleToT(angle));
        retVal.Add(new SegRef(this, new Range(stt, et)));
        stt = et;
        angle += sweep;
      }
      return retVal;
    }

    public override IEnumerable<Segment> Offset(double offset) {
      // for external offsets polyline.AdvancedWideSegments assumes the offset is of opposite sign
      // even for non-primitive arcs when called directly from a client
      if (IsCircular) {
        // The offset is taken relative to the side of travel: a positive value grows a CCW arc and
        // shrinks a CW one.
        if (Direction == DIR.CW) offset = -offset;
        var radius = (Radius + offset).Fix();
        // An offset through the center collapses the arc. A full circle yields nothing. A partial
        // arc yields a phantom line: a point at the center when the offset equals the radius
        // exactly, otherwise the chord of an arc of radius |offset| − Radius on the opposite side.
        if (radius <= 0) {
          if (IsCircle) yield break;
          radius = (Math.Abs(offset) - Radius).Fix();
          if (radius == 0) {
            var line = (Line)CopySettings(new Line(Center, Center, LINETYPE.Line));
            line.Phantom = true;
            yield return line;
          } else {
            var arc = new EllipticalArc(Center, radius, StartAngle + 180, EndAngle + 180, Direction);
            var line = (Line)CopySettings(new Line(arc.StartPoint, arc.EndPoint, LINETYPE.Line));
            line.Phantom = true;
            yield return line;
          }
          yield break;
        }
        // Ends are pushed radially to the new radius, keeping their angles.
        yield return CopySettings(new EllipticalArc(Center, Center + ((StartPoint - Center).Normalize * radius), Center + ((EndPoint - Center).Normalize * radius), Direction));
        yield break;
      }
      // non primitve
      foreach (var item in Curve.FromEllipticalArc(this)) {
        foreach (var seg in item.Offset(offset)) {
          yield return seg;
        }
      }
      yield break;
    }
    /// <summary>
    /// Advances t by distance along the arc and returns the part of distance left over past the
    /// end, or 0 when it fits.
    /// </summary>
    public override double PathIncrement(ref double t, double distance) {
      if (t < 0 || t > 1)
        throw new ArgumentOutOfRangeException(nameof(distance), "value must be between 0 and 1, inclusive");
      if (IsCircular) {
        // special handling for circular arcs
        var maxdist = (1 - t) * Length; // amount of travel possible before finish
        // Length 10 at t 0.5: a distance of 3 moves t to 0.8 and returns 0, while 7 stops at 1 and
        // returns 2.
        if (maxdist > distance) {
          // simple handling calculte ending t relative to distane available
          t = t + (distance / Length);
          return 0;
        }
        t = 1;  // finish early
        return distance - maxdist;
      }

      // find T such that Length(t0,t) == distance
      double tt = t;
      // Bisection: tt holds the highest t known to fall short, tmin the lowest known to overshoot,
      // and tmax is probed between them. It ends once the length matches within 0.001 or the
      // bracket closes.
      double tmin = 1;
      double tmax = 1;
      double epsilon = 0.000001;
      while (true) {
        var currLen = SubLength(t, tmax);
        var diff = distance - currLen;
        if (Math.Abs(diff) <= 0.001) {
          // finished with distance to spare
          t = tmax.Fuzzy(1, epsilon);
          return 0;
        } else if (tmin.FuzzyEQ(tt, epsilon)) {
          // finish leftover distance
          if (tmax >= t) {
            t = tmax;
            return diff;
          } else {// finished special case less than
            t = 1;
            return 0;
          }
        } else if (tmax.FuzzyEQ1(epsilon) && diff > 0) {
          // out of line, special case, return short
          t = 1;
          return (diff).Fuzzy(0, epsilon);
        } else if (diff > 0) {
          tt = tmax;

          // need to go further along the length so move min up
        } else {
          // went too far along the length so move the upper bound back
          tmin = tmax;
        }
        tmax = (tt + tmin) / 2;
      }
    }
    /// <summary>
    /// Radii and rotation are unchanged, and no change notification is raised.
    /// </summary>
    public void Translate(Vector2 v) {
      _StartPoint += v;
      _EndPoint += v;
      _Center += v;
      Fix();
    }
    public override void Transform(Matrix2 mat) {
      // Affine space computations
      var full = IsFull;
      // rotational transformation
      double rotSin = Math2.SinD(Rotation);
      double rotCos = Math2.CosD(Rotation);
      // Rows are the two semi-axis vectors. A, B and C read only the linear elements, so
      // translation does not affect the radii.
      var ov1 = new Matrix2(new double[] { XRadius * rotCos, XRadius * rotSin, -YRadius * rotSin, YRadius * rotCos, 0, 0 });
      ov1.Multiply(mat);

      var ov1ele = ov1.Elements;
      // computations after transform
      // X row
      double A = ov1ele[0] * ov1ele[0] + ov1ele[2] * ov1ele[2];
      // Y row
      double C = (ov1ele[0] * ov1ele[1] + ov1ele[2] * ov1ele[3]) * 2;
      double B = ov1ele[1] * ov1ele[1] + ov1ele[3] * ov1ele[3];
      // A, B and C form the quadratic of the transformed ellipse. Its eigenvalues (A + B ±
      // √((A−B)² + C²))/2 are the squared radii, and half of atan2(C, A−B) is the axis angle. A
      // radius-2 circle scaled by 3 gives A = B = 36, C = 0 and radii 6.
      double D = A - B;
      if (Math2.FuzzyEQ0(C, EpsilonEndPoint)) {
        this._Rotation = 0;
        // no rotation add original width and heights
        this._XRadius = Math.Sqrt(A);
        this._YRadius = Math.Sqrt(B);
      } else {
        this._Rotation = Math2.Atan2D(C, D) / 2;
        // Rotation is kept in [0, 180), and XRadius is the larger radius in this branch.
        if (_Rotation < 0) _Rotation += 180;

        // compute max on affine transformed
        var sqrse = Math.Sqrt(D * D + C * C);
        this._XRadius = Math.Sqrt((A + B + sqrse) / 2);
        this._YRadius = Math.Sqrt((A + B - sqrse) / 2);
      }

      _Center = _Center.TransformPoint(mat);
      _StartPoint = _StartPoint.TransformPoint(mat);
      _EndPoint = _EndPoint.TransformPoint(mat);
      _Direction = BasicHelper.Transform(Direction, mat);
      // full was read before the points moved, so rounding the transformed points cannot break a
      // full ellipse.
      if (full) _EndPoint = StartPoint;
      Fix();
      OnChange(null);
    }
    public override IEnumerable<Intersection> Intersect(Segment seg) {
      switch (seg) {
        case EllipticalArc arc:
          // Two circular arcs are solved exactly; any other pair is cut into pieces of at most
          // 90°.
          if (IsCircular && arc.IsCircular) return IntersectCircularArcs(this, arc);
          return IntersectEllipticalArc(arc);
        case Line _:
        case Curve _:
          // Lines and curves do the work, and the result is swapped so this arc stays first.
          return seg.Intersect(this).Select(ix => ix.Swap());
      }
      throw new ArgumentException("Unknown Class type for intersection");
    }
    /// <summary>
    /// Intersect an ellipse with the current ellipse
    /// </summary>
    /// <param name="arc"></param>
    /// <returns></returns>
    protected IEnumerable<Intersection> IntersectEllipticalArc(EllipticalArc arc) {
      if (IsCircular && arc.IsCircular) return IntersectCircularArcs(this, arc);
      return Curve.IntersectCurves(this.ToSmallArcs(), this, arc.ToSmallArcs(), arc);
    }

    /// <summary>
    /// Intersect a circular arc with another circular arc.
    /// works with full and partial arcs.  Does not work for ellipses.
    /// </summary>
    /// <param name="arc1"></param>
    /// <param name="arc2"></param>
    /// <returns></returns>
    protected static IEnumerable<Intersection> IntersectCircularArcs(EllipticalArc arc1, EllipticalArc arc2) {
      // Zero-length arcs give no intersections, not even at their end points.
      if (arc1.Length.FuzzyEQ0(1e-8)) yield break;
      if (arc2.Length.FuzzyEQ0(1e-8)) yield break;
      var L = new List<Intersection>();
      var distance = (arc2.Center - arc1.Center).Length.Fix(6);
      // distance between centers
      if (distance.FuzzyEQ0(1e-8)) {
        // concentric circles
        if (arc1.Radius.FuzzyEQ(arc2.Radius, 5e-05)) {
          // exactly the same size
          if (arc1.IsCircle && arc2.IsCircle) {
            // could both the same arc pick one
            var overlap = new Intersection(arc1, Range.UnitRange, arc2, Range.UnitRange);
            if (overlap.RangeCheck()) L.Add(overlap);
          } else if (arc1.IsCircle) {
            foreach (Intersection v in IntersectFullWithPartialArc(arc1/*full*/, arc2/*part*/)) {
              L.Add(v);
            }
          } else if (arc2.IsCircle) {
            foreach (Intersection v in IntersectFullWithPartialArc(arc2/*full*/, arc1/*part*/)) {
              L.Add(v.Swap());
            }
          } else {
            // shares stuff
            // puts all T's position on arc1 (0 to 1)  then we partition arc2
            // this works because both centers are at the same 
            double sa1 = Math2.Fix(arc1.StartAngle, PLACES.ANGLE);
            var ea1 = Math2.Fix(arc1.EndAngle, PLACES.ANGLE);
            // Each arc is turned into its CCW span so both can be compared as CCW ranges.
            if (arc1.Direction != DIR.CCW) (sa1, ea1) = (ea1, sa1);

            var sa2 = Math2.Fix(arc2.StartAngle, PLACES.ANGLE);
            double ea2 = Math2.Fix(arc2.EndAngle, PLACES.ANGLE);
            if (arc2.Direction != DIR.CCW) (sa2, ea2) = (ea2, sa2);

            // Angles become offsets from sa1 in [0, 360], so arc1 runs from 0 to ea1.
            ea1 = Math2.SweepAngle(sa1, ea1, true);
            sa2 = Math2.SweepAngle(sa1, sa2, true);
            ea2 = Math2.SweepAngle(sa1, ea2, true);
            // An end of arc2 lying exactly on arc1's start is moved to offset 0, so the wrap
            // branch reports that touch as a point.
            if (ea2 == 360 && sa2 <= ea1) ea2 = 0;

            // When ea2 ≥ sa2, arc2 does not pass arc1's start and gives at most one overlap.
            // Otherwise it wraps and can overlap both ends.
            if (ea2 >= sa2) {
              // arc2 could be smaller or larger than arc1
              // no support for redundant intersections when tangents and duplicates of start/end
              if (sa2 <= ea1) {
                // noses
                double smin = Math.Min(ea2, ea1);
                L.Add(OverlapIntersection(sa2, smin));
              } else if (ea2 == 360) {
                L.Add(OverlapIntersection(0, 0));
              }
            } else {
              // ever overlap the ends
              if (sa2 <= ea1) {
                // from sa2 to ea1
                L.Add(OverlapIntersection(sa2, ea1));
                // from 0 to ea2
                L.Add(OverlapIntersection(0, ea2));
              } else {
                // from sa2 - ea1 - arc2 wraps around arc1
                L.Add(OverlapIntersection(0, Math.Min(ea2, ea1)));
              }
            }

            Intersection OverlapIntersection(double ang1, double ang2) {
              // convert back to absolute angles relative to the start of arc1
              ang1 += sa1;
              ang2 += sa1;
              // Gives t on arc1 from the absolute angles, reoriented for clockwise arcs. An empty
              // overlap becomes a single crossing point.
              Range pt1 = (arc1.circAbsAngleToT(ang1), arc1.circAbsAngleToT(ang2));
              pt1 = OrientRange(arc1, pt1);

              if (pt1.IsPoint)
                return new Intersection(INTERSECTION.CROSS, arc1, pt1.Min, arc2);
              Range pt2 = (arc2.circAbsAngleToT(ang1), arc2.circAbsAngleToT(ang2));
              pt2 = OrientRange(arc2, pt2);
              return new Intersection(arc1, pt1, arc2, pt2);
            }
          }
        }
      } else if (!distance.FuzzyLT(Math.Abs(arc1.Radius - arc2.Radius)) && !distance.FuzzyGT(arc1.Radius + arc2.Radius)) {
        // get the far point and then get the start and then compute the intersections
        double td = distance * distance;
        double rd1 = arc1.Radius * arc1.Radius;
        double rd2 = arc2.Radius * arc2.Radius;
        var midPoint = new Vector2((arc1.Center.x + arc2.Center.x) / 2 - (arc1.Center.x - arc2.Center.x) * (rd1 - rd2) / (2 * td),
                           (arc1.Center.y + arc2.Center.y) / 2 - (arc1.Center.y - arc2.Center.y) * (rd1 - rd2) / (2 * td));
        var Dxx = ((distance + arc1.Radius + arc2.Radius) * (distance + arc1.Radius - arc2.Radius)
          * (distance - arc1.Radius + arc2.Radius) * (-distance + arc1.Radius + arc2.Radius)).Fix();
        if (Dxx >= 0) {
          Dxx = Math.Sqrt(Dxx) / 4;
          // translates the middle to the intersection points
          // rotate this vector counterrotatoinal 90 to get the translation vectors for 2 intersections
          var midOffset = new Vector2(2 * ((arc1.Center.y - arc2.Center.y) / td) * Dxx,
                                  -2 * ((arc1.Center.x - arc2.Center.x) / td) * Dxx);

          // A zero offset means the circles touch, giving one TANGENT intersection.
          if (midOffset.FuzzyEQ(Vector2.Zero, 1e-10)) midOffset = Vector2.Zero;
          var ix = new Intersection(midOffset.IsZero ? INTERSECTION.TANGENT : INTERSECTION.CROSS,  // tangent if match 
              midPoint + midOffset, arc1, arc2);
          // Points are kept only if RangeCheck accepts them.
          if (ix.RangeCheck()) L.Add(ix);
          if (!midOffset.IsZero) {
            ix = new Intersection(INTERSECTION.CROSS,
                                  midPoint - midOffset, arc1, arc2);
            if (ix.RangeCheck()) L.Add(ix);
          }
        }
      }
      // End points can be intersections too
      foreach (Intersection item in Segment.CheckEndPoints(L, arc1, arc2)) {
        yield return item;
      }
    }
    /// <summary>
    /// an internal routine to compute the t val from absolute Angle for intersections
    /// </summary>
    public double circAbsAngleToT(double angle) {
      // Circular arcs only: the signed offset from the start divided by the signed sweep. A CCW
      // quarter arc maps 45° past its start to 0.5.
      return (AbsAngleToRelAngle(angle) / SweepAngle).Fix();
    }

    /// <summary>
    /// internal routine to see if the segment needs the range reversed
    /// based on intersection angles
    /// </summary>
    internal static Range OrientRange(EllipticalArc seg, Range rng) {
      // CW arcs get their range ends swapped.
      if (!rng.IsEmpty && seg.Direction != DIR.CCW) rng = (rng.Max, rng.Min);
      return rng;
    }
    internal static IEnumerable<Intersection> IntersectFullWithPartialArc(EllipticalArc fullArc, EllipticalArc partArc) {
      double tf = fullArc.circAbsAngleToT(partArc.StartAngle);
      double tf2 = fullArc.circAbsAngleToT(partArc.EndAngle);
      if (fullArc.Direction != partArc.Direction) (tf, tf2) = (tf2, tf);
      // If the full circle's seam (its t = 0/1 point) lies inside the partial arc, the overlap
      // crosses the seam and is split there into two intersections.
      if (Math2.AngleInRange(fullArc.StartAngle, partArc.StartAngle, partArc.EndAngle, false, partArc.Direction == DIR.CCW)) {
        // start in the arc of the partial

        // find relative comparison of the segment for only part of the full circle -cut inside
        double b1 = partArc.circAbsAngleToT(fullArc.StartAngle);
        var r1 = new Range(0, b1);
        var r2 = new Range(b1, 1);
        if (fullArc.Direction != partArc.Direction) (r1, r2) = (r2, r1);
        yield return new Intersection(fullArc, new Range(tf, 1), partArc, r1);
        yield return new Intersection(fullArc, new Range(0, tf2), partArc, r2);
        yield break;  // full arc inside 
      }
      // make range for full
      yield return new Intersection(fullArc, new Range(tf, tf2), partArc, Range.UnitRange);
    }
    #endregion Utility Functions

    #region Plotting Functions
    public override CLASSIFYLR ClassifyPoint(double t) {
      // The interior side is left for CCW and right for CW, whatever t is.
      if (Direction != DIR.CCW) return CLASSIFYLR.RIGHT;
      return CLASSIFYLR.LEFT;
    }

    public override IEnumerable<PlotCursor> Plot(PlotDevice plotDev) {
      var p1 = plotDev.TransformPoint(StartPoint);
      var p2 = plotDev.TransformPoint(EndPoint);
      var maxRad = plotDev.TransformVector(new Vector2(XRadius, YRadius)).Abs;
      return ConicPlotter.EllipsePlotter(plotDev,
          plotDev.TransformPoint(Center), maxRad.x, maxRad.y,
          p1, p2,
          false, Direction).Plot();
    }
    #endregion Plotting Functions
    /// <summary>
    /// A special purpose routine for use in SegPath.SmoothArcs that makes an arc to fit a 
    /// lot of points paassed in
    /// </summary>
    public static double ArcFit2(Vector2 StartPoint, Vector2 EndPoint, List<Vector2> lst, out CLASSIFYLR c, out Vector2 vCenter) {
      // Stays NaN until a circle is built.
      vCenter = Vector2.NaN;
      if (StartPoint.FuzzyEQ(EndPoint, 1E-10)) {
        c = CLASSIFYLR.LINE;
        // MaxValue means no arc fits: the ends coincide, the points lie on a line, or the circle
        // has zero radius.
        return double.MaxValue;
      }
      c = VectorList.ClassifyLR(lst, StartPoint, EndPoint);
      if (c == CLASSIFYLR.LINE) {
        return double.MaxValue;
      }
      // too often the chordheight messes things up
      // get a circle from 3 points through first point, end point and middle point
      var arc = EllipticalArc.Create3PointCircle(StartPoint, EndPoint, lst[lst.Count / 2]);
      vCenter = arc.Center;
      if (Math2.FuzzyEQ0(arc.XRadius, EpsilonEndPoint)) return double.MaxValue;
      double maxDist = double.MinValue;
      foreach (Vector2 item in lst) {
        // get distance from center
        var dd = Math.Abs((item - arc.Center).Length - arc.XRadius);
        if (dd > maxDist) {
          maxDist = dd;
        }
      }
      return maxDist;
    }

    /// <summary>
    /// verify numbers work when resolving arc values
    /// </summary>
    public void Validate() {
      FromEndpointParams(StartPoint, EndPoint,
          XRadius, YRadius, Rotation,
          Math.Abs(SweepAngle) > 180, Direction == DIR.CW);
    }

    /// <summary>
    /// Create an arc from endpoint parameters (start, end, radii, rotation and arc flags).
    /// </summary>
    public static EllipticalArc FromEndpointParams(Vector2 startPoint, Vector2 endPoint, double xRadius, double yRadius, double rotation, bool largeArcFlag, bool sweepFlag) {
      var (rx, ry, center, startAngle, sweepAngle) = EndpointParams(startPoint, endPoint, xRadius, yRadius, rotation, largeArcFlag, sweepFlag);
      // sweepFlag true maps to CW here. The angles are U parameters converted to radians and
      // passed with uAngles.
      return new EllipticalArc(center, rx, ry, startAngle.DegToRad(), (startAngle + sweepAngle).DegToRad(), rotation, sweepFlag ? DIR.CW : DIR.CCW, true);
    }

    /// <summary>
    /// Convert endpoint parameters into radii, center, start angle and sweep angle (degrees).
    /// Radii too small to reach both points are scaled up.
    /// </summary>
    public static (double xRadius, double yRadius, Vector2 center, double startAngle, double sweepAngle) EndpointParams(
      Vector2 startPoint, Vector2 endPoint, double xRadius, double yRadius, double rotation, bool largeArcFlag, bool sweepFlag) {
      // Work happens in the ellipse's frame, centered on the chord midpoint.
      Vector2 halfChord = (startPoint - endPoint) / 2;
      Vector2 p = halfChord.Rotate(-rotation);
      Vector2 radii = new Vector2(xRadius, yRadius).Abs;
      Vector2 radiiSq = radii * radii;
      Vector2 pSq = p * p;
      double lambda = (pSq / radiiSq).SumXY;
      // lambda > 1 means the radii cannot span the chord. Scaling by √lambda makes them just fit,
      // with the center on the chord midpoint. Points (0,0) and (4,0) with radii 1 give lambda 4,
      // radii 2 and center (2,0).
      if (lambda > 1) {
        radii *= Math.Sqrt(lambda);
        radiiSq = radii * radii;
      }
      // Of the two possible centers, sign picks the one matching the flags.
      double sign = largeArcFlag == !sweepFlag ? -1 : 1;
      double coef = (radiiSq.x * radiiSq.y - radiiSq.x * pSq.y - radiiSq.y * pSq.x) / (radiiSq * pSq.SwapXY).SumXY;
      // Rounding can push coef slightly negative when the radii only just fit.
      coef = coef < 0 ? 0 : coef;
      Vector2 centerP = sign * Math.Sqrt(coef) * (radii * p.SwapXY) / radii.SwapXY.InvertY;
      Vector2 center = centerP.Rotate(rotation) + (startPoint + endPoint) / 2;

      Vector2 startVec = (p - centerP) / radii;
      Vector2 endVec = (-p - centerP) / radii;
      double len = startVec.Length;
      // The start angle is that of the start point on the unit circle after dividing by the radii,
      // which is a U parameter in degrees.
      double startAngle = (startVec.y < 0 ? -1 : 1) * Math2.AcosD(Math2.MinMax(startVec.x / len, -1, 1));
      len = Math.Sqrt((startVec * startVec).SumXY * (endVec * endVec).SumXY);
      double dot = (startVec * endVec).SumXY;
      double sweepAngle = (startVec.Cross(endVec) < 0 ? -1 : 1) * Math2.AcosD(Math2.MinMax(dot / len, -1, 1));
      // The sweep sign is forced to match sweepFlag: positive when true, negative when false.
      if (!sweepFlag && sweepAngle > 0) {
        sweepAngle -= 360;
      } else if (sweepFlag && sweepAngle < 0) {
        sweepAngle += 360;
      }
      // % keeps the sign, so both angles stay within (−360, 360).
      sweepAngle %= 360;
      startAngle %= 360;
      return (radii.x, radii.y, center, startAngle, sweepAngle);
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public override string DisplayName => "Arc";

  }
}
