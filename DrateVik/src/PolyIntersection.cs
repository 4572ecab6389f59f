/*
 * Turns a list of raw pairwise Intersection records into PolyIntersection records. Each record
 * gives, for both of the two segments, the reference entering the hit and the reference leaving
 * it. ProcessIntersections runs three passes in a fixed order. First it marks redundant extended
 * cross hits as Used. Then it builds one record per coincident hit with FromCoincident, and
 * finally it builds records for the remaining unused cross or overlap hits with FromCross2, which
 * can return null to drop a hit. The passes share state only through the Used flag on the
 * Intersection objects in sixList; each builder sets that flag on neighbouring hits so later steps
 * skip them.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using QuavaFen;

namespace DrateVik
{
    public class PolyIntersection
   {
      #region Fields
      /// <summary>
      /// For a coincident record these are the two ends of the shared stretch; a cross record
      /// stores the same point in both.
      /// </summary>
      public Vector2 Point;
      public Vector2 Point2;
      public INTERSECTION Itype = INTERSECTION.NONE;

      /// <summary>
      /// Index 0 describes the segment from Ref1 and index 1 the segment from Ref2; entry refs
      /// arrive at the point and exit refs leave it.
      /// </summary>
      public SegRef[] EntryRefs = new SegRef[2];
      public SegRef[] ExitRefs = new SegRef[2];

      /// <summary>
      /// The original Intersection refs; CheckCross measures its angles from their StartPoint.
      /// </summary>
      public SegRef RefA = null;
      public SegRef RefB = null;

      /// <summary>
      /// Null until FromCoincident has all four refs and at least one end angle off the shared
      /// line; after that it decides IsCross for coincident records.
      /// </summary>
      public bool? CoincidentCross = null;
      #endregion

      #region Queries
      public bool UsesSeg(QuavaFen.Segment seg)
      {
         return AllRefs.Where(r => r.Seg == seg).Any();
      }

      public bool IsCross
      {
         get
         {
            return Itype == INTERSECTION.CROSS || (Itype == INTERSECTION.COINCIDENT && CoincidentCross == true);
         }
      }
      #endregion

      #region Refs
      public IEnumerable<SegRef> AllRefs
      {
         get
         {
            // Fixed order: entry0, exit0, entry1, exit1. Refs built from a neighbour lookup that
            // gave no segment are dropped, so a count of four means every neighbour exists.
            return new SegRef[] {EntryRefs[0], ExitRefs[0], EntryRefs[1], ExitRefs[1] }
               .Where(r => r != null && r.Seg != null);
         }
      }

      public IEnumerable<Segment> AllSegs
      {
         get
         {
            // A hit inside a segment lists that segment as both entry and exit, hence Distinct.
            return AllRefs.Select(r => r.Seg).Distinct();
         }
      }
      #endregion

      #region T of segment
      /// <summary>
      /// Returns the hit's parameter on seg: an entry ref reports its T2 and an exit ref its T1,
      /// and seg in neither array yields NaN.
      /// </summary>
      public double TofSeg(QuavaFen.Segment seg)
      {
         SegRef match = EntryRefs.FirstOrDefault(r => r.Seg == seg);
         if(match != null)
         {
            return match.T2;
         }

         match = ExitRefs.FirstOrDefault(r => r.Seg == seg);
         if(match != null)
         {
            return match.T1;
         }

         return double.NaN;
      }
      #endregion

      #region Cross check
      /// <summary>
      /// Uses the angles from RefA.StartPoint to the trend points just before and after the hit on
      /// side 0; these bound a wedge. Each side-1 direction, measured from RefB.StartPoint, is
      /// classified against that wedge. A class at or past SameAsReverse in enum order gives NONE.
      /// Equal classes put side 1 on one side of side 0 (OVERLAP), and differing classes mean side
      /// 1 passes through (CROSS).
      /// </summary>
      protected INTERSECTION CheckCross()
      {
         // calculate the angles from the points to the leading and trailing points on the subsegments
         double ang_1_to_entry_0 = (EntryRefs[0].SubSegment().EndTrendPoint - RefA.StartPoint).PolarAngle;
         double ang_1_to_exit_0 = (ExitRefs[0].SubSegment().StartTrendPoint - RefA.StartPoint).PolarAngle;

         double ang_2_to_entry_1 = (EntryRefs[1].SubSegment().EndTrendPoint - RefB.StartPoint).PolarAngle;
         double ang_2_to_exit_1 = (ExitRefs[1].SubSegment().StartTrendPoint - RefB.StartPoint).PolarAngle;

         // calculate whether entry_1 is between entry_0 and exit_0
         Math2.ANGLECLASSIFICATION lu = Math2.ClassifyAngleInRange(ang_2_to_entry_1, ang_1_to_entry_0, ang_1_to_exit_0, true);
         Math2.ANGLECLASSIFICATION ll = Math2.ClassifyAngleInRange(ang_2_to_exit_1, ang_1_to_entry_0, ang_1_to_exit_0, true);

         if(lu >= Math2.ANGLECLASSIFICATION.SameAsReverse || ll >= Math2.ANGLECLASSIFICATION.SameAsReverse)
         {
            return INTERSECTION.NONE;
         }

         if(lu == ll)
         {
            return INTERSECTION.OVERLAP;
         }

         return INTERSECTION.CROSS;
      }
      #endregion

      #region From coincident

      /// <summary>
      /// When the shared stretch starts at T1 == 0, the entry comes from the previous segment in
      /// the loop at parameter 1; when it ends at T2 == 1, the exit goes into the next segment at
      /// parameter 0. Otherwise the ref's own segment and T are used. This method always returns a
      /// record and marks six Used.
      /// </summary>
      protected static PolyIntersection FromCoincident(Intersection six, List<Intersection> sixList)
      {
         PolyIntersection ret = new PolyIntersection()
         {
            Point = six.Point,
            Point2 = six.Point2,
            RefA = six.Ref1,
            RefB = six.Ref2
         };

         ret.EntryRefs[0] = new SegRef(six.Ref1.T1 == 0 ? six.Ref1.Seg.PrevLoop() : six.Ref1.Seg,
            six.Ref1.StartPoint, six.Ref1.AtStart ? 1 : six.Ref1.T1, false);
         ret.ExitRefs[0] = new SegRef(six.Ref1.T2 == 1 ? six.Ref1.Seg.NextLoop() : six.Ref1.Seg,
            six.Ref1.EndPoint, six.Ref1.AtEnd ? 0 : six.Ref1.T2, true);

         ret.EntryRefs[1] = new SegRef(six.Ref2.T1 == 0 ? six.Ref2.Seg.PrevLoop() : six.Ref2.Seg,
            six.Ref2.StartPoint, six.Ref2.AtStart ? 1 : six.Ref2.T1, false);
         ret.ExitRefs[1] = new SegRef(six.Ref2.T2 == 1 ? six.Ref2.Seg.NextLoop() : six.Ref2.Seg,
            six.Ref2.EndPoint, six.Ref2.AtEnd ? 0 : six.Ref2.T2, true);

         ret.Itype = INTERSECTION.COINCIDENT;
         six.Used = true;

         if(ret.AllRefs.Count() == 4)
         {
            // The two refs run the same way when both start at Point or neither does. If they
            // differ, side 1's entry and exit are swapped below.
            bool at_start = six.Point == six.Ref1.StartPoint;
            bool cnt_start = six.Point == six.Ref2.StartPoint;

            Line line_exit = new Line(six.Point2, ret.ExitRefs[0].SubSegment().StartTrendPoint);
            Line line_this = new Line(six.Point2, at_start == cnt_start ?
               ret.ExitRefs[1].SubSegment().StartTrendPoint : ret.EntryRefs[1].SubSegment().EndTrendPoint);
            // The signed turn from side 0 to side 1 at each end is folded into (-180, 180]; for
            // example, 270 becomes -90.
            double d = line_exit.AngleTo(line_this, true);
            if(d > 180)
            {
               d -= 360;
            }

            Line line_entry = new Line(six.Point, ret.EntryRefs[0].SubSegment().EndTrendPoint);
            line_this = new Line(six.Point, at_start == cnt_start ?
               ret.EntryRefs[1].SubSegment().EndTrendPoint : ret.ExitRefs[1].SubSegment().StartTrendPoint);
            double e = line_entry.AngleTo(line_this, true);
            if(e > 180)
            {
               e -= 360;
            }

            // Math.Sign(0) is 0, so d = 0 with e = 45 gives different signs and sets
            // CoincidentCross to false.
            if((Math.Abs(d) != 180 && d != 0) || (Math.Abs(e) != 180 && e != 0))
            {
               ret.CoincidentCross = (Math.Sign(d) == Math.Sign(e));
            }
         }

         // Both ends of the stretch are checked so vertex hits there are not built again as
         // crosses in the final pass.
         handleOverlaps(six.Point, ret, six, sixList);
         handleOverlaps(six.Point2, ret, six, sixList);

         return ret;
      }
      #endregion

      #region From cross
      /// <summary>
      /// Before building refs, each side may be snapped to its segment's start or end by
      /// handleStartExtendedRef. The end is tried only when the start attempt fails.
      /// </summary>
      protected static PolyIntersection FromCross2(Intersection six, List<Intersection> sixList)
      {
         PolyIntersection ret = new PolyIntersection()
         {
            Point = six.Point,
            Point2 = six.Point,
            RefA = six.Ref1,
            RefB = six.Ref2
         };

         SegRef ref0 = six.Ref1;
         SegRef ref1 = six.Ref2;

         if(!handleStartExtendedRef(ref ref0, true, ref1.Seg, sixList))
         {
            handleStartExtendedRef(ref ref0, false, ref1.Seg, sixList);
         }

         if(!handleStartExtendedRef(ref ref1, true, ref0.Seg, sixList))
         {
            handleStartExtendedRef(ref ref1, false, ref0.Seg, sixList);
         }

         // A full ellipse starts and ends at the same spot, so a hit there is split into halves:
         // the second half enters and the first half leaves.
         if(ref0.AtOrNearTerminal &&
            (ref0.Seg is EllipticalArc && (ref0.Seg as EllipticalArc).IsFull))
         {
            ret.EntryRefs[0] = new SegRef(ref0.Seg, new Range(0.5, 1));
            ret.ExitRefs[0] = new SegRef(ref0.Seg, new Range(0, 0.5));
         }
         else
         {
            ret.EntryRefs[0] = new SegRef(ref0.AtStart ? ref0.Seg.PrevLoop() : ref0.Seg,
               six.Point, ref0.AtStart ? 1 : ref0.T, false);
            ret.ExitRefs[0] = new SegRef(ref0.AtEnd ? ref0.Seg.NextLoop() : ref0.Seg,
               six.Point, ref0.AtEnd ? 0 : ref0.T, true);
         }

         if(ref1.AtOrNearTerminal &&
            (ref1.Seg is EllipticalArc && (ref1.Seg as EllipticalArc).IsFull))
         {
            ret.EntryRefs[1] = new SegRef(ref1.Seg, new Range(0.5, 1));
            ret.ExitRefs[1] = new SegRef(ref1.Seg, new Range(0, 0.5));
         }
         else
         {
            ret.EntryRefs[1] = new SegRef(ref1.AtStart ? ref1.Seg.PrevLoop() : ref1.Seg,
               six.Point, ref1.AtStart ? 1 : ref1.T, false);
            ret.ExitRefs[1] = new SegRef(ref1.AtEnd ? ref1.Seg.NextLoop() : ref1.Seg,
               six.Point, ref1.AtEnd ? 0 : ref1.T, true);
         }

         int cnt = ret.AllRefs.Count();
         // Fewer than four refs means an open end, so the hit only touches.
         ret.Itype = cnt == 4 ? six.Itype : INTERSECTION.TOUCH;

         int coincedent_count = 0;
         int dist_segs = ret.AllSegs.Distinct().Count();

         // More than two distinct segments means the hit is at a vertex, and CheckCross must
         // decide; NONE drops the hit.
         if(cnt == 4 && dist_segs > 2)
         {
            ret.Itype = ret.CheckCross();
            if(ret.Itype == INTERSECTION.NONE)
            {
               return null;
            }
         }

         // Every side-0 segment is paired with every side-1 segment to find other raw hits at this
         // point.
         foreach(Segment sa in new Segment[] { ret.EntryRefs[0].Seg, ret.ExitRefs[0].Seg }.Where(s => s!=null).Distinct())
         {
            foreach(Segment sb in new Segment[] { ret.EntryRefs[1].Seg, ret.ExitRefs[1].Seg }.Where(s => s != null).Distinct())
            {
               var mix = Intersection.FindIx(sixList, sa, sb, six.Point);
               if(mix.Item1 != null)
               {
                  // Close enough to be the same hit, so it is consumed; other hits found this way
                  // are counted as confirmations.
                  if(mix.Item2 < 0.000025)
                  {
                     mix.Item1.Used = true;
                     if(mix.Item1 != six)
                     {
                        coincedent_count++;
                     }
                  }
                  else if(mix.Item2 < 0.0001 && coincedent_count == 0 && six.Fuzzy)
                  {
                     return null;
                  }
                  else
                  {
                     // When exactly one of the pair comes from an extended segment, that one is
                     // discarded: six itself (return null) or the other hit.
                     if(six.Extended ^ mix.Item1.Extended)
                     {
                        if(six.Extended)
                        {
                           six.Used = true;
                           return null;
                        }
                        else
                        {
                           mix.Item1.Used = true;
                           coincedent_count++;
                        }
                     }
                  }
               }
               else
               {
                  // A fuzzy hit with no matching hit and no confirmation so far is dropped.
                  if(six.Fuzzy && coincedent_count==0)
                  {
                     return null;
                  }
               }
            }
         }

         return ret;
      }


      static void handleOverlaps(Vector2 pt, PolyIntersection pix, Intersection six, List<Intersection> sixList)
      {
         // For side ind, returns the neighbouring entry or exit segment (not the segment six[ind]
         // refers to) whose adjoining end lies fuzzily at pt, or null.
         Func<int, Segment> atPt = ind =>
         {
            if(pix.EntryRefs[ind].Seg != null && pix.EntryRefs[ind].Seg != six[ind].Seg)
            {
               if(pix.EntryRefs[ind].EndPoint.FuzzyClose(pt))
               {
                  return pix.EntryRefs[ind].Seg;
               }
            }
            if(pix.ExitRefs[ind].Seg != null && pix.ExitRefs[ind].Seg != six[ind].Seg)
            {
               if(pix.ExitRefs[ind].StartPoint.FuzzyClose(pt))
               {
                  return pix.ExitRefs[ind].Seg;
               }
            }
            return null;
         };

         // Marks a non-coincident hit between sa and sb near pt as Used; coincident hits are left
         // for their own record.
         Action<Segment, Segment> checkWith = (sa, sb) =>
         {
            if(sa == null) return;
            var r = Intersection.FindIx(sixList, sa, sb, pt);
            if(r.Item1 != null && r.Item2 < 0.0015 * 0.0015)
            {
               if(r.Item1.Itype != INTERSECTION.COINCIDENT)
               {
                  r.Item1.Used = true;
               }
            }
         };

         // We don't want cases where we touch at start/end of closed segs and overlap XSs,
         //   but I don't know them all.  Check the entry/exit segs for what we *do* know.
         Segment[] oth = new Segment[2]
         {
         atPt(0),
         atPt(1)
         };
         // Each side's neighbour is checked against the other side's segment, and the two
         // neighbours are checked against each other when both exist.
         checkWith(oth[0], six.Ref2.Seg);
         checkWith(oth[1], six.Ref1.Seg);
         if(oth[0] != null && oth[1] != null)
         {
            checkWith(oth[0], oth[1]);
         }
      }

      /// <summary>
      /// If r lies near the chosen terminal, the adjoining loop segment may already meet o at its
      /// matching opposite end. In that case the hit belongs at the shared vertex, and r is moved
      /// to parameter 0 or 1 on its own segment (returns true). When that adjoining hit is already
      /// Used, r is left as is and false is returned.
      /// </summary>
      static bool handleStartExtendedRef(ref SegRef r, bool start, Segment o, List<Intersection> sixList)
      {
         Segment pair;
         if(start ? r.NearStart : r.NearEnd)
         {
            pair = start ? r.Seg.PrevLoop() : r.Seg.NextLoop();
            if(pair != null)
            {
               // The null-conditional with == true treats a hit with no ref on pair as no match.
               var oth = sixList.Where(i => i.UsesSeg(o) && (start?i.RefOfSeg(pair)?.AtOrNearEnd:i.RefOfSeg(pair)?.AtOrNearStart)==true);
               if(oth.Any())
               {
                  if(oth.First().Used)
                  {
                     return false;
                  }

                  r = new SegRef(r.Seg, start?0:1);
                  return true;
               }
            }
         }

         return false;
      }
      #endregion

      #region Process
      public static List<PolyIntersection> ProcessIntersections(List<Intersection> sixList)
      {
         // Filter out cross points "to ray" of coincident/overlap points...
         foreach(Intersection six in sixList.Where(i => i.Itype == INTERSECTION.CROSS))
         {
            SegRef refA;
            SegRef refB;
            // Only hits where one side is extended past its segment are tested; refA is that side.
            if(six.Ref1.Extended)
            {
               refA = six.Ref1;
               refB = six.Ref2;
            }
            else if(six.Ref2.Extended)
            {
               refA = six.Ref2;
               refB = six.Ref1;
            }
            else
            {
               continue;
            }

            // This is the segment adjoining the extended end.
            Segment rayTest = refA.AtOrNearStart ? refA.Seg.PrevCircular() : refA.Seg.NextCircular();
            if(rayTest != null)
            {
               var others = sixList.Where(i => i.UsesSegs(rayTest, refB.Seg));

               if(others.Any())
               {
                  // This is the outward direction past the extended end: the tangent at T = 1, or
                  // the negated tangent at T = 0.
                  Vector2 endpoint = refA.AtOrNearEnd ? refA.Seg.TangentAtT(1) : -refA.Seg.TangentAtT(0);
                  var ray = Line.FromPtDirection(refA.StartPoint, endpoint, LINETYPE.EXTENDED);
                  // Any() guarantees Aggregate has an element. The nearest other hit lying within
                  // 0.001 of the ray shows that this cross duplicates it.
                  if(others.Select(i => new { six = i, d = i.Point.DistanceToLine(ray)})
                     .Aggregate((curMin, x) => (x.d < curMin.d ? x : curMin)).d < 0.001)
                  {
                     six.Used = true;
                  }
               }
            }
         }

         // Handle coincidences
         List<PolyIntersection> pixList = new List<PolyIntersection>();
         foreach(Intersection six in sixList.Where(i => i.Itype == INTERSECTION.COINCIDENT))
         {
            // FromCoincident never returns null, so every coincident hit yields a record.
            pixList.Add(FromCoincident(six, sixList));
         }

         // Handle the rest
         foreach(Intersection six in sixList.Where(i => !i.Used))
         {
            switch(six.Itype)
            {
               case INTERSECTION.COINCIDENT:
                  break;
               case INTERSECTION.CROSS:
               case INTERSECTION.OVERLAP:
                  var pix = FromCross2(six, sixList);
                  if(pix != null)
                  {
                     pixList.Add(pix);
                  }
                  break;
            }
         }

         return pixList;
      }
      #endregion

      #region ToString

      public override string ToString()
      {
         return $"{Itype} @ ({Point}) with {RefA} x {RefB}";
      }
      #endregion
   }
   }
