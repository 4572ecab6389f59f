/*
 * Turns raw pairwise segment intersections into path-level intersections, then splits the segments
 * involved at those points. ProcessIntersections first drops crosses that an extended terminal
 * makes redundant. It then builds one PathIntersection per coincident overlap, and one per
 * remaining unused cross or tangent. Each builder marks matching reports in the shared list as
 * Used, so later passes skip them. Each PathIntersection keeps, per side (0 for RefA's path, 1 for
 * RefB's), an entry ref arriving at the point and an exit ref leaving it, possibly on the previous
 * or next loop segment. PatchIxRefs then cuts every involved segment at the recorded parameters
 * and swaps those refs for the resulting pieces, so it runs on ProcessIntersections' output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// An intersection of two segment paths referenced by <see cref="RefA"/> and <see cref="RefB"/>.
    /// </summary>
    public class PathIntersection {

// ---[ Properties ]------------------------------------------------

        public Vector2 Point;
        /// <summary>
        /// Far end of a coincident overlap; FromCross2 sets it equal to Point.
        /// </summary>
        public Vector2 Point2;
        public INTERSECTION Itype;
        public object Tag;

        public SegRef RefA;
        public SegRef RefB;
        /// <summary>
        /// Index 0 belongs to RefA's path and index 1 to RefB's. An entry ref ends at the
        /// intersection and an exit ref starts there. A slot's ref can lack a segment when PrevLoop
        /// or NextLoop gives none.
        /// </summary>
        public readonly SegRef[] EntryRefs = new SegRef[2];
        public readonly SegRef[] ExitRefs = new SegRef[2];
        /// <summary>
        /// Set only by FromCoincident, from the angle test there.
        /// </summary>
        public bool CoincidentCross;

        /// <summary>
        /// Gets whether the supplied <see cref="Segment"/> is used by the entry or exit references
        /// of this intersection.
        /// </summary>
        /// <param name="seg"><see cref="Segment"/> to check.</param>
        /// <returns>Whether this <see cref="PathIntersection"/> uses the supplied <see cref="Segment"/>.</returns>
        public bool UsesSeg(Segment seg) {
            return AllRefs.Where(r=> r.Seg==seg).Any();
        }
        /// <summary>
        /// Gets whether the supplied <see cref="Segment"/> is used by the entry, exit or coincident
        /// references of this intersection.
        /// </summary>
        /// <param name="seg"><see cref="Segment"/> to check.</param>
        /// <returns>Whether this <see cref="PathIntersection"/> uses the supplied <see cref="Segment"/>.</returns>
        public bool UsesSeg2(Segment seg) {
            return AllRefs2.Where(r => r.Seg == seg).Any();
        }
        /// <summary>
        /// Returns true for an in-plane cut (<see cref="INTERSECTION.CROSS"/> or coincidence.
        /// </summary>
        public bool IsCross => (Itype == INTERSECTION.CROSS) || CoincidentCross;

        /// <summary>
        /// Enumerates all <see cref="EntryRefs"/> and <see cref="ExitRefs"/> values with a segment from this
        /// intersection.
        /// </summary>
        /// <returns>An enumerable collection of <see cref="SegRef"/>s</returns>
        public IEnumerable<SegRef> AllRefs => new SegRef[] { EntryRefs[0], ExitRefs[0], EntryRefs[1], ExitRefs[1] }
                .Where(r => r?.Seg != null);
        /// <summary>
        /// Like AllRefs but also yields RefA and RefB, so UsesSeg2 and AllSegs2 also count segments
        /// that appear only in the coincident refs.
        /// </summary>
        public IEnumerable<SegRef> AllRefs2 => new SegRef[] { EntryRefs[0], ExitRefs[0], EntryRefs[1], ExitRefs[1], RefA, RefB }
                .Where(r => r?.Seg != null);

        /// <summary>
        /// Enumerates the distinct segments of <see cref="AllRefs"/> from this
        /// intersection.
        /// </summary>
        /// <returns>An enumerable collection of <see cref="Segment"/>s</returns>
        public IEnumerable<Segment> AllSegs => AllRefs.Select(r => r.Seg).Distinct();
        public IEnumerable<Segment> AllSegs2 => AllRefs2.Select(r => r.Seg).Distinct();

        /// <summary>
        /// Returns side A's ref and side B's ref at one end of a coincident overlap: the start end
        /// when start is true, otherwise the far end. When both refs begin within 0.001 of each
        /// other they run the same way, so B's entry pairs with A's entry. Otherwise B runs
        /// backwards and its exit lies at A's start.
        /// </summary>
        public (SegRef Start, SegRef End) GetCoincEndRefs(bool start) {

            bool flip = RefB.StartPoint.FuzzyClose(RefA.StartPoint, 0.001);
            if (start) return (EntryRefs[0], flip ? EntryRefs[1] : ExitRefs[1]);
            return (ExitRefs[0], flip ? ExitRefs[1] : EntryRefs[1]);
            
        }

        /// <summary>
        /// Finds the slot holding r by ==, checking entries before exits, so a ref stored in two
        /// slots reports the first. RefA and RefB are recognised only for coincident intersections;
        /// anything else yields None with Side -1.
        /// </summary>
        public PixIndex GetIndex(SegRef r) {
            if (r==EntryRefs[0]) {
                return new PixIndex() { Role = PixIndexRole.Entry, Side = 0 };
            } else if (r == EntryRefs[1]) {
                return new PixIndex() { Role = PixIndexRole.Entry, Side = 1 };
            } else if (r == ExitRefs[0]) {
                return new PixIndex() { Role = PixIndexRole.Exit, Side = 0 };
            } else if (r == ExitRefs[1]) {
                return new PixIndex() { Role = PixIndexRole.Exit, Side = 1 };
            } else if (Itype == INTERSECTION.COINCIDENT) {
                if (r==RefA) return new PixIndex() { Role = PixIndexRole.Coincident, Side = 0 };
                else if (r == RefB) return new PixIndex() { Role = PixIndexRole.Coincident, Side = 1 };
            }
            return new PixIndex() { Role = PixIndexRole.None, Side = -1 };
        }

        /// <summary>
        /// Inverse of GetIndex. Any role other than Entry or Exit that passes the guard reads RefA
        /// or RefB, without checking Itype.
        /// </summary>
        public SegRef GetRef(PixIndex index) {
            if (index.Side < 0 || index.Side > 1 || index.Role == PixIndexRole.None) return null;
            switch (index.Role) {
                case PixIndexRole.Entry: return EntryRefs[index.Side];
                case PixIndexRole.Exit: return ExitRefs[index.Side];
                default: return (index.Side == 0 ? RefA : RefB);
            }
        }

        /// <summary>
        /// Leaving r2 at its default null clears the slot; invalid indexes are ignored.
        /// </summary>
        public void SetRef(PixIndex index, SegRef r2 = null) {
            if (index.Side < 0 || index.Side > 1 || index.Role == PixIndexRole.None) return;
            switch (index.Role) {
                case PixIndexRole.Entry: EntryRefs[index.Side] = r2; break;
                case PixIndexRole.Exit: ExitRefs[index.Side] = r2; break;
                case PixIndexRole.Coincident: if (index.Side == 0) RefA = r2; else RefB = r2; break;
            }
        }

        /// <summary>
        /// Yields an index for every ref on seg. For coincident intersections RefA and RefB are
        /// tested as well, so one segment can produce several indexes.
        /// </summary>
        public IEnumerable<PixIndex> GetSegIndexes(Segment seg) {
            foreach(var r in AllRefs.Where(r => (r.Seg == seg))) {
                yield return GetIndex(r);
            }
            if (Itype == INTERSECTION.COINCIDENT) {
                foreach(var r in new SegRef[] { RefA, RefB }.Where(r => (r?.Seg == seg))) {
                    yield return GetIndex(r);
                }
            }
        }

        /// <summary>
        /// Same as GetSegIndexes, but for every ref that has a segment.
        /// </summary>
        public IEnumerable<PixIndex> GetAllIndexes() {
            foreach (var r in AllRefs) {
                yield return GetIndex(r);
            }
            if (Itype == INTERSECTION.COINCIDENT) {
                foreach (var r in new SegRef[] { RefA, RefB }.Where(r => (r?.Seg != null))) {
                    yield return GetIndex(r);
                }
            }
        }


// ---[ Methods ]---------------------------------------------------

        /// <summary>
        /// returns one of: CROSS, TANGENT or NO_CROSS
        /// </summary>
        protected INTERSECTION CheckCross() {
            // Directions are measured from RefA's and RefB's start points toward trend points on
            // the adjoining pieces: the end of each entry piece and the start of each exit piece.
            double entryA = (EntryRefs[0].SubSegment().EndTrendPoint - RefA.StartPoint).PolarAngle;
            double exitA = (ExitRefs[0].SubSegment().StartTrendPoint - RefA.StartPoint).PolarAngle;
            double entryB = (EntryRefs[1].SubSegment().EndTrendPoint - RefB.StartPoint).PolarAngle;
            double exitB = (ExitRefs[1].SubSegment().StartTrendPoint - RefB.StartPoint).PolarAngle;

            // B's arrival and departure angles are classified against A's wedge from entry to
            // exit. Either one at or past BOUNDARY in the enum order gives NO_CROSS. Both on the
            // same side means B touches A and turns back (TANGENT); opposite sides mean it passes
            // through (CROSS).
            Math2.ANGLECLASSIFICATION entryClass = Math2.ClassifyAngleInRange(entryB, entryA, exitA, true);
            Math2.ANGLECLASSIFICATION exitClass = Math2.ClassifyAngleInRange(exitB, entryA, exitA, true);
            if (entryClass >= Math2.ANGLECLASSIFICATION.BOUNDARY || exitClass >= Math2.ANGLECLASSIFICATION.BOUNDARY) {
                return INTERSECTION.NO_CROSS;
            }
            if (entryClass == exitClass) {
                return INTERSECTION.TANGENT;
            }
            else {
                return INTERSECTION.CROSS;
            }

        }

        /// <summary>
        /// Builds the path intersection for an overlap running from Point to Point2 and marks six
        /// as used. Each side's entry is the previous loop segment, ending at t=1, when the overlap
        /// starts at T1=0; otherwise it is the same segment. Exits likewise use the next loop
        /// segment when T2=1.
        /// </summary>
        protected static PathIntersection FromCoincident(Intersection six, List<Intersection> sixList) {
            var pix = new PathIntersection() { Point = six.Point, Point2=six.Point2, RefA = six.Ref1, RefB=six.Ref2 };
            pix.EntryRefs[0] = new SegRef((six.Ref1.T1 == 0d ? six.Ref1.Seg.PrevLoop : six.Ref1.Seg),
                six.Ref1.StartPoint, six.Ref1.AtStart ? 1d : six.Ref1.T1, false);
            pix.ExitRefs[0] = new SegRef((six.Ref1.T2 == 1d ? six.Ref1.Seg.NextLoop : six.Ref1.Seg),
                six.Ref1.EndPoint, six.Ref1.AtEnd ? 0d : six.Ref1.T2, true);
            pix.EntryRefs[1] = new SegRef((six.Ref2.T1 == 0d ? six.Ref2.Seg.PrevLoop : six.Ref2.Seg),
                six.Ref2.StartPoint, six.Ref2.AtStart ? 1d : six.Ref2.T1, false);
            pix.ExitRefs[1] = new SegRef((six.Ref2.T2 == 1d ? six.Ref2.Seg.NextLoop : six.Ref2.Seg),
                six.Ref2.EndPoint, six.Ref2.AtEnd ? 0d : six.Ref2.T2, true);
            pix.Itype = INTERSECTION.COINCIDENT;
            six.Used = true;
            // The crossing test runs only when all four neighbours exist; otherwise
            // CoincidentCross stays false.
            if (pix.AllRefs.Count()==4) {
                // flip1 and flip2 record, by exact comparison, whether each ref starts at Point.
                // When they agree, B's exit is compared with A's exit at Point2 and B's entry with
                // A's entry at Point; when they differ, B's entry and exit swap roles.
                bool flip1 = six.Point == six.Ref1.StartPoint;
                bool flip2 = six.Point == six.Ref2.StartPoint;
                Line l1 = new Line(six.Point2, pix.ExitRefs[0].SubSegment().StartTrendPoint, LINETYPE.Line);
                Line l2 = new Line(six.Point2, (flip1==flip2?pix.ExitRefs[1].SubSegment().StartTrendPoint : pix.EntryRefs[1].SubSegment().EndTrendPoint), LINETYPE.Line);
                // Folds the angle into (-180, 180], e.g. 270 becomes -90, so its sign tells which
                // side of A's line B lies on.
                double a1 = l1.AngleTo(l2,true);
                if (a1 > 180d) a1-= 360;
                l1 = new Line(six.Point, pix.EntryRefs[0].SubSegment().EndTrendPoint, LINETYPE.Line);
                l2 = new Line(six.Point, (flip1 == flip2 ? pix.EntryRefs[1].SubSegment().EndTrendPoint : pix.ExitRefs[1].SubSegment().StartTrendPoint), LINETYPE.Line);
                double a2 = l1.AngleTo(l2,true);
                if (a2 > 180d) a2-= 360;
                // If both angles are 0 or ±180, B stays collinear with A at both ends and
                // CoincidentCross keeps its value. Otherwise equal signs count as a crossing. At
                // Point the reference line points back along A's entry, while at Point2 it points
                // forward along A's exit, so equal signs put B on opposite sides of A. E.g. a1=30,
                // a2=40 gives true; a1=30, a2=-20 or a1=0, a2=30 gives false.
                if ((Math.Abs(a1)!=180d && a1 != 0d) || (Math.Abs(a2) != 180d && a2 != 0d)) {
                    pix.CoincidentCross = (Math.Sign(a1) == Math.Sign(a2));
                }
            }
            // Either end of the overlap may lie on a segment terminal; these calls mark the
            // separate cross reports there as used.
            AdjustTerminalsForTouch(six.Point, six, pix, sixList);
            AdjustTerminalsForTouch(six.Point2, six, pix, sixList);
            return pix;
        }

        /// <summary>
        /// Builds the path intersection for a single cross or tangent point. Returns null when the
        /// paths only touch, or when six is dropped as fuzzy or extended.
        /// </summary>
        protected static PathIntersection FromCross2(Intersection six, List<Intersection> sixList) {

            var pix = new PathIntersection() { Point = six.Point, Point2=six.Point, RefA=six.Ref1, RefB=six.Ref2 };
            //Determine the segment decomposition at the intersection. The simple case
            //is where we take A entering and exiting and B crossing at the point, but
            //this ignores the situation where intersections close to terminals are
            //reported by Intersection. These can often be as close as 0.001mm to the
            //terminals depending on floating-point quirks. So we reference them as
            //the terminal itself, so in the more complex case, we design A entering or
            //exiting and B entering or exiting - which of these four combinations is
            //dictated by the near-terminal situations.
            var r1 = six.Ref1;
            var r2 = six.Ref2;
            // Snaps each ref to its start, or failing that its end, when it is near a terminal
            // whose loop neighbour also meets the other path. This makes AtStart or AtEnd true, so
            // the neighbour becomes the entry or exit below.
            if (!AdjustIfNearTerminalAtOther(ref r1, true, r2.Seg, sixList)) AdjustIfNearTerminalAtOther(ref r1, false, r2.Seg, sixList);
            if (!AdjustIfNearTerminalAtOther(ref r2, true, r1.Seg, sixList)) AdjustIfNearTerminalAtOther(ref r2, false, r1.Seg, sixList);
            // A full ellipse is split at t=0.5, so its own halves serve as entry and exit around
            // its terminal.
            if (r1.AtOrNearTerminal && (r1.Seg is EllipticalArc arc) && arc.IsFull) {
                pix.EntryRefs[0] = new SegRef(r1.Seg, new Range(0.5, 1d));
                pix.ExitRefs[0] = new SegRef(r1.Seg, new Range(0d, 0.5));
            } else {
                // At a start, the entry is the end (t=1) of the previous loop segment; at an end,
                // the exit is the start (t=0) of the next. Otherwise both share r1.Seg, split at
                // r1.T.
                pix.EntryRefs[0] = new SegRef((r1.AtStart ? r1.Seg.PrevLoop : r1.Seg), six.Point, (r1.AtStart ? 1d : r1.T), false);
                pix.ExitRefs[0] = new SegRef((r1.AtEnd ? r1.Seg.NextLoop : r1.Seg), six.Point, (r1.AtEnd ? 0d : r1.T), true);
            }
            if (r2.AtOrNearTerminal && (r2.Seg is EllipticalArc arc2) && arc2.IsFull) {
                pix.EntryRefs[1] = new SegRef(r2.Seg, new Range(0.5, 1d));
                pix.ExitRefs[1] = new SegRef(r2.Seg, new Range(0d, 0.5));
            } else {
                pix.EntryRefs[1] = new SegRef((r2.AtStart ? r2.Seg.PrevLoop : r2.Seg), six.Point, (r2.AtStart ? 1d : r2.T), false);
                pix.ExitRefs[1] = new SegRef((r2.AtEnd ? r2.Seg.NextLoop : r2.Seg), six.Point, (r2.AtEnd ? 0d : r2.T), true);
            }
            // Fewer than four refs means a path has no neighbour here, so the result is NO_CROSS.
            var useRefs = pix.AllRefs.Count();
            pix.Itype = (useRefs == 4 ? six.Itype : INTERSECTION.NO_CROSS);
            var useSegs = pix.AllSegs.Count();
            // With only two distinct segments, both sides are mid-segment and six's own type
            // stands. A terminal split brings in a neighbour, so the angles must decide whether B
            // really passes through A.
            if (useRefs == 4 && useSegs > 2) {
                pix.Itype = pix.CheckCross();
                if (pix.Itype == INTERSECTION.NO_CROSS) {
                    return null;
                }
            } 

            // Every A-side and B-side segment pair is looked up near the point. Reports within
            // 0.000025 describe the same junction and are marked used, so ProcessIntersections
            // skips them; used counts the ones other than six.
            int used = 0;
            foreach(Segment s1 in new Segment[] { pix.EntryRefs[0].Seg, pix.ExitRefs[0].Seg }.Where(s => s!=null).Distinct()) {
                foreach (Segment s2 in new Segment[] { pix.EntryRefs[1].Seg, pix.ExitRefs[1].Seg }.Where(s => s != null).Distinct()) {
                    var found = Intersection.FindIx(sixList, s1, s2, six.Point);
                    if (found.Ix!=null) {
                        if (found.Dist < 0.000025) {
                            found.Ix.Used = true;
                            if (found.Ix != six) used++;
                        } else {
                            // A fuzzy six is dropped when it has not yet matched any report and
                            // either finds only a near miss here or finds no report at all for a
                            // pair.
                            if (found.Dist<0.0001 && used==0 && six.Fuzzy) {
                                return null;
                            }
                            // When exactly one of the two reports comes from an extended segment,
                            // the extended one is discarded: either six itself, or the found
                            // report, which then also counts as used.
                            if (six.Extended ^ found.Ix.Extended) {
                                if (six.Extended) {
                                    six.Used = true;
                                    return null;
                                } else {
                                    found.Ix.Used = true;
                                    used++;
                                }
                            }
                        }
                    } else if (six.Fuzzy && used==0) return null;
                }
            }

            return pix;
        }

        /// <summary>
        /// At an overlap end pt, marks as used any non-coincident report within 2.25e-06 of pt
        /// between a touching neighbour segment and the other path's segment, or between both
        /// sides' neighbours.
        /// </summary>
        private static void AdjustTerminalsForTouch(Vector2 pt, Intersection ix, PathIntersection pix, List<Intersection> sixList) {
            const double TOL = 0.001;
            // Tries the entry segment first, then the exit segment. Returns null when neither
            // differs from ix[index].Seg with its terminal within TOL of pt.
            Segment fAtEntry(int index) {
                if (pix.EntryRefs[index].Seg != null && (pix.EntryRefs[index].Seg != ix[index].Seg)) {
                    if (pix.EntryRefs[index].EndPoint.FuzzyClose(pt, TOL)) {
                        return pix.EntryRefs[index].Seg;
                    }
                }
                if (pix.ExitRefs[index].Seg != null && (pix.ExitRefs[index].Seg != ix[index].Seg)) {
                    if (pix.ExitRefs[index].StartPoint.FuzzyClose(pt, TOL)) {
                        return pix.ExitRefs[index].Seg;
                    }
                }
                return null;
            };
            var entry1 = fAtEntry(0);
            var entry2 = fAtEntry(1);
            AdjustProximity(entry1, ix.Ref2.Seg);
            AdjustProximity(entry2, ix.Ref1.Seg);
            if (entry1!=null && entry2!=null) AdjustProximity(entry1,entry2);

            void AdjustProximity(Segment a, Segment b) {
                if (a == null) return;
                var found = Intersection.FindIx(sixList, a, b, pt);
                if (found.Ix != null && found.Dist < 2.25e-06) {
                    if (found.Ix.Itype != INTERSECTION.COINCIDENT) {
                        found.Ix.Used = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// When r is near the chosen terminal and its loop neighbour meets segment o at the
        /// adjoining terminal, replaces r with a ref at t=0 or 1 and returns true. If the first
        /// such report is already used, r is kept. Example: r at t=0.0002 near its start, previous
        /// segment P meets o at P's end in an unused report, so r becomes t=0.
        /// </summary>
        private static bool AdjustIfNearTerminalAtOther(ref SegRef r, bool start, Segment o, List<Intersection> sixList) {
            
            bool near = start ? r.NearStart : r.NearEnd;
            if (near) {
                Segment pair = start ? r.Seg.PrevLoop : r.Seg.NextLoop;
                if (pair!=null) {
                    var options = sixList.Where(i => i.UsesSeg(o) && (start ? i.RefOfSeg(pair)?.AtOrNearEnd : i.RefOfSeg(pair)?.AtOrNearStart).GetValueOrDefault());
                    if (options.Any()) {
                        if (options.First().Used) return false; //discard if other pair has a cross there
                        r = new SegRef(r.Seg, (start ? 0 : 1));
                        return true;
                    }
                }
            }
            return false;
        }

        public static List<PathIntersection> ProcessIntersections(List<Intersection> sixList) {
            /*
             * Mark crosses at a terminal that attaches to another segment's terminal. This is a rough guess
             * that can be true sometimes, but it prevents complications trying to sort out crosses among
             * multiple sub-trail segments.
             */
            foreach(var c in sixList.Where(i=>i.Itype==INTERSECTION.CROSS)) {
                SegRef r;
                SegRef other;
                Segment pair;
                Line ray;
                // Only crosses with an extended ref are examined, Ref1 first. pair is the circular
                // neighbour at the terminal that ref is near.
                if (c.Ref1.Extended) {
                    r = c.Ref1;
                    other = c.Ref2;
                    pair = c.Ref1.AtOrNearStart ? r.Seg.PrevCircular : r.Seg.NextCircular;
                } else if (c.Ref2.Extended) {
                    r = c.Ref2;
                    other = c.Ref1;
                    pair = c.Ref2.AtOrNearStart ? r.Seg.PrevCircular : r.Seg.NextCircular;
                } else continue;
                if (pair != null) {
                    var pairIx = sixList.Where(i => i.UsesSegs(pair, other.Seg));
                    if (pairIx.Any()) {
                        // The ray leaves r's terminal outward: forward along the tangent at t=1
                        // near the end, backward along the tangent at t=0 otherwise.
                        var tanPt = (r.AtOrNearEnd ? r.Seg.TangentAtT(1d) : -r.Seg.TangentAtT(0d));
                        ray = Line.FromPtDirection(r.StartPoint, tanPt, LINETYPE.Ray);
                        // Picks the report between pair and the other segment nearest the ray. If
                        // it lies within 0.001, c is marked used and yields no path intersection.
                        var near = pairIx.Select(i => (i, i.Point.DistanceToLine(ray))).Aggregate((curMin,x)=>(x.Item2<curMin.Item2? x : curMin));
                        if (near.Item2 < 0.001) c.Used = true;
                    }
                }
            }


            var coinc = sixList.Where(i => i.Itype == INTERSECTION.COINCIDENT);
            var pixList = new List<PathIntersection>();
            // Coincident reports are converted first, whatever their Used flag; each marks itself
            // and touching crosses as used.
            foreach(var ix in coinc) pixList.Add(FromCoincident(ix, sixList));
            // notUsed is a deferred query, so reports that FromCross2 marks used during this loop
            // are skipped when reached. Only crosses and tangents are converted.
            var notUsed = sixList.Where(i => !i.Used);
            foreach (var ix in notUsed) {
                switch (ix.Itype) {
                    case INTERSECTION.CROSS:
                    case INTERSECTION.TANGENT:
                        var pix = FromCross2(ix, sixList);
                        if (pix != null) pixList.Add(pix);
                        break;
                }
            }
            return pixList;
        }

        /// <summary>
        /// Returns null, not an empty list, when pixList is empty. Otherwise splits each referenced
        /// segment at its cut parameters and writes the pieces back into the refs. Returns all
        /// pieces, in t order per segment.
        /// </summary>
        public static List<SegRef> PatchIxRefs(List<PathIntersection> pixList) {
            if (pixList.Count==0) return null;
            var segs = pixList.SelectMany(i => i.AllSegs2).Distinct().ToList();
            var allCuts = new List<SegRef>();
            foreach(var seg in segs) {
                var ixList = pixList.Where(i => i.UsesSeg2(seg)).ToList();
                if (ixList.Count == 0) continue;
                if (seg.Phantom) seg.Phantom = false;
                var tPts = new SortedDictionary<double,Vector2>();
                // Keeps the first point recorded for a parameter; later entries at the same t are
                // ignored.
                void MapPoint(double n, Vector2 pt) {
                    if (!tPts.TryGetValue(n, out var junk)) tPts.Add(n, pt);
                }
                foreach(var i in ixList) {
                    // Only crosses, coincidences and tangents cut the segment; NO_CROSS
                    // intersections are skipped here and below.
                    if (i.Itype==INTERSECTION.CROSS || i.Itype==INTERSECTION.COINCIDENT || i.Itype==INTERSECTION.TANGENT) {
                        foreach(PixIndex index in i.GetSegIndexes(seg)) {
                            var r = i.GetRef(index);
                            // An entry ref ends at the cut, so its T2 is recorded; an exit ref
                            // starts there, so its T1 is recorded. A coincident ref contributes
                            // both ends.
                            switch(index.Role) {
                                case PixIndexRole.Entry: {
                                        MapPoint(r.T2, r.EndPoint);
                                        break;
                                    }
                                case PixIndexRole.Exit: {
                                        MapPoint(r.T1, r.StartPoint);
                                        break;
                                    }
                                case PixIndexRole.Coincident: {
                                        MapPoint(r.T1, r.StartPoint); MapPoint(r.T2, r.EndPoint);
                                        break;
                                    }
                            }
                        }
                    }
                }
                // Terminals 0 and 1 are added when missing, so the pieces cover the whole segment;
                // with no cuts this gives one piece from 0 to 1.
                if (tPts.Count==0 || tPts.First().Key!=0d) tPts.Add(0d, seg.StartPoint);
                if (tPts.Last().Key!=1d) tPts.Add(1d, seg.EndPoint);

                var cutsForSeg = new SortedDictionary<double, SegRef>();
                double t0 = tPts.First().Key;
                Vector2 p0 = tPts.First().Value;
                // Each piece is keyed by its end parameter. Example: cuts at 0.3 and 0.7 give
                // pieces [0,0.3], [0.3,0.7] and [0.7,1], keyed 0.3, 0.7 and 1.
                foreach(var pt in tPts.Skip(1)) {
                    cutsForSeg[pt.Key] = new SegRef(seg, p0, t0, pt.Value, pt.Key);
                    t0 = pt.Key;
                    p0 = pt.Value;
                }

                // A second pass replaces the refs after all pieces exist, and every key looked up
                // was mapped in the first pass. In the example, an entry ending at 0.3 gets
                // [0,0.3] and an exit starting at 0.3 gets [0.3,0.7], the first piece ending after
                // it. A coincident ref gets the piece ending at its T2.
                foreach (var i in ixList.Where(x => x.Itype==INTERSECTION.CROSS || x.Itype==INTERSECTION.COINCIDENT || x.Itype==INTERSECTION.TANGENT)) {
                    foreach(PixIndex index in i.GetSegIndexes(seg)) {
                        var r = i.GetRef(index);
                        switch(index.Role) {
                            case PixIndexRole.Entry: {
                                    i.SetRef(index, cutsForSeg[r.T2]);
                                    break;
                                }
                            case PixIndexRole.Exit: {
                                    var sr = cutsForSeg.First(c=>c.Key>r.T1).Value;
                                    i.SetRef(index, sr);
                                    break;
                                }
                            case PixIndexRole.Coincident: {
                                    var sr = cutsForSeg[r.T2];
                                    i.SetRef(index, sr);
                                    break;
                                }
                        }
                    }
                }

                allCuts.AddRange(cutsForSeg.Values);

            }
            return allCuts;
        }



        public override string ToString() {
            return $"{Itype} @ ({Point}) with {RefA} x {RefB}";
        }
    }

    /// <summary>
    /// Addresses a slot of a PathIntersection: Role picks the entry, exit or coincident ref, and
    /// Side picks path 0 (RefA's) or 1 (RefB's). GetIndex uses None with Side -1 for no slot.
    /// </summary>
    public struct PixIndex {
        public PixIndexRole Role;
        public int Side;

        public PixIndex(PixIndexRole role, int side) {
            Role = role;
            Side = side;
        }
    }
}
