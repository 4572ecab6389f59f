/*
 * Traces runs of SegRef pieces between intersections and stitches them into Poly outlines.
 * FromIntersection and FromSegRef walk forward from a starting reference until they reach the
 * nearest unused intersection entry or the end of an open chain. They consume the references they
 * use from a shared refList. BuildPolys turns runs that return to their start into polys,
 * repeatedly joins a run to one starting where it ends, and converts what is left. Joined runs are
 * emptied, and they are removed from the list only after each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;

// ReSharper disable LoopCanBeConvertedToQuery

namespace DrateVik
{
    /// <summary>
    /// PixStart and PixEnd are the intersections a run begins and ends at, and either may be null;
    /// Looped marks a run that ends where it began.
    /// </summary>
    public class SegRefSeq : List<SegRef>
    {
        protected bool Looped;
        protected PolyIntersection PixStart;
        protected PolyIntersection PixEnd;

        //Starting at a pin intersection
        public static SegRefSeq FromIntersection(PolyIntersection pixStart, bool exit0, List<PolyIntersection> pixList,
            List<SegRef> refList)
        {
            // A reference missing from refList has already been consumed, so null is returned
            // instead of tracing it twice.
            var refStart = pixStart.ExitRefs[exit0 ? 0 : 1];
            if (!refList.Contains(refStart)) {
                return null;
            }
            var seq = SegRefSeq.FromSegRef(pixStart.ExitRefs[exit0 ? 0 : 1], pixList, refList);
            refList.Remove(refStart);
            // Looped is set only here; FromSegRef on its own leaves it false and PixStart null.
            seq.Looped = seq.PixEnd == pixStart;
            seq.PixStart = pixStart;
            return seq;
        }

        //Starting at a SegRef
        public static SegRefSeq FromSegRef(SegRef refStart, List<PolyIntersection> pixList, List<SegRef> refList)
        {
            SegRefSeq seq = new SegRefSeq();
            var refNext = refStart;

            while (true) {
                // Among the unused entry references on the current segment with the same T1 and a
                // T2 not past the piece's end, the one with the smallest T2 wins: candidates at
                // 0.7 and 0.3 yield 0.3.
                var minT2 = double.MaxValue;
                PolyIntersection bestPix = null;
                SegRef bestRef = null;
                foreach (var crs in pixList)
                {
                    for (var i = 0; i <= 1; ++i) {
                        var cr = crs.EntryRefs[i];
                        if (refList.Contains(cr) && cr.Seg == refNext.Seg && cr.T1 == refNext.T1 && cr.T2 <= refNext.T2 &&
                            cr.T2 < minT2) {
                            minT2 = cr.T2;
                            bestRef = cr;
                            bestPix = crs;
                        }
                    }
                }

                // A stop ends the run with the shorter entry reference, which is consumed from
                // refList so that no other trace can end there.
                if (bestPix != null) {
                    //Found next
                    seq.Add(bestRef);
                    seq.PixEnd = bestPix;
                    refList.Remove(bestRef);
                    return seq;
                }
                //No next
                seq.Add(refNext);
                if (refNext.Seg.NextLoop() == null)
                    return seq; //At end of poly
                refNext = new SegRef(refNext.Seg.NextLoop());
            }
        }

        /// <summary>
        /// Mutates seqList: looped and absorbed runs are removed from it. A null list yields no
        /// polys.
        /// </summary>
        public static List<Poly> BuildPolys(List<SegRefSeq> seqList)
        {
            var found = true;
            var polyList = new List<Poly>();
            if (seqList == null) {
                return polyList;
            }

            while (true) {
                //First pass filter out
                //looped sequences

                //Build polys for looped sequences.
                //remove those from seq list
                while (true) {
                    var seq = seqList.FirstOrDefault(s => s.Looped);
                    if (seq == null)
                        break;
                    var poly = seq.ToPoly();
                    polyList.Add(poly);
                    seqList.Remove(seq);
                }

                // found is never reassigned from true, so found2 records whether any join happened
                // in this pass; a pass with no joins ends the outer loop.
                bool found2 = false;
                foreach (var seq1 in seqList)
                {
                    if (seq1.Count == 0) {
                        continue;
                    }
                    if (seq1.PixEnd == null) {
                        continue;
                    }
                    do {
                        //try to match:
                        // Seq1 must start at the pin intersection where seq1 ends.
                        var matched = false;
                        //Build list of potential matches by start point of seqComp
                        var potentialMatches = seqList.Where(s => s.PixStart == seq1.PixEnd).ToList();
                        if (potentialMatches.Count == 1) {
                            var seq2 = potentialMatches.First();
                            seq1.AddRange(seq2);
                            seq1.PixEnd = seq2.PixEnd;
                            // The absorbed run is emptied and detached from its intersections, so
                            // later searches skip it until RemoveAll runs.
                            seq2.PixStart = seq2.PixEnd = null;
                            seq2.Clear();
                            matched = true;
                        } else if (potentialMatches.Count >= 2) {
                            //Start with seq1. For the first match, the end of reference segment is 
                            //the entry of the intersection
                            var lastOrPrevious = seq1.PixEnd.EntryRefs[0] == seq1.Last() ? 1 : 0;
                            foreach (var seq2 in potentialMatches)
                            {
                                //For seq2, same, except for the first match that it is the exit of 
                                //the intersection that should be first ref. 
                                var firstOrNext = seq2.PixStart.ExitRefs[0] == seq2.First() ? 0 : 1;
                                if (lastOrPrevious == firstOrNext) {
                                    seq1.AddRange(seq2);
                                    seq1.PixEnd = seq2.PixEnd;
                                    seq2.PixStart = seq2.PixEnd = null;
                                    seq2.Clear();
                                    matched = true;
                                    break;
                                }
                            }
                            if (!matched) {
                                //Just pick first
                                var seq2 = potentialMatches.First();
                                seq1.AddRange(seq2);
                                seq1.PixEnd = seq2.PixEnd;
                                seq2.PixStart = seq2.PixEnd = null;
                                seq2.Clear();
                                matched = true;
                            }
                        }
                        if (!matched) {
                            break;
                        }
                        found2 |= found;
                        //If loops, then ad new poly
                        if (seq1.PixStart == seq1.PixEnd) {
                            var poly = seq1.ToPoly();
                            polyList.Add(poly);
                            //Eliminiate internal connections
                            if (seq1.PixStart != null) {
                                poly.CloseEnds();
                                seq1.PixStart = seq1.PixEnd = null;
                            }
                            seq1.Clear();
                            break;
                        }
                    } while (seq1.PixEnd != null);
                }
                //Remove empty seqs
                seqList.RemoveAll(s => s.Count == 0);
                //Repeat at lowest level
                if (!found2) {
                    break;
                }
                if (seqList.Any(s => s.Count > 0)) {
                    continue;
                }
                break;
            }

            if (seqList.Any()) {
                //Build and add polys for remaining sequences
                var polys = seqList.Select(s => s.ToPoly());
                polyList.AddRange(polys);
            }
            return polyList;
        }

        public Poly ToPoly()
        {
            // The poly is closed explicitly only when the checks leave it open but the run was
            // traced as a loop.
            Poly poly = new Poly(this.Select(r => r.SubSegment()));
            poly.CheckConnected();
            poly.CheckSetEndClosed();
            if (!poly.Closed && Looped) {
                poly.CloseEnds();
            }
            return poly;
        }
    }
}
