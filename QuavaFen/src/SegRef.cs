using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen
{
  /// <summary>
  /// SegRef represents a portion of a Segment.
  /// It is a segment reference.  I use the analogy of striking the string on a violin: the f-hole is the ball; 
  /// the point of contact is Ref.StartPoint; the pencil where the bow meets the string is Ref.EndPoint;
  /// and the end of the string is the span of the portion of the string, a chord from Ref.Startpoint to Ref.Endpoint.
  /// </summary>
  public class SegRef
  {
    /// <summary>
    /// Segment of this segment ref.
    /// </summary>
    public Segment Seg { get;  protected set; }
    Vector2 _StartPoint;
    Vector2 _EndPoint;
    double _T1;
    double _T2;
    public bool Extended;
    PROXIMITY? _StartProximity;
    PROXIMITY? _EndProximity;

    /// <summary>
    /// Subsegment Ctor
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="startPoint"></param>
    /// <param name="t1"></param>
    /// <param name="endPoint"></param>
    /// <param name="t2"></param>
    public SegRef(Segment seg,  Vector2 startPoint, double t1, Vector2 endPoint, double t2)
    {
      // Interior t values whose point lies within 1e-10 of a segment terminal are snapped to
      // exactly 0 or 1. The point wins over t: t1 = 0.3 with startPoint on seg.StartPoint becomes
      // 0. The start terminal is tested first, so a closed segment snaps to 0.
      Seg = seg;
      // Make sure the tee-hees are closed.
      if (t1 != 0 && t1 != 1
       && startPoint.FuzzyEQ(seg.StartPoint, 1e-10))
      {
        t1 = 0;  // Make a tee-hee closed
        startPoint = seg.StartPoint;
      } else if (t1 != 1 && t1 != 0
       && startPoint.FuzzyEQ(seg.EndPoint, 1e-10))
      {
        t1 = 1;
        startPoint = seg.EndPoint;
      }
      if (t2 != 0 && t2 != 1
        && endPoint.FuzzyEQ(seg.StartPoint, 1e-10))
      {
        t2 = 0;
        endPoint = seg.StartPoint;
      } else if (t2 != 1  && t2 != 0 
      && endPoint.FuzzyEQ(seg.EndPoint, 1e-10))
      {
        t2 = 1;
        endPoint = seg.EndPoint;
      }
      // Properties are assigned last, because their setters clear the cached proximities.
      T1 = t1;
      T2 = t2;
      StartPoint = startPoint;
      EndPoint = endPoint;
    }

    /// <summary>
    /// A single point ctor
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="point"></param>
    /// <param name="t"></param>
    public SegRef(Segment seg, Vector2 point, double t)
    {
      Seg = seg;
      // An exact t of 0 or 1 overrides the point. Otherwise a point near a terminal overrides t.
      if(t == 0)
      {
        point = seg.StartPoint;
      } else if (t == 1)
      {
        point = seg.EndPoint;
      } else if (point.FuzzyEQ(seg.StartPoint, 1e-10))
      {
        t = 0;
        point = seg.StartPoint;
      } else if(point.FuzzyEQ(seg.EndPoint, 1e-10))
      {
        t = 1;
        point = seg.EndPoint;
      }
      T1 = T2 = t;
      StartPoint = EndPoint = point;
    }

    /// <summary>
    /// Find t from Point ctor.
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="pt"></param>
    public SegRef(Segment seg, Vector2 pt) : this(seg, pt, seg.PointToT(pt)) { }

    /// <summary>
    /// Find point from t ctor.
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="t"></param>
    public SegRef(Segment seg, double t) : this(seg, seg.TtoPoint(t), t) { }
    /// <summary>
    /// A ctor for a SegRef based on a T range.
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="rng"></param>
    public SegRef(Segment seg, Range rng)
      : this(seg, seg.TtoPoint(rng.Min), rng.Min, seg.TtoPoint(rng.Max), rng.Max)
    { }
    /// <summary>
    /// A General purpose segment ctor.
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public SegRef(Segment seg, Vector2? start = null, Vector2? end = null)
    {
      // With a null seg, every field stays at its default and Seg stays null.
      if (seg == null)
        return;
      Seg = seg;
      if (start == null)       
      {
        StartPoint = seg != null ? seg.StartPoint : Vector2.NaN;
        T1 = 0;
      } else
      {
        StartPoint = start.Value;
        // Unlike the other ctors, a supplied point is not snapped; its t comes straight from
        // PointToT.
        T1 = Seg.PointToT(StartPoint);
      }

      if (end == null)
      {
        EndPoint = seg != null ? seg.EndPoint : Vector2.NaN;
        T2 = 1;
      } else
      {
        EndPoint = end.Value;
        T2 = Seg.PointToT(EndPoint);
      }
    }

    /// <summary>
    /// Supersegment ctor
    /// </summary>
    /// <param name="seg"></param>
    /// <param name="pt"></param>
    /// <param name="t"></param>
    /// <param name="start"></param>
    public SegRef(Segment seg, Vector2 pt, double t, bool start)
    {
      // With start true the ref runs from pt to the segment end; otherwise it runs from the
      // segment start to pt. A null seg leaves the far end as NaN.
      Seg = seg;
      if (start)
      {
        T1 = t;
        T2 = 1;
        StartPoint = pt;
        EndPoint = seg != null ? seg.EndPoint : Vector2.NaN;
      }
      else
      {
        T1 = 0;
        T2 = t;
        StartPoint = seg != null ? seg.StartPoint : Vector2.NaN;
        EndPoint = pt;
      }
    }

    /// <summary>
    /// The copy passes through the snapping ctor, so near-terminal values may come back as exact 0
    /// or 1.
    /// </summary>
    public SegRef Clone() =>  new SegRef(Seg, StartPoint, T1, EndPoint, T2);

    /// <summary>
    /// The segment is compared by ==, and T values by exact equality only; points are not compared.
    /// </summary>
    public bool Matches(SegRef b) =>  Seg == b.Seg && T1 == b.T1 && T2 == b.T2;

    /// <summary>
    /// Every setter clears the matching cached proximity, so it is recomputed on the next read.
    /// </summary>
    public Vector2 StartPoint { get { return _StartPoint; } protected set { _StartPoint = value; _StartProximity = null; } }

    public Vector2 EndPoint   { get { return _EndPoint; } protected set { _EndPoint = value; _EndProximity = null; } }

    public double T1    { get  { return _T1; } protected set { _T1 = value; _StartProximity = null; } }

    public double T2    {get   { return _T2; } protected set { _T2 = value; _EndProximity = null; } }

    public double T => T1;

    public Range TRange => (Range)(T1, T2);

    /// <summary>
    /// Both tests must pass: the t span must be within 0.1 and the chord within 0.001.
    /// </summary>
    public bool IsPoint => TRange.Size.FuzzyEQ0(0.1) && StartPoint.FuzzyClose(EndPoint, 0.001);

    public bool AtStart => StartProximity == PROXIMITY.At;

    public bool AtEnd => EndProximity == PROXIMITY.At;

    public bool AtOrNearStart => StartProximity != PROXIMITY.None;

    public bool AtOrNearEnd => EndProximity != PROXIMITY.None;

    public bool AtOrNearTerminal => AtOrNearStart || AtOrNearEnd;

    public bool NearStart => StartProximity == PROXIMITY.Near;

    public bool NearEnd   => EndProximity == PROXIMITY.Near;

    public bool NearTerminal => NearStart || NearEnd;

    /// <summary>
    /// The value is cached lazily. T1 == 0 gives At without touching Seg; otherwise the result
    /// comes from geometric proximity to Seg's start.
    /// </summary>
    public PROXIMITY StartProximity { get {
        if(_StartProximity == null)
        {
          if (T1 == 0)
            _StartProximity = PROXIMITY.At;
          else
            _StartProximity = StartPoint.Proximity(Seg.StartPoint);
        }
        return _StartProximity.Value;
      } }

    public PROXIMITY EndProximity { get
      {
        if (_EndProximity == null)
        {
          if (T2 == 1)
            _EndProximity = PROXIMITY.At;
          else
            _EndProximity = EndPoint.Proximity(Seg.EndPoint);
        }
        return _EndProximity.Value;
      } }

    /// <summary>
    /// Find the Segment implied by this SegRef.
    /// </summary>
    /// <returns></returns>
    public Segment SubSegment() => Seg?.SubSegment(T1, T2);

    /// <summary>
    /// A Line from start point to end point.
    /// </summary>
    public Line Chord => new Line(StartPoint, EndPoint);

    /// <summary>
    /// Determine if the host segment contains the SegRef's domain onto that segment.
    /// </summary>
    /// <returns></returns>
    public bool RangeCheck() => Seg.TRange.Contains(T1) && (T1 == T2 || Seg.TRange.Contains(T2));


    /// <summary>
    /// Make a SegRef that contains T values within its host Segment's
    /// range.  If the proffered SegRef is already within that range, we
    /// return true, otherwise false.  The input SegRef is modified to
    /// lie within that range.
    /// <para>NOTE: strange semantics here are for historical support of CalcIntersections.</para>
    /// </summary>
    /// <returns>true iff ref was already within the segment's range.</returns>
    public bool LimitRange()
    {
      // A segment whose terminals coincide is accepted unchanged.
      if (Seg.StartPoint == Seg.EndPoint)
        return true;
      Range segRange = Seg.TRange;
      Range rng = segRange.Intersected(TRange);
      if (rng.IsEmpty)
      {
        // An inverted pair marks the ref as empty.
        T1 = double.MaxValue;
        T2 = double.MinValue;
        return false;
      }
      // An end that was clipped by the intersection is reset to the host segment's own terminal
      // point.
      if (T1 != rng.Min)
      {
        T1 = 0;
        StartPoint = Seg.StartPoint;
      }
      if(T2 != rng.Max)
      {
        T2 = 1;
        EndPoint = Seg.EndPoint;
      }
      return true;
    }


    /// <summary>
    /// Replace the segment with seg and make everything else consistent.
    /// </summary>
    /// <param name="seg"></param>
    public void RepSeg(Segment seg)
    {
      if (Seg == seg)
        return;
      Seg = seg;
      // Points are kept; T values are recomputed against the new segment. Points fuzzily equal to
      // its terminals get exactly 0 or 1.
      T1 = StartPoint.FuzzyEQ(Seg.StartPoint) ? 0 : Seg.PointToT(StartPoint);
      T2 = EndPoint.FuzzyEQ(Seg.EndPoint) ? 1 : Seg.PointToT(EndPoint);
    }

    public override string ToString()
    {
      // "<" and ">" mean at a terminal; "«" and "»" mean near one.
      string strStart = AtStart ? "<" : NearStart ? "«" : "";
      string strEnd = AtEnd ? ">" : NearEnd ? "»" : "";
      string strExtended = Extended ? "+" : "";
      return IsPoint
        ? $"({strExtended}{strStart}{strEnd}{Math2.Str(T, 4)}) {Seg}"
        : $"({strStart}{Math2.Str(T1, 4)}-{strEnd}{Math2.Str(T2, 4)}) {Seg}";
    }
 
  }

  /// <summary>
  /// A List of segment references, typically all members lie on the same segment.
  /// </summary>
  public class SegRefSeq : List<SegRef>
  {
    /// <summary>
    /// Set by FromIntersection when the walk ends at the ix it started from and that ix is not
    /// coincident.
    /// </summary>
    public bool Looped = false;
    public PathIntersection PixStart;
    public PathIntersection PixEnd;
    public object Tag; // Set in a tracing algorithm

    /// <summary>
    /// First() and Last() throw on an empty sequence.
    /// </summary>
    public Vector2 StartPoint => this.First().StartPoint;
    public Vector2 EndPoint => this.Last().EndPoint;

    /// <summary>
    /// The path is rebuilt on every read.
    /// </summary>
    public double Length => ToPath().Length;

    public enum SegRefSeqToPaths
    {
      AppendSeq, // Do not change tracing path direction;
                 // merely hop to the next seq via matching 
                 // single IX
    }

    /// <summary>
    /// Make a set of SegRefSeqs based on the intersection list and the list of segment refs.
    /// </summary>
    /// <param name="pixList"></param>
    /// <param name="segRefList"></param>
    /// <returns></returns>
    public static List<SegRefSeq> GenIxSeqs(List<PathIntersection> pixList,  List<SegRef> segRefList)
    {
      List<SegRefSeq> ret = new List<SegRefSeq>();
      // Process all the ixes
      foreach(PathIntersection ix in pixList)
      {
        // segRefList is mutated: each ref used is removed, so a later ix cannot rebuild the same
        // sequence.
        SegRefSeq seq = FromIntersection(ix, 0, pixList, segRefList); // Process the A side first
        if (seq != null)
          ret.Add(seq);
        seq = FromIntersection(ix, 1, pixList, segRefList); // Process the B side second
        if (seq != null)
          ret.Add(seq);
        // A coincident ix also yields a one-ref seq holding RefA that starts and ends at that ix.
        if(ix.Itype == INTERSECTION.COINCIDENT)
        {
          seq = new SegRefSeq() { ix.RefA };
          seq.PixStart = seq.PixEnd = ix;
          ret.Add(seq);
        }
      }
      return ret;
    }

    /// <summary>
    /// Given a ix add a new SegRefSeq to the set.
    /// <para> Use a new range from the ix indicated. </para>
    /// </summary>
    /// <param name="pixStart"></param>
    /// <param name="refInx"></param>
    /// <param name="pixList"></param>
    /// <param name="refList"></param>
    public static SegRefSeq FromIntersection(
        PathIntersection pixStart, 
        int refInx, 
        List<PathIntersection> pixList, 
        List<SegRef> refList)
    {
      SegRef refStart = pixStart.ExitRefs[refInx];
      // A start ref already consumed by an earlier walk gives null.
      if (!refList.Contains(refStart))
        return null;
      // If a ix is coincident on refStart (or has refStart as its B ref) then skip this altogether.
      // This case should be handled from the other ix
      if(pixList.Any(i => i.Itype == INTERSECTION.COINCIDENT 
            && i.RefA == refStart || i.RefB == refStart))
      {
        return null;
      }
      // refStart is removed only after the walk, so the walk itself can still match it.
      SegRefSeq seq = FromSegRef(pixStart.ExitRefs[refInx], pixList, refList);
      refList.Remove(refStart);
      seq.Looped = seq.PixEnd == pixStart && !(pixStart.Itype == INTERSECTION.COINCIDENT);
      seq.PixStart = pixStart;
      return seq;
    }

    /// <summary>
    /// Make a refinement set from a starting segRef.  This function establishes a new refinement range.
    /// SegRef is a subset of Segment (Seg).  The SegRef's range specifies a sub segment.
    /// Semantically, a Resinement Set is the set SegRefs of, chosen from the same segment (Seg) that satisfy
    /// the criterion that they start at a common t value and they are estricted the ix list: i.e. cannot cross
    /// a ix.  
    /// The implementation is that we start from the supplied segRef.
    /// </summary>
    /// <param name="refStart"></param>
    /// <param name="pixList"></param>
    /// <param name="refList"></param>
    /// <returns></returns>
    public static SegRefSeq FromSegRef(SegRef refStart, List<PathIntersection> pixList, List<SegRef> refList)
    {
      SegRefSeq ret = new SegRefSeq();
      SegRef curr = refStart;
      for( ; ; )
      {
        double nearest_ix_t = double.MaxValue;
        PathIntersection pixIxt = null;
        SegRef segRefIxt = null; // Ending ref
       foreach(PathIntersection pixIx in pixList)
        {
          for (int inx = 0; inx <= 1; inx++)
          {
            SegRef entry = pixIx.EntryRefs[inx];
            // SegRef does not override Equals, so Contains matches by reference, and only refs not
            // yet consumed are considered.
            if (refList.Contains(entry) 
            && entry.Seg == curr.Seg 
            && entry.T1 == curr.T1 
            && !(entry.T2 > curr.T2) 
            && entry.T2 < nearest_ix_t)
            {
              // Takes the entry ref that shares curr's segment and T1 and ends soonest without
              // passing curr.T2. For example, with curr at 0..1 and entries at 0..0.4 and 0..0.7,
              // the 0.4 ref wins.
              nearest_ix_t = entry.T2;
              segRefIxt = entry;
              pixIxt = pixIx;
            }
          }
        }
        if (pixIxt == null)
        {
          // No IX, continue to the next seg
          ret.Add(curr);
          // Following the seg.NextLoop allows us to cross the join of a Circle  
          if (curr.Seg.NextLoop == null)
            return ret;
          // There is a path onto the next segment:
          // make a new domain
          curr = new SegRef(curr.Seg.NextLoop);
        }
        else
        {
          // The ending entry ref is consumed, so no other walk can end on it.
          ret.Add(segRefIxt);
          ret.PixEnd = pixIxt;
          refList.Remove(segRefIxt);
          return ret;
        }
      }
    }

    /// <summary>
    /// Answer a list of paths whose segments are found by tracing
    /// intersections collected into seqList via their endpoints. 
    /// must begin at one and terminate at another ix.
    /// </summary>
    /// <param name="seqList"></param>
    /// <returns></returns>
    public static List<SegPath> SeqsToPaths(List<SegRefSeq>seqList)
    {
      // This constant makes any successful join count as a change, so another pass runs.
      const bool Debugging = true;
      bool selfIX = false;
      var ret = new List<SegPath>();
      if(seqList == null)
        return ret;
      SegRefSeq seq;

      // Looped seqs are already closed and become paths without joining.
      while((seq = seqList.FirstOrDefault(s => s.Looped)) != null)
      {
        ret.Add(seq.ToPath());
        seqList.Remove(seq);
      }
      // seqList is a list of SegRefSeq, where each seq is supposed to begin and end with an intersection
      // (PixIntersection).  This function joins the SegRefSeq so that:  1) at the end of each Seq is another 
      // ix.  2) the Seqs are ordered and joined to produce a path.
      while (seqList.Any(s => s.Count > 0))
      {
        bool change = false;
        foreach (var seq1 in seqList)
        {
          if (seq1.Count == 0)
            continue;
          if (seq1.PixEnd == null)
            continue;
          do
          {
            var matched = false;
            void JoinSeqs(SegRefSeq next)
            {
              seq1.AddRange(next);
              seq1.PixEnd = next.PixEnd;
              next.PixStart = null;
              next.PixEnd = null;
              // Joined seqs are emptied rather than removed, so the enumeration of seqList is not
              // disturbed. They are removed after the pass.
              next.Clear();
              matched = true;
            }
            // Candidates are seqs starting at the ix where seq1 ends.
            var seqCandidates = seqList.Where(s => s.PixStart == seq1.PixEnd).ToList();
            if (seqCandidates.Count == 1)
            {
              JoinSeqs(seqCandidates.First());
            } 
            // Find the one with the same orientation to the pixIx
            else if(seqCandidates.Count >= 2)
            {
              // getting the second to last seg ref in seg1
              int side1 = seq1.PixEnd.EntryRefs[0] == seq1.Last() ? 1 : 0;
              // Get the next seg ref in any of the candidates
              foreach(SegRefSeq seqCandidate in seqCandidates)
              {
                int side2 = seqCandidate.PixStart.ExitRefs[0] == seqCandidate.First() ? 0 : 1;
                // Match only candidates that have the same ix exit/entry structure
                if(side1 == side2)
                {
                  JoinSeqs(seqCandidate);
                  break;
                }
              }
              if(!matched)  // Still no match
              {
                // With no side match, the first candidate is joined.
                JoinSeqs(seqCandidates.First()); // Take a wild guess
              }
            }
            if (!matched)
              break;
            change |= Debugging;
            // When both ends are the same ix the path is closed. When both are null, the path is
            // added open, without CloseEnds.
            if (seq1.PixStart == seq1.PixEnd)
            {
              SegPath p = seq1.ToPath();
              ret.Add(p);
              if (seq1.PixStart != null)
              {
                p.CloseEnds(0.001);
                seq1.PixStart = seq1.PixEnd = null;
              }
              seq1.Clear();  // Self-closed; remove from consideration.
              break;
            }
          } while (seq1.PixEnd != null);
        }
        seqList.RemoveAll(s => s.Count == 0);
        // Stops when a whole pass made no join.
        if (!change)
          break;
      } // while (seqList.Any(s => s.Count > 0))
      // Get ones that survived as is, may happen if intersectionList is empty
      if(seqList.Any())
      {
        // Whatever was never joined becomes an open path of its own.
        var seqPaths = seqList.Select(s => s.ToPath());
        ret.AddRange(seqPaths);
      }
      return ret;
    }

   

    /// <summary>
    /// For use with IxSeqs: a single continuous SegPath can be generated from the seq list: no
    /// loops generated until section is complete.
    /// </summary>
    /// <param name="pixList"></param>
    /// <param name="seqList"></param>
    /// <returns></returns>
    public static List<SegPath> IxSeqsToPaths(List<PathIntersection> pixList,  List<SegRefSeq> seqList)
    {
      var ret = new List<SegPath>();
      while (seqList.Count > 0)
      {
        // The seq is removed before searching, so it cannot match itself.
        SegRefSeq currSeq = seqList.First();
        // Remove before find, as this is the last attempt to find this Seq in the seqList.
        seqList.Remove(currSeq);
        var pixStart = currSeq.PixStart;
        var pixCurr = pixStart;
        bool reverse = false;
        SegPath accumPath = currSeq.ToPath();
        while (!accumPath.Closed)
        {
          // When the last seq was appended reversed, its PixStart is the trailing end.
          pixCurr = reverse ? currSeq.PixStart : currSeq.PixEnd;
          var candidateSegs = seqList.Where(s => s.PixStart == pixCurr || s.PixEnd == pixCurr).ToList();

          var refEnd = reverse ? currSeq.First() : currSeq.Last();
          List<SegRef> refStarts = new List<SegRef>();
          switch (pixCurr.Itype)
          {
            // CROSS intersections must yield 1 or zero candidates, 
            // but all but 1 candidate must agree on orientationstion
            case INTERSECTION.CROSS:
              // A CROSS ix keeps only the first candidate; the others are removed from seqList
              // itself, so they are dropped and will never start or join a path.
              while (candidateSegs.Count > 1)
              {
                var extra = candidateSegs[1];
                candidateSegs.Remove(extra);
                seqList.Remove(extra);
              }
              refStarts.AddRange(pixCurr.AllRefs.Where(r => r != refEnd));
              break;
            case INTERSECTION.COINCIDENT:

              if(refEnd == pixCurr.RefA)     // we're reversed from the ix
              {
                //! CAUTION : shaky
                (var ref1, var ref2) = pixCurr.GetCoincEndRefs(reverse);
                refStarts.AddRange(new[] { ref1, ref2 });
                if (candidateSegs.Any(s => refStarts.Contains(s.First()) || refStarts.Contains(s.Last())))
                  break;
                // No matching segs in refstarts ( a loop), then jump to 'infinity' which in thise case is the other side of the co-incidence
                pixCurr = pixList.FirstOrDefault(i=>i.RefA == ref1); 
                refStarts.Add(pixCurr.RefA);
                candidateSegs = seqList.Where(s => s.PixStart == pixCurr || s.PixEnd == pixCurr).ToList();
                break;
              }
              if (seqList.Any(s => s.First() == pixCurr.RefA))
              {
                refStarts.Add(pixCurr.RefA); // jump to infinity to the other side of the co-incidence
                break;
              }
              foreach (bool circuit in new[] { true, false })
              {
                (var ref1, var ref2) = pixCurr.GetCoincEndRefs(circuit);
                if (refEnd == ref1)
                {
                  refStarts.Add(ref2);
                  break;
                }
                if (refEnd == ref2)
                {
                  refStarts.Add(ref1);
                  break;
                }
              }
              break;
            case INTERSECTION.TANGENT:
              // The number of SegRefs entering the ix will be either zero or one; 
              // Among the candidate segs: there is both a 'close' and a 'far'
              // We've traced the close one: following is not tangent so we must find 
              // the far side to seqeunce onto.  If the number of SegRefs entering is 
              // zero and there is also no matching seg at refEnd, we exit the loop with
              // a self ended loop.
              if (candidateSegs.Count == 1)  // One match: we're at the seq's end and at the tangent point.
              {
                refStarts.AddRange(pixCurr.AllRefs.Where(r => r != refEnd));   // Look at the other side
                break;
              }
              else
              {
                // Tangent choice: take the entry and exit refs on the side opposite refEnd, and
                // continue on the one whose direction from the ix point is closest to the
                // direction of refEnd's trend point near the ix.
                var overSide = pixCurr.GetIndex(refEnd);
                var ref1= pixCurr.GetRef(new PixIndex(PixIndexRole.Entry, overSide.Side ^ 1));
                var ref2= pixCurr.GetRef(new PixIndex(PixIndexRole.Exit, overSide.Side ^ 1));
                var endPt = overSide.Role == PixIndexRole.Entry  
                  ? refEnd.SubSegment().EndTrendPoint 
                  : refEnd.SubSegment().StartTrendPoint;
                var far1Pt = ref1.SubSegment().EndTrendPoint;
                var far2Pt = ref2.SubSegment().StartTrendPoint;
                var baseVec = endPt - pixCurr.Point;
                var baseAngle = baseVec.PolarAngle;
                var far1Angle = (far1Pt - pixCurr.Point).PolarAngle;
                var far2Angle = (far2Pt - pixCurr.Point).PolarAngle;
                var far1Diff = Math.Abs(baseAngle - far1Angle);
                // The angles are treated as degrees and the difference is folded into 0..180. For
                // example, base 350 and far 10 give 340, which folds to 20.
                if (far1Diff > 180)
                  far1Diff = 360 - far1Diff;
                var far2Diff = Math.Abs(baseAngle - far2Angle);
                if (far2Diff > 180)
                  far2Diff = 360 - far2Diff;
                if (far1Diff < far2Diff)
                  refStarts.Add(ref1);
                else
                  refStarts.Add(ref2);
              }
              break;
          }     // switch (pixCurr.Itype)
          // A continuation is a candidate whose first or last ref is one of refStarts.
          var loopSeg = candidateSegs.FirstOrDefault(s => refStarts.Contains(s.First()) || refStarts.Contains(s.Last()));
          // With no continuation, the path is kept as it stands, possibly open.
          if (loopSeg == null)
          {
            // self matched
            break;         // No continuation
          }
          currSeq = loopSeg;
          seqList.Remove(loopSeg);
          SegPath loopPath = loopSeg.ToPath();
          // Need reverse only if loop seg is on the my forward side.
          reverse = loopPath.EndPoint.FuzzyClose(accumPath.EndPoint, 0.001);
          if (reverse)
          {
            loopPath.Reverse();
          }
          accumPath.Append(loopPath);
          if (accumPath.Closed)
            break;
        }  // while (! accumPath.Closed)
        accumPath.Trim();
        accumPath.MergeArcs(0.001);
        ret.Add(accumPath);
      }
      return ret;
    }

    /// <summary>
    /// Given a SegRefSeq, produce a path interpretation of it's segments.
    /// </summary>
    /// <returns></returns>
    public SegPath ToPath()
    {
      // Each ref contributes one subsegment. Ends within 0.001 count as closed, and a Looped seq
      // is forced closed.
      SegPath p = new SegPath(this.Select(r => r.SubSegment()));
      p.ForceConnections();
      p.CheckSetEndClosed(0.001);
      if (! p.Closed && Looped)
        p.CloseEnds(0.001);
      return p;
    }
  }
}
