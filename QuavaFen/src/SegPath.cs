/*
 * Keeps a 2D path as a circular doubly linked ring of Segment objects, and builds on that ring
 * cached measures, containment and intersection tests, smoothing and trimming passes, offsetting
 * with joins and caps, and untangling into Shapes. Insertions and removals go through _AddBefore
 * and _Remove, which keep First, Count, the links and each segment's Path owner in step. The
 * public wrappers check ownership and then call OnChange. OnChange drops all lazy caches and
 * notifies an ISubChange owner; inside a using (SuppressChange) block it only marks a deferred
 * change, which CheckDeferredChange replays later. Multi-step edits therefore open such a block
 * and copy Segments with ToList before calling Replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using static QuavaFen.Intersection;
using static QuavaFen.Segment;
using static QuavaFen.SegVertex;
using static QuavaFen.Join;

namespace QuavaFen
{
    //--------------------------------------------------------------
    //--------------------------------------------------------------

    /// <summary>
    ///     Path object, an ordered, circular, doubly-linked list
    ///     of Segments. 
    ///     
    /// </summary>
    [DebuggerDisplay("Path ({Count})")]
    public class SegPath
    {
        /// <summary>
        /// Choice for the Outline overload that takes an offset: Outside builds a band beyond the
        /// path, Inside a band within it, and Both a band of twice the offset centred on the path.
        /// </summary>
        public enum OutlineDirection { Outside, Inside, Both };
        public enum PathContains {  Fails }
        public enum PathUntangle    { Intersections, BeforeSplitCoincident, SplitCoincident, CatIxSeqsFinal, CatIxPathsFinal}
        public enum PathOutline     { Before,       After }
        public enum PathOffset      { BeforeRaw,    AfterRaw,       AfterGapFill, BeforeCleanup, Final }
        public enum PathTrim        { Before,       After }
        public enum PathSmooth      { Before,       Stopped,        Test,       After }
        public enum PathMergeArcs   { Before,       Step,           After }
        public enum PathSmoothArcs  { Before,       Replace,        Stopped,    After }

        /// <summary>
        /// Containment test signature shared by PointInsideNonZeroRule and PointInsideEvenOddRule.
        /// It classifies pt by casting a ray from it along dir and can report BOUNDARY.
        /// CatSelfIxSequences calls it twice per sequence, once for each side.
        /// </summary>
        public delegate CONTAIN PointInsideRule(    SegPath path, Vector2 pt, Vector2 dir, bool allowBoundary );
        public         string     Name;
        /// <summary>
        /// Process-wide counter that the parameterless constructor raises. Every constructor chains
        /// to that one, so each new path takes the next value; Clone then overwrites the new value
        /// with the source's Id.
        /// </summary>
        private static int        PathId;

        /// <summary>
        /// When this object implements ISubChange, OnChange reports changes to it unless
        /// suppressed. Any other value is ignored by this class.
        /// </summary>
        public         
            object                      Owner;      // owner can optionally be tracked to 
                                                    // facilitate undo/redo.
                                    
        // the Bond may provide caching data for intersections
        // and directions that 
        // is valid from one transaction to the next
        private List<object>        _CacheData;

        /// <summary>
        /// Backing store for Closed; the setter raises OnChange only when the value actually
        /// changes.
        /// </summary>
        private             bool    _Closed;
        #region path defered change notification via flag
        /// <summary>
        /// Read by OnChange and CheckDeferredChange; it is taken only through the SuppressChange
        /// interlock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly    Flag    SuppressChangeFlag = new Flag();   // flag to suppress OnChange() when value is true
        /// <summary>
        /// Set by OnChange while suppressed, and cleared by CheckDeferredChange just before it
        /// replays the notification.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private             bool    DeferredChange;   // true when deferred change needs to be processed
#endregion

#region secondary mark-on-change fields ref _Length,_Area,_Bound,_Direction

        // secondary path fields that are recalculated on-demand
        // (ie, as needed due to a user query of the property)
        // by setting to null/NaN/Rect2.Empty
        // so they need to be marked as null in OnChange()
        // or when finding a property in Property() methods.
        // [i.e.,  (_fld ?? (_fld = VALUE) ) ]

        // the following are marked as null at OnChange,
        // then calculated when needed.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DIR?                _Direction;
        /// <summary>
        /// Lazily summed by Length; null means stale, and OnChange resets it to null.
        /// </summary>
        protected double?           _Length;
        /// <summary>
        /// Cached result of Area(); null means the path must be sampled again.
        /// </summary>
        protected double?           _Area;              
        /// <summary>
        /// Rect2.Empty marks stale bounds, so Bounds recomputes whenever IsEmpty holds.
        /// </summary>
        protected Rect2             _Bounds = Rect2.Empty;
        /// <summary>
        /// Cached answer of IsConnected, filled on the first call and cleared by OnChange.
        /// </summary>
        private bool?               _IsConnected;
        /// <summary>
        /// NaN means no inside point is cached; FindPointInside and FindPixelInside write this
        /// field.
        /// </summary>
        protected Vector2           _PtInside = Vector2.NaN;

#endregion 

        #region Linked list managment fields
        /// <summary>
        /// Incremented on every link change: insert, remove, reverse and clear.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int                 _version;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Count { get; private set; }
        /// <summary>
        /// Head of the ring, or null when the path is empty; SetFirst moves it without relinking
        /// anything.
        /// </summary>
        public Segment First { get; private set; }
        /// <summary>
        /// The ring makes the tail the head's PrevCircular, so Last costs one hop and is null only
        /// for an empty path.
        /// </summary>
        public Segment Last => First?.PrevCircular;
#endregion

#region constructors

        //---------------------------------------------
        //---------------------------------------------
        public SegPath()
        {
            // The static counter is raised first and the new value copied into Id, so the first
            // path created gets 1 and the second gets 2.
            Id = PathId = PathId + 1;
        }

        //---------------------------------------------
        //---------------------------------------------
        public SegPath(IEnumerable<Segment> segs)
            : this()
        {
            // Segments are appended in order, and each must not already belong to a path, or
            // ValidateNewSeg throws.
            AddRange(segs);
        }
        //---------------------------------------------
        //---------------------------------------------
        public SegPath(params Segment[] list)
            : this((IEnumerable<Segment>)list)
        {}

        //---------------------------------------------
        //---------------------------------------------
        public int Id { get; set; }

        /// <summary>
        /// Used inside this class to carry category numbers 0 to 3 from CatSelfIxPaths to
        /// Untangle1.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Builds a polyline with one Line for each consecutive pair of points. With close set, a
        /// closing Line is added when the last point lies more than 0.001 from the first. Example:
        /// corners A, B, C, D give lines AB, BC, CD and the closing DA.
        /// </summary>
        public SegPath(IEnumerable<Vector2> vlist, bool close)
            : this()
        {
            // ToArray is needed because AddVectors indexes the first element, so the sequence
            // needs at least one point.
            AddVectors(vlist.ToArray());

            if (close)
            {
                // When the ends already meet within 0.001, no closing line is added; Closed is set
                // in both cases.
                if (!EndPoint.FuzzyClose(StartPoint, 0.001))
                    AddLast(new Line(EndPoint, StartPoint, LINETYPE.Line));
                Closed = true;
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public SegPath(Rect2 rc)
            : this(rc.Points(), true)
        { }

        //---------------------------------------------
        //---------------------------------------------
        public SegPath(Rect2 rect, double rx, double ry)
            :this()
        {
            // A zero radius on either axis gives a plain four-line rectangle. Otherwise each
            // corner becomes a counterclockwise elliptical arc centred on a corner of the
            // rectangle shrunk by rx and ry, so the arc touches the two outer edges.
            if (rx != 0 && ry != 0)
            {
                // inner rect
                var r = rect.Inflated(-rx, -ry);

                // have to derive the tangent points
                // while the rect is being constructed.
                // could be a static function instead

                var ea = new EllipticalArc(r.TopLeft, new Vector2(rect.Left, r.Top), new Vector2(r.Left, rect.Top), DIR.CCW);
                var eb = new EllipticalArc(r.TopRight, new Vector2(r.Right, rect.Top), new Vector2(rect.Right, r.Top), DIR.CCW);
                var ec = new EllipticalArc(r.BottomRight, new Vector2(rect.Right, r.Bottom), new Vector2(r.Right, rect.Bottom), DIR.CCW);
                var ed = new EllipticalArc(r.BottomLeft, new Vector2(r.Left, rect.Bottom), new Vector2(rect.Left, r.Bottom), DIR.CCW);

                AddLast(ea);
                // Straight edges are added only where the radius leaves room. For a 10 by 4
                // rectangle with rx = ry = 2, rx < 5 adds the lines along the two width-wise
                // sides. ry is not below 2, so the arcs on each short side meet directly.
                if (rx < rect.Width / 2)
                    AddLast(new Line(ea.EndPoint, eb.StartPoint, LINETYPE.Line));

                AddLast(eb);
                if (ry < rect.Height / 2)
                    AddLast(new Line(eb.EndPoint, ec.StartPoint, LINETYPE.Line));

                AddLast(ec);
                if (rx < rect.Width / 2)
                    AddLast(new Line(ec.EndPoint, ed.StartPoint, LINETYPE.Line));

                AddLast(ed);
                if (ry < rect.Height / 2)
                    AddLast(new Line(ed.EndPoint, ea.StartPoint, LINETYPE.Line));
            }
            else
            {
                // Sharp rectangle traced TopLeft, TopRight, BottomRight, BottomLeft and back to
                // TopLeft.
                AddLast(new Line(rect.TopLeft, rect.TopRight, LINETYPE.Line));
                AddLast(new Line(rect.TopRight, rect.BottomRight, LINETYPE.Line));
                AddLast(new Line(rect.BottomRight, rect.BottomLeft, LINETYPE.Line));
                AddLast(new Line(rect.BottomLeft, rect.TopLeft, LINETYPE.Line));
            }
            // Set after all AddLast calls, so the setter's OnChange comes after the ring is
            // complete.
            Closed = true;
        }

#endregion //constructors

#region path cloning and string representation

        //---------------------------------------------
        //---------------------------------------------
        public SegPath Clone()
        {
            // Each segment is cloned, so the copy shares no Segment objects with this path.
            // Closed, Name and Id are copied; Owner, Tag and the caches are not. The clone
            // therefore carries the same Id as its source.
            return new SegPath(from s in Segments select s.Clone()) { Closed = Closed, Name = Name, Id = Id };
        }

        //---------------------------------------------
        //---------------------------------------------
        public override string ToString()
        {
            // Returns a fixed label with no geometry in it.
            return ("Path");
        }
#endregion

#region path caching support

        //---------------------------------------------
        //---------------------------------------------
        public List<object> CacheData => _CacheData ?? (_CacheData = new List<object>());
#endregion


        //---------------------------------------------
        //---------------------------------------------
        public bool Closed
        {
            get => _Closed;
            set
            {
                // Assigning the current value does nothing, so repeated sets neither invalidate
                // caches nor notify the owner.
                if (value != _Closed)
                {
                    _Closed = value;
                    OnChange();
                }
            }
        }

#region update management

        //---------------------------------------------
        //---------------------------------------------
        internal void OnChange()
        {
            // All lazy caches are wiped first, even when notification is suppressed, so property
            // reads inside a SuppressChange block still recompute fresh values.
            _Direction = null;
            _Length = null;
            _Area = null;
            _Bounds = Rect2.Empty;
            _IsConnected = null;
            _PtInside = Vector2.NaN;
            // CacheData is dropped too, so anything stored there lasts only until the next edit.
            _CacheData = null;

            // While suppressed, only the pending flag is set. Otherwise an ISubChange owner is
            // told that Segments changed, and any other owner, or none, is skipped.
            if (SuppressChangeFlag)
                DeferredChange = true;
            else
                (Owner as ISubChange)?.OnSubChange(this, nameof(Segments));
        }

        //---------------------------------------------
        //---------------------------------------------
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Flag.FlagInterlock SuppressChange =>
             SuppressChangeFlag.Interlock(() => CheckDeferredChange());

        //---------------------------------------------
        //---------------------------------------------
        private void CheckDeferredChange()
        {
            // Passed as the callback to the interlock made by SuppressChange. It replays one
            // OnChange only when a change was deferred and the flag no longer reads true;
            // otherwise the pending change stays queued. DeferredChange is reset before the
            // replay, so it is false when the owner hears of the change.
            if (DeferredChange && !SuppressChangeFlag)
            {
                DeferredChange = false;
                OnChange();
            }
        }

        //---------------------------------------------
        //---------------------------------------------
#endregion

#region Singleton geometric properties:  Direction, Length, Bounds, Area, StartPoint, EndPoint

        //---------------------------------------------
        /// <summary>
        /// ccw is path is closed counter-clockwise.  cw if path is closed clockwise,
        /// else ccw if last [rtz (right) bears to the left of fst [safe]
        /// else cw.  if atan2(dir) between these, must compute via Vertex._turnDir.
        /// </summary>
        //---------------------------------------------
        public DIR Direction
        {
            // Computed once by DetermineDirection and cached until the next OnChange. The setter
            // reverses the path only when the requested winding differs, so setting the current
            // direction changes nothing.
            get => (_Direction ?? (_Direction = DetermineDirection())).Value;
            set { if (Direction != value) Reverse(); }
        }

        //---------------------------------------------
        /// <summary>
        /// returns length of all segments in this path.
        /// </summary>
        //---------------------------------------------
        public double Length
        {
            get
            {
                // Sum of every segment's Length, cached; an empty path sums to 0.
                return _Length ?? (_Length = (from s in Segments select s.Length).Sum()).Value;
            }
        }

        //---------------------------------------------
        // Returns the minimum pair of points which define
        // the parametric bounding rectangle of the path.
        //---------------------------------------------
        public Rect2 Bounds
        {
            get
            {
                // Rebuilt from the union of the segment bounds whenever the cached rectangle is
                // empty.
                if (_Bounds.IsEmpty) 
                    _Bounds = new Rect2( from s in Segments select s.Bounds );
                return _Bounds;
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public double Area()
        {
            // Estimated from the polyline that CurvePoints samples at its default spacing, not
            // from exact curve geometry, and cached until the next change.
            return _Area ?? (_Area = Area(CurvePoints())).Value;
        }

        //---------------------------------------------
        //---------------------------------------------
        public static double Area(IEnumerable<Vector2> points)
        {
            // Shoelace-style sum over consecutive points, closed by pairing the last point with
            // the first; the absolute value makes the result the same for either winding. For
            // (0,0), (1,0), (1,1), (0,1) the terms are 0, -2, 0 and 0, giving |-2 / 2| = 1.
            double area = 0;
            Vector2 prev = Vector2.Zero;
            bool first = true;
            foreach (var pt in points)
            {
                // The first point only seeds prev; each later point adds the term for the pair it
                // completes.
                if (first)
                {
                    prev = pt;
                    first = false;
                    continue;
                }
                area += (prev.x + pt.x) * (prev.y - pt.y);
                prev = pt;
            }
            // The closing term reads the first element again, so points is enumerated a second
            // time, and a lazy sequence such as CurvePoints is regenerated for it.
            area += (prev.x + points.First().x) * (prev.y - points.First().y);
            return Math.Abs(area / 2);
        }
        //---------------------------------------------

        //---------------------------------------------
        /// <summary>
        /// returns start point of first segment or, if empty, Vector2.MaxValue.
        /// </summary>
        //---------------------------------------------
        public Vector2 StartPoint
        {
            // An empty path reports Vector2.MaxValue as its start, so FuzzyClose tests against it
            // fail instead of throwing. The setter moves the first segment's start and needs a
            // non-empty path.
            get => Count == 0 ? Vector2.MaxValue : First.StartPoint;
            /// <summary>
            /// if path is not empty, sets first segments' startpoint
            /// </summary>
            set { First.StartPoint = value; }
        }

        //---------------------------------------------
        /// <summary>
        /// returns endpoint of last segment, or if empty, Vector2.MaxValue.
        /// </summary>
        //---------------------------------------------
        public Vector2 EndPoint
        {
            // Mirrors StartPoint on the tail segment.
            get => Count == 0 ? Vector2.MaxValue : Last.EndPoint;
            /// <summary>
            /// if path is not empty, sets last segments' endpoint
            /// </summary>
            set { Last.EndPoint = value; }
        }

#endregion

#region path geometric operations: Vertices(), CurvePoints()

        //---------------------------------------------
        //---------------------------------------------
        public IEnumerable<SegVertex> Vertices()
        {
            // Flattens each segment's own vertex list in path order; which vertices each segment
            // has comes from Segment.Vertices.
            return from s in Segments
                from v in s.Vertices()
                select v;
        }

        //---------------------------------------------
        //---------------------------------------------
        public IEnumerable<Vector2> CurvePoints(double? segmentLength = null)
        {
            // A null spacing defaults to 0.3. ToLines yields parameter values for each segment,
            // each mapped through TtoPoint, and the points are produced lazily.
            segmentLength = segmentLength ?? 0.3;
            foreach (Segment seg in Segments)
                foreach (var p in from t in seg.ToLines(segmentLength.Value) select seg.TtoPoint(t))
                    yield return p;
        }

        //---------------------------------------------
        //---------------------------------------------
        public DIR DetermineDirection()
        {
            // An empty path reports CCW.
            if (Count == 0)
                return DIR.CCW;

            List<Vector2> hull = null;

            // Vertices are sorted by their Point ordering and used from the front. Each vertex is
            // removed once examined, so the fallback search never returns to it.
            var vstart = Vertices()
                .OrderBy(v => v.Point)
                .ToList();

            for (; ; )
            {
                // On the first pass, and after a zero turn angle while no hull exists, the next
                // sorted vertex is tried. Once a hull has been built, the vertex at the hull's
                // current head is looked up instead, and that head is dropped so later passes move
                // along the hull.
                SegVertex v = hull == null
                    ? vstart.FirstOrDefault()
                    : vstart.FirstOrDefault(v2 => v2.Point == hull.First());

                if (hull != null && hull.Count > 0)
                    hull.RemoveAt(0);

                // Running out of candidates, or a hull point with no remaining vertex, ends in
                // CCW.
                if (v == null)
                    return DIR.CCW;

                vstart.Remove(v);
                // if determination is determinate,
                // (i.e., leftmost vertex is convex corner)
                // then return the obvious direction.
                // nb: must be conservative to avoid wrong direction.

                if (v.VertexType == CLASSIFYLR.LEFT)
                    return DIR.CCW;

                // A RIGHT corner decides clockwise and a LEFT one counterclockwise; anything else
                // needs the turn angle below.
                if (v.VertexType == CLASSIFYLR.RIGHT)
                    return DIR.CW;

                // the leftmost vertex is indeterminate...

                // arbitrarily decide if collinear path goes back and forth on x axis
                if (Length == 0)
                    return DIR.CCW;

                // Turn angle at an undecided vertex. It is the vertex's own Angle when both edges
                // exist; otherwise it is the angle between its single tangent and the closing line
                // of the open path, wrapped into -180..180. Example: an out-tangent at 10 and a
                // closing line at 350 give -340, which wraps to 20, so CCW.
                double a;

                if (v.EdgeIn == null || v.EdgeOut == null)
                {
                    // one or the other edges are null, take the trend angle
                    if ( v.EdgeIn == null )
                        a = v.TangentOut.PolarAngle - new Line(EndPoint, v.Point, LINETYPE.Line).PolarAngle;
                    else
                        a = new Line(v.Point, StartPoint, LINETYPE.Line).PolarAngle - v.TangentIn.PolarAngle;
                    // Wrapping makes the sign of a give the turn side.
                    if (a > 180)
                        a -= 360;
                    if (a < -180)
                        a += 360;
                }
                else a = v.Angle;

                // the leftmost vertex lies on a cusp: try the next hull vertex.
                if (Math.Abs(a) == 180)
                {
                    // The convex hull is computed only once, and fewer than three hull points
                    // means no enclosed area, so CCW. The current vertex's point is taken off the
                    // hull, so the next pass tries another extreme vertex.
                    if (hull == null)
                    {
                        hull = VectorList.ConvexHull(from v3 in Vertices() select v3.Point);

                        if (hull.Count < 3) // no area!
                            return DIR.CCW;

                        hull.Remove(v.Point);
                    }

                    // With hull points left, the cusp vertex is passed over; with none left, its
                    // ±180 angle decides the sign below.
                    if (hull.Count > 0)
                        continue;
                }

                // A positive turn means counterclockwise and a negative one clockwise; a zero
                // angle falls through and the loop tries another vertex.
                if (a > 0)
                    return DIR.CCW;
                if (a < 0)
                    return DIR.CW;
            }
        }
#endregion

#region path validity and closure testing
        //---------------------------------------------
        /// <summary>
        /// test path degeneracy:  either empty, zero length, two identical segments,
        /// or single segment.
        /// </summary>
        //---------------------------------------------
        public bool IsDegenerate()
        {
            // All on an empty sequence is true, so an empty path counts as degenerate, as does any
            // path whose segments all have zero length.
            if (Segments.All(s => s.LengthEQ0))
                return true;
            if (Closed)
            {
                // A closed path of exactly two straight pieces (Lines, or Curves of Linear shape)
                // encloses no area and counts as degenerate. Other closed paths with some length
                // return the Count == 0 test. An open path with some length is not degenerate.
                if (Count == 2 && Segments.All(s=>
                        s is Line || (s is Curve crv && crv.CubicShape == CubicShapes.Linear)))
                    return true;
                else
                    return Count == 0;
            }
            else return false;
        }


        //---------------------------------------------
        //---------------------------------------------
        public bool IsClosed()
        {
            // An empty path is open by this test.
            if (Count == 0)
                return false;

            // The ends must meet within 0.001 before any joint is checked.
            if (!StartPoint.FuzzyClose(EndPoint, 0.001))
                return false;

            // A single segment whose ends meet counts as closed only if its length exceeds 0.001,
            // as with a full circular arc; a zero-length segment does not.
            if (Count == 1)
            {
                if (First.Length <= 0.001)
                    return false;
                else
                    return true;
            }

            // Every joint must meet within 0.001, including the wrap from Last back to First
            // through NextCircular.
            return Segments.All(s => s.EndPoint.FuzzyClose(s.NextCircular.StartPoint, 0.001));
        }

        //---------------------------------------------
        //---------------------------------------------
        //---------------------------------------------
        public void RecalcClosed()
        {
            // Closed is set from the geometry; the setter raises OnChange only if the flag
            // actually changes.
            Closed = IsClosed();
        }

        //---------------------------------------------
        //---------------------------------------------
        public void CloseEnds(double epsilon = 0.001)
        {
            // An empty path is left as it is.
            if (Count == 0)
                return;

            // Ends within epsilon are snapped together by moving the start onto the end; ends
            // farther apart get a closing Line. The suppression block merges that edit and the
            // Closed change into one deferred notification.
            using (SuppressChange)
            {
                if (StartPoint.FuzzyClose(EndPoint, epsilon) )
                    StartPoint = EndPoint;
                else  AddLast(new Line(EndPoint, StartPoint, LINETYPE.Line));

                Closed = true;
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void CheckSetEndClosed(double epsilon = 0.001)
        {
            if (Count == 0)
                return;

            // Only ends already within epsilon are closed; a wider gap leaves the path open.
            // CloseEnds runs with its default 0.001, so a gap between 0.001 and a larger epsilon
            // is bridged by a new Line rather than snapped.
            if (EndPoint.FuzzyClose(StartPoint, epsilon)) 
                CloseEnds();
        }

#endregion

#region path loop connect functions: SolidifyConnction(), ForceConnection(), IsConnected

        //---------------------------------------------
        // checks to see of all the segments in the
        // path is connected end-to-end
        //---------------------------------------------
        public bool IsConnected(double epsilon = 0.001)
        {
            // Computed once and cached in _IsConnected until the next OnChange.
            if (_IsConnected == null)
            {
                bool res = true;
                // Adjacent pairs are checked through Next. The wrap from tail to head is checked
                // separately below, and only for closed paths.
                foreach (Segment seg in Segments)
                {
                    Segment nseg = seg.Next;
                    if (nseg != null)
                    {
                        if (!seg.EndPoint.FuzzyClose(nseg.StartPoint, epsilon) )
                        {
                            res = false;
                            break;
                        }
                    }
                }
                if (res && Closed) // check from last to first just to be safe.
                    res = EndPoint.FuzzyClose(StartPoint, epsilon);

                _IsConnected = _IsConnected ?? res;
            }
            return _IsConnected.Value;
        }

        //---------------------------------------------
        // Find all the segments that thinks they are
        // connected within epsilon and who are not
        // exactly connected and make them so.
        //---------------------------------------------
        public void SolidifyConnections(double epsilon = 0.001)
        {
            // The whole pass runs inside one suppression block, so any OnChange raised while
            // segments are adjusted becomes a single deferred notification.
            using (SuppressChange)
                Segments.Do(s => s.TestConnectEnd(epsilon));
        }

        //---------------------------------------------
        // Remake all connections without testing.
        //---------------------------------------------
        public void ForceConnections()
        {
            // Same suppression pattern as SolidifyConnections, but ConnectEnd is applied with no
            // epsilon test.
            using (SuppressChange)
                Segments.Do(s => s.ConnectEnd());
        }
#endregion

#region path composition functions: Traverse(), AddVectors(), Prepend(), Append()

        //---------------------------------------------
        // Composition functions
        //---------------------------------------------

        //---------------------------------------------
        /// <summary>
        /// Traverses the path in the given direction.  When the path must be
        /// reversed, returns reversed clones of the segments, so the source
        /// path is not modified.
        /// </summary>
        //---------------------------------------------
        public IEnumerable<Segment> Traverse(DIR dir)
        {
            // Segments already running the requested way are yielded live, so changes to them
            // change this path. Otherwise reversed clones are yielded in reverse order and the
            // path itself is untouched. Reading Direction may compute and cache it.
            if (Direction == dir)
            {
                foreach (Segment s in Segments)
                    yield return s;
            }
            else
            {
                foreach (Segment s in Segments.Reverse())
                    yield return s.Clone().Reverse();
            }
        }

        //---------------------------------------------
        /// <summary>
        /// Adds one or more vectors as lines in this path.
        /// </summary>
        //---------------------------------------------
        public void AddVectors(params Vector2[] vlist)
        {
            // The first point only seeds v0: n points give n - 1 Lines, and a single point adds
            // nothing but still raises OnChange. _AddLast skips OnChange, so one notification
            // covers the whole batch.
            Vector2 v0 = vlist[0];

            foreach (Vector2 v1 in vlist.Skip(1))
            {
                _AddLast( new Line(v0, v1, LINETYPE.Line));
                v0 = v1;
            }
            OnChange();

        }
        //---------------------------------------------
        /// <summary>  
        ///     Prepend path p to the current path.  p may be modified if it has 
        ///     a different direction or form than the current path.
        /// </summary>
        //---------------------------------------------
        public void Prepend(SegPath p)
        {
            // A null or empty p is ignored.
            if (p == null || p.Count == 0)
                return;

            // Segments move from p's tail to this path's head one at a time, which keeps their
            // order: p = [A,B] before [C,D] gives [A,B,C,D]. p ends up empty. _Remove clears each
            // segment's links before _AddFirst relinks it here.
            while (p.Count != 0)
                _AddFirst(p._Remove(p.Last));

            // Both paths changed, so both are notified. The joined path is then closed if its new
            // ends meet within 0.001.
            OnChange();
            p.OnChange();
            CheckSetEndClosed();
        }

        //---------------------------------------------
        /// <summary>
        ///     Append path p to the current path.  p may be modified if it has 
        ///     a different direction or form than the current path.
        /// </summary>
        //---------------------------------------------
        public void Append(SegPath p)
        {
            if (p == null || p.Count == 0)
                return;

            // Moves p's head onto this path's tail repeatedly, keeping order: [A,B] appended to
            // [C,D] gives [C,D,A,B] and leaves p empty.
            while (p.Count != 0)
                _AddLast(p._Remove(p.First));

            OnChange();
            p.OnChange();
            CheckSetEndClosed();
        }
        //---------------------------------------------
        // Reverse the entire path.
        //---------------------------------------------
        public void Reverse()
        {
            // An empty path is left alone.
            if (Count == 0)
                return;

            // Walks forward by Next and swaps each node's NextCircular and PrevCircular, so the
            // ring runs the other way. Next is read before the swap, and the last node reached,
            // whose Next is null, becomes First.
            var current = First;
            while (current != null)
            {
                var next = current.Next;
                var prevCircular = current.NextCircular;
                current.NextCircular = current.PrevCircular;
                current.PrevCircular = prevCircular;

                if (next == null)
                    First = current;

                current = next;
            }
            // After relinking, each segment is reversed too, so its start and end trade places
            // along with its position.
            foreach (var s in Segments)
                s.Reverse();

            _version++;
            if (_Direction != null)
                _Direction = _Direction.Value.not();
            OnChange();
        }

#endregion

#region path intersection functions

        //---------------------------------------------
        //---------------------------------------------
        protected IEnumerable<Intersection> _Intersect(Segment seg)
        {
            // Lazily pairs every segment of this path with seg. The path's segment is passed first
            // and seg second, and the containment rules read RefB as the ray's side.
            foreach (Segment s in Segments)
                foreach (Intersection ix in Segment.IntersectSegs(s, seg))
                    yield return ix;
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<PathIntersection> Intersect(Segment seg)
        {
            // The raw segment hits are run through PathIntersection.ProcessIntersections to form
            // the path-level list.
            return PathIntersection.ProcessIntersections(_Intersect(seg).ToList());
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<PathIntersection> Intersect(SegPath path)
        {
            // Raw hits against every segment of the other path are gathered first, then processed
            // in one call, so the processing sees all of them together.
            var ixs = new List<Intersection>();
            foreach (Segment seg in path.Segments)
                ixs.AddRange(_Intersect(seg));
            return PathIntersection.ProcessIntersections(ixs);
        }

        //---------------------------------------------
        //---------------------------------------------
        public static List<PathIntersection> IntersectPathsWithHoles(SegPath path1, IEnumerable<SegPath> holes1,
                        SegPath path2, IEnumerable<SegPath> holes2)
        {
            // Four pairings are intersected: outer with outer, each closed hole of the first path
            // with the second outer and with each closed hole of the second, and the first outer
            // with each closed second hole. Open holes are skipped, and each pairing is processed
            // on its own.
            var ixs = path1.Intersect(path2).ToList();
            foreach (SegPath hole1 in holes1.Where(p => p.Closed))
            {
                ixs.AddRange(hole1.Intersect(path2));
                foreach (SegPath hole2 in holes2.Where(p => p.Closed))
                    ixs.AddRange(hole1.Intersect(hole2));
            }
            foreach (SegPath hole2 in holes2.Where(p => p.Closed))
                ixs.AddRange(path1.Intersect(hole2));
            return ixs;
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<PathIntersection> SelfIntersections()
        {
            // A degenerate path yields an empty list, not null.
            if (IsDegenerate())
                return new List<PathIntersection>();

            var ixs = new List<Intersection>();
            // skip grows by one with each outer step, so each unordered pair is tested once and no
            // segment against itself. For S1..S3 the pairs are (S1,S2), (S1,S3) and (S2,S3).
            int skip = 1;
            foreach (Segment seg1 in Segments)
            {
                foreach (Segment seg2 in Segments.Skip(skip))
                    ixs.AddRange(Segment.IntersectSegs(seg1, seg2));
                skip++;
            }
            return PathIntersection.ProcessIntersections(ixs);
        }
#endregion

#region point containment

        //---------------------------------------------
        //---------------------------------------------
        public static CONTAIN PointInsideNonZeroRule(SegPath path, Vector2 pt, Vector2 dir, bool allowBoundary)
        {
            // The ray starts at pt and its length comes from the size of the bounds enlarged to
            // take in pt, plus 2.
            Rect2 bounds = path.Bounds.Enclosed(pt);
            var ray = new Line(pt, pt + dir.Normalize * (bounds.Size.SumXY + 2), LINETYPE.Line);
            var ixs = path.Intersect(ray).ToList();
            // The boundary candidate is the hit nearest the ray's start among those whose RefB,
            // the ray's side, is flagged AtOrNearStart.
            var boundary = ixs.Where(i => i.RefB.AtOrNearStart).OrderBy(i => i.RefB.T).FirstOrDefault();
            if (allowBoundary && boundary != null)
                return CONTAIN.BOUNDARY;

            // Each crossing except the boundary hit adds -1 or +1, by the side the path tangent
            // turns from the ray, wrapped into -180..180; a nonzero total means INSIDE. Example:
            // with the ray at 0 degrees, a tangent at 90 gives a = 90 and subtracts 1. A second
            // crossing with a tangent at -90 adds 1 back, for a total of 0, so OUTSIDE.
            int winding = 0;
            foreach (PathIntersection ix in ixs.Where(i => i.IsCross))
            {
                if (ix == boundary)
                    continue;

                // The tangent comes from the first exit reference at its T1, or from the first
                // entry reference at its T2 when the exit has no segment.
                Vector2 tangent = ix.ExitRefs[0]?.Seg != null
                    ? ix.ExitRefs[0].Seg.TangentAtT(ix.ExitRefs[0].T1)
                    : ix.EntryRefs[0].Seg.TangentAtT(ix.EntryRefs[0].T2);
                double a = tangent.PolarAngle - ray.Direction.PolarAngle;
                if (a > 180)
                    a -= 360;
                else if (a < -180)
                    a += 360;
                winding -= Math.Sign(a);
            }
            return winding == 0 ? CONTAIN.OUTSIDE : CONTAIN.INSIDE;
        }

        //---------------------------------------------
        //---------------------------------------------
        public static CONTAIN PointInsideEvenOddRule(SegPath path, Vector2 pt, Vector2 dir, bool allowBoundary)
        {
            Rect2 bounds = path.Bounds.Enclosed(pt);
            var ray = new Line(pt, pt + dir.Normalize * (bounds.Size.SumXY + 2), LINETYPE.Line);
            var ixs = path.Intersect(ray).ToList();
            // With allowBoundary, any hit flagged AtOrNearStart on the ray returns BOUNDARY.
            // Without it, such hits stay in the crossing count, whereas the nonzero rule always
            // leaves the boundary hit out.
            if (allowBoundary && ixs.Where(i => i.RefB.AtOrNearStart).OrderBy(i => i.RefB.T).FirstOrDefault() != null)
                return CONTAIN.BOUNDARY;

            // An odd number of crossings means INSIDE: one crossing gives INSIDE and two give
            // OUTSIDE.
            return (ixs.Count(i => i.IsCross) & 1) == 0 ? CONTAIN.OUTSIDE : CONTAIN.INSIDE;
        }

        //---------------------------------------------
        //---------------------------------------------
        public CONTAIN Contains(Vector2 pt, bool allowBoundary = false)
        {
            // Points outside Bounds are rejected before any intersection work. Points inside are
            // tested by the even-odd rule with a ray along Vector2.UnitX.
            if (!Bounds.Contains(pt))
                return CONTAIN.OUTSIDE;
            return PointInsideEvenOddRule(this, pt, Vector2.UnitX, allowBoundary);
        }

        //---------------------------------------------
        //---------------------------------------------
        public CONTAIN Contains(SegPath path, bool allowBoundary = false)
        {
            // A host path that is not Closed, or an empty candidate, gives OUTSIDE.
            if (!Closed || path.Count == 0)
                return CONTAIN.OUTSIDE;
            // Cheap rejections come first: bounds that do not touch within 1e-06, then any vertex
            // of path that lies outside.
            if (!Bounds.FuzzyIntersectsWith(path.Bounds, 1e-06))
                return CONTAIN.OUTSIDE;
            if (path.Vertices().Any(v => Contains(v.Point, allowBoundary) == CONTAIN.OUTSIDE))
                return CONTAIN.OUTSIDE;

            // Edges can still cross out even when every vertex is inside, so any crossing means
            // OUTSIDE. With allowBoundary, touching without crossing gives BOUNDARY; without it,
            // touching counts as INSIDE.
            List<PathIntersection> ixs = Intersect(path);
            if (ixs.Any(pix => pix.IsCross))
                return CONTAIN.OUTSIDE;
            if (allowBoundary && ixs.Any())
                return CONTAIN.BOUNDARY;
            return CONTAIN.INSIDE;
        }

        //---------------------------------------------
        //---------------------------------------------
        public Vector2 Centroid()
        {
            // Plain average of the vertex points, not the area centroid. Vertices is enumerated
            // twice, once for the sum and once for the count.
            Vector2 sum = Vector2.Zero;
            foreach (Vector2 pt in from v in Vertices() select v.Point)
                sum += pt;
            return sum / Vertices().Count();
        }

        //---------------------------------------------
        // Finds a point inside the path by scanning along the
        // widest horizontal band between vertices.
        //---------------------------------------------
        public Vector2 FindPointInside()
        {
            // The cached point is reused until OnChange clears it.
            if (!_PtInside.IsNaN)
                return _PtInside;

            // Open or degenerate paths fall back to the vertex average, and a single full
            // elliptical arc uses its centre.
            if (!Closed || IsDegenerate())
                return _PtInside = Centroid();

            if (Count == 1 && First is EllipticalArc arc && arc.IsFull)
                return _PtInside = arc.Center;

            Rect2 bounds = Bounds;
            // The candidate scan heights are the y of each vertex whose T is 0, sorted and
            // de-duplicated. The bounds' Min.y and Max.y are added when not already present.
            var ys = Vertices().Where(v => v.T == 0).Select(v => v.Point.y).OrderBy(y => y).Distinct().ToList();
            if (!ys.Contains(bounds.Min.y))
                ys.Insert(0, bounds.Min.y);
            if (!ys.Contains(bounds.Max.y))
                ys.Add(bounds.Max.y);

            // The band between adjacent heights with the widest gap is scanned through its middle,
            // provided the gap exceeds 0.003. Example: heights 0, 1, 5, 6 give gaps 1, 4, 1, so
            // scanY = (1 + 5) / 2 = 3.
            double[] levels = ys.ToArray();
            double? scanY = null;
            if (levels.Length > 1)
            {
                double maxGap = 0;
                int gapIndex = -1;
                for (int i = 0; i < levels.Length - 1; i++)
                {
                    double gap = levels[i + 1] - levels[i];
                    if (gap > maxGap)
                    {
                        maxGap = gap;
                        gapIndex = i;
                    }
                }
                if (maxGap > 0.003)
                    scanY = (levels[gapIndex] + levels[gapIndex + 1]) / 2;
            }

            // Without a usable gap, the middle of the bounds is used. If the only height lies on
            // that middle within 0.002, the scan moves halfway toward Top so it does not run along
            // it.
            if (scanY == null)
            {
                scanY = (bounds.Top + bounds.Bottom) / 2;
                if (levels.Length == 1 && Math2.FuzzyEQ(levels[0], scanY.Value, 0.002))
                    scanY = (scanY + bounds.Top) / 2;
            }

            // The scan line overshoots the bounds by 2 on each side, and its two leftmost hits are
            // taken; with fewer than two hits the vertex average is used.
            var scanLine = new Line(new Vector2(bounds.Left - 2, scanY.Value), new Vector2(bounds.Right + 2, scanY.Value), LINETYPE.Line);
            PathIntersection[] ixs = Intersect(scanLine).OrderBy(ix => ix.Point.x).Take(2).ToArray();
            if (ixs.Length < 2)
                return _PtInside = Centroid();

            // For an overlap (COINCIDENT) hit, the end of the first overlap and the start of the
            // second replace the hit points. The result is the midpoint of the two, and it is
            // cached.
            Vector2 left = ixs[0].Itype != INTERSECTION.COINCIDENT ? ixs[0].Point : ixs[0].RefA.EndPoint;
            Vector2 right = ixs[1].Itype != INTERSECTION.COINCIDENT ? ixs[1].Point : ixs[1].RefA.StartPoint;
            return _PtInside = (left + right) / 2;
        }

        //---------------------------------------------
        //---------------------------------------------
        public Vector2 FindPixelInside()
        {
            // Works only with Lines. The scan row is the bounds' centre y, rounded. The two
            // leftmost Lines whose midpoints lie on that row within 1e-10 bound the returned
            // point, whose x is the rounded average of their midpoints. At least two such Lines
            // must exist.
            double y = Math.Round(Bounds.Center.y);
            double[] xs = Segments.OfType<Line>()
                .Select(l => l.MidPoint)
                .Where(m => Math2.FuzzyEQ(m.y, y, 1e-10))
                .Select(m => m.x)
                .OrderBy(x => x)
                .Take(2)
                .ToArray();
            double xMid = Math.Round((xs[0] + xs[1]) / 2);
            _PtInside = new Vector2(xMid, y);
            return _PtInside;
        }

        //---------------------------------------------
        //---------------------------------------------
        public bool ContainsPixel(Vector2 pt)
        {
            // Parity test on Line midpoints. A point outside the bounds gives false. Otherwise,
            // Lines whose midpoint lies on pt's row within 1e-10 and strictly to its right are
            // counted, and an odd count means inside: one gives true, two give false.
            if (!Bounds.Contains(pt))
                return false;
            return (Segments.OfType<Line>()
                .Select(l => l.MidPoint)
                .Count(m => Math2.FuzzyEQ(m.y, pt.y, 1e-10) && m.x > pt.x) & 1) != 0;
        }
#endregion

#region path attach and conversion functions

        //---------------------------------------------
        // Attach a segment to either end of an open path.
        //---------------------------------------------
        public bool Attach(Segment seg)
        {
            // Only open, non-empty paths accept attachments; a closed or empty path returns false
            // without touching seg.
            if (Closed || Count == 0)
                return false;

            using (SuppressChange)
            {
                // If seg's start meets the path's start, or seg's end meets its end, seg points
                // the wrong way and is reversed in place. Example: path P→Q and seg P→R becomes
                // R→P, which is then prepended.
                if (StartPoint.FuzzyClose(seg.StartPoint, 0.001) || EndPoint.FuzzyClose(seg.EndPoint, 0.001))
                    seg.Reverse();

                bool attached = false;
                if (StartPoint.FuzzyClose(seg.EndPoint, 0.001))
                {
                    // The meeting end is snapped exactly onto the path. A segment that collapses
                    // to zero length counts as attached but is not added. Returning inside the
                    // using block still releases the suppression, so deferred changes are still
                    // processed.
                    seg.EndPoint = StartPoint;
                    if (seg.LengthEQ0)
                        return true;
                    AddFirst(seg);
                    CheckSetEndClosed();
                    attached = true;
                }
                // A segment just prepended can also meet the tail when it bridges the gap between
                // both ends. Its start is then snapped onto the tail's end as well; if that snap
                // collapses it, it is detached again.
                if (Last.EndPoint.FuzzyClose(seg.StartPoint, 0.001))
                {
                    seg.StartPoint = Last.EndPoint;
                    if (seg.LengthEQ0)
                    {
                        if (attached)
                            seg.Detach();
                        return true;
                    }
                    if (!attached)
                    {
                        AddLast(seg);
                        CheckSetEndClosed();
                    }
                    attached = true;
                }
                return attached;
            }
        }

        //---------------------------------------------
        // Attach a path to either end of an open path.
        //---------------------------------------------
        public bool Attach(SegPath path)
        {
            if (Closed || Count == 0)
                return false;

            using (SuppressChange)
            {
                // Same orientation rule as for one segment: the other path is reversed in place
                // when its start meets this start or its end meets this end.
                if (StartPoint.FuzzyClose(path.StartPoint, 0.001) || EndPoint.FuzzyClose(path.EndPoint, 0.001))
                    path.Reverse();

                bool attached = false;
                if (StartPoint.FuzzyClose(path.EndPoint, 0.001))
                {
                    // Prepend and Append move every segment out of path, leaving it empty. An
                    // emptied path reports Vector2.MaxValue as its start, so after a prepend the
                    // tail test below does not match a second time.
                    path.EndPoint = StartPoint;
                    Prepend(path);
                    attached = true;
                }
                if (Last.EndPoint.FuzzyClose(path.StartPoint, 0.001))
                {
                    path.StartPoint = Last.EndPoint;
                    if (!attached)
                        Append(path);
                    attached = true;
                }
                return attached;
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void Fix(int places)
        {
            Segments.Do(s => s.Fix(places));
            OnChange();
        }

        //---------------------------------------------
        //---------------------------------------------
        public void CurvesToLines(double segLen)
        {
            using (SuppressChange)
            {
                // next is read before Replace unlinks seg, because a removed segment loses its
                // links. Each segment is replaced by its own CurvesToLines output and reconnected.
                Segment next;
                for (Segment seg = First; seg != null; seg = next)
                {
                    next = seg.Next;
                    Replace(seg, seg.CurvesToLines(segLen), true);
                }
                // The ends are rejoined only if they already meet within 0.001.
                CheckSetEndClosed();
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void CurvesToCircArcs(double epsilon = 0.1)
        {
            using (SuppressChange)
            {
                // Segments walks the live links, so the curves are copied with ToList before
                // Replace edits the ring.
                foreach (Curve crv in Segments.OfType<Curve>().ToList())
                    Replace(crv, crv.ArcApproximation(epsilon), true);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void ArcsToCurves()
        {
            using (SuppressChange)
            {
                // Snapshot first for the same reason; each arc is replaced by the curve built from
                // it and reconnected.
                foreach (EllipticalArc arc in Segments.OfType<EllipticalArc>().ToList())
                    Replace(arc, Curve.FromEllipticalArc(arc), true);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void AtomizeCurves()
        {
            using (SuppressChange)
            {
                // Each curve gives way to the segments Atomize returns; Replace drops any null or
                // zero-length pieces.
                foreach (Curve crv in Segments.OfType<Curve>().ToList())
                    Replace(crv, crv.Atomize(), true);
            }
        }
#endregion

#region path transformations

        //---------------------------------------------
        //---------------------------------------------
        public void Transform(Matrix2 mat)
        {
            using (SuppressChange)
            {
                Segments.Do(s => s.Transform(mat));
                // Reconnection runs in the same suppression block, so the transform and the end
                // snapping produce one deferred notification.
                SolidifyConnections();
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void RotateAt(double angle, Vector2? pt = null)
        {
            // Without a pivot, the rotation turns about the centre of the current bounds.
            pt = pt ?? Bounds.Center;
            Transform(Matrix2.RotateAtMatrix(angle, pt.Value, true));
        }

        //---------------------------------------------
        //---------------------------------------------
        public void ScaleAt(double scale, Vector2? pt = null)
        {
            // A zero scale is rejected with ArgumentException, and the pivot defaults to the
            // bounds' centre.
            if (scale == 0)
                throw new ArgumentException("Scaling factor may not be 0");
            pt = pt ?? Bounds.Center;
            Transform(Matrix2.ScaleAtMatrix(scale, pt.Value, true));
        }

        //---------------------------------------------
        //---------------------------------------------
        public void Translate(Vector2 v)
        {
            Transform(Matrix2.TranslateMatrix(v));
        }
#endregion

#region path smoothing

        //---------------------------------------------
        // Merge runs of nearly collinear lines into single lines.
        //---------------------------------------------
        public void SmoothLines(double epsilon)
        {
            // Tolerances below 0.001 are raised to 0.001.
            epsilon = Math.Max(epsilon, 0.001);
            using (SuppressChange)
            {
                Segment seg = First;
                // The outer walk stops at the last segment of an open path or when only one
                // segment remains, and it passes over non-Line segments.
                while (seg != null && !seg.IsLastOpen && Count > 1)
                {
                    if (!(seg is Line line))
                    {
                        seg = seg.Next;
                        continue;
                    }

                    // chord tracks the merged run. lowerBound and upperBound start at the line's
                    // start and end epsilon to either side of its end along its normal, forming a
                    // wedge that every merged end point must stay inside.
                    Line chord = (Line)line.Clone();
                    Line lowerBound = (Line)chord.Clone();
                    Line upperBound = (Line)chord.Clone();
                    Vector2 offset = chord.Normal.Normalize * epsilon;
                    lowerBound.EndPoint = chord.EndPoint - offset;
                    upperBound.EndPoint = chord.EndPoint + offset;

                    // Each pass tries to fold the following segment into line. seg stays on line
                    // after a merge, so the next candidate is whatever follows it now.
                    while (!seg.IsLastOpen && Count > 1)
                    {
                        if (!(seg.NextLoop is Line next))
                        {
                            seg = seg.Next;
                            break;
                        }
                        // A Line running backward is accepted only if it is no longer than epsilon
                        // and is not turned back by about 180 degrees (within 5).
                        if (!next.IsForward())
                        {
                            if (next.Length > epsilon || Math2.FuzzyEQ(line.AngleTo(next, true), 180, 5))
                            {
                                seg = seg.Next;
                                break;
                            }
                        }
                        // An end point left of the lower edge or right of the upper edge lies
                        // outside the wedge and ends the run.
                        if (next.EndPoint.ClassifyLR(lowerBound, 0.00025) == CLASSIFYLR.LEFT
                            || next.EndPoint.ClassifyLR(upperBound, 0.00025) == CLASSIFYLR.RIGHT)
                        {
                            seg = seg.Next;
                            break;
                        }

                        // chord is extended to the candidate's end before one last check: if its
                        // start and end now share x or y within 1e-10, the run stops without
                        // merging that line.
                        chord.EndPoint = next.EndPoint;
                        if (Math2.FuzzyEQ(chord.StartPoint.x, chord.EndPoint.x, 1e-10)
                            || Math2.FuzzyEQ(chord.StartPoint.y, chord.EndPoint.y, 1e-10))
                        {
                            seg = seg.Next;
                            break;
                        }

                        // The wedge only narrows. A new edge through the candidate end ± epsilon
                        // replaces an old one only when it lies inside it, so later ends must also
                        // agree with earlier points. line then absorbs next by taking its end, and
                        // next is removed.
                        offset = chord.Normal.Normalize * epsilon;
                        Vector2 lower = next.EndPoint - offset;
                        Vector2 upper = next.EndPoint + offset;
                        if (lower.ClassifyLR(lowerBound, 0.00025) == CLASSIFYLR.RIGHT)
                            lowerBound.EndPoint = lower;
                        if (upper.ClassifyLR(upperBound, 0.00025) == CLASSIFYLR.LEFT)
                            upperBound.EndPoint = upper;

                        line.EndPoint = next.EndPoint;
                        Remove(next);
                    }
                }
            }
        }

        //---------------------------------------------
        // midpoint of a line, or its error point when
        // one is stored in the tag.
        //---------------------------------------------
        private static Vector2 MidOrErrPt(Line l)
        {
            // A Vector2 stored in the Tag is used instead of the midpoint only for Lines longer
            // than 10 whose stored point sits at a parameter between 0.2 and 0.8. Example: a line
            // of length 12 with a stored point at parameter 0.65 uses the tag; at 0.9 it uses
            // MidPoint.
            if (l.Tag is Vector2 errPt && l.Length > 10 && Math2.FuzzyEQ(l.PointToT(errPt), 0.5, 0.3))
                return errPt;
            return l.MidPoint;
        }

        //---------------------------------------------
        // Replace runs of lines that fit a circular arc with the arc.
        //---------------------------------------------
        public void SmoothArcs(double epsilon)
        {
            using (SuppressChange)
            {
                // Tolerance floor of 0.001. Each Line starts a candidate run, fitted by
                // EllipticalArc.ArcFit2 between the line's start and the current run's end.
                epsilon = Math.Max(epsilon, 0.001);
                for (Segment seg = First; seg != null; seg = seg.Next)
                {
                    if (!(seg is Line line))
                        continue;

                    var points = new List<Vector2>();
                    DIR arcDir = DIR.CCW;
                    Vector2 center = default(Vector2);
                    bool found = false;
                    Segment lastSeg = null;
                    // The samples are each line's mid (or tag) point and its end point. A fit is
                    // first tried once five points exist, which happens at the third Line of a
                    // run: two points from the first line, two from the second, then the third
                    // line's mid point.
                    points.Add(MidOrErrPt(line));
                    points.Add(line.EndPoint);
                    CLASSIFYLR side = CLASSIFYLR.LINE;

                    for (Segment s = line.Next; s != null; s = s.Next)
                    {
                        if (!(s is Line next))
                            break;

                        points.Add(MidOrErrPt(next));
                        // The run stops when it wraps round to its own first line.
                        if (next.NextLoop == line)
                            break;

                        if (points.Count >= 5)
                        {
                            double err = EllipticalArc.ArcFit2(line.StartPoint, next.EndPoint, points, out CLASSIFYLR fitSide, out Vector2 fitCenter);
                            // The first fit to one side fixes the run's side; a later fit to the
                            // opposite side ends the run, so the arc does not span an S-bend.
                            if (fitSide != CLASSIFYLR.LINE)
                            {
                                if (side == CLASSIFYLR.LINE)
                                    side = fitSide;
                                else if (fitSide != side)
                                    break;

                                if (err <= epsilon)
                                {
                                    // An acceptable fit is also checked for order. Each sample's
                                    // nearest point on the test arc must have a parameter no
                                    // smaller than the one before; otherwise err is set to
                                    // MaxValue.
                                    double lastT = 0;
                                    var testArc = new EllipticalArc(fitCenter, line.StartPoint, next.EndPoint,
                                                        fitSide == CLASSIFYLR.LEFT ? DIR.CW : DIR.CCW);
                                    foreach (Vector2 pt in points)
                                    {
                                        double t = testArc.PointToT(testArc.NearestPointToPoint(pt));
                                        if (t >= lastT)
                                            lastT = t;
                                        else
                                        {
                                            err = double.MaxValue;
                                            break;
                                        }
                                    }
                                }

                                // The longest run that fits within epsilon is remembered. A fit
                                // between epsilon and 5 × epsilon lets the search go on, and 5 ×
                                // epsilon or worse ends it.
                                if (err <= epsilon)
                                {
                                    found = true;
                                    lastSeg = next;
                                    center = fitCenter;
                                    arcDir = fitSide == CLASSIFYLR.LEFT ? DIR.CW : DIR.CCW;
                                }
                                else if (err >= 5 * epsilon)
                                    break;
                            }
                        }
                        // A line's end point is added only after the fit, so each fit sees the
                        // newest line through its mid point plus next.EndPoint passed separately.
                        points.Add(next.EndPoint);
                    }

                    if (found)
                    {
                        // A nearly flat arc, with chord height within epsilon, becomes a single
                        // chord Line. Otherwise the arc is used only if its radius exceeds 3 ×
                        // epsilon; a tighter arc leaves the lines alone. seg moves to the
                        // replacement so the loop continues after it.
                        var arc = new EllipticalArc(center, line.StartPoint, lastSeg.EndPoint, arcDir);
                        if (arc.ChordHeight() <= epsilon)
                        {
                            Line chord = arc.Chord;
                            Replace(line, lastSeg, chord, true);
                            seg = chord;
                        }
                        else if (arc.XRadius > epsilon * 3)
                        {
                            Replace(line, lastSeg, arc, true);
                            seg = arc;
                        }
                    }
                }
                // After the sweep, neighbouring arcs and lines on the same circle are merged,
                // still inside the suppression block.
                MergeArcs(epsilon);
            }
        }

        //---------------------------------------------
        // Merge arcs with adjacent lines or arcs lying on the same circle.
        //---------------------------------------------
        public void MergeArcs(double epsilon)
        {
            using (SuppressChange)
            {
                epsilon = Math.Max(epsilon, 0.001);
                Segment seg = First;
                while (seg != null)
                {
                    // A single segment has nothing left to merge with.
                    if (Count == 1)
                        return;

                    if (!(seg is EllipticalArc arc))
                    {
                        seg = seg.Next;
                        continue;
                    }

                    // preceding line on the arc's circle
                    if (!arc.IsFirstOpen && arc.PrevLoop is Line prevLine)
                    {
                        // A line before the arc joins it when both the line's start and its mid
                        // (or tag) point lie within epsilon of the arc's radius from its centre.
                        double radius = arc.XRadius;
                        if (Math2.FuzzyEQ(radius, (prevLine.StartPoint - arc.Center).Length, epsilon)
                            && Math2.FuzzyEQ(radius, (MidOrErrPt(prevLine) - arc.Center).Length, epsilon))
                        {
                            // circle starts and ends at the same point; for a closed two-segment
                            // path it replaces everything. Otherwise the merged arc starts at the
                            // projection of the line's start onto the circle. The first segment of
                            // an open path keeps its exact start, so the path's end does not move.
                            var circle = new EllipticalArc(arc.Center, arc.StartPoint, arc.StartPoint, arc.Direction);
                            if (Count == 2 && Closed)
                            {
                                Clear();
                                AddLast(circle);
                                return;
                            }
                            Vector2 start = circle.NearestPointToPoint(prevLine.StartPoint);
                            if (!Closed && prevLine == First)
                                start = prevLine.StartPoint;
                            var merged = new EllipticalArc(circle.Center, start, arc.EndPoint, arc.Direction);
                            // merged takes the place of both segments, has both ends reconnected,
                            // and is examined again, so it can absorb further neighbours.
                            Replace(prevLine, arc, merged, true);
                            seg = merged;
                            merged.Connect(Segment.EndPoints.Both);
                            continue;
                        }
                    }

                    // following line on the arc's circle
                    if (!arc.IsLastOpen && arc.NextLoop is Line nextLine)
                    {
                        // The same test toward the following line, using its end point; the last
                        // segment of an open path keeps its exact end.
                        double radius = arc.XRadius;
                        if (Math2.FuzzyEQ(radius, (nextLine.EndPoint - arc.Center).Length, epsilon)
                            && Math2.FuzzyEQ(radius, (MidOrErrPt(nextLine) - arc.Center).Length, epsilon))
                        {
                            var circle = new EllipticalArc(arc.Center, arc.StartPoint, arc.StartPoint, arc.Direction);
                            if (Count == 2 && Closed)
                            {
                                Clear();
                                AddLast(circle);
                                return;
                            }
                            Vector2 end = circle.NearestPointToPoint(nextLine.EndPoint);
                            if (!Closed && nextLine == Last)
                                end = nextLine.EndPoint;
                            var merged = new EllipticalArc(circle.Center, arc.StartPoint, end, arc.Direction);
                            if (merged.Length + arc.Length < arc.Length)
                            {
                                seg = seg.Next;
                                continue;
                            }
                            Replace(arc, nextLine, merged, true);
                            seg = merged;
                            merged.Connect(Segment.EndPoints.Both);
                            continue;
                        }
                    }

                    // following arc on the same circle
                    if (!arc.IsLastOpen && arc.NextLoop is EllipticalArc nextArc && arc.Direction == nextArc.Direction)
                    {
                        // Two arcs with the same direction merge if one circle fits both. First
                        // the arc's own circle is tested on the next arc's mid and end points.
                        // Then the next arc's circle is tested on the arc's start and mid. Last,
                        // the average of both circles is tested on five points, each within
                        // epsilon.
                        var circle = new EllipticalArc(arc.Center, arc.XRadius, arc.StartAngle, arc.StartAngle, DIR.CCW);
                        bool fits = new[] { nextArc.TtoPoint(0.5), nextArc.EndPoint }
                            .All(p => Math2.FuzzyEQ(circle.Center.DistanceTo(p), circle.XRadius, epsilon));
                        if (!fits)
                        {
                            circle = new EllipticalArc(nextArc.Center, nextArc.XRadius, nextArc.StartAngle, nextArc.StartAngle, DIR.CCW);
                            fits = new[] { arc.StartPoint, arc.TtoPoint(0.5) }
                                .All(p => Math2.FuzzyEQ(circle.Center.DistanceTo(p), circle.XRadius, epsilon));
                        }
                        if (!fits)
                        {
                            circle = new EllipticalArc((arc.Center + nextArc.Center) / 2, (arc.XRadius + nextArc.XRadius) / 2,
                                            arc.StartAngle, arc.StartAngle, DIR.CCW);
                            fits = new[] { arc.StartPoint, arc.TtoPoint(0.5), arc.EndPoint, nextArc.TtoPoint(0.5), nextArc.EndPoint }
                                .All(p => Math2.FuzzyEQ(circle.Center.DistanceTo(p), circle.XRadius, epsilon));
                        }

                        if (fits)
                        {
                            if (Count == 2 && Closed)
                            {
                                Clear();
                                AddLast(circle);
                                return;
                            }
                            // Both outer ends are projected onto the chosen circle. If merged
                            // comes out shorter than arc alone, the pair is not replaced: the
                            // whole path becomes the circle when every vertex lies within epsilon
                            // of it, and otherwise the walk moves on.
                            Vector2 start = circle.NearestPointToPoint(arc.StartPoint);
                            Vector2 end = circle.NearestPointToPoint(nextArc.EndPoint);
                            var merged = new EllipticalArc(circle.Center, start, end, arc.Direction);
                            if (merged.Length < arc.Length)
                            {
                                if (Vertices().All(v => circle.DistanceToPoint(v.Point) < epsilon))
                                {
                                    Clear();
                                    AddLast(circle);
                                    return;
                                }
                                seg = seg.Next;
                                continue;
                            }
                            Replace(arc, nextArc, merged, true);
                            seg = merged;
                            merged.Connect(Segment.EndPoints.Both);
                            continue;
                        }
                    }

                    seg = seg.Next;
                }
            }
        }

        //---------------------------------------------
        // Fit curves to runs of short segments.
        //---------------------------------------------
        public void SmoothCurves(double epsilon)
        {
            using (SuppressChange)
            {
                // Closed paths keep at least 3 segments and open ones 2; shorter paths are left
                // unchanged.
                int minCount = Closed ? 3 : 2;
                if (Count < minCount)
                    return;

                Segment nextSeg = null;
                Segment startSeg = First;
                Segment stopSeg = null;
                bool allCandidates = false;
                if (Closed)
                {
                    // On a closed path, the walk starts just after the first segment that is not a
                    // smoothing candidate and stops on returning to it, so no run straddles that
                    // segment. When every segment is a candidate, the walk follows Next from First
                    // without wrapping.
                    Segment anchor = Segments.FirstOrDefault(s => !IsSmoothCandidate(s));
                    if (anchor == null)
                        allCandidates = true;
                    else
                    {
                        startSeg = anchor.NextLoop;
                        stopSeg = anchor;
                    }
                }

                for (Segment seg = startSeg; seg != stopSeg && Count > minCount; seg = nextSeg)
                {
                    var points = new List<Vector2> { seg.StartPoint };
                    Segment cur = seg;
                    int runCount = 0;
                    Segment lastSeg = seg;
                    // A run gathers consecutive candidates while replacing them could still leave
                    // more than minCount segments: in a closed path of 10 with minCount 3, a run
                    // stops at 7. Curves add their deviation sample points, and every segment adds
                    // its end point.
                    for (; IsSmoothCandidate(cur) && Count - runCount > minCount; cur = allCandidates ? cur.Next : cur.NextLoop)
                    {
                        runCount++;
                        lastSeg = cur;
                        if (cur is Curve crv)
                            points.AddRange(crv.DeviationPointsT().Select(t => crv.TtoPoint(t)));
                        points.Add(cur.EndPoint);
                    }

                    // After a run, the walk resumes at the segment that stopped it; when there was
                    // no run, it steps past that segment.
                    if (runCount > 0)
                        nextSeg = cur;
                    else
                        nextSeg = allCandidates ? cur?.Next : cur?.NextLoop;

                    // Runs of at least two segments are refitted by CurveFitting.FitCurve. The fit
                    // is applied only if it needs no more curves than the run had. Pieces of 0.001
                    // or less are dropped and Linear curves become Lines. Example: four short
                    // lines give five points, and a two-curve fit replaces them.
                    if (runCount >= 2 && points.Count >= 3)
                    {
                        IEnumerable<Curve> curves = CurveFitting.FitCurve(points.ToArray(), epsilon);
                        if (curves.Count() <= runCount)
                            Replace(seg, lastSeg,
                                curves.Where(c => c.Length > 0.001)
                                      .Select(c => c.Linear ? new Line(c.StartPoint, c.EndPoint, LINETYPE.Line) : (Segment)c),
                                true);
                    }
                }
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public void Condense(double epsilon = 0.001)
        {
            using (SuppressChange)
            {
                Segment next;
                // next is taken before seg.Condense, which may change the ring around seg; the
                // walk stops once only one segment remains.
                for (Segment seg = First; seg != null && Count > 1; seg = next)
                {
                    next = seg.Next;
                    seg.Condense(epsilon);
                }
            }
        }
#endregion

#region path trimming

        //---------------------------------------------
        //---------------------------------------------
        public void Trim()
        {
            // Curves are dehooked and delooped first. Straight curves then become Lines, so
            // TrimLines and UnFoldLines, which act only on Lines, can handle them. Lines are
            // merged into arch curves last.
            DehookCurves();
            DeloopCurves();
            LinearCurvesToLines();
            TrimLines();
            UnFoldLines();
            MergeLinesWithCurves();
        }

        //---------------------------------------------
        // merge lines whose end lies on the preceding line.
        //---------------------------------------------
        public void TrimLines()
        {
            // TrimLines opens no suppression block of its own, so each removal raises OnChange
            // unless a caller holds one. Closed paths keep at least 2 segments and open ones 1.
            int minCount = Closed ? 2 : 1;
            Segment next;
            for (Segment seg = First; seg != null && Count > minCount; seg = next)
            {
                next = seg.Next;
                // When Classify puts this line's end BETWEEN or BEYOND the previous line, the
                // previous line is stretched to that end and this one is removed. Example:
                // prevLine (0,0)-(1,0) and line (1,0)-(3,0), if reported BEYOND, become
                // (0,0)-(3,0).
                if (seg is Line line && seg.PrevLoop is Line prevLine)
                {
                    CLASSIFY cls = line.EndPoint.Classify(prevLine, 0.00025);
                    if (cls == CLASSIFY.BETWEEN || cls == CLASSIFY.BEYOND)
                    {
                        prevLine.EndPoint = line.EndPoint;
                        Remove(line);
                    }
                }
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private void DehookCurves()
        {
            using (SuppressChange)
            {
                foreach (Curve crv in Segments.OfType<Curve>().ToList())
                {
                    // A null result keeps the curve; any other result replaces it.
                    Curve dehooked = crv.Dehook();
                    if (dehooked != null)
                        Replace(crv, dehooked, true);
                }
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private void DeloopCurves()
        {
            using (SuppressChange)
            {
                // Only curves whose CubicShape is Loop go to Deloop, and they are copied first
                // because Replace edits the ring.
                foreach (Curve crv in Segments.OfType<Curve>().Where(c => c.CubicShape == CubicShapes.Loop).ToList())
                    Replace(crv, crv.Deloop(), true);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private void LinearCurvesToLines()
        {
            using (SuppressChange)
            {
                // Curves of Linear shape are swapped for their chord Line.
                foreach (Curve crv in Segments.OfType<Curve>().Where(c => c.CubicShape == CubicShapes.Linear).ToList())
                    Replace(crv, crv.Chord, true);
            }
        }

        //---------------------------------------------
        // extend arch curves over tangent lines that lie
        // on their curvature circle.
        //---------------------------------------------
        private void MergeLinesWithCurves()
        {
            using (SuppressChange)
            {
                int minCount = Closed ? 2 : 1;
                Segment seg = First;
                while (seg != null && Count > minCount)
                {
                    Segment next = seg.Next;

                    // An Arch curve may absorb a preceding Line when their joint turns by under 5
                    // degrees. The circle of curvature at the curve's start is built from the
                    // normal and the signed radius. If the line's start lies within 0.03 of that
                    // circle, the curve is stretched back to it.
                    if (seg is Curve curve && seg.PrevLoop is Line prevLine
                        && curve.CubicShape == CubicShapes.Arch && Math.Abs(curve.PointVertex(0).Angle) < 5)
                    {
                        double dist = double.MaxValue;
                        // An infinite or NaN radius, or a NaN circle, leaves dist at MaxValue, so
                        // no merge happens.
                        double radius = curve.GetCurvatureRadius(0);
                        if (!double.IsInfinity(radius) && !double.IsNaN(radius))
                        {
                            var circle = new EllipticalArc(curve.StartPoint + curve.NormalAtT(0).Normalize * radius, Math.Abs(radius), DIR.CCW);
                            if (!circle.IsNaN)
                                dist = circle.DistanceToPoint(prevLine.StartPoint);
                        }
                        if (dist < 0.03)
                        {
                            // The stretched clone is used only if it keeps its Arch shape; it then
                            // replaces the line and the curve, and the walk examines it again.
                            Curve merged = curve.Clone() as Curve;
                            merged.StartPoint = prevLine.StartPoint;
                            if (merged.CubicShape == curve.CubicShape)
                            {
                                Replace(prevLine, curve, merged, true);
                                seg = merged;
                                continue;
                            }
                        }
                    }

                    // Mirror case at the curve's end. A following Line that turns by under 5
                    // degrees at its start is absorbed when its end lies within 0.03 of the
                    // curvature circle at parameter 1.
                    if (seg is Line line && seg.PrevLoop is Curve prevCurve
                        && prevCurve.CubicShape == CubicShapes.Arch && Math.Abs(line.PointVertex(0).Angle) < 5)
                    {
                        double dist = double.MaxValue;
                        double radius = prevCurve.GetCurvatureRadius(1);
                        if (!double.IsInfinity(radius) && !double.IsNaN(radius))
                        {
                            var circle = new EllipticalArc(prevCurve.EndPoint + prevCurve.NormalAtT(1).Normalize * radius, Math.Abs(radius), DIR.CCW);
                            if (!circle.IsNaN)
                                dist = circle.DistanceToPoint(line.EndPoint);
                        }
                        if (dist < 0.03)
                        {
                            Curve merged = prevCurve.Clone() as Curve;
                            merged.EndPoint = line.EndPoint;
                            if (merged.CubicShape == prevCurve.CubicShape)
                            {
                                Replace(prevCurve, line, merged, true);
                                seg = merged;
                                continue;
                            }
                        }
                    }

                    seg = next;
                }
            }
        }

        //---------------------------------------------
        // remove short lines which fold back on their neighbours.
        //---------------------------------------------
        private void UnFoldLines()
        {
            // Closed paths keep at least 2 segments and open ones 1. There is no outer suppression
            // block, so each Replace sends its own notification.
            int minCount = Closed ? 2 : 1;
            Segment seg = First;
            while (seg != null && Count > minCount)
            {
                Segment next = seg.Next;
                if (seg is Line line && seg.PrevLoop != null && seg.NextLoop != null)
                {
                    Segment prev = line.PrevLoop;
                    Segment following = line.NextLoop;
                    // A fold is a Line, either shorter than 0.3 or between two Lines, whose turn
                    // at both ends is within 16 degrees of ±180: a Z that doubles back on itself.
                    if (line.Length < 0.3 || prev is Line && following is Line)
                    {
                        double startAngle = line.PointVertex(0).Angle;
                        double endAngle = line.PointVertex(1).Angle;
                        if (Math2.FuzzyEQ(Math.Abs(startAngle), 180, 16) && Math2.FuzzyEQ(Math.Abs(endAngle), 180, 16))
                        {
                            // The fold is removed only if its start lies within 0.05 of the
                            // following segment and its end within 0.05 of the previous one. The
                            // joint is the projection from whichever end is closer.
                            double distStart = following.DistanceToPoint(line.StartPoint);
                            double distEnd = prev.DistanceToPoint(line.EndPoint);
                            if (distStart <= 0.05 && distEnd <= 0.05)
                            {
                                Vector2 joint = distStart <= distEnd
                                    ? following.NearestPointToPoint(line.StartPoint)
                                    : prev.NearestPointToPoint(line.EndPoint);
                                // The previous segment is cut at the joint and the following one
                                // starts from it, so three segments become two; the walk resumes
                                // at the first piece.
                                Segment first = prev.SubSegment(prev.StartPoint, joint);
                                Segment second = following.SubSegment(joint, following.EndPoint);
                                Replace(prev, following, new[] { first, second }, true);
                                seg = first;
                                continue;
                            }
                        }
                    }
                }
                seg = next;
            }
        }
#endregion

#region path queries

        //---------------------------------------------
        //---------------------------------------------
        public double NearestSegment(Vector2 point, out Segment segment)
        {
            // Linear search; on an empty path the result is double.MaxValue and segment is null.
            // Ties keep the earlier segment.
            double minDist = double.MaxValue;
            Segment nearest = null;
            foreach (Segment seg in Segments)
            {
                double dist = seg.DistanceToPoint(point);
                if (dist < minDist)
                {
                    minDist = dist;
                    nearest = seg;
                }
            }
            segment = nearest;
            return minDist;
        }

        //---------------------------------------------
        //---------------------------------------------
        public IEnumerable<Segment> MarqueeSelect(Rect2 marquee)
        {
            // Only segments whose whole bounds lie within the marquee are yielded, lazily.
            foreach (Segment seg in Segments)
                if (marquee.Contains(seg.Bounds))
                    yield return seg;
        }

        //---------------------------------------------
        // Finds the largest rectangle (and its rotation angle)
        // which fits inside the closed path.
        //---------------------------------------------
        public (Rect2, double) LargestContainedRect(double maxAspectRatio = 15, double minWidth = 0, double minHeight = 0,
                        int nTries = 20, double[] angles = null, double[] aspectRatios = null, Vector2[] origins = null)
        {
            // An open path has no interior, so the result is Rect2.Empty at angle 0.
            if (!Closed)
                return (Rect2.Empty, 0);

            // No angles given means a single angle of 0.
            if (angles == null)
                angles = new double[1];

            // The search runs on a closed polygon sampled every Length / 100, capped at 1; fewer
            // than three pieces or zero area ends the search with an empty result.
            var poly = new SegPath(CurvePoints(Math.Min(Length / 100, 1)), true);
            if (poly.Count < 3 || poly.Area() == 0)
                return (Rect2.Empty, 0);

            Rect2 bounds = poly.Bounds;
            // Each bisection stops once its width interval is narrower than one fiftieth of the
            // smaller side of the bounds.
            double tolerance = bounds.Size.MinXY / 50;

            if (origins == null)
            {
                // A full arc starts from its centre. Other shapes start from the polygon's vertex
                // average when that lies inside, plus random points in the bounds that test
                // inside, up to nTries points or 999 draws.
                if (First is EllipticalArc arc && arc.IsFull)
                    origins = new[] { arc.Center };
                else
                {
                    var candidates = new List<Vector2>();
                    Vector2 centroid = poly.Centroid();
                    if (poly.Contains(centroid, false) == CONTAIN.INSIDE)
                        candidates.Add(centroid);

                    // The fixed seed makes the sampled origins, and so the result, the same on
                    // every call.
                    var random = new Random(12345);
                    int attempts = 1000;
                    while (candidates.Count < nTries && --attempts > 0)
                    {
                        var pt = new Vector2(random.NextDouble() * bounds.Width + bounds.Min.x,
                                             random.NextDouble() * bounds.Height + bounds.Min.y);
                        if (poly.Contains(pt, false) == CONTAIN.INSIDE && !candidates.Contains(pt))
                            candidates.Add(pt);
                    }
                    origins = candidates.ToArray();
                }
            }

            Rect2 bestRect = Rect2.Empty;
            double bestArea = 0;
            double bestAngle = 0;

            foreach (double angle in angles)
            {
                // For each origin, the midpoints of the chords through it, along the angle and
                // along its perpendicular, become candidate centres, with duplicates skipped.
                var centers = new List<Vector2>();
                foreach (Vector2 origin in origins)
                {
                    var (p1, p2) = poly.IntersectPointAngle(origin, angle);
                    Vector2 mid = (p1 + p2) / 2;
                    if (!centers.Contains(mid))
                        centers.Add(mid);

                    var (p3, p4) = poly.IntersectPointAngle(origin, angle + 90);
                    mid = (p3 + p4) / 2;
                    if (!centers.Contains(mid))
                        centers.Add(mid);
                }

                foreach (Vector2 center in centers)
                {
                    var (a1, a2) = poly.IntersectPointAngle(center, angle);
                    if (a1.IsNaN || a2.IsNaN)
                        continue;
                    // Each half-extent is the distance to the nearer hit, so the box stays
                    // symmetric about the centre: hits 4 and 3 away give a width of 6.
                    double width = 2 * Math.Sqrt(Math.Min((center - a1).SquaredLength, (center - a2).SquaredLength));

                    var (b1, b2) = poly.IntersectPointAngle(center, angle + 90);
                    if (b1.IsNaN || b2.IsNaN)
                        continue;
                    double height = 2 * Math.Sqrt(Math.Min((center - b1).SquaredLength, (center - b2).SquaredLength));

                    // A centre whose largest symmetric box is already smaller than the best area
                    // so far is skipped.
                    if (width * height < bestArea)
                        continue;

                    var ratios = new List<double>();
                    if (aspectRatios != null)
                        ratios.AddRange(aspectRatios);
                    else
                    {
                        // Aspect ratios (width over height) are tried in steps of 0.5. The floor
                        // comes from 1, minWidth / height and the best area so far; the ceiling
                        // from maxAspectRatio, width / minHeight and width² / bestArea. With
                        // minHeight and bestArea at 0, those divisions give infinity, so
                        // maxAspectRatio decides. Example: height 4 and best area 32 give a floor
                        // of 2.
                        double minRatio = Math.Max(1, Math.Max(minWidth / height, bestArea / (height * height)));
                        double maxRatio = Math.Min(maxAspectRatio, Math.Min(width / minHeight, width * width / bestArea));
                        for (double ratio = minRatio; ratio < maxRatio; ratio += 0.5)
                            ratios.Add(ratio);
                    }

                    foreach (double ratio in ratios)
                    {
                        // hi is the widest box of this ratio within the chord limits. lo starts at
                        // minWidth or at the width whose area equals the best so far: ratio 2 and
                        // best area 18 give sqrt(36) = 6, a 6 by 3 box.
                        double hi = Math.Min(width, height * ratio);
                        if (hi * height < bestArea)
                            continue;

                        double lo = Math.Max(minWidth, Math.Sqrt(bestArea * ratio));
                        while (hi - lo >= tolerance)
                        {
                            // Bisection on width. Each trial box of w by w / ratio is centred,
                            // rotated about the centre by the angle, and tested with boundary
                            // contact allowed; success records the box and raises lo, failure
                            // lowers hi.
                            double w = (lo + hi) / 2;
                            double h = w / ratio;
                            Vector2 half = new Vector2(w, h) / 2;
                            var rect = new Rect2(center - half, center + half);
                            var rectPath = new SegPath(rect);
                            rectPath.RotateAt(angle, center);
                            if (poly.Contains(rectPath, true) != CONTAIN.OUTSIDE)
                            {
                                bestArea = w * h;
                                bestRect = rect;
                                bestAngle = angle;
                                lo = w;
                            }
                            else
                                hi = w;
                        }
                    }
                }
            }
            // The rectangle is returned unrotated; placing it means rotating it by the returned
            // angle about its centre, as the containment test did.
            return (bestRect, bestAngle);
        }

        //---------------------------------------------
        // nearest intersections behind and ahead of point
        // along the given angle.
        //---------------------------------------------
        private (Vector2, Vector2) IntersectPointAngle(Vector2 point, double angle)
        {
            // A ray along the angle and one along angle + 180 each give their nearest hit, and NaN
            // marks a direction with no hit. The tuple is (behind, ahead).
            List<Vector2> points = Intersect(Line.FromPtDirection(point, Vector2.FromAngle(angle), LINETYPE.Ray))
                .Select(i => i.Point).ToList();
            Vector2 ahead = Vector2.NaN;
            if (points.Count != 0)
            {
                points.Sort((a, b) => Math.Sign((point - a).SquaredLength - (point - b).SquaredLength));
                ahead = points[0];
            }

            points = Intersect(Line.FromPtDirection(point, Vector2.FromAngle(angle + 180), LINETYPE.Ray))
                .Select(i => i.Point).ToList();
            Vector2 behind = Vector2.NaN;
            if (points.Count != 0)
            {
                points.Sort((a, b) => Math.Sign((point - a).SquaredLength - (point - b).SquaredLength));
                behind = points[0];
            }
            return (behind, ahead);
        }
#endregion

#region path untangling

        //---------------------------------------------
        //---------------------------------------------
        private List<SegPath> SplitCoincidentIntersection(PathIntersection pix)
        {
            // Copies the path from one split reference to another. It starts with refStart's
            // sub-segment, clones the following segments until refEnd's segment, then adds
            // refEnd's sub-segment. If the walk runs off an open path's end first, the pieces up
            // to refEnd are prepended instead, so the copy wraps across the open ends.
            SegPath BuildSplitPath(SegRef refStart, SegRef refEnd)
            {
                var path = new SegPath();
                path.AddLast(refStart.SubSegment());
                Segment seg = refStart.Seg.NextLoop;
                while (seg != null && seg != refEnd.Seg)
                {
                    path.AddLast(seg.Clone());
                    seg = seg?.NextLoop;
                }
                if (refEnd.Seg != null)
                {
                    if (seg == null)
                    {
                        path.AddFirst(refEnd.SubSegment());
                        for (seg = refEnd.Seg.PrevLoop; seg != null; seg = seg.PrevLoop)
                            path.AddFirst(seg.Clone());
                    }
                    else
                        path.AddLast(refEnd.SubSegment());
                }
                // The copy is closed when its ends already meet.
                path.CheckSetEndClosed();
                return path;
            }

            // Only overlap (COINCIDENT) intersections are split; any other kind gives null.
            if (pix.Itype != INTERSECTION.COINCIDENT)
                return null;

            var paths = new List<SegPath>();
            // atStartA and atStartB tell whether the hit point sits at the start of each
            // overlapped piece. If they differ, the result is a small two-piece loop of both
            // overlapped sub-segments plus the loops on either side.
            bool atStartA = pix.Point.FuzzyClose(pix.RefA.StartPoint, 0.001);
            bool atStartB = pix.Point.FuzzyClose(pix.RefB.StartPoint, 0.001);
            if (atStartA != atStartB)
            {
                bool aThenB = pix.RefA.Seg?.NextLoop == pix.RefB.Seg;
                bool bThenA = pix.RefB.Seg?.NextLoop == pix.RefA.Seg;
                // When A's and B's segments follow each other both ways, there is nothing else to
                // separate, and null is returned.
                if (aThenB && bThenA)
                    return null;

                var path = new SegPath();
                path.AddLast(pix.RefA.SubSegment());
                path.AddLast(pix.RefB.SubSegment());
                path.Closed = true;
                path.ForceConnections();
                paths.Add(path);

                // A side loop is built only where the two segments are not directly adjacent, and
                // every loop is closed with its links forced.
                if (!aThenB)
                    paths.Add(BuildSplitPath(pix.ExitRefs[0], pix.EntryRefs[1]));
                if (!bThenA)
                    paths.Add(BuildSplitPath(pix.ExitRefs[1], pix.EntryRefs[0]));
                foreach (SegPath split in paths.Skip(1))
                {
                    split.Closed = true;
                    split.ForceConnections();
                }
            }
            else
            {
                // If the answers match, the path splits into two pieces. Each starts with one
                // overlapped sub-segment and runs to the other side's entry, takes this path's
                // Closed flag, and is snapped with the looser 0.01 tolerance.
                SegPath path = BuildSplitPath(pix.ExitRefs[0], pix.EntryRefs[1]);
                path.AddFirst(pix.RefA.SubSegment());
                path.Closed = Closed;
                path.SolidifyConnections(0.01);
                path.CheckSetEndClosed();
                paths.Add(path);

                path = BuildSplitPath(pix.ExitRefs[1], pix.EntryRefs[0]);
                path.AddFirst(pix.RefB.SubSegment());
                path.Closed = Closed;
                path.SolidifyConnections(0.01);
                path.CheckSetEndClosed();
                paths.Add(path);
            }
            // Every piece is trimmed before being returned.
            paths.ForEach(p => p.Trim());
            return paths;
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<SegPath> SplitCoincidentIntersections()
        {
            // Null means nothing was split. Otherwise each piece is split again until none holds a
            // coincident self-intersection, and those final pieces are returned.
            PathIntersection pix = SelfIntersections().FirstOrDefault(i => i.Itype == INTERSECTION.COINCIDENT);
            if (pix == null)
                return null;

            var result = new List<SegPath>();
            List<SegPath> split = SplitCoincidentIntersection(pix);
            if (split == null)
                return null;

            foreach (SegPath path in split)
            {
                List<SegPath> subSplit = path.SplitCoincidentIntersections();
                if (subSplit == null)
                    result.Add(path);
                else
                    result.AddRange(subSplit);
            }
            return result;
        }

        //---------------------------------------------
        // categorize the self-intersection sequences by
        // containment on either side (Tag bits 1 and 2).
        //---------------------------------------------
        public List<SegRefSeq> CatSelfIxSequences(PointInsideRule rule)
        {
            var ixs = SelfIntersections().ToList();
            // Only crossing intersections define sequences; with none, the result is null.
            ixs.RemoveAll(i => i.Itype != INTERSECTION.CROSS);
            if (ixs.Count == 0)
                return null;

            // References at the crossings are patched and the path is cut into sequences between
            // them; an open path gets an extra sequence from its first segment.
            List<SegRef> refs = PathIntersection.PatchIxRefs(ixs);
            List<SegRefSeq> seqs = SegRefSeq.GenIxSeqs(ixs, refs);
            if (!Closed)
                seqs.Add(SegRefSeq.FromSegRef(new SegRef(First, null, null), ixs, refs));

            bool reopen = !Closed;

            foreach (SegRefSeq seq in seqs)
            {
                // Each sequence is judged at the midpoint of its first non-null sub-segment;
                // sequences with none are left untagged.
                Segment sub = seq.Select(r => r.SubSegment()).FirstOrDefault(s => s != null);
                if (sub == null)
                    continue;

                // The normal is flipped on clockwise paths, so the two sides mean the same for
                // either winding. Tag bit 1 is set when the normal side is not inside, and bit 2
                // when the other side is not. Tag 0 is inside on both sides, 3 outside on both,
                // and 1 and 2 have the interior on one side only.
                Vector2 normal = sub.NormalAtT(0.5).Normalize;
                if (Direction == DIR.CW)
                    normal = -normal;
                CONTAIN side1 = rule(this, sub.TtoPoint(0.5), normal, false);
                CONTAIN side2 = rule(this, sub.TtoPoint(0.5), -normal, false);
                seq.Tag = (side1 == CONTAIN.INSIDE ? 0 : 1) | (side2 == CONTAIN.INSIDE ? 0 : 2);
            }

            // For a path that started open, a phantom tail segment is detached and Closed is reset
            // to false before returning.
            if (reopen)
            {
                if (Last.Phantom)
                    Last.Detach();
                Closed = false;
            }
            return seqs;
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<SegPath> CatSelfIxPaths(PointInsideRule rule)
        {
            List<SegRefSeq> seqs = CatSelfIxSequences(rule);
            if (seqs == null)
                return null;

            var openPaths = new List<SegPath>();
            var catPaths = new List<SegPath>();
            // The sequences of each category are chained into paths separately. A closed result
            // keeps its category, or gets it with bits 1 and 2 swapped (cat ^ 3, so 1 becomes 2)
            // when it winds against this path.
            for (int cat = 0; cat <= 3; cat++)
            {
                foreach (SegPath path in SegRefSeq.SeqsToPaths(seqs.Where(s => (int)s.Tag == cat).ToList()))
                {
                    if (!path.Closed)
                        openPaths.Add(path);
                    else
                    {
                        path.Tag = path.Direction == Direction ? cat : cat ^ 3;
                        catPaths.Add(path);
                    }
                }
            }

            if (openPaths.Count > 0)
            {
                // Open pieces are joined end to end within 0.001 by PathBuilder and tagged 1; for
                // a closed host, only the closed results are kept.
                var builder = new PathBuilder(openPaths);
                builder.CoalescePartials(0.001);
                if (Closed)
                {
                    builder.Complete.ForEach(p => p.Tag = 1);
                    catPaths.AddRange(builder.Complete.Where(p => p.Closed));
                }
                else
                {
                    builder.Complete.ForEach(p => p.Tag = 1);
                    catPaths.AddRange(builder.Complete);
                }
            }
            return catPaths;
        }

        //---------------------------------------------
        //---------------------------------------------
        public static PointInsideRule RuleFromFillMode(FillMode? fillMode = null)
        {
            // FillMode.Winding selects the nonzero rule; Alternate and null select even-odd.
            if (fillMode == FillMode.Winding)
                return PointInsideNonZeroRule;
            return PointInsideEvenOddRule;
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<Shape> Untangle(PointInsideRule rule, bool keepInnerLines)
        {
            // These passes change this path itself before splitting, so untangling a Clone leaves
            // this path as it was.
            Condense(0.003);
            Trim();
            Fix(6);

            // Without coincident overlaps, the path is untangled directly. Otherwise each split
            // piece is untangled on its own, and a piece with nothing to untangle becomes a Shape
            // as it stands.
            List<SegPath> paths = SplitCoincidentIntersections();
            if (paths == null)
                return Untangle1(rule, keepInnerLines);

            // Unless inner lines are kept, degenerate pieces and closed pieces with area under
            // 0.01 are dropped first.
            if (!keepInnerLines)
                paths.RemoveAll(p => p.IsDegenerate() || p.Closed && p.Area() < 0.01);

            var shapes = new List<Shape>();
            foreach (SegPath path in paths)
            {
                List<Shape> untangled = path.Untangle1(rule, keepInnerLines);
                if (untangled == null)
                    shapes.Add(new Shape(path));
                else
                    shapes.AddRange(untangled);
            }
            return shapes;
        }

        //---------------------------------------------
        //---------------------------------------------
        private List<Shape> Untangle1(PointInsideRule rule, bool keepInnerLines = false)
        {
            // Null means there is nothing to untangle: the path is degenerate or has no crossing
            // self-intersections.
            if (IsDegenerate())
                return null;

            List<SegPath> paths = CatSelfIxPaths(rule);
            if (paths == null)
                return null;

            // Slivers are dropped whatever keepInnerLines says; for an open host, each remaining
            // piece becomes its own Shape.
            paths.RemoveAll(p => p.IsDegenerate() || p.Closed && p.Area() < 0.01);
            if (!Closed)
                return paths.Select(p => new Shape(p)).ToList();

            // Category 1 loops form the outer boundaries and category 2 loops are nested into
            // them. Category 0 loops, inside on both sides, are added only with keepInnerLines,
            // and category 3 loops are dropped.
            var nested = new NestedPath(paths.Where(p => (int)p.Tag == 1 && p.Closed), true);
            if (keepInnerLines)
            {
                foreach (SegPath path in paths.Where(p => (int)p.Tag == 0 && p.Closed))
                    nested.Nest(path);
            }
            foreach (SegPath path in paths.Where(p => (int)p.Tag == 2 && p.Closed))
                nested.Nest(path);
            return nested.ToShapes();
        }
#endregion

#region path offset

        //---------------------------------------------
        //---------------------------------------------
        public List<Shape> Offset(double offset, bool keepInnerLines, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10)
        {
            // Strips the run of short segments (length at most |offset|) that leads to a phantom
            // segment at one end of an open offset path. If a longer segment comes before any
            // phantom, nothing is removed.
            void RemovePhantomEnd(IEnumerable<Segment> segs)
            {
                var shortSegs = new List<Segment>();
                Segment phantom = null;
                foreach (Segment seg in segs)
                {
                    if (seg.Phantom)
                    {
                        phantom = seg;
                        break;
                    }
                    if (!(seg.Length <= Math.Abs(offset)))
                        break;
                    shortSegs.Add(seg);
                }
                if (phantom != null)
                {
                    shortSegs.ForEach(s => s.Detach());
                    phantom.Detach();
                }
            }

            // Offsets within 0.001 of zero return a copy of the path as a single Shape.
            if (Math2.FuzzyEQ0(offset, 0.001))
                return new List<Shape> { new Shape(Clone()) };

            // Condense and Trim change this path before it is offset.
            Condense(0.003);
            Trim();

            // Source segments are numbered from 1, so GapFill can find each offset piece by its
            // source's Id; inserted join pieces get negated Ids.
            int id = 1;
            foreach (Segment seg in Segments)
                seg.Id = id++;

            SegPath offsetPath = Offset1(offset);
            if (offsetPath.Count == 0)
                return new List<Shape>();

            // goodDir is CCW for negative offsets and CW otherwise; below it filters the shapes
            // and holes of a closed path.
            DIR goodDir = offset < 0 ? DIR.CCW : DIR.CW;
            Offset2(offsetPath, offset, lineJoin, miterLimit);

            // The nonzero rule treats overlapping offset loops of the same winding as one filled
            // region.
            List<Shape> shapes = offsetPath.Untangle(PointInsideNonZeroRule, keepInnerLines);
            if (shapes == null)
                shapes = new List<Shape> { new Shape(offsetPath) };

            // For an open source, phantom runs are trimmed from both ends of the offset path;
            // after that, any shape still holding a phantom segment is discarded.
            if (!Closed && offsetPath.Segments.Any(s => s.Phantom))
            {
                RemovePhantomEnd(offsetPath.Segments);
                RemovePhantomEnd(offsetPath.Segments.Reverse());
            }

            shapes.RemoveAll(p => p.Path.Segments.Any(s => s.Phantom));

            if (Closed)
            {
                // outward is true for a CCW path with a positive offset or a CW path with a
                // negative one; a CCW path offset by 2 grows outward. Inward offsets keep only
                // shapes wound like goodDir.
                bool outward = (Direction == DIR.CCW) == (offset > 0);
                if (!outward)
                    shapes.RemoveAll(p => p.Path.Direction != goodDir);

                foreach (Shape shape in shapes)
                {
                    // Outward results lose holes wound against goodDir or holding phantom
                    // segments; inward results lose only the phantom holes.
                    List<SegPath> remList = (outward
                        ? shape.Holes.Where(p => p.Direction != goodDir || p.Segments.Any(s => s.Phantom))
                        : shape.Holes.Where(p => p.Segments.Any(s => s.Phantom))).ToList();
                    shape.Holes.RemoveAll(p => remList.Contains(p));
                }
            }
            else
                shapes.RemoveAll(p => p.Path.IsDegenerate());

            shapes.SelectMany(s => s.AllPaths()).Do(p => p.Trim());
            return shapes;
        }

        //---------------------------------------------
        //---------------------------------------------
        private SegPath Offset1(double offset)
        {
            // The offset path takes Closed before its pieces are added. Each source segment adds
            // the segments its OffsetSegment returns, in order.
            var offsetPath = new SegPath();
            offsetPath.Closed = Closed;
            if (Count == 0)
                return offsetPath;
            offsetPath.AddRange(Segments.SelectMany(s => s.OffsetSegment(offset)));
            return offsetPath;
        }

        //---------------------------------------------
        //---------------------------------------------
        private void Offset2(SegPath offsetPath, double offset, LineJoin lineJoin, double miterLimit)
        {
            // Only vertices whose T is 0 and that have both an incoming and an outgoing edge, the
            // joints between segments, get a gap filler.
            foreach (SegVertex vertex in Vertices().Where(v => v.T == 0))
            {
                if (vertex.EdgeIn == null || vertex.EdgeOut == null)
                    continue;

                // The fill direction follows the corner: a RIGHT turn uses CW, a LEFT turn CCW,
                // and a straight joint the path's direction. The gap is phantom for a LEFT corner
                // with a negative offset or a RIGHT corner with a positive one, and never for a
                // straight joint.
                CLASSIFYLR type = vertex.VertexType;
                DIR dir = type == CLASSIFYLR.LINE ? Direction
                        : type == CLASSIFYLR.RIGHT ? DIR.CW
                        : DIR.CCW;
                bool phantom = type == CLASSIFYLR.LEFT ? offset < 0
                        : type == CLASSIFYLR.LINE ? false
                        : offset > 0;
                GapFill(offsetPath, vertex, dir, phantom, lineJoin, miterLimit);
            }

            // Zero-length phantom pieces are removed one at a time, with a fresh search each time
            // because Remove edits the ring.
            while (true)
            {
                Segment seg = offsetPath.Segments.FirstOrDefault(s => s.Phantom && s.LengthEQ0);
                if (seg == null)
                    break;
                offsetPath.Remove(seg);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private static void GapFill(SegPath offsetPath, SegVertex vPrimary, DIR dir, bool phantom, LineJoin lineJoin, double miterLimit)
        {
            // A miterLimit below 1 is rejected.
            if (miterLimit < 1)
                throw new ArgumentOutOfRangeException("Miter Limit", "must be >= 1");

            // seg2 is the offset piece carrying the vertex's outgoing edge Id, and seg1 is its
            // predecessor in the ring; if either is missing, nothing is filled.
            Segment seg2 = offsetPath.Segments.FirstOrDefault(s => s.Id == vPrimary.EdgeOut.Id);
            if (seg2 == null)
                return;
            Segment seg1 = seg2.PrevLoop;
            if (seg1 == null)
                return;

            var gap = new Line(seg1.EndPoint, seg2.StartPoint, LINETYPE.Line);
            // Gaps of 0.002 or less are closed by moving both ends to the gap's midpoint.
            if (gap.Length <= 0.002)
            {
                Vector2 mid = gap.MidPoint;
                seg1.EndPoint = mid;
                seg2.StartPoint = mid;
                return;
            }

            // Real gaps get the requested join, and LineJoin values not listed add nothing.
            // Phantom gaps get a straight Line marked Phantom with Id -seg1.Id.
            if (!phantom)
            {
                switch (lineJoin)
                {
                    case LineJoin.Round:
                        GapFillRound(offsetPath, vPrimary, dir, seg1, seg2);
                        return;
                    case LineJoin.Bevel:
                        GapFillBevel(offsetPath, seg1, seg2);
                        return;
                    case LineJoin.Miter:
                    case LineJoin.MiterClipped:
                        GapFillMiter(offsetPath, vPrimary, dir, miterLimit, seg1, seg2);
                        return;
                    default:
                        return;
                }
            }

            gap.Id = -seg1.Id;
            offsetPath.AddAfter(seg1, gap);
            gap.Phantom = true;
        }

        //---------------------------------------------
        //---------------------------------------------
        private static void GapFillRound(SegPath offsetPath, SegVertex vPrimary, DIR dir, Segment seg1, Segment seg2)
        {
            // Round join: an arc centred on the source vertex, from seg1's end to seg2's start in
            // the given direction, tagged with -seg1.Id.
            var arc = new EllipticalArc(vPrimary.Point, seg1.EndPoint, seg2.StartPoint, dir) { Id = -seg1.Id };
            offsetPath.AddAfter(seg1, arc);
        }

        //---------------------------------------------
        //---------------------------------------------
        private static void GapFillBevel(SegPath offsetPath, Segment seg1, Segment seg2)
        {
            // Bevel join: a straight Line across the gap, tagged with -seg1.Id.
            var line = new Line(seg1.EndPoint, seg2.StartPoint, LINETYPE.Line) { Id = -seg1.Id };
            offsetPath.AddAfter(seg1, line);
        }

        //---------------------------------------------
        //---------------------------------------------
        private static void GapFillMiter(SegPath offsetPath, SegVertex vPrimary, DIR dir, double miterLimit, Segment seg1, Segment seg2)
        {
            // A phantom neighbour gets a round join instead.
            if (seg1.Phantom || seg2.Phantom)
            {
                GapFillRound(offsetPath, vPrimary, dir, seg1, seg2);
                return;
            }

            // The miter point is where seg1, extended forward from its end, meets seg2, extended
            // backward from its start. Without a crossing, the join becomes a bevel.
            Line ray1 = Line.FromPtDirection(seg1.EndPoint, seg1.TangentAtT(1), LINETYPE.Ray);
            Line ray2 = Line.FromPtDirection(seg2.StartPoint, -seg2.TangentAtT(0), LINETYPE.Ray);
            Intersection ix = ray1.Intersect(ray2).FirstOrDefault();
            if (ix == null || ix.Itype != INTERSECTION.CROSS)
            {
                GapFillBevel(offsetPath, seg1, seg2);
                return;
            }

            Segment line1, line2;
            Segment clip = null;
            // The miter ratio is the distance from the vertex to the miter point over the distance
            // from the vertex to the offset end. At a 90 degree corner with offset 1 it is about
            // 1.414, within the default limit of 10. A 10 degree corner gives about 11.47 and is
            // clipped at 10 × halfWidth from the vertex.
            var miter = new Line(vPrimary.Point, ix.Point, LINETYPE.Line);
            double halfWidth = (vPrimary.Point - seg1.EndPoint).Length;
            if (miter.Length / halfWidth > miterLimit)
            {
                // The clip line crosses the miter direction at that point. Its hits on the two
                // rays, or the clip point itself when a ray misses, bound the clip segment. A clip
                // segment of 0.002 or less gives the full miter instead.
                Vector2 clipPt = vPrimary.Point + miter.Direction.Normalize * (miterLimit * halfWidth);
                Line clipLine = Line.FromPtDirection(clipPt, miter.Normal, LINETYPE.Infinite);
                Intersection clipIx = clipLine.Intersect(ray1).FirstOrDefault();
                Vector2 clip1 = clipIx?.Itype == INTERSECTION.CROSS ? clipIx.Point : clipPt;
                clipIx = clipLine.Intersect(ray2).FirstOrDefault();
                Vector2 clip2 = clipIx?.Itype == INTERSECTION.CROSS ? clipIx.Point : clipPt;
                var clipSeg = new Line(clip1, clip2, LINETYPE.Line);
                if (clipSeg.Length <= 0.002)
                {
                    line1 = new Line(seg1.EndPoint, ix.Point, LINETYPE.Line);
                    line2 = new Line(ix.Point, seg2.StartPoint, LINETYPE.Line);
                }
                else
                {
                    line1 = new Line(seg1.EndPoint, clip1, LINETYPE.Line);
                    clip = clipSeg;
                    line2 = new Line(clip2, seg2.StartPoint, LINETYPE.Line);
                }
            }
            else
            {
                line1 = new Line(seg1.EndPoint, ix.Point, LINETYPE.Line);
                line2 = new Line(ix.Point, seg2.StartPoint, LINETYPE.Line);
            }

            // Pieces of 0.001 or less are not inserted, and the next piece's start moves back to
            // the dropped piece's start so the chain stays joined. line1 and the clip take
            // -seg1.Id and line2 takes -seg2.Id; each is inserted after the piece before it.
            if (line1.Length > 0.001)
            {
                line1.Id = -seg1.Id;
                offsetPath.AddAfter(seg1, line1);
            }
            else
            {
                if (clip != null)
                    clip.StartPoint = line1.StartPoint;
                else
                    line2.StartPoint = line1.StartPoint;
                line1 = null;
            }

            if (clip != null)
            {
                if (clip.Length > 0.001)
                {
                    clip.Id = -seg1.Id;
                    offsetPath.AddAfter(line1 ?? seg1, clip);
                }
                else
                {
                    line2.StartPoint = clip.StartPoint;
                    clip = null;
                }
            }

            if (line2.Length > 0.001)
            {
                line2.Id = -seg2.Id;
                offsetPath.AddAfter(clip ?? line1 ?? seg1, line2);
            }
        }

        //---------------------------------------------
        // Replace the corner at the given vertex by a
        // fillet arc of the given radius.
        //---------------------------------------------
        public static Segment FilletCorner(SegVertex vertexCorner, double radius)
        {
            // Corners that turn by less than 5 degrees either way, and straight joints, are not
            // filleted.
            if (Math2.FuzzyEQ0(vertexCorner.Angle, 5))
                return null;

            double offset;
            switch (vertexCorner.VertexType)
            {
                case CLASSIFYLR.LINE:
                    return null;
                // The offset sign depends on the turn side: LEFT uses -radius and RIGHT +radius.
                case CLASSIFYLR.LEFT:
                    offset = -radius;
                    break;
                default:
                    offset = radius;
                    break;
            }

            SegPath path = vertexCorner.Seg.Path;
            Vector2 vCorner = vertexCorner.Point;
            Segment edgeIn = vertexCorner.EdgeIn;
            Segment edgeOut = vertexCorner.EdgeOut;
            // Clones of the two edges are offset on their own with a round join, and exactly one
            // resulting shape is required.
            var corner = new SegPath(new[] { edgeIn.Clone(), edgeOut.Clone() });
            List<Shape> shapes = corner.Offset(offset, false, LineJoin.Round, 10);
            if (shapes.Count != 1)
                return null;

            // The join pair whose primary vertex lies at the corner supplies the offset vertex
            // whose point becomes the fillet centre.
            var (vertex, centerVertex) = Join.FromOffset(corner, shapes)
                .SelectMany(j => j.JoinPairs)
                .FirstOrDefault(p => p.priVert.Point.FuzzyClose(vCorner, 0.001));
            if (vertex == null || centerVertex == null)
                return null;

            Vector2 center = centerVertex.Point;
            // The tangent points are the nearest points on each edge to the centre. Each must lie
            // at radius within 0.001; otherwise no fillet is made.
            Vector2 tangentIn = edgeIn.NearestPointToPoint(center);
            if (!Math2.FuzzyEQ(tangentIn.DistanceTo(center), radius, 0.001))
                return null;
            Vector2 tangentOut = edgeOut.NearestPointToPoint(center);
            if (!Math2.FuzzyEQ(tangentOut.DistanceTo(center), radius, 0.001))
                return null;

            // The arc runs CW when the offset vertex is a RIGHT corner and CCW otherwise. The
            // edges are cut back to the tangent points, and the three pieces replace them in the
            // owning path.
            var fillet = new EllipticalArc(center, tangentIn, tangentOut, vertex.VertexType == CLASSIFYLR.RIGHT ? DIR.CW : DIR.CCW);
            Segment before = edgeIn.SubSegment(edgeIn.StartPoint, tangentIn);
            Segment after = edgeOut.SubSegment(tangentOut, edgeOut.EndPoint);
            path.Replace(edgeIn, edgeOut, new[] { before, fillet, after }, true);
            return fillet;
        }

        //---------------------------------------------
        // Remove existing corner arcs and fillet all
        // corners with the given radius.
        //---------------------------------------------
        public void RoundCorners(double radius)
        {
            // Radii in (0, 0.001] do nothing at all; a radius of 0 only removes existing corner
            // arcs.
            if (radius <= 0.001 && radius != 0)
                return;

            // An existing arc under 180 degrees, between two Lines and tangent to both within
            // 0.001, is removed by extending both lines to the point where their rays meet. Arcs
            // that are already circular with this radius are kept.
            foreach (EllipticalArc arc in Segments.OfType<EllipticalArc>().ToList())
            {
                if (Math2.FuzzyGE(arc.SweepAngle, 180, 0.5))
                    continue;
                if (!(arc.PrevLoop is Line prevLine) || !(arc.NextLoop is Line nextLine))
                    continue;
                if (!arc.TangentAtT(0).Normalize.FuzzyClose(prevLine.Direction.Normalize, 0.001))
                    continue;
                if (!arc.TangentAtT(1).Normalize.FuzzyClose(nextLine.Direction.Normalize, 0.001))
                    continue;
                if (arc.IsCircular && Math2.FuzzyEQ(arc.XRadius, radius, 1e-10))
                    continue;

                Line ray1 = prevLine.MakeRay();
                Line ray2 = nextLine.MakeRay();
                ray2.Reverse();
                Intersection ix = ray1.Intersect(ray2).First();
                arc.Detach();
                nextLine.StartPoint = ix.Point;
                prevLine.EndPoint = ix.Point;
            }

            if (radius <= 0.001)
                return;

            // The first corner is filleted. Then the walk moves two steps past each new fillet,
            // over the cut-back outgoing edge, to the next real corner. It ends on returning to
            // the first fillet, or after handling Last when the first fillet failed.
            Segment firstFillet = FilletCorner(First.PointVertex(0), radius);
            Segment stop = firstFillet == null ? Last : null;
            Segment next;
            for (Segment seg = firstFillet?.NextLoop.NextLoop ?? First.NextLoop; seg != firstFillet; seg = next)
            {
                bool isLast = seg == stop;
                Segment fillet = FilletCorner(seg.PointVertex(0), radius);
                if (isLast)
                    break;
                next = fillet?.NextLoop.NextLoop ?? seg.NextLoop;
            }
        }
#endregion

#region path outline, caps, expand and contract

        //---------------------------------------------
        //---------------------------------------------
        public Shape Outline(double width, bool keepInnerLines, LineJoin? lineJoinIn = null, double? miterLimitIn = null,
                        LineCaps? startCapIn = null, LineCaps? endCapIn = null)
        {
            // A zero width gives null.
            if (width == 0)
                return null;
            // The width is negated for a clockwise closed path, so the signs of the two half
            // offsets follow the winding.
            if (Closed && Direction == DIR.CW)
                width = -width;

            LineJoin lineJoin = lineJoinIn.GetValueOrDefault();
            double miterLimit = Math.Max(1, miterLimitIn ?? 10);
            // Offsets of +width/2 and -width/2 give the two sides, and degenerate results are
            // dropped.
            List<Shape> outer = Offset(width / 2, keepInnerLines, lineJoin, miterLimit);
            List<Shape> inner = Offset(-width / 2, keepInnerLines, lineJoin, miterLimit);
            outer.RemoveAll(p => p.Path.IsDegenerate());
            inner.RemoveAll(p => p.Path.IsDegenerate());

            if (!Closed)
            {
                // For an open path, the open offset on each side is joined into one loop: outer
                // side, end cap, reversed inner side, start cap. The loop is then closed and
                // untangled with even-odd.
                Shape innerShape = inner.FirstOrDefault(p => !p.Path.Closed);
                Shape outerShape = outer.FirstOrDefault(p => !p.Path.Closed);
                if (innerShape == null || outerShape == null)
                    return null;

                inner.Remove(innerShape);
                outer.Remove(outerShape);
                innerShape.Path.Reverse();
                SegPath endCap = CapLine(endCapIn.GetValueOrDefault(), this, false, width, outerShape.Path, innerShape.Path);
                SegPath startCap = CapLine(startCapIn.GetValueOrDefault(), this, true, width, innerShape.Path, outerShape.Path);
                outerShape.Path.Append(endCap);
                innerShape.Path.Append(startCap);
                outerShape.Path.Append(innerShape.Path);
                outerShape.Path.Closed = true;

                List<Shape> untangled = outerShape.Path.Untangle(PointInsideEvenOddRule, keepInnerLines);
                if (untangled != null)
                {
                    // More than one untangled shape gives null. Holes that wind against this path
                    // or hold phantom segments are removed.
                    if (untangled.Count != 1)
                        return null;
                    outerShape = untangled.First();
                    if (outerShape.Holes.Count > 0)
                        outerShape.Holes
                            .Where(p => p.Direction != Direction || p.Segments.Any(s => s.Phantom))
                            .ToList()
                            .ForEach(p => outerShape.Holes.Remove(p));
                }

                // Other closed offset pieces wound like this path are nested into the stroke, and
                // the first resulting Shape is returned.
                var others = new List<Shape>();
                others.AddRange(inner);
                others.AddRange(outer);
                var nested = new NestedPath(true);
                nested.Nest(outerShape);
                foreach (Shape shape in others)
                {
                    if (shape.Path.Direction == Direction && shape.Path.Closed)
                        nested.Nest(shape.Path);
                }
                return nested.ToShapes().FirstOrDefault();
            }

            // For a closed path, the outer and inner offsets are nested and their windings set by
            // level: this path's direction where the callback flag is true, the opposite
            // elsewhere.
            var nestedPaths = new NestedPath(outer.Select(s => s.Path), true);
            nestedPaths.Nest(inner.Select(s => s.Path));
            nestedPaths.DoAllPathsEvenOdd((np, odd) => np.Path.Direction = odd ? Direction : Direction.not(), true);
            return nestedPaths.ToShapes().FirstOrDefault();
        }

        //---------------------------------------------
        // Builds the cap joining the end of pathFrom to
        // the start of pathTo at one end of pathMid.
        //---------------------------------------------
        public static SegPath CapLine(LineCaps lineCap, SegPath pathMid, bool start, double width, SegPath pathFrom, SegPath pathTo)
        {
            SegPath cap;
            // Each template is drawn for unit width with the path end at the origin. A cap style
            // not listed, Flat included, is a straight Line from pathFrom's end to pathTo's start.
            switch (lineCap)
            {
                case LineCaps.Square:
                    cap = CapSquare();
                    break;
                case LineCaps.Round:
                    cap = CapRound();
                    break;
                case LineCaps.Triangle:
                    cap = CapTriangle();
                    break;
                case LineCaps.SquareAnchor:
                    cap = CapSquareAnchor();
                    break;
                case LineCaps.RoundAnchor:
                    cap = CapRoundAnchor();
                    break;
                case LineCaps.DiamondAnchor:
                    cap = CapDiamondAnchor();
                    break;
                case LineCaps.ArrowAnchor:
                    cap = CapArrowAnchor();
                    break;
                default:
                    return new SegPath(new Line(pathFrom.EndPoint, pathTo.StartPoint, LINETYPE.Line));
            }

            // Scaling by width about the origin sizes the template, and inset is half of how far
            // it reaches behind the end. Example: the arrow anchor at width 2 reaches to -3.464,
            // so inset is 1.732.
            cap.ScaleAt(width, new Vector2(0, 0));
            double inset = Math.Abs(Math.Min(0, cap.Bounds.Left)) / 2;
            var cursor = new PathCursor(pathMid, 0);
            Line baseLine;
            // With a nonzero inset shorter than the path, the baseline is the path normal at that
            // distance along pathMid from the chosen end. Otherwise the baseline joins pathFrom's
            // end to pathTo's start.
            if (inset > 0 && Math2.FuzzyLT(inset, cursor.Length, 0.001))
            {
                cursor.Increment(start ? inset : pathMid.Length - inset);
                Vector2 pt = cursor.Ref.Seg.TtoPoint(cursor.Ref.T);
                Vector2 normal = cursor.Ref.Seg.NormalAtT(cursor.Ref.T).Normalize;
                if (start)
                    baseLine = new Line(pt - normal, pt + normal, LINETYPE.Line);
                else
                    baseLine = new Line(pt + normal, pt - normal, LINETYPE.Line);
            }
            else
                baseLine = new Line(pathFrom.EndPoint, pathTo.StartPoint, LINETYPE.Line);

            // The plain templates run from (0,-0.5) to (0,0.5), a direction of 90 degrees.
            // Rotating by the baseline angle minus 90 lines them up with the baseline before they
            // are moved onto the path end.
            cap.RotateAt(baseLine.PolarAngle - 90, Vector2.Zero);
            cap.Translate(start ? pathMid.StartPoint : pathMid.EndPoint);

            // The cap's start is located on pathFrom and its end on pathTo. A hit at the very
            // start of pathFrom, the very end of pathTo, or outside a segment's 0..1 range falls
            // back to a Flat cap.
            double distFrom = pathFrom.NearestSegment(cap.StartPoint, out Segment segFrom);
            double t = Math2.Fix(segFrom.PointToT(cap.StartPoint), 6);
            if (segFrom == pathFrom.First && Math2.FuzzyLE(t, 0, 1e-10) || t < 0 || t > 1)
                return CapLine(LineCaps.Flat, pathMid, start, width, pathFrom, pathTo);
            var refFrom = new SegRef(segFrom, t);

            double distTo = pathTo.NearestSegment(cap.EndPoint, out Segment segTo);
            t = Math2.Fix(segTo.PointToT(cap.EndPoint), 6);
            if (segTo == pathTo.Last && Math2.FuzzyGE(t, 1, 1e-10) || t < 0 || t > 1)
                return CapLine(LineCaps.Flat, pathMid, start, width, pathFrom, pathTo);
            var refTo = new SegRef(segTo, t);

            // Unless the cap starts exactly at pathFrom's end, pathFrom is cut at that point and
            // everything after it dropped, so caps that reach back shorten the stroke side. pathTo
            // is cut the same way at its front.
            if (!Math2.FuzzyEQ0(distFrom, 0.001) || refFrom.Seg != pathFrom.Last || !Math2.FuzzyEQ1(refFrom.T, 1e-08))
            {
                var (head, tail) = refFrom.Seg.Split(refFrom.T);
                pathFrom.Replace(refFrom.Seg, pathFrom.Last, head ?? tail, true);
            }
            cap.StartPoint = pathFrom.EndPoint;

            if (!Math2.FuzzyEQ0(distTo, 0.001) || refTo.Seg != pathTo.First || !Math2.FuzzyEQ0(refTo.T, 1e-08))
            {
                var (head, tail) = refTo.Seg.Split(refTo.T);
                pathTo.Replace(pathTo.First, refTo.Seg, tail ?? head, true);
            }
            cap.EndPoint = pathTo.StartPoint;
            return cap;
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapSquare()
        {
            // Open box: from (0,-0.5) out to 0.5 and back to (0,0.5), so it extends half the width
            // past the end.
            return new SegPath(
                new Line(new Vector2(0, -0.5), new Vector2(0.5, -0.5), LINETYPE.Line),
                new Line(new Vector2(0.5, -0.5), new Vector2(0.5, 0.5), LINETYPE.Line),
                new Line(new Vector2(0.5, 0.5), new Vector2(0, 0.5), LINETYPE.Line));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapRound()
        {
            // Half circle of radius 0.5 about the end, counterclockwise from (0,-0.5) to (0,0.5).
            return new SegPath(
                new EllipticalArc(new Vector2(0, 0), new Vector2(0, -0.5), new Vector2(0, 0.5), DIR.CCW));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapTriangle()
        {
            // Tip at (0.5,0), half the width past the end.
            return new SegPath(
                new Line(new Vector2(0, -0.5), new Vector2(0.5, 0), LINETYPE.Line),
                new Line(new Vector2(0.5, 0), new Vector2(0, 0.5), LINETYPE.Line));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapDiamondAnchor()
        {
            // Diamond that reaches from -0.5 behind the end to 1 ahead of it, and 1 to either
            // side.
            return new SegPath(
                new Line(new Vector2(-0.5, -0.5), new Vector2(0, -1), LINETYPE.Line),
                new Line(new Vector2(0, -1), new Vector2(1, 0), LINETYPE.Line),
                new Line(new Vector2(1, 0), new Vector2(0, 1), LINETYPE.Line),
                new Line(new Vector2(0, 1), new Vector2(-0.5, 0.5), LINETYPE.Line));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapSquareAnchor()
        {
            // With a = √2 / 2, the box spans -a..a each way, a square of side about 1.414 centred
            // on the end, entered and left at (-a,∓0.5).
            double a = Math.Sqrt(2) / 2;
            return new SegPath(
                new Line(new Vector2(-a, -0.5), new Vector2(-a, -a), LINETYPE.Line),
                new Line(new Vector2(-a, -a), new Vector2(a, -a), LINETYPE.Line),
                new Line(new Vector2(a, -a), new Vector2(a, a), LINETYPE.Line),
                new Line(new Vector2(a, a), new Vector2(-a, a), LINETYPE.Line),
                new Line(new Vector2(-a, a), new Vector2(-a, 0.5), LINETYPE.Line));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapRoundAnchor()
        {
            // The start (-a,-0.5) with a = √0.75 lies 1 from the origin, so this is a unit-circle
            // arc running counterclockwise through about 300 degrees around the end.
            double a = Math.Sqrt(0.75);
            return new SegPath(
                new EllipticalArc(new Vector2(0, 0), new Vector2(-a, -0.5), new Vector2(-a, 0.5), DIR.CCW));
        }

        //---------------------------------------------
        //---------------------------------------------
        protected static SegPath CapArrowAnchor()
        {
            // Tip at the origin and rear corners at (-a,±1); with a = 1.732, each edge of the head
            // measures about 2.
            double a = 1.732;
            return new SegPath(
                new Line(new Vector2(-a, -0.5), new Vector2(-a, -1), LINETYPE.Line),
                new Line(new Vector2(-a, -1), new Vector2(0, 0), LINETYPE.Line),
                new Line(new Vector2(0, 0), new Vector2(-a, 1), LINETYPE.Line),
                new Line(new Vector2(-a, 1), new Vector2(-a, 0.5), LINETYPE.Line));
        }

        //---------------------------------------------
        //---------------------------------------------
        public Shape Outline(double offset, OutlineDirection direction, bool keepInnerLines, LineJoin lineJoin, double miterLimit = 10)
        {
            // Only closed paths are outlined here, and offsets below 0.001 are rejected.
            if (!Closed)
                throw new Exception("Cannot Outline non-Closed Path. Use Expand.");
            if (offset < 0.001)
                throw new ArgumentOutOfRangeException("offset", string.Format("must be larger than {0}", 0.001));

            switch (direction)
            {
                case OutlineDirection.Outside:
                    // Outside: the expanded shape gets this path as a hole. Inside: this path is
                    // the boundary and the contracted paths are its holes. Both: a centred stroke
                    // of twice the offset, reaching offset on each side.
                    Shape expanded = Expand(offset, keepInnerLines, lineJoin, miterLimit, LineCaps.Flat, LineCaps.Flat);
                    expanded.Holes.Add(this);
                    return expanded;
                case OutlineDirection.Inside:
                    List<SegPath> contracted = Contract(offset, keepInnerLines, lineJoin, miterLimit);
                    return new Shape(this, contracted);
                case OutlineDirection.Both:
                    Shape outline = Outline(2 * offset, keepInnerLines, lineJoin, miterLimit, null, null);
                    if (outline == null)
                        throw new Exception("Outline failed");
                    return outline;
                default:
                    throw new ArgumentException(string.Format("Invalid direction parameter: {0}", direction));
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        public Shape Expand(double offset, bool keepInnerLines, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10,
                        LineCaps startCap = LineCaps.Flat, LineCaps endCap = LineCaps.Flat)
        {
            if (!Closed)
            {
                // Open paths are stroked at twice the offset so each side reaches offset.
                Shape outline = Outline(offset * 2, keepInnerLines, lineJoin, miterLimit, startCap, endCap);
                if (outline == null)
                    throw new Exception("Expand of non-Closed Path failed");
                return outline;
            }

            // The offset sign follows the winding so the path grows: + for CCW and - for CW.
            // Exactly one non-degenerate shape is required.
            List<Shape> shapes = Offset(Direction == DIR.CCW ? offset : -offset, keepInnerLines, lineJoin, miterLimit);
            shapes.RemoveAll(s => s.Path.IsDegenerate());
            if (shapes.Count != 1)
                throw new Exception("Expand failed");
            return shapes.First();
        }

        //---------------------------------------------
        //---------------------------------------------
        public List<SegPath> Contract(double offset, bool keepInnerLines, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10)
        {
            if (!Closed)
                throw new Exception("Cannot Contract non-Closed Path");

            // Uses the sign opposite to Expand. Only the outer paths of the resulting shapes are
            // returned, and their holes are left out.
            List<Shape> shapes = Offset(Direction == DIR.CCW ? -offset : offset, keepInnerLines, lineJoin, miterLimit);
            shapes.RemoveAll(s => s.Path.IsDegenerate());
            return shapes.Select(s => s.Path).ToList();
        }
#endregion

#region path linked list support

        //---------------------------------------------
        //---------------------------------------------
        public IEnumerable<Segment> Segments
        {
            get
            {
                // Walks from First round the ring until it comes back to First; an empty path
                // yields nothing. The walk follows live links, so editing passes here copy it with
                // ToList first.
                if (First == null)
                    yield break;
                Segment seg = First;
                do
                {
                    yield return seg;
                    seg = seg.NextCircular;
                } while (seg != First);
            }
        }

        //---------------------------------------------
        /// <summary>
        /// Removes all entries in the path
        /// </summary>
        //---------------------------------------------
        public void Clear()
        {
            // Next is read before InvalidateSeg clears the node's links.
            Segment current = First;
            while (current != null)
            {
                Segment temp = current;
                current = current.Next;  // use Next the instead of "next", otherwise it will loop forever
                InvalidateSeg(temp);
            }
            // Head and count are reset after the loop rather than through _Remove, and one
            // OnChange covers the whole clear.
            First = null;
            Count = 0;

            _version++;
            OnChange();
        }

        //---------------------------------------------
        /// <summary>
        /// Determines if a segment is present in the path
        /// </summary>
        //---------------------------------------------
        public bool Contains(Segment seg)
        {
            // Ownership is read from the segment's Path, so no walk is needed.
            return seg != null && seg.Path == this;
        }

        //---------------------------------------------
        /// <summary>
        /// Copies the entire path to an existing array, starting at specified index.
        /// </summary>
        //---------------------------------------------
        public void CopyTo(Segment[] array, int index)
        {
            // Standard argument checks come first; the ring is then copied in order from First.
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length)
                throw new ArgumentOutOfRangeException("index");
            if (array.Length - index < Count)
                throw new ArgumentException("Insufficient space in destination array");

            if (Count > 0)
            {
                Segment current = First;
                do
                {
                    array[index++] = current;
                    current = current.NextCircular;
                } while (current != First);
            }
        }
        //---------------------------------------------
        /// <summary>
        /// makes a segment (which must exist in the path) the first segment.
        /// </summary>
        //---------------------------------------------
        public void SetFirst(Segment seg)
        {
            // Only a segment of this path can become the head. The ring keeps its links, so only
            // the starting point moves, and with it StartPoint, EndPoint and indexing.
            First = ValidateOwnedSeg(seg);
            OnChange();
        }

        //---------------------------------------------
        /// <summary>
        /// Inserts a new segment after seg or if seg is null, adds segment to 
        /// the head of the path. if seg = Last, then newSeg becomes the new value of Last.
        /// The owner of newSeg may shift from any other path to this path.
        /// </summary>
        //---------------------------------------------
        public void AddAfter(Segment seg, Segment newSeg)
        {
            // With seg null, the segment goes to the head. Otherwise it is placed before seg.Next;
            // when seg has no Next, that means appending at the tail.
            if (seg == null)
                AddFirst( newSeg);
            else
                AddBefore(seg.Next, newSeg);
        }
        //---------------------------------------------
        /// <summary>
        /// Inserts a new segment before seg or if seg is null, adds segment to 
        /// the end of the path (same as AddLast).  The owner of newSeg may 
        /// shift from any other path to this path.
        /// </summary>
        //---------------------------------------------
        public void AddBefore(Segment seg, Segment newSeg)
        {
            // A null seg appends. Inserting before First also makes the new segment the head,
            // since in the ring the spot before First is otherwise the tail.
            if (seg == null)
                _AddLast(ValidateNewSeg(newSeg));
            else
                _AddBefore(ValidateOwnedSeg(seg), ValidateNewSeg(newSeg));

            if (seg == First)
                First = newSeg;
            OnChange();
        }
        //---------------------------------------------
        /// <summary>
        /// Inserts a new segment at the head of the path.
        /// The owner of newSeg may shift from any other path to
        /// this path.
        /// </summary>
        //---------------------------------------------
        public void AddFirst(Segment newSeg)
        {
            _AddFirst(ValidateNewSeg(newSeg));
            OnChange();
        }
        //---------------------------------------------
        /// <summary>
        /// Inserts a new segment at the tail of the path.
        /// The owner of newSeg may shift from any other path to
        /// this path.
        /// </summary>
        //---------------------------------------------
        public void AddLast(Segment newSeg)
        {
            _AddLast(ValidateNewSeg(newSeg));
            OnChange();
        }

        //---------------------------------------------
        // Adds a range of segments to the path
        //---------------------------------------------
        public void AddLast(params Segment[] items)
        {
            // Goes through AddRange, so the batch raises one OnChange.
            AddRange(items);
        }

        //---------------------------------------------
        //---------------------------------------------
        public void AddRange(IEnumerable<Segment> items)
        {
            // Null or empty input is ignored with no notification. Otherwise each segment is
            // validated and appended, and one OnChange follows.
            if (items == null || !items.Any())
                return;
            foreach (var seg in items)
                _AddLast(ValidateNewSeg(seg));
            OnChange();
        }

        //---------------------------------------------
        //---------------------------------------------
        public Segment this[int index]
        {
            get
            {
                // Walks NextLoop from First for index steps; a negative index, or running out of
                // segments, throws IndexOutOfRangeException.
                if (index < 0)
                    throw new IndexOutOfRangeException();
                Segment current = First;
                while (true)
                {
                    if (current == null)
                        throw new IndexOutOfRangeException();
                    if (index == 0)
                        break;
                    current = current.NextLoop;
                    --index;
                }
                return current;
            }
        }

        //---------------------------------------------
        /// <summary>
        /// Gets the index of a segment in the path. Will walk 
        /// entire path to get index, so use sparingly.
        /// </summary>
        //---------------------------------------------
        public int IndexOf(Segment seg)
        {
            // Walks by Next from First and returns -1 when seg is not found.
            int i = 0;
            for (Segment current = First; current != null; current = current.Next)
            {
                if (current == seg)
                    return i;
                ++i;
            }
            return -1;
        }

        //---------------------------------------------
        /// <summary>
        /// Removes a segment from the path.
        /// </summary>
        //---------------------------------------------
        public bool Remove(Segment seg)
        {
            // A null segment or one from another path gives false rather than an exception.
            if (!Contains( seg))
                return false;

            _Remove(seg);
            OnChange();
            return true;
        }

        //---------------------------------------------
        /// <summary>
        /// Remove all given segments from the path.
        /// </summary>
        //---------------------------------------------
        public void Remove(IEnumerable<Segment> items)
        {
            // Unlike Remove(Segment), every item must belong to this path, or ValidateOwnedSeg
            // throws.
            if (items == null || !items.Any())
                return;

            foreach (var seg in items)
                _Remove(ValidateOwnedSeg(seg));
            OnChange();
        }

        //---------------------------------------------
        /// <summary>
        /// removes a contiguous range of elements from this path, returning the segment
        /// following specified range.
        /// 
        /// Note, for efficieny, this method works with segments, instead
        /// of indices, so that the caller (presumably some algorithm which tracks the
        /// location of path elements by segment) does not need to search for
        /// indices.
        /// </summary>
        //---------------------------------------------
        public Segment RemoveRange(Segment first = null, Segment last = null)
        {
            // Null bounds default to the whole path; an empty path returns null.
            if (first == null)
            {
                first = First;
                if (first == null)
                    return null;
            }
            else
                ValidateOwnedSeg(first);

            if (last == null)
                last = Last;
            else
                ValidateOwnedSeg(last);

            // The result is taken before unlinking: the segment after last, or null when the range
            // runs to the end.
            var res = last.Next;

            // The next link is read before _Remove clears it. The walk stops at last or when
            // NextLoop has no successor.
            for (;;)
            {
                var n = first.NextLoop;
                _Remove(first);
                if (first == last || n == null)
                    break;
                first = n;
            }
            OnChange();
            return res;
        }

        //---------------------------------------------
        // same as RemoveRange but create and return a 
        // new path with removed segments
        //---------------------------------------------
         public SegPath ExtractRange(Segment first = null, Segment last = null)
        {
            // Same walk as RemoveRange, but each removed segment moves onto the new path, whose
            // Closed stays false; only this path is notified.
            SegPath res = new SegPath();

            if (first == null)
            {
                first = First;
                if (first == null)
                    return res;
            }
            else
                ValidateOwnedSeg(first);

            if (last == null)
                last = Last;
            else
                ValidateOwnedSeg(last);

            for (;;)
            {
                var n = first.NextLoop;
                _Remove(first);
                res._AddLast(first);
                if (first == last || n == null)
                    break;
                first = n;
            }
            OnChange();
            return res;
        }


        //---------------------------------------------
        /// <summary>
        /// Adds a new segment to path at index. 
        /// Index must be greater or equal to 0, and less than || equal to the Count.
        /// </summary>
        //---------------------------------------------
        public void InsertAt(int index, Segment newSeg)
        {
            // index == Count appends; any other valid index inserts before the segment now at that
            // position.
            if (index < 0 || index > Count)
                throw new IndexOutOfRangeException();

            if (index == Count)
            {
                AddLast( newSeg);
                return;
            }

            AddBefore(this[index], newSeg);
        }

        //---------------------------------------------
        /// <summary>
        /// Inserts the specified sequence of segments before the given segment,
        /// which must belong to this path.  Segment ownership is
        /// shifted from any other path to this one.
        /// </summary>
        //---------------------------------------------
        public void InsertRangeBefore(Segment seg, IEnumerable<Segment> items)
        {
            if (items == null || !items.Any())
                return;

            // Each item is inserted before seg, so the items keep their order: A, B inserted
            // before S give A, B, S. The head moves to the first item only when seg was First.
            ValidateOwnedSeg(seg);
            foreach (var t in items)
            {
                _AddBefore(seg, ValidateNewSeg(t));
                if (seg == First)
                    First = t;
            }
            OnChange();
        }

        //---------------------------------------------
        /// <summary>
        /// Inserts the specified sequence of segments at the given index,
        /// shifting the rest of of the path down by the number of items
        /// in the sequence.  If index == count, inserts at the end.
        /// </summary>
        //---------------------------------------------
        public void InsertRangeAt(int index, IEnumerable<Segment> items)
        {
            if (items == null || !items.Any())
                return;
            if (index < 0 || index > Count)
                throw new IndexOutOfRangeException();

            if (index == Count)
            {
                AddRange(items);
                return;
            }

            Segment seg = this[index];
            foreach (var t in items)
            {
                _AddBefore(seg, ValidateNewSeg(t));
                if (seg == First)
                    First = t;
            }
            OnChange();
        }

        //---------------------------------------------
        // replace a range of segments with
        // path of segments.
        // return first segment.
        // if seg1 is null, replaces from start of path.
        //---------------------------------------------
        public Segment Replace(Segment seg1, Segment seg2, 
                        IEnumerable<Segment> segs, bool connect = true)
        {
            // One suppression block covers removal, insertion and reconnection. segs is
            // materialised once because it is read three times.
            using (SuppressChange)
            {
                segs = segs.ToList();
                // Null and zero-length replacements are dropped. The rest go before the segment
                // after the removed range, or at the tail when none follows.
                var seg = RemoveRange(seg1, seg2);
                if (seg == null)
                    AddRange(from s in segs where s != null && !s.LengthEQ0 select s);
                else
                    InsertRangeBefore(seg, from s in segs where s != null && !s.LengthEQ0 select s);

                if (connect)
                    (from s2 in segs where s2 != null && !s2.LengthEQ0 select s2)
                            .Do(ss => ss.ConnectStart());
                // Returns the first kept replacement, or, when none is kept, the segment that
                // followed the range (null at the tail).
                return (from s in segs where s != null && !s.LengthEQ0 select s)
                            .FirstOrDefault() ?? seg;
            }
        }

        //---------------------------------------------
        public Segment Replace(Segment seg, IEnumerable<Segment> segs,
                        bool connect = true)
        {
            return Replace(seg, seg, segs, connect);
        }

        //---------------------------------------------
        //---------------------------------------------
        public Segment Replace(Segment seg1, Segment seg2,
                        Segment seg, bool connect = true)
        {
            return Replace(seg1, seg2, new[] { seg }, connect);
        }

        //---------------------------------------------
        //---------------------------------------------
        public Segment Replace(Segment seg, Segment newSeg,
                        bool connect = true)
        {
            return Replace(seg, seg, new[] { newSeg }, connect);
        }

        //---------------------------------------------
        //---------------------------------------------
        private void _AddFirst(Segment seg)
        {
            // Inserting before the head puts the segment at the ring's tail, so making it First
            // turns it into the head.
            _AddBefore(First, seg);
            First = seg;
        }

        //---------------------------------------------
        //---------------------------------------------
        private void _AddLast(Segment seg)
        {
            // In a ring, the spot before First is the tail, so this appends.
            _AddBefore(First, seg);
        }

        //---------------------------------------------
        //---------------------------------------------
        private void _AddBefore(Segment seg, Segment newSeg)
        {
            // An empty ring becomes a one-node loop pointing at itself. Otherwise four links
            // splice newSeg between seg's predecessor and seg. There is no OnChange here; callers
            // raise it.
            if (seg == null)
            {
                newSeg.NextCircular = newSeg;
                newSeg.PrevCircular = newSeg;
                First = newSeg;
            }
            else
            {
                newSeg.NextCircular = seg;
                newSeg.PrevCircular = seg.PrevCircular;
                seg.PrevCircular.NextCircular = newSeg;
                seg.PrevCircular = newSeg;
            }
            newSeg.Path = this;
            _version++;
            Count++;
        }

        //---------------------------------------------
        //---------------------------------------------
        private void _AddAfter(Segment seg, Segment newSeg)
        {
            // Placing newSeg before seg's NextCircular puts it right after seg. When seg is the
            // tail, that spot is before First, so newSeg becomes the new tail.
            if (seg == null)
                _AddFirst(newSeg);
            else
                _AddBefore(seg.NextCircular, newSeg);
        }

        //---------------------------------------------
        //---------------------------------------------
        private Segment _Remove(Segment seg)
        {
            // A segment linked to itself is the only one, so the path becomes empty. Otherwise its
            // neighbours are joined and the head advances if it was removed. The segment is
            // returned detached, ready to be added elsewhere.
            if (seg.NextCircular == seg)
                First = null;
            else
            {
                seg.NextCircular.PrevCircular = seg.PrevCircular;
                seg.PrevCircular.NextCircular = seg.NextCircular;
                if (First == seg)
                    First = seg.NextCircular;
            }
            InvalidateSeg(seg);
            Count--;
            _version++;
            return seg;
        }

        //---------------------------------------------
        //---------------------------------------------
        private Segment ValidateOwnedSeg(Segment seg)
        {
            // Guards operations that need a segment already in this path.
            if (seg == null)
                throw new ArgumentNullException("Segment may not be null");
            if (seg.Path != this)
                throw new ArgumentException("Segment does not belong to this Path");
            return seg;
        }

        //---------------------------------------------
        //---------------------------------------------
        private Segment ValidateNewSeg(Segment seg)
        {
            // A new segment must be detached (Path null), so moving one from another path means
            // removing it there first.
            if (seg == null)
                throw new ArgumentNullException("null Segment");
            if (seg.Path != null)
                throw new ArgumentException("Segment already attached to another Path");
            return seg;
        }

        //---------------------------------------------
        //---------------------------------------------
        private static void InvalidateSeg(Segment seg)
        {
            // Clearing Path lets the segment pass ValidateNewSeg again.
            seg.Path = null;
            seg.NextCircular = null;
            seg.PrevCircular = null;
        }

        //---------------------------------------------
        // true for short lines and nearly flat curves
        // which may be refitted by SmoothCurves.
        //---------------------------------------------
        internal static bool IsSmoothCandidate(Segment seg)
        {
            // Candidates are segments of length at most 0.3 that are not elliptical arcs; curves
            // must also have a maximum deviation of at most 0.002.
            if (seg == null || seg is EllipticalArc || seg.Length > 0.3)
                return false;
            if (seg is Curve crv && crv.MaxDeviation() > 0.002)
                return false;
            return true;
        }

#endregion
    }
}
