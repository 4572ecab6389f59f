/*
 * Builds the connecting lines between a primary path and the offset shapes made from it. For each
 * primary segment a Join finds offset segments whose Id, ignoring sign, equals the primary Id and
 * records pairs of a primary vertex and an offset vertex. When none exists it falls back to the
 * run with the nearest lower Id, or to the first or last offset segment. FromOffset makes one Join
 * per primary segment lazily, and ToPath turns every recorded pair, in order, into a straight
 * line.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {

    public class Join {
        /// <summary>
        /// Each pair links a vertex of the primary segment to a vertex of an offset segment; ToPath
        /// draws a line between them.
        /// </summary>
        public readonly List<(SegVertex priVert, SegVertex offVert)> JoinPairs;

        public Join(Segment segPrimary, List<Shape> offsetShapes) {
            JoinPairs = new List<(SegVertex priVert, SegVertex offVert)>();

            // A null or empty offset list leaves JoinPairs empty.
            if(offsetShapes == null || offsetShapes.Count == 0)
                return;

            var allOffsetSegments = from s in offsetShapes
                                    from p in s.AllPaths()
                                    from o in p.Segments
                                    select o;

            // Ids are compared by absolute value, so offset segments carrying the negated Id still
            // count as derived from the primary.
            var matchingList = from s in allOffsetSegments
                               where System.Math.Abs(s.Id) == segPrimary.Id
                               select s;

            // Only the first match in shape, path and segment order is used as the starting point.
            var matching = matchingList.FirstOrDefault();
            if(matching != null) {

                bool forward = false;

                // if every segment of the matching path carries the primary id, walk it forward from its start
                if(matching.Path.Segments.All(s => System.Math.Abs(s.Id) == segPrimary.Id)) {
                    matching = matching.Path.First;
                    forward = true;
                } else {
                    // Otherwise it steps back along PrevLoop while the previous segment keeps the
                    // primary Id, reaching the first segment of that run.
                    while(matching.PrevLoop != null && System.Math.Abs(matching.PrevLoop.Id) == segPrimary.Id)
                        matching = matching.PrevLoop;
                }

                // The sequence stays 0 while only negative Ids appear, becomes 1 at a positive Id
                // and 2 when a negative follows it. Stages 0 and 1 pair primary vertex 0 and stage
                // 2 pairs vertex 1, so Ids -5, 5, -5 give vertices 0, 0, 1.
                int sequence = 0;
                for(; System.Math.Abs(matching.Id) == segPrimary.Id; matching = forward ? matching.Next : matching.NextLoop) {
                    if(matching.Id > 0)
                        sequence = 1;
                    else if(sequence == 1 && matching.Id < 0)
                        sequence = 2;

                    switch(sequence) {
                        case 0:
                            JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(matching, 0)));
                            break;
                        case 1:
                            JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(matching, 0)));
                            break;
                        case 2:
                            JoinPairs.Add((new SegVertex(segPrimary, 1), new SegVertex(matching, 0)));
                            break;
                    }
                    // Breaking here keeps matching on the last segment of the run, which the
                    // vertex 1 pair below needs. Letting the for step run would leave it on the
                    // next segment or null, and the loop condition would then read its Id.
                    if(forward) {
                        if(matching.Next == null || System.Math.Abs(matching.Next.Id) != segPrimary.Id)
                            break;
                    } else {
                        if(matching.NextLoop == null || System.Math.Abs(matching.NextLoop.Id) != segPrimary.Id)
                            break;
                    }
                }

                // When the primary segment has no NextLoop, its vertex 1 is also joined to vertex
                // 1 of the last matched offset segment.
                if(segPrimary.NextLoop == null) {
                    JoinPairs.Add((new SegVertex(segPrimary, 1), new SegVertex(matching, 1)));
                }

            } else {
                // With no segment of the same Id, it takes one with the largest absolute Id below
                // it; OrderBy is stable, so among ties the last in enumeration order is chosen.
                matching = (from s in allOffsetSegments
                            where System.Math.Abs(s.Id) < segPrimary.Id
                            orderby System.Math.Abs(s.Id)
                            select s).LastOrDefault();

                if(matching != null) {
                    // Advances to the last segment of that Id's run; a missing NextLoop counts as
                    // Id 0.
                    while(System.Math.Abs(matching.NextLoop?.Id ?? 0) == System.Math.Abs(matching.Id))
                        matching = matching.NextLoop;

                    JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(matching, 1)));

                    if(segPrimary.NextLoop == null) {
                        JoinPairs.Add((new SegVertex(segPrimary, 1), new SegVertex(matching, 1)));

                    }
                } else {
                    // With nothing lower on a closed primary path, vertex 0 joins vertex 1 of the
                    // last segment carrying the highest signed offset Id.
                    if(segPrimary.Path.Closed) {
                        int maxId = (from s in allOffsetSegments select s.Id).Max();
                        var seg = (from s in allOffsetSegments where s.Id == maxId select s).Last();
                        JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(seg, 1)));
                        return;
                    }
                    // On an open path, a segment with no Next joins both its vertices to the end
                    // of the first shape's last segment; otherwise vertex 0 joins the start of its
                    // first segment.
                    if(segPrimary.Next == null) {
                        var seg = offsetShapes.First().Path.Last;
                        JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(seg, 1)));
                        JoinPairs.Add((new SegVertex(segPrimary, 1), new SegVertex(seg, 1)));
                    } else {
                        var seg = offsetShapes.First().Path.First;
                        JoinPairs.Add((new SegVertex(segPrimary, 0), new SegVertex(seg, 0)));

                        if(segPrimary.NextLoop == null)
                            JoinPairs.Add((new SegVertex(segPrimary, 1), new SegVertex(seg, 0)));
                    }
                }

            }

        }


        /// <summary>
        /// Lazy: nothing is built until enumerated, and each enumeration builds new Joins.
        /// </summary>
        public static IEnumerable<Join> FromOffset(SegPath primaryPath, List<Shape> offsetShapes) {
            if(offsetShapes == null || offsetShapes.Count == 0)
                yield break;


            foreach(var segPrimary in primaryPath.Segments) {
                yield return new Join(segPrimary, offsetShapes);
            }
        }

        public static SegPath ToPath(IEnumerable<Join> joins) {
            var path = new SegPath();
            foreach(var join in joins) {
                foreach(var p in join.JoinPairs) {
                    var v1 = p.priVert;
                    var v2 = p.offVert;
                    // The line takes the primary segment's Id, so each connector can be traced to
                    // the segment it came from.
                    var line = new Line(v1.Point, v2.Point, LINETYPE.Line) { Id = v1.Seg.Id };
                    path.AddLast(line);
                }
            }
            return path;

        }
    }
}
