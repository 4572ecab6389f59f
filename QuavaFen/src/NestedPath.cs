/*
 * Arranges closed paths into a containment tree and joins loose segments or open paths end to end
 * into longer paths. NestedPath.Nest drops each new node to the deepest node whose path contains
 * it, and the new node adopts any existing siblings it contains, so the tree does not depend on
 * insertion order. A node with no Path is a root that accepts everything. The tree can be walked
 * with even-odd, non-zero or depth counts, flattened with UnNest, or turned into shapes.
 * PathBuilder keeps open partial paths indexed by their end points, so a new piece is joined by
 * exact point lookup and closed results move to Complete.
 */
using System;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// A node holds one path and the nodes directly inside it; a root built without a path holds
    /// only children.
    /// </summary>
    public class NestedPath {
        // fields
        public SegPath Path;
        /// <summary>
        /// Set only for nodes built from a Shape's holes; UnNest keeps such nodes under their
        /// parent rather than lifting them to the top.
        /// </summary>
        public Boolean Hole;
        /// <summary>
        /// Passed to Path.Contains and also sets the rejection threshold in Nest; nodes created by
        /// Nest inherit it.
        /// </summary>
        public Boolean AllowBoundary = true;
        public System.Collections.Generic.List<NestedPath> NestedPaths = new System.Collections.Generic.List<NestedPath>();
        // constructors
        public NestedPath(Boolean allowBoundary = true) {
            AllowBoundary = allowBoundary;
        }
        public NestedPath(SegPath path, Boolean allowBoundary = true) : this(allowBoundary) {
            Path = path;
        }
        public NestedPath(Shape shape, Boolean allowBoundary = true) : this(allowBoundary) {
            Path = shape.Path;
            // Holes become Hole children directly, with no containment test.
            NestedPaths = shape.Holes.Select(p => new NestedPath(p, allowBoundary) { Hole = true }).ToList();
        }
        public NestedPath(System.Collections.Generic.IEnumerable<SegPath> paths, Boolean allowBoundary = true) : this(allowBoundary) {
            Nest(paths);
        }
        public NestedPath(System.Collections.Generic.IEnumerable<Shape> shapes, Boolean allowBoundary = true) : this(allowBoundary) {
            Nest(shapes);
        }
        // methods
        public Boolean Nest(NestedPath nestedPath) {
            if(Path != null) {
                // The node is refused when the containment result, taken as an integer, is above 1
                // with boundary allowed or above 0 otherwise; a pathless root never refuses.
                if((Int32)Path.Contains(nestedPath.Path, AllowBoundary) > (AllowBoundary ? 1 : 0)) {
                    return(false);
                }
            }
            // The first child that accepts takes the node, so it sinks to the deepest containing
            // level.
            foreach(var path in NestedPaths) {
                // recursive
                if(path.Nest(nestedPath)) {
                    return(true);
                }
            }
            // The new node tries to take each current child; those it contains end up among its
            // own children.
            foreach(var path in NestedPaths) {
                nestedPath.Nest(path);
            }
            // Adopted children are dropped here so each node has one parent.
            foreach(var path in nestedPath.NestedPaths) {
                NestedPaths.Remove(path);
            }
            NestedPaths.Add(nestedPath);
            return(true);
        }
        public NestedPath Nest(SegPath path) {
            var nestedPath = new NestedPath(path, AllowBoundary);
            // Null means the path was refused, which can only happen when this node has a Path.
            return(Nest(nestedPath) ? nestedPath : null);
        }
        public NestedPath Nest(Shape shape) {
            var nestedPath = new NestedPath(shape, AllowBoundary);
            return(Nest(nestedPath) ? nestedPath : null);
        }
        public void Nest(System.Collections.Generic.IEnumerable<SegPath> paths) {
            foreach(var path in paths) {
                Nest(path);
            }
        }
        public void Nest(System.Collections.Generic.IEnumerable<Shape> shapes) {
            foreach(var shape in shapes) {
                Nest(shape);
            }
        }
        public Shape ToShape() {
            // Only direct children become holes; anything nested deeper is left out of the shape.
            return(new Shape(Path, NestedPaths.Select(n => n.Path)));
        }
        public System.Collections.Generic.List<Shape> ToShapes() {
            // The root's own Path is ignored; each top-level child yields one shape.
            return(NestedPaths.Select(n => n.ToShape()).ToList());
        }
        public void DoAllPathsEvenOdd(Action<NestedPath, Boolean> action, Boolean odd = true) {
            foreach(var nestedPath in NestedPaths) {
                // Top-level children get true, their children false, and so on alternately.
                action(nestedPath, odd);
                nestedPath.DoAllPathsEvenOdd(action, !odd);
            }
        }
        public void DoAllPathsNonZero(Action<NestedPath, Boolean> action, Int32 cnt = 0) {
            foreach(var nestedPath in NestedPaths) {
                // Clockwise adds 1, any other direction subtracts 1: a clockwise outer path gives
                // 1 (true), a non-clockwise path inside it brings the count back to 0 (false).
                var newCnt = cnt + (nestedPath.Path.Direction == DIR.CW ? 1 : -1);
                action(nestedPath, newCnt != 0);
                nestedPath.DoAllPathsNonZero(action, newCnt);
            }
        }
        public void DoAllPathsCount(Action<NestedPath, Int32> action, Int32 cnt = 0) {
            foreach(var nestedPath in NestedPaths) {
                action(nestedPath, cnt);
                // Top-level children get 0, their children 1, and so on.
                nestedPath.DoAllPathsCount(action, cnt + 1);
            }
        }
        public void UnNest() {
            // Count is read each pass, so nodes appended below are visited too and deep nesting is
            // flattened all the way.
            for(var i = 0; i < NestedPaths.Count; i++) {
                var nestedPath = NestedPaths[i];
                for(var j = 0; j < nestedPath.NestedPaths.Count;) {
                    var nestedPathNest = nestedPath.NestedPaths[j];
                    if(!nestedPathNest.Hole) {
                        NestedPaths.Add(nestedPathNest);
                        // j is not advanced because the removal shifts the next child into slot j.
                        nestedPath.NestedPaths.Remove(nestedPathNest);
                    }
                    else {
                        // A hole stays under its parent, but whatever is inside the hole is lifted
                        // to the top level.
                        NestedPaths.AddRange(nestedPathNest.NestedPaths);
                        nestedPathNest.NestedPaths.Clear();
                        j++;
                    }
                }
            }
        }
    }

    public class PathBuilder {
        public readonly System.Collections.Generic.List<SegPath> Complete = new System.Collections.Generic.List<SegPath>();
        /// <summary>
        /// Each open partial is stored in both tables, keyed by its start point and by its end
        /// point; lookups are exact key matches.
        /// </summary>
        private readonly System.Collections.Hashtable Starts = new System.Collections.Hashtable();
        private readonly System.Collections.Hashtable Ends = new System.Collections.Hashtable();
        /// <summary>
        /// Each open partial appears once in Starts, so this lists every unfinished path.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SegPath> Partials => Starts.Values.OfType<SegPath>();
        public PathBuilder() {
        }
        public PathBuilder(System.Collections.Generic.IEnumerable<SegPath> paths) {
            AddPaths(paths);
        }
        public void AddSeg(Segment seg) {
            // Fix runs before any lookup, so the keys below come from the fixed points.
            seg.Fix(4);
            // Joins that keep the segment's direction (end to a start, start to an end) are tried
            // before those that need it reversed.
            if(Join(true, false, seg)) {
                return;
            }
            if(Join(false, true, seg)) {
                return;
            }
            if(Join(false, false, seg)) {
                return;
            }
            if(Join(true, true, seg)) {
                return;
            }
            var path = new SegPath(new[] { seg });
            // All four lookups missed, so neither key is already taken and Add will not throw.
            Starts.Add(path.StartPoint, path);
            Ends.Add(path.EndPoint, path);
        }
        public void AddPath(SegPath path) {
            if(path.Closed) {
                Complete.Add(path);
                return;
            }
            if(Join(true, false, path)) {
                return;
            }
            if(Join(false, true, path)) {
                return;
            }
            if(Join(false, false, path)) {
                return;
            }
            if(Join(true, true, path)) {
                return;
            }
            Starts.Add(path.StartPoint, path);
            Ends.Add(path.EndPoint, path);
        }
        public void AddPaths(System.Collections.Generic.IEnumerable<SegPath> paths) {
            foreach(var path in paths) {
                AddPath(path);
            }
        }
        /// <summary>
        /// Joins the remaining partials whose ends are within epsilon instead of exactly equal;
        /// afterwards every partial, closed or not, is in Complete.
        /// </summary>
        public void CoalescePartials(Double epsilon = 0.001) {
            if(!Partials.Any()) {
                return;
            }
            var partials = Partials.ToList();
            Starts.Clear();
            Ends.Clear();
            while(partials.Count > 0) {
                var first = partials.First();
                var coalesced = false;
                // The loop breaks right after removing from partials, so the enumeration is never
                // resumed over the changed list.
                foreach(var other in partials.Where(p => p != first)) {
                    // Matching starts or matching ends means other points the wrong way, so it is
                    // flipped; it stays flipped even if no join follows.
                    if(first.StartPoint.FuzzyClose(other.StartPoint, epsilon) || first.EndPoint.FuzzyClose(other.EndPoint, epsilon)) {
                        other.Reverse();
                    }
                    if(first.EndPoint.FuzzyClose(other.StartPoint, epsilon)) {
                        // The joined end is snapped to first's point so the seam has no gap.
                        other.StartPoint = first.EndPoint;
                        first.Append(other);
                        partials.Remove(other);
                        coalesced = true;
                        break;
                    }
                    if(first.StartPoint.FuzzyClose(other.EndPoint, epsilon)) {
                        other.EndPoint = first.StartPoint;
                        first.Prepend(other);
                        partials.Remove(other);
                        coalesced = true;
                        break;
                    }
                }
                first.CheckSetEndClosed(epsilon);
                // first keeps growing on later passes until it closes or finds nothing to join,
                // then leaves the list.
                if(first.Closed || !coalesced) {
                    Complete.Add(first);
                    partials.Remove(first);
                }
            }
        }
        private Boolean Join(Boolean start1, Boolean start2, Segment seg) {
            var point = start2 ? seg.StartPoint : seg.EndPoint;
            var other = start1 ? Starts[point] as SegPath : Ends[point] as SegPath;
            if(other != null) {
                Starts.Remove(other.StartPoint);
                Ends.Remove(other.EndPoint);
                // Start meeting start or end meeting end can only be joined after reversing the
                // incoming piece.
                if(start1 == start2) {
                    seg.Reverse();
                }
                if(start1) {
                    other.AddFirst(seg);
                }
                else {
                    other.AddLast(seg);
                }
                other.CheckSetEndClosed(0.001);
                if(other.Closed) {
                    Complete.Add(other);
                }
                else {
                    // The grown partial is re-added, so it may join another partial and cascade.
                    AddPath(other);
                }
                return(true);
            }
            return(false);
        }
        private Boolean Join(Boolean start1, Boolean start2, SegPath path) {
            var point = start2 ? path.StartPoint : path.EndPoint;
            var other = start1 ? Starts[point] as SegPath : Ends[point] as SegPath;
            if(other != null) {
                Starts.Remove(other.StartPoint);
                Ends.Remove(other.EndPoint);
                if(start1 == start2) {
                    path.Reverse();
                }
                if(start1) {
                    other.Prepend(path);
                }
                else {
                    other.Append(path);
                }
                // Unlike the segment join, no closure check with a tolerance is made here, only
                // the existing Closed flag.
                if(other.Closed) {
                    Complete.Add(other);
                }
                else {
                    AddPath(other);
                }
                return(true);
            }
            return(false);
        }
    }
}
