using System;
using System.Drawing;


namespace QuavaFen
{
  /// <summary>
  /// A SegVertex represents a point on a Seg(Segment).  Instances are members of
  /// a Path and consecutive instances make an 'edge' of that path.  If the point
  /// is a start or end point of a pair of segments, the SegVertex is defined as 
  /// having essentially 2 SegVertives, at the common corner of their Segs.
  /// </summary>
  public class SegVertex
  {
    public Segment Seg { get; private set; }
    public double T { get; protected set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="segNode"></param>
    /// <param name="t"></param>
    public SegVertex(Segment segNode, double t)
    {
      Seg = segNode;
      T = t;
    }

    ///<summary> 
    ///  Clone ctor.
    ///</summary>
    public SegVertex Clone() =>  new SegVertex(Seg, T);


    /// <summary>
    /// The point on our segment at T.
    /// </summary>
    public Vector2 Point => Seg.TtoPoint(T);

    /// <summary>
    /// Is this at the start of the segment
    /// </summary>
    public bool IsStart => T.FuzzyEQ0();

    /// <summary>
    /// Is this at the end of the segment
    /// </summary>
    public bool IsEnd => T.FuzzyEQ1();

    /// <summary>
    /// Given a starting point in an intersection list, decide if the polygon will
    /// turn left, right or boogie along a tangent.
    /// </summary>
    public CLASSIFYLR VertexType
    {
      get
      {
        // We are not a segment endpoint
        if (!IsStart && !IsEnd || IsStart && Seg.PrevLoop == null || IsEnd && Seg.NextLoop == null)
          return Seg.ClassifyPoint(T);
        // **Segment start point as interior vertice between this and the previous (closed path only).
        // **Segment interior vertice to it's segment's end point (this edge case occurs in a closed path only).
        double angle = Angle;
        // When the angle is zero, determine direction by comparing the angle between the segment's tangent vectors.
        if (angle.FuzzyEQ0(3e-6) || System.Math.Abs(angle).FuzzyEQ(180, 3e-6))
        {
          // Find the direction of travel by first going to the next point thatis not coincident then comparing the angle
          // formed.
          Vector2 vecSeg = EdgeIn.EndPoint - EdgeIn.EndTrendPoint;
          // When the tangents are parallel or reversed, compare chords to nearby trend points
          // instead. The incoming chord runs from the trend point to the corner, so both vectors
          // point in the direction of travel.
          Vector2 vecNext = EdgeOut.StartTrendPoint - EdgeOut.StartPoint;
          angle = vecNext.PolarAngle - vecSeg.PolarAngle;
          if(Double.IsNaN(angle)) // One of the two vectors was zero
            return CLASSIFYLR.LINE;
          if (angle > 180)
            angle -= 360;
          else if (angle < -180)
            angle += 360;
        }
        // Even after the chord fallback, a near-reversal is classed as LINE rather than as a turn.
        if (System.Math.Abs(angle).FuzzyEQ(180.0, 1e-10))
          return CLASSIFYLR.LINE;
        // Classification: angle is positive
        switch (System.Math.Sign(angle))
        {
          // A negative turn angle is classed RIGHT and a positive one LEFT.
          case -1:
            return CLASSIFYLR.RIGHT;
          case 1:
            return CLASSIFYLR.LEFT;
          default:
            return CLASSIFYLR.LINE;
        }
      }
    }


    /// <summary>
    /// Tangent for in segment.
    /// </summary>
    public Vector2 TangentIn { get {
        // At the first vertex of an open path there is no incoming edge, so the outgoing tangent
        // is reused and the turn angle comes out as zero.
        if (EdgeIn == null)
          return TangentOut;
        if (EdgeIn == Seg)
          return Seg.TangentAtT(T);
        // At a segment start, the incoming edge is the previous segment, read at its end (T = 1).
        return EdgeIn.TangentAtT(1.0);
      } }

    /// <summary>
    /// Tangent for out segment.
    /// </summary>
    public Vector2 TangentOut { get{
        if (EdgeOut == null)
          return TangentIn;
        if (EdgeOut == Seg)
          return Seg.TangentAtT(T);
        return EdgeOut.TangentAtT(0.0);
      } }

    /// <summary>
    /// Angle of tangents of each seg.
    /// </summary>
    public double Angle { get {
        // Difference of outgoing minus incoming heading, in degrees, wrapped into (-180, 180]. For
        // example, a heading of 350 out and 10 in gives 340, which wraps to -20.
        double angle = TangentOut.PolarAngle - TangentIn.PolarAngle;
        if (angle > 180)
          angle -= 360;
        else if (angle < -180)
          angle += 360;
        return angle;
      } }

    /// <summary>
    /// Null only at a segment start with no previous loop segment.
    /// </summary>
    public Segment EdgeIn { get {
        if(IsStart)
        {
          if(Seg.PrevLoop != null)
            return Seg.PrevLoop;
          return null;
        }
        return Seg;
      } }

    public Segment EdgeOut  { get {
        if (IsEnd)
        {
          if (Seg.NextLoop != null)
            return Seg.NextLoop;
          return null;
        }
        return Seg;
      } }

    public override string ToString()
    {
      return $"S: {Seg} T: {Math2.Str(T, 3)} ({Point})";
    }
  }
}
