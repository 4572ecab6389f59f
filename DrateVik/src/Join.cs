/*
 * Links the endpoints of each segment of a primary polyline to points on segments of an offset
 * layer, matching segments by the absolute value of their Id, and can turn those links into
 * connecting lines. When the layer has no segment with the same absolute Id, the constructor falls
 * back in order: the nearest lower Id, then the end of the highest Id when the primary polyline is
 * closed, then the first polyline unit of the layer. FromPolys builds one Join per primary
 * segment, and ToPoly joins all their pairs into one polyline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public class Join
    {
        /// <summary>
        /// Each pair joins a vertex on the primary segment to a vertex on an offset segment; ToPoly
        /// reads pairs in list order.
        /// </summary>
        public readonly List<(SegVertex vtOrigin, SegVertex vtPair)> JoinPairs;
                   
        public Join(Segment segPrimary, Layer offsetLayer)
        {
            this.JoinPairs = new List<(SegVertex vtOrigin, SegVertex vtPair)>();

            // A null or empty layer leaves JoinPairs empty.
            if (offsetLayer == null || offsetLayer.Count == 0) return;

            Segment startSeg = offsetLayer.Segments().FirstOrDefault(s => Math.Abs(s.Id) == segPrimary.Id);
            if (startSeg != null)
            {
                bool wholePoly = false;
                // If every segment of that polyline matches, the walk starts at its First and
                // follows Next; otherwise it steps back through PrevLoop to the first segment of
                // the matching run.
                if (startSeg.Poly().Segments.All(s => Math.Abs(s.Id) == segPrimary.Id))
                {
                    startSeg = startSeg.Poly().First;
                    wholePoly = true;
                }
                else
                {
                    while (startSeg.PrevLoop() != null && Math.Abs(startSeg.PrevLoop().Id) == segPrimary.Id)
                    {
                        startSeg = startSeg.PrevLoop();
                    }
                }

                // The sign of each Id drives this: 0 until a positive Id is seen, 1 after one, 2
                // once a negative Id follows. For Ids 5, 5, -5 the pairs use primary parameters 0,
                // 0, 1.
                int direction = 0;
                Segment seg;
                Segment nextSeg;
                // seg is declared outside the loop so the last matched segment is still available
                // after the loop ends.
                for (seg = startSeg; Math.Abs(seg.Id) == segPrimary.Id; seg = nextSeg)
                {
                    if (seg.Id > 0) direction = 1;
                    else if (direction == 1 && seg.Id < 0) direction = 2;

                    switch (direction)
                    {
                        case 0:
                            this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(seg, 0d)));
                            break;
                        case 1:
                            this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(seg, 0d)));
                            break;
                        case 2:
                            this.JoinPairs.Add((new SegVertex(segPrimary, 1d), new SegVertex(seg, 0d)));
                            break;
                            
                    }

                    nextSeg = wholePoly ? seg.Next() : seg.NextLoop();
                    if (nextSeg == null || Math.Abs(nextSeg.Id) != segPrimary.Id) break;
                }


                // Only a primary segment with no NextLoop gets a pair for its parameter-1 vertex.
                if (segPrimary.NextLoop() == null)
                {
                    this.JoinPairs.Add((new SegVertex(segPrimary, 1d), new SegVertex(seg, 1d)));
                }
                return;
            }

            // Takes the segment with the largest absolute Id below the primary Id, then walks
            // forward to the last segment of its run.
            startSeg = offsetLayer.Segments().Where(s => Math.Abs(s.Id) < segPrimary.Id).OrderBy(s => Math.Abs(s.Id)).LastOrDefault();
            if (startSeg != null)
            {
                while (Math.Abs(startSeg.NextLoop()?.Id ?? 0) == Math.Abs(startSeg.Id))
                {
                    startSeg = startSeg.NextLoop();
                }

                this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(startSeg, 1d)));
                if (segPrimary.NextLoop() == null)
                {
                    this.JoinPairs.Add((new SegVertex(segPrimary, 1d), new SegVertex(startSeg, 1d)));
                }
                return;
            }

            if (segPrimary.Poly().Closed)
            {
                // Uses the signed Id here, not the absolute value.
                int maxId = offsetLayer.Segments().Max(s => s.Id);
                Segment lastSeg = offsetLayer.Segments().Last(s => s.Id == maxId);

                this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(lastSeg, 1d)));
                return;
            }

            if (segPrimary.Next() == null)
            {
                // With no Next, both primary vertices go to the end of the last segment of the
                // first unit.
                startSeg = offsetLayer.PolyUnits().First().Last;

                this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(startSeg, 1d)));
                this.JoinPairs.Add((new SegVertex(segPrimary, 1d), new SegVertex(startSeg, 1d)));
                return;
            }

            startSeg = offsetLayer.PolyUnits().First().First;

            this.JoinPairs.Add((new SegVertex(segPrimary, 0d), new SegVertex(startSeg, 0d)));
            
            if(segPrimary.NextLoop()==null)
                this.JoinPairs.Add((new SegVertex(segPrimary, 1d), new SegVertex(startSeg, 0d)));            

            
        }

        /// <summary>
        /// Runs lazily, one Join per primary segment; a null or empty layer yields nothing.
        /// </summary>
        public static IEnumerable<Join> FromPolys(Poly primaryPoly, Layer offsetLayer)
        {
            if(offsetLayer != null)
            {
                if (offsetLayer.Count == 0) yield break;

                foreach (Segment seg in primaryPoly.Segments)
                {
                    yield return new Join(seg, offsetLayer);
                }
            }
        }

        public static Poly ToPoly(IEnumerable<Join> joins)
        {
            Poly poly = new Poly();

            foreach (Join join in joins)
            {
                foreach (var pair in join.JoinPairs)
                {
                    SegVertex vtOrigin = pair.vtOrigin;
                    SegVertex vtPair = pair.vtPair;

                    // Each new Line takes the Id of the primary segment.
                    Line seg = new Line(vtOrigin.Point, vtPair.Point, LINETYPE.NYET) { Id = vtOrigin.Seg.Id };
                    poly.AddLast(seg);
                }
            }
            
            return poly;
        }
    }
}
