using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace DrateVik
{
    using QuavaFen;

    /// <summary>
    /// The debugger shows the segment count, which is _Segments.Count through the Count property.
    /// </summary>
    [DebuggerDisplay("Poly ({Count})")]
    public class Poly : Unit
    {
        #region EnumDebugPoints
        /// <summary>
        /// Each enum in this region is only a set of named debug points; the static constructor
        /// passes all of these types except OutlineDirection to dbg.Register.
        /// </summary>
        public enum PolyOffset
        {
            BeforeRaw,
            AfterRaw,
            AfterGapFill,
            BeforeCleanup,
            Final,
        }

        public enum PolyContains
        {
            Fails,
        }

        public enum PolySmoothArcs
        {
            Before,
            Replace,
            Stopped,
            After,
        }

        public enum PolyMergeArcs
        {
            Before,
            Step,
            After,
        }

        public enum PolySmooth
        {
            Before,
            Stopped,
            Test,
            After,
        }

        public enum PolyTrim
        {
            Before,
            After,
        }

        public enum PolyUntangle
        {
            Intersections,
            SplitCoincident,
            CatIxSeqsFinal,
            CatIxPolysFinal,
        }

        /// <summary>
        /// Chosen by the public Outline: Outside grows a new poly around this one and nests this
        /// one inside it as a hole, Inside adds inward offsets as holes in SubLayer, and Both
        /// builds a band that straddles the edge.
        /// </summary>
        public enum OutlineDirection
        {
            Outside,
            Inside,
            Both,
        }

        /// <summary>
        /// Shared signature of PointInsideNonZeroRule and PointInsideEvenOddRule, so Untangle and
        /// the categorizers can swap fill rules; dir is the direction of the test ray and
        /// allowBoundary lets a point on the edge report OnBoundary.
        /// </summary>
        public delegate CONTAIN PointInsideRule(Poly poly, Vector2 pt, Vector2 dir, bool allowBoundary);
        #endregion

        #region 3D Caches

        /// <summary>
        /// Triangulation cached by GetMesh; it is valid only for FaceMeshMinAngle and is dropped by
        /// Clear3DCaches.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected TriangleNet.Mesh FaceMesh;
        /// <summary>
        /// Minimum triangle angle that FaceMesh was built with; GetMesh rebuilds when a different
        /// angle is asked for.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected double FaceMeshMinAngle;
        /// <summary>
        /// Surface list cached by GetSurfaces; an empty list counts as "not built" and is rebuilt
        /// on the next call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected List<ISurface> Surfaces;
        /// <summary>
        /// Cached result of CurvePoints at the default segment length, shared by every caller of
        /// GetPolyPoints.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected List<Vector2> PolyPoints;
        /// <summary>
        /// Three-state cache for IsHoleContained: null means not yet tested.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool? HoleContained;

        /// <summary>
        /// A new curve sampling length makes the sampled points, and everything triangulated or
        /// surfaced from them, stale.
        /// </summary>
        public void CurveSegmentLengthChanged()
        {
            Clear3DCaches();
        }
        /// <summary>
        /// Only the cache references are cleared; FaceMeshMinAngle can stay because GetMesh always
        /// rebuilds when FaceMesh is null.
        /// </summary>
        void Clear3DCaches()
        {
            FaceMesh = null;
            PolyPoints = null;
            HoleContained = null;
            Surfaces = null;
        }

        /// <summary>
        /// Decides whether this poly, placed as a child, really lies inside the poly that owns its
        /// layer; the result feeds triangulation holes and ribbon surfaces and is cached until the
        /// next physical change.
        /// </summary>
        public bool IsHoleContained()
        {
            if (HoleContained == null)
            {
                // Parent is the layer holding this poly and its Parent is the owning poly; when
                // the chain ends or is not a Poly, the poly counts as contained.
                var parentPoly = Parent?.Parent as Poly;
                if (parentPoly == null)
                {
                    HoleContained = true;
                } 
                else
                {
                    // Touching the owner's edge is accepted: ContainedBy uses the same ordering,
                    // ranking Inside at or below OnBoundary.
                    HoleContained = parentPoly.Contains(this, true) <= CONTAIN.OnBoundary;
                }
            }
            return HoleContained.Value;
        }

        /// <summary>
        /// The returned list is the cache itself, so callers that change it change what later
        /// callers see.
        /// </summary>
        public List<Vector2> GetPolyPoints()
        {
            if (PolyPoints == null)
            { 
                PolyPoints = CurvePoints().ToList();
            }
            return PolyPoints;
        }

        /// <summary>
        /// Builds the TriangleNet input: an outer contour from the sampled outline, plus one hole
        /// contour for each qualifying child poly, each child marked by a point inside it. It
        /// returns null for open polys, for outlines with fewer than 3 sampled points, and when
        /// anything throws, and GetMesh treats null as "no mesh".
        /// </summary>
        protected TriangleNet.Geometry.Polygon ToTriPolygon()
        {
            if (!Closed)
            {
                return null;
            }

            try
            {
                var contour = new TriangleNet.Geometry.Contour(
                    GetPolyPoints().Select(v => Triangulate.ToTriVertex(v)));
                if (contour.Points.Count < 3)
                {
                    return null;
                }
                TriangleNet.Geometry.Polygon triPoly = new TriangleNet.Geometry.Polygon();
                // The false argument adds the outline as a boundary, not as a hole.
                triPoly.Add(contour, false);

                // Children only cut holes when the sub layer is visible; the filter also skips
                // hidden, empty and open child polys.
                if (HasSubLayer && SubLayer.Visible)
                {
                    foreach (var p in SubLayer.FirstPolys().Where(p => p.RenderStyle().Visible && p.Count > 0 && p.Closed))
                    {
                        contour = new TriangleNet.Geometry.Contour(
                            p.GetPolyPoints().Select(v => Triangulate.ToTriVertex(v)));
                        // A child that does not fit inside this outline is left out, so it cannot
                        // add a hole contour that crosses the outer boundary.
                        if (contour.Points.Count >= 3 && p.IsHoleContained())
                        {
                            var pipt = p.FindPointInside();
                            // TriangleNet removes the region around the given point, so
                            // FindPointInside must return a point inside the child, not just its
                            // centroid.
                            triPoly.Add(contour, new TriangleNet.Geometry.Point(pipt.x, pipt.y));
                        }
                    }
                }
                return triPoly;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached mesh when one exists for the same minAngle. A failed build leaves
        /// FaceMesh null, so each later call with that angle tries again, and an open or unusable
        /// poly yields null.
        /// </summary>
        public TriangleNet.Mesh GetMesh(double minAngle = 20)
        {
            if ((FaceMesh == null) || (FaceMeshMinAngle != minAngle))
            {
                // Cleared before rebuilding so that a failure for the new angle cannot return a
                // mesh built for the old one.
                FaceMesh = null;
                FaceMeshMinAngle = minAngle;
                TriangleNet.Geometry.Polygon triPoly = ToTriPolygon();
                if (triPoly != null)
                {
                    TriangleNet.Meshing.ConstraintOptions cOptions = new TriangleNet.Meshing.ConstraintOptions();
                    // MinimumAngle is the quality bound in degrees that TriangleNet refines
                    // toward; the default here is 20.
                    TriangleNet.Meshing.QualityOptions qOptions = new TriangleNet.Meshing.QualityOptions()
                    {
                        MinimumAngle = minAngle
                    };
                    try
                    {
                        // Any triangulation exception is swallowed and FaceMesh stays null.
                        FaceMesh = (TriangleNet.Mesh)triPoly.Triangulate(cOptions, qOptions);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return FaceMesh;
        }

        /// <summary>
        /// Supplies the 3D faces: two FlatSurface objects that differ only in their boolean flag,
        /// one RibbonSurface along this outline, and one ribbon for each visible child that fits
        /// inside. A hidden or unfilled style yields an empty list.
        /// </summary>
        public IEnumerable<ISurface> GetSurfaces()
        {
            var style = RenderStyle();
            if (!style.FillStyleEnabled || !style.Visible)
            {
                // The empty list is stored, and because the next branch needs Count > 0,
                // re-enabling the fill later rebuilds the surfaces.
                return Surfaces = new List<ISurface>();
            }
            else if (Surfaces != null && Surfaces.Count > 0)
            {
                // Reused surfaces are kept but get the current style, so a style-only change does
                // not rebuild the geometry.
                foreach (var s in Surfaces.OfType<PolySurface>())
                {
                    s.Set(style);
                }
                return Surfaces;
            }
            Surfaces = new List<ISurface>();
            Surfaces.Add(new FlatSurface(this, this, false, style));
            Surfaces.Add(new FlatSurface(this, this, true, style));
            // The outer ribbon's flag is true unless the outline winds CCW, and a hole ribbon's
            // flag is true unless the hole winds CW, so both kinds use the same flag for the
            // winding each is expected to have.
            Surfaces.Add(new RibbonSurface(this, this, Direction != DIR.CCW, style));
            if (HasSubLayer)
            {
                foreach (var p in SubLayer.FirstPolys())
                {
                    if (p.RenderStyle().Visible && p.IsHoleContained())
                    {
                        Surfaces.Add(new RibbonSurface(p, this, p.Direction != DIR.CW, style));
                    }
                }
            }
            return Surfaces;
        }
        #endregion 3D Caches

        #region Data Fields
        /// <summary>
        /// Segment storage, created with this poly as its owner; every public mutator forwards to
        /// it and then calls SegmentChange.
        /// </summary>
        private SegmentList _Segments;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Layer _SubLayer;
        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Vector2> _Cloud;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _Closed;
        /// <summary>
        /// Cached winding: null means not known yet. DetermineDirection fills it, Reverse flips it
        /// when known, and physical changes clear it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DIR? _Direction;
        /// <summary>
        /// Written only as a side effect of DetermineDirection; IsFlat forces that computation
        /// before reading it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool _IsFlat;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _Hole;
        /// <summary>
        /// Lazily computed sums, reset to null by RaisePropertyChanged on physical changes.
        /// </summary>
        protected double? _Length;
        protected double? _Area;
        #endregion Data Fields

        /// <summary>
        /// Rect2.Empty marks the bounds as not yet computed.
        /// </summary>
        protected Rect2 _Bounds = Rect2.Empty;
        public Poly()
        {
            _Segments = new SegmentList(this);
        }

        /// <summary>
        /// Runs once per type, so the debug point enums are registered before any Poly exists.
        /// </summary>
        static Poly()
        {
            dbg.Register(new[] { typeof(PolyOffset), typeof(PolyContains), typeof(PolySmoothArcs), typeof(PolyMergeArcs),
                typeof(PolySmooth), typeof(PolyTrim), typeof(PolyUntangle) });
        }

        /// <summary>
        /// Enumerates the live list, so editing the poly while iterating over this changes the
        /// sequence being walked; the cleanup methods take ToList snapshots or fetch Next before
        /// editing for that reason.
        /// </summary>
        public IEnumerable<Segment> Segments
        {
            get { return _Segments; }
        }

        /// <summary>
        /// Gives segments their position by a linear scan (-1 when not found) and gives the sub
        /// layer int.MaxValue, a value no segment index can reach. Any other child, including a
        /// Layer that is not this SubLayer, throws ArgumentException.
        /// </summary>
        public override int ChildIndex(object child)
        {
            if (child is Segment seg)
            {
                var xSeg = (from s in Segments.Select((s, i) => new { s, i }) where s.s == seg select s).FirstOrDefault();
                if (xSeg != null)
                {
                    return xSeg.i;	// return index, if found
                }
                return -1;
            }
            else if (child is Layer layer)
            {
                if (layer == SubLayer)
                {
                    return int.MaxValue;
                }
            }
            throw new ArgumentException("ChildIndex: invalid child object");
        }

        /// <summary>
        /// Reverses ChildIndex: int.MaxValue maps back to SubLayer (created on demand if absent)
        /// and any other value indexes the segment list.
        /// </summary>
        public override object ChildFromIndex(int inx)	// given inx returned by ChildIndex
        {
            if (inx == int.MaxValue)
            {
                return SubLayer;
            }
            return this[inx];
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Count
        {
            get { return _Segments.Count; }
        }

        public Segment First
        {
            get { return _Segments.First; }
        }

        public Segment Last
        {
            get { return _Segments.Last; }
        }

        /// <summary>
        /// Each mutator in this group does the list operation and then SegmentChange, so the cached
        /// direction, length, area, bounds, paths and 3D data are cleared after every structural
        /// edit.
        /// </summary>
        public void SetFirst(Segment seg)
        {
            _Segments.SetFirst(seg);
            SegmentChange();
        }

        public void AddAfter(Segment seg, Segment newSeg)
        {
            _Segments.AddAfter(seg, newSeg);
            SegmentChange();
        }

        public void AddBefore(Segment seg, Segment newSeg)
        {
            _Segments.AddBefore(seg, newSeg);
            SegmentChange();
        }

        public void AddFirst(Segment seg)
        {
            _Segments.AddFirst(seg);
            SegmentChange();
        }

        public void AddLast(Segment seg)
        {
            _Segments.AddLast(seg);
            SegmentChange();
        }

        public void AddLast(params Segment[] list)
        {
            _Segments.AddLast(list);
            SegmentChange();
        }

        public void AddRange(IEnumerable<Segment> items)
        {
            _Segments.AddRange(items);
            SegmentChange();
        }

        public Segment this[int index]
        {
            get { return _Segments[index]; }
        }

        /// <summary>
        /// When the segment is not in this poly, nothing changes and no notification is raised.
        /// </summary>
        public bool Remove(Segment seg)
        {
            if (!_Segments.Remove(seg))
            {
                return false;
            }
            SegmentChange();
            return true;
        }

        public void Remove(IEnumerable<Segment> list)
        {
            _Segments.Remove(list);
            SegmentChange();
        }

        /// <summary>
        /// Removes the run from seg1 through seg2 inclusive, following NextLoop; seg2 must be
        /// reachable from seg1. The successor is read before each Remove so the walk does not
        /// depend on the removed segment's links.
        /// </summary>
        public void Remove(Segment seg1, Segment seg2)
        {
            var seg = seg1;
            while (seg != seg2)
            {
                // Taken before Remove, because the segment is no longer in the list afterwards.
                var next = seg.NextLoop();
                Remove(seg);
                seg = next;
            }
            Remove(seg);
        }

        /// <summary>
        /// Both polys' lists change, so both raise notifications; afterwards the joined poly closes
        /// itself when its ends now meet within 0.001.
        /// </summary>
        public void Prepend(Poly p)
        {
            _Segments.Prepend(p._Segments);
            SegmentChange();
            p.SegmentChange();
            CheckSetEndClosed();
        }

        public void Append(Poly p)
        {
            _Segments.Append(p._Segments);
            SegmentChange();
            p.SegmentChange();
            CheckSetEndClosed();
        }

        /// <summary>
        /// Inserts the other poly's segments (optionally only first..last) at seg through
        /// SegmentList.SpliceLoop, and both polys then invalidate their caches.
        /// </summary>
        public void SpliceLoop(Segment seg, Poly other, Segment first = null, Segment last = null)
        {
            _Segments.SpliceLoop(seg, other._Segments, first, last);
            SegmentChange();
            other.SegmentChange();
        }

        /// <summary>
        /// Reverses the segment order through SegmentList; a known winding is flipped instead of
        /// being recomputed, and both "Segments" and "Direction" changes are raised.
        /// </summary>
        public void Reverse()
        {
            _Segments.Reverse();
            if (_Direction != null)
            {
                _Direction = _Direction.Value.not();
            }
            SegmentChange();
            RaisePropertyChanged("Direction", true);
        }

        /// <summary>
        /// Unlike the other mutators this does not call SegmentChange; the only caller in this
        /// file, MergeArcs, follows it with AddLast, which does.
        /// </summary>
        public void Clear()
        {
            _Segments.Clear();
        }

        public bool Contains(Segment seg)
        {
            return _Segments.Contains(seg);
        }

        /// <summary>
        /// Deep copy: cloned segments, a copy of the cloud points and a cloned sub layer, on top of
        /// the settings copied by CloneSettings.
        /// </summary>
        [ClassMenu(Keys.None, "", "", ToolStripItemDisplayStyle.ImageAndText, TextImageRelation.Overlay, ToolStripItemAlignment.Left)]
        public override Unit Clone()
        {
            Poly p = CloneSettings();
            foreach (var seg in Segments)
            {
                p.AddLast(seg.Clone());
            }
            if (_Cloud != null)
            {
                p.AddCloudPoints(_Cloud);
            }
            if (HasSubLayer)
            {
                p.SubLayer = (Layer)SubLayer.Clone();
            }
            return p;
        }

        /// <summary>
        /// Copies settings and segment clones only; the cloud and the sub layer are not carried
        /// over.
        /// </summary>
        public Unit ShallowClone()
        {
            Poly p = CloneSettings();
            foreach (var seg in Segments)
            {
                p.AddLast(seg.Clone());
            }
            return p;
        }

        public override IEnumerable<Poly> FirstPolys()
        {
            yield return this;
        }

        /// <summary>
        /// Depth first: this poly, then every poly under its sub layer, however deep.
        /// </summary>
        public override IEnumerable<Poly> AllPolys()
        {
            yield return this;
            if (HasSubLayer)
            {
                foreach (var p in SubLayer.AllPolys())
                {
                    yield return p;
                }
            }
        }

        public override IEnumerable<Unit> AllUnits()
        {
            yield return this;
            if (HasSubLayer)
            {
                foreach (var p in SubLayer.AllUnits())
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Every cache in the class depends on this: when PhysicalPropertyChange accepts the
        /// property name, all derived geometry is cleared before the base class notifies listeners.
        /// </summary>
        protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null, bool persistent = true)
        {
            if (PhysicalPropertyChange(propertyName))
            {
                _Direction = null;
                _Length = null;
                _Area = null;
                _Bounds = Rect2.Empty;
                _Path = null;
                _PathNested = null;
                Clear3DCaches();
            }
            base.RaisePropertyChanged(propertyName, persistent);
        }

        /// <summary>
        /// All structural segment edits report under the single name "Segments".
        /// </summary>
        void SegmentChange()
        {
            RaisePropertyChanged("Segments", true);
        }

        public override Unit Explode()
        {
            return this;
        }

        /// <summary>
        /// A new empty poly with the same cached winding, Closed flag, Hole flag and base settings;
        /// the caller adds the segments.
        /// </summary>
        public Poly CloneSettings()
        {
            var poly = new Poly
            {
                _Direction = _Direction,
                Closed = Closed
            };
            return (Poly)CopySettings(poly);
        }

        /// <summary>
        /// Hole is copied here and the rest by the base class; the unit must be a Poly.
        /// </summary>
        public override Unit CopySettings(Unit unit)
        {
            (unit as Poly).Hole = Hole;
            return base.CopySettings(unit);
        }

        /// <summary>
        /// Makes one Line for each consecutive pair of points, so n points give n-1 lines. With
        /// close set, a closing line is added unless the last point already lies within 0.001 of
        /// the first; a 4-corner square thus gets 3 lines plus a closing one. The sequence is
        /// enumerated more than once.
        /// </summary>
        public Poly(IEnumerable<Vector2> vlist, Boolean close) : this()
        {
            AddVectors(vlist.ToArray());
            if (close)
            {
                // An empty point list adds nothing, but Closed is still set below, which leaves a
                // closed poly with no segments.
                if (vlist.Count() > 0)
                {
                    if (!EndPoint.FuzzyClose(StartPoint, 0.001))
                    {
                        AddLast(new Line(EndPoint, StartPoint));
                    }
                }
                Closed = true;
            }
        }

        public Poly(params Segment[] list) : this()
        {
            AddLast(list);
        }

        public Poly(IEnumerable<Segment> list) : this()
        {
            AddRange(list);
        }

        /// <summary>
        /// Rect2.Points gives the corners, and the closing line is added by the point-list
        /// constructor.
        /// </summary>
        public Poly(Rect2 rc) : this(rc.Points(), true)
        {
        }

        /// <summary>
        /// Builds a rounded rectangle from four CCW elliptical quarter arcs centred on the corners
        /// of the rectangle shrunk by rx and ry, joined by straight edges. If either radius is zero
        /// it builds four plain corner-to-corner lines instead.
        /// </summary>
        public Poly(Rect2 rect, double rx, double ry) : this()
        {
            if (rx != 0d && ry != 0)
            {
                // Corners of the shrunken rectangle are the arc centres; for a 10 by 4 rectangle
                // with rx = ry = 1 they lie 1 unit in from each side.
                var rci = rect.Inflated(-rx, -ry);
                var arc1 = new EllipticalArc(rci.TopLeft, new Vector2(rect.Left, rci.Top), new Vector2(rci.Left, rect.Top), DIR.CCW);
                var arc2 = new EllipticalArc(rci.TopRight, new Vector2(rci.Right, rect.Top), new Vector2(rect.Right, rci.Top), DIR.CCW);
                var arc3 = new EllipticalArc(rci.BottomRight, new Vector2(rect.Right, rci.Bottom), new Vector2(rci.Right, rect.Bottom), DIR.CCW);
                var arc4 = new EllipticalArc(rci.BottomLeft, new Vector2(rci.Left, rect.Bottom), new Vector2(rect.Left, rci.Bottom), DIR.CCW);
                AddLast(arc1);
                // The straight edge is only added when the arcs do not meet; with rx equal to half
                // the width the arcs touch and a zero-length line would result. In the 10 by 4
                // example the top and bottom edges are 8 long and the sides 2 long.
                if (rx < rect.Width / 2)
                {
                    AddLast(new Line(arc1.EndPoint, arc2.StartPoint));
                }
                AddLast(arc2);
                if (ry < rect.Height / 2)
                {
                    AddLast(new Line(arc2.EndPoint, arc3.StartPoint));
                }
                AddLast(arc3);
                if (rx < rect.Width / 2)
                {
                    AddLast(new Line(arc3.EndPoint, arc4.StartPoint));
                }
                AddLast(arc4);
                if (ry < rect.Height / 2)
                {
                    AddLast(new Line(arc4.EndPoint, arc1.StartPoint));
                }
            }
            else
            {
                // Sharp rectangle drawn TopLeft, TopRight, BottomRight, BottomLeft and back.
                AddLast(new Line(rect.TopLeft, rect.TopRight));
                AddLast(new Line(rect.TopRight, rect.BottomRight));
                AddLast(new Line(rect.BottomRight, rect.BottomLeft));
                AddLast(new Line(rect.BottomLeft, rect.TopLeft));
            }
            // Both shapes are closed loops, so the flag is set whichever branch ran.
            Closed = true;
        }

        /// <summary>
        /// Child notifications come back prefixed with "Segments." or "SubLayer.", so the name
        /// still shows which part changed when it reaches RaisePropertyChanged and the cache test.
        /// </summary>
        public override void OnSubChange(object sender, string propertyName, bool persistent)
        {
            if (sender is Segment)
            {
                RaisePropertyChanged("Segments." + propertyName, persistent);
                return;
            }
            if (sender is Layer)
            {
                RaisePropertyChanged("SubLayer." + propertyName, persistent);
            }
        }

        #region Sub Layer
        /// <summary>
        /// Reading never returns null: a missing layer is created, empty and parented to this poly.
        /// Code that only needs to test for children should use HasSubLayer, which does not create
        /// one.
        /// </summary>
        public Layer SubLayer
        {
            get
            {
                if (_SubLayer == null)
                {
                    _SubLayer = new Layer() { Parent = this };
                }
                return _SubLayer;
            }
            // Assigning the current layer again does nothing; otherwise the old layer is
            // unparented, the new one (or null) is parented here, and a change is raised.
            set
            {
                if (_SubLayer == value)
                {
                    return;
                }
                if (_SubLayer != null)
                {
                    _SubLayer.Parent = null;
                }
                _SubLayer = value;
                if (_SubLayer != null)
                {
                    _SubLayer.Parent = this;
                }
                RaisePropertyChanged("SubLayer", true);
            }
        }

        /// <summary>
        /// An empty layer counts as no sub layer, so a layer created just by reading SubLayer has
        /// no effect on drawing, bounds or recursion.
        /// </summary>
        public bool HasSubLayer
        {
            get { return _SubLayer != null && _SubLayer.Count > 0; }
        }
        #endregion Sub Layer

        #region Remove = tree node right click
        /// <summary>
        /// The tree "remove" action: a poly without children is simply detached. A poly with
        /// children is dissolved: its child holes become solids, its style is merged into each
        /// child, and the children take its place in the parent layer, which must be a Layer.
        /// </summary>
        public void Remove()
        {
            if (!HasSubLayer)
            {
                Detach();
            }
            else
            {
                // Holes were only holes relative to this outline; with the outline gone they
                // become solid shapes.
                SubLayer.PolyUnits().Where(p => p.Hole).Do(p => p.Hole = false);

                // Merges this poly's style into the sub layer style, then that combined style into
                // each child's own, so children keep what was inherited from the removed owner.
                Style compStyle = SubLayer.Style.Merge(Style, false);
                SubLayer.Units.Do(u => u.Style = u.Style.Merge(compStyle, false));
                (Parent as Layer).ReplaceUnit(this, SubLayer.Units);
            }
        }

        public bool RemoveEnable
        {
            get
            {
                return HasSubLayer;
            }
        }
        #endregion Remove

        #region Add
        public Unit Add(Layer.UnitKind unit)
        {
            return SubLayer.Add(unit);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool AddEnable
        {
            // Children can only be nested in a non-empty closed outline, because nesting relies on
            // containment.
            get { return Count > 0 && Closed; }
        }
        #endregion Add
        #region Cloud
        /// <summary>
        /// Null when no cloud point was ever added, otherwise a read-only view of the same list.
        /// </summary>
        public IReadOnlyCollection<Vector2> Cloud
        {
            get { return _Cloud?.AsReadOnly(); }
        }
        #endregion Cloud
        #region Closed
        [SerializableProperty]
        public bool Closed
        {
            get { return _Closed; }
            set { this.SetProperty(ref _Closed, value); }
        }
        #endregion Closed
        #region Direction
        /// <summary>
        /// Computed on first read. Setting a different winding reverses the segment order, and
        /// setting the current one does nothing.
        /// </summary>
        public DIR Direction
        {
            get
            {
                if (_Direction == null)
                {
                    _Direction = DetermineDirection();
                }
                return _Direction.Value;
            }
            set
            {
                if (Direction != value)
                {
                    Reverse();
                }
            }
        }

        /// <summary>
        /// Children get the opposite winding, so holes always wind against the outline that owns
        /// them; SubLayer.SetDirection handles the deeper levels.
        /// </summary>
        public void SetDirection(DIR dir)
        {
            Direction = dir;
            if (HasSubLayer)
            {
                SubLayer.SetDirection(dir.not());
            }
        }
        #endregion Direction
        #region IsFlat
        /// <summary>
        /// Forces DetermineDirection when the winding is unknown, since _IsFlat is only updated by
        /// that method.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsFlat
        {
            get
            {
                if (_Direction == null)
                {
                    _Direction = DetermineDirection();
                }
                return _IsFlat;
            }
        }
        #endregion IsFlat
        #region Hole
        [SerializableProperty]
        public bool Hole
        {
            get
            {
                return _Hole;
            }
            set
            {
                this.SetProperty(ref _Hole, value);
            }
        }

        /// <summary>
        /// Climbs through the intermediate layers to the nearest Poly ancestor and returns null at
        /// the top of the tree.
        /// </summary>
        public Poly ParentPoly
        {
            get
            {
                Unit p = this;  // cf HoleOwner
                while (true)
                {
                    p = p.Parent;
                    if (p == null)
                    {
                        return null;
                    }
                    if (p is Poly poly)
                    {
                        return poly;
                    }
                }
            }
        }
        #endregion Hole

        /// <summary>
        /// Picks the drawing style: an empty poly gets a style with neither lines nor fill, an open
        /// poly gets no fill, and a closed poly gets the render style. The fill is then dropped
        /// when depth is zero or less (unless ignoreDepth) or replaced by DefaultFillColor when
        /// none is set.
        /// </summary>
        public DrawContext RenderDC(RenderContext rc, bool ignoreDepth = false)
        {
            if (Count == 0)
            {
                // hide in window forms display
                return rc.DrawContext.Push(new Style().ClearLineStyles().ClearFillStyles());
            }
            else if (!Closed)
            {
                return rc.DrawContext.Push(new Style().ClearFillStyles());
            }

            var dc = rc.DrawContext.Push(rc.Style);
            // Without ignoreDepth, a closed poly with no depth draws its outline only.
            if (!ignoreDepth && dc.Style.Depth <= 0)
            {
                dc.Style.ClearFillStyles();
            }
            else if (dc.Style.FillColor.IsEmpty)
            {
                // The style is cloned before the default colour is set, so the colour is not
                // written into a style other units may share.
                dc.Style = dc.Style.Clone();
                dc.Style.FillColor = DefaultFillColor;
            }
            return dc;
        }

        /// <summary>
        /// Walks up ParentPoly past hole ancestors to the first non-hole one, then steps one level
        /// further and returns that poly if it is also not a hole, otherwise keeps climbing. For
        /// this → A(hole) → B(solid) → C(solid) it skips A, moves from B to C and returns C; it
        /// returns null when the chain runs out first.
        /// </summary>
        public Poly HoleOwner()
        {
            Poly owner = this;
            while (true)
            {
                owner = owner.ParentPoly;
                if (owner == null)
                {
                    return null;
                }
                if (!owner.Hole)
                {
                    var parent = owner.ParentPoly;
                    if (parent == null)
                    {
                        return null;
                    }
                    owner = parent;
                    if (!parent.Hole)
                    {
                        break;
                    }
                }
            }
            return owner;
        }

        /// <summary>
        /// Nearest ProxyUnit among the ancestors, or null when there is none.
        /// </summary>
        public ProxyUnit OwnerProxy()
        {
            for (Unit u = Parent; u != null; u = u.Parent)
            {
                if (u is ProxyUnit pu)
                {
                    return pu;
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses which style supplies depth settings. With local set and a render context, it
        /// returns this style when there is no proxy, the render parent's style for holes, and the
        /// proxy's style otherwise. Without local, it returns the first style up the render chain
        /// that defines Top (or Bottom when top is false), falling back to the folder style.
        /// </summary>
        public Style GetDepthStyle(bool local, bool top)
        {
            var rc = ActualRenderContext();
            if (rc != null && local)
            {
                var proxy = OwnerProxy();
                if (proxy == null)
                {
                    return Style;
                }
                if (Hole)
                {
                    return rc.RenderParent.Unit.Style;
                }
                return proxy.Style;
            }
            // The condition groups as (top and Top set) or (not top and Bottom set), so only the
            // side asked for is checked.
            for (; rc != null; rc = rc.RenderParent)
            {
                if (top && rc.Unit.Style.Top != null || !top && rc.Unit.Style.Bottom != null)
                {
                    return rc.Unit.Style;
                }
            }
            return Folder.Style;
        }

        /// <summary>
        /// Sum of the segment lengths, cached until the next physical change.
        /// </summary>
        public double Length
        {
            get
            {
                if (_Length == null)
                {
                    _Length = Segments.Sum(s => s.Length);
                }
                return _Length.Value;
            }
        }

        /// <summary>
        /// One point per segment start; an open poly also yields the final end point, so an open
        /// 3-segment path gives 4 points and a closed triangle gives 3.
        /// </summary>
        public IEnumerable<Vector2> Points()
        {
            foreach (var seg in Segments)
            {
                yield return seg.StartPoint;
            }
            if (!Closed)
            {
                yield return Last.EndPoint;
            }
        }

        /// <summary>
        /// Flattens each segment's own vertex list, so both primary corners (T == 0) and any inner
        /// vertices a segment reports are included; DetermineDirection and Offset2 work from this.
        /// </summary>
        public IEnumerable<SegVertex> Vertices()
        {
            foreach (var seg in Segments)
            {
                foreach (var v in seg.Vertices())
                {
                    yield return v;
                }
            }
        }

        /// <summary>
        /// Segments are removed from the list, and the sub layer is dropped only when sel is this
        /// poly's own layer; sel is returned in every case.
        /// </summary>
        public override object DetachChild(object sel)
        {
            if (sel is Segment seg)
            {
                Remove(seg);
            }
            else if (sel is Layer layer)
            {
                if (layer == SubLayer)
                {
                    SubLayer = null;
                }
            }
            return sel;
        }

        /// <summary>
        /// Turns n points into n-1 connected lines; zero or one point adds nothing.
        /// </summary>
        public void AddVectors(params Vector2[] vlist)
        {
            Vector2 prev = vlist.FirstOrDefault();
            foreach (var pt in vlist.Skip(1))
            {
                AddLast(new Line(prev, pt));
                prev = pt;
            }
        }

        /// <summary>
        /// The list is created on first use and each call raises "Cloud" so listeners redraw.
        /// </summary>
        public void AddCloudPoint(Vector2 point)
        {
            if (_Cloud == null)
            {
                _Cloud = new List<Vector2>();
            }
            _Cloud.Add(point);
            RaisePropertyChanged("Cloud", true);
        }

        public void AddCloudPoints(IEnumerable<Vector2> points)
        {
            if (_Cloud == null)
            {
                _Cloud = new List<Vector2>();
            }
            _Cloud.AddRange(points);
            RaisePropertyChanged("Cloud", true);
        }

        /// <summary>
        /// Does nothing when there is no cloud yet; otherwise a change is raised even if the point
        /// was not in the list.
        /// </summary>
        public void RemoveCloudPoint(Vector2 point)
        {
            if (_Cloud != null)
            {
                _Cloud.Remove(point);
                RaisePropertyChanged("Cloud", true);
            }
        }

        public void ClearCloud()
        {
            if (_Cloud != null)
            {
                _Cloud.Clear();
                RaisePropertyChanged("Cloud", true);
            }
        }

        /// <summary>
        /// This poly's segments first, then those of every unit in the sub layer.
        /// </summary>
        public IEnumerable<Segment> AllSegments()
        {
            foreach (var seg in Segments)
            {
                yield return seg;
            }
            if (HasSubLayer)
            {
                foreach (var seg in SubLayer.Segments())
                {
                    yield return seg;
                }
            }
        }

        #region Closed Polys
        /// <summary>
        /// Stricter test of whether the path really forms a loop. The ends must meet within 0.001,
        /// and a single segment closes only as a full elliptical arc or when longer than 0.001. Two
        /// straight pieces (lines or line-shaped curves) cannot enclose area, and every other case
        /// depends on IsConnected.
        /// </summary>
        private bool IsClosed()
        {
            if (Count == 0)
            {
                return false;
            }
            if (!StartPoint.FuzzyClose(EndPoint, 0.001))
            {
                return false;
            }
            // A single segment longer than 0.001 with meeting ends falls through to IsConnected; a
            // tiny one is rejected.
            if (Count == 1)
            {
                if (First is EllipticalArc arc && arc.IsFull)
                {
                    return true;
                }
                if (First.Length <= 0.001)
                {
                    return false;
                }
            }
            // Two straight pieces between the same two points go out and straight back, which
            // encloses nothing.
            if (Count == 2)
            {
                if (Segments.All(s => s is Line || s is Curve curv && curv.CubicShape == CubicShapes.Line))
                {
                    return false;
                }
            }
            return IsConnected();
        }

        /// <summary>
        /// The first segment's start is moved onto the last end, so the loop meets exactly before
        /// Closed is set.
        /// </summary>
        public void CloseEnds()
        {
            StartPoint = EndPoint;
            Closed = true;
        }

        /// <summary>
        /// Closes the poly when its ends are within epsilon (default 0.001) according to
        /// FuzzyClose, and does nothing otherwise; closing moves the start point onto the end
        /// point.
        /// </summary>
        public void CheckSetEndClosed(double epsilon = 0.001)
        {
            if (EndPoint.FuzzyClose(StartPoint, epsilon))
            {
                CloseEnds();
            }
        }
        /// <summary>
        /// Only a path whose joints already meet can be marked closed.
        /// </summary>
        public void CheckSetConnectedClosed()
        {
            if (IsConnected())
            {
                CheckSetEndClosed();
            }
        }

        /// <summary>
        /// Checks every joint between consecutive segments, and for a closed poly also the last end
        /// against the first start. The 1e-10 tolerance is far tighter than the 0.001 used to close
        /// ends, so CheckConnected's snapping is what makes this pass.
        /// </summary>
        public bool IsConnected()
        {
            foreach (var seg in Segments)
            {
                var s2 = seg.Next();
                if (s2 != null)
                {
                    // Next() returns null after the last segment, so the wrap-around joint is only
                    // checked by the Closed branch below.
                    if (!seg.EndPoint.FuzzyEQ(s2.StartPoint, 1E-10D))
                    {
                        return false;
                    }
                }
            }
            if (Closed)
            {
                return EndPoint.FuzzyEQ(StartPoint, 1E-10D);
            }
            return true;
        }
        #endregion Closed Polys
        #region CheckConnected
        /// <summary>
        /// Snaps each joint whose ends are within 0.001 so they meet exactly. Which side moves
        /// depends on the pair: a line moves its end to a following non-line, a curve moves its end
        /// to a following arc, and otherwise the next segment's start moves. The shape of the arc
        /// or curve that follows a line or curve is kept.
        /// </summary>
        public void CheckConnected()
        {
            foreach (var seg in Segments)
            {
                if (seg.Next() != null)
                {
                    if (seg.Next().StartPoint.FuzzyClose(seg.EndPoint, 0.001))
                    {
                        // The line is the one adjusted, so the start of the following arc or curve
                        // keeps its position.
                        if (seg is Line && !(seg.Next() is Line))
                        {
                            seg.EndPoint = seg.Next().StartPoint;
                        }
                        else if (seg is Curve && seg.Next() is EllipticalArc)
                        {
                            // Arcs are defined by centre and end points, so the curve before one
                            // is adjusted instead.
                            seg.EndPoint = seg.Next().StartPoint;
                        }
                        else
                        {
                            seg.Next().StartPoint = seg.EndPoint;
                        }
                    }
                }
            }
            // For a closed poly the wrap-around joint is snapped too; the end moves onto the
            // start.
            if (Closed && Count > 1)
            {
                if (EndPoint.FuzzyClose(StartPoint, 0.001))
                {
                    EndPoint = StartPoint;
                }
            }
        }
        #endregion CheckConnected


        public override string ToString()
        {
            if (!String.IsNullOrWhiteSpace(Name))
            {
                return "Poly (" + Name + ")";
            }
            return "Poly";
        }

        /// <summary>
        /// Counts segments in this poly and, recursively, in all units under its sub layer.
        /// </summary>
        public int NumSegs
        {
            get
            {
                if (HasSubLayer)
                {
                    return Count + SubLayer.NumSegs;
                }
                return Count;
            }
        }

        /// <summary>
        /// Finds the winding from the turn at an extreme vertex. The vertices are sorted, and the
        /// first one's classification answers directly (RIGHT means CW, LEFT means CCW). Otherwise
        /// a signed turn angle is computed; if the two edges are antiparallel, the next convex-hull
        /// point is tried. A positive angle is CCW and a negative one CW. Flat cases (no segments,
        /// zero length, a hull of fewer than 3 points, zero angle) set _IsFlat and return CW.
        /// </summary>
        public DIR DetermineDirection()
        {
            _IsFlat = true;
            if (Count == 0)
            {
                return DIR.CW;
            }
            _IsFlat = false;
            List<Vector2> hull = null;
            // Sorted with Vector2's own ordering; the first element is the starting candidate, and
            // it is removed from the list once used.
            var verts = Vertices().OrderBy(v => v.Point).ToList();
            while (true)
            {
                SegVertex v;
                if (hull == null)
                {
                    v = verts.First();
                }
                else
                {
                    v = verts.First(v2 => v2.Point == hull.First());
                    hull.RemoveAt(0);
                }
                verts.Remove(v);
                double angle;
                switch (v.VertexType)
                {
                    // A vertex classified RIGHT or LEFT settles the winding at once.
                    case CLASSIFYLR.RIGHT:
                        return DIR.CW;
                    case CLASSIFYLR.LEFT:
                        return DIR.CCW;
                    default:
                        // A path with no length has all its points together and therefore no
                        // orientation.
                        if (Length == 0)
                        {
                            _IsFlat = true;	// just so some flag is set
                            return DIR.CW;
                        }
                        // Open ends have only one edge, so the missing one is taken as the closing
                        // chord between EndPoint and StartPoint.
                        if (v.EdgeIn == null || v.EdgeOut == null)
                        {
                            if (v.EdgeIn == null)
                            {
                                angle = v.TangentOut.PolarAngle
                                    - new Line(EndPoint, v.Point).PolarAngle;
                            }
                            else
                            {
                                angle = new Line(v.Point, StartPoint).PolarAngle
                                    - v.TangentIn.PolarAngle;
                            }
                            // Brings a difference of polar angles into [-180, 180]; for example
                            // 170 - (-170) = 340 becomes -20, a small right turn.
                            if (angle > 180.0)
                            {
                                angle -= 360.0;
                            }
                            else if (angle < -180.0)
                            {
                                angle += 360.0;
                            }
                        }
                        else
                        {
                            angle = v.Angle;
                        }
                        // if the edges are antiparallel, this is hopeless; find another vert
                        if (Math.Abs(angle) == 180)
                        {
                            // The hull is built only once; this vertex is removed from it and the
                            // loop then tries hull points in order, taking one from the front each
                            // time.
                            if (hull == null)
                            {
                                hull = VectorList.ConvexHull(Vertices().Select(v2 => v2.Point));
                                if (hull.Count < 3)
                                {
                                    _IsFlat = true; // just so some flag is set
                                    return DIR.CW;
                                }
                                // Prevents the vertex just rejected from being tried again.
                                hull.Remove(v.Point);
                            }
                            if (hull != null && hull.Count > 0)
                            {
                                continue;
                            }
                        }
                        break;
                }
                // When the hull runs out while the angle is still ±180, the sign of that angle
                // still decides.
                if (angle > 0)
                {
                    return DIR.CCW;
                }
                if (angle < 0)
                {
                    return DIR.CW;
                }
                _IsFlat = true; // just so some flag is set
                return DIR.CW;
            }
        }
        #region Contains


        /// <summary>
        /// Uses the even-odd rule with a ray toward +X.
        /// </summary>
        public CONTAIN Contains(Vector2 pt, bool allowBoundary = false)
        {
            return PointInsideEvenOddRule(this, pt, Vector2.UnitX, allowBoundary);
        }

        /// <summary>
        /// Strict containment unless allowBoundary is set, in which case touching the edge also
        /// counts.
        /// </summary>
        public override bool ContainedBy(Poly poly, bool allowBoundary = false)
        {
            return poly.Contains(this, allowBoundary) <= (allowBoundary ? CONTAIN.OnBoundary : CONTAIN.Inside);
        }

        /// <summary>
        /// A unit inside this outline goes to the sub layer, whose own NestUnit places it; it
        /// returns whether this poly took the unit.
        /// </summary>
        public override bool NestUnit(Unit unit, bool allowBoundary = true)
        {
            if (unit.ContainedBy(this, allowBoundary))
            {
                SubLayer.NestUnit(unit, allowBoundary);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests whether a whole poly lies within this one, cheapest checks first: open container
        /// or empty candidate, bounding boxes apart (1e-6 slack), any vertex outside, any crossing
        /// intersection. Touching intersections give OnBoundary only when allowed; otherwise a
        /// touching poly still returns Inside.
        /// </summary>
        public CONTAIN Contains(Poly poly, bool allowBoundary = false)
        {
            if (!Closed || poly.Count == 0)
            {
                return CONTAIN.Outside;
            }
            // A quick box test rules out far-apart polys before any intersection work.
            if (!Bounds.FuzzyIntersectsWith(poly.Bounds, 1e-06))
            {
                return CONTAIN.Outside;
            }
            // Point tests use the even-odd ray; a single vertex outside is enough to fail.
            if (poly.Vertices().Any(v => Contains(v.Point, allowBoundary) == CONTAIN.Outside))
            {
                return CONTAIN.Outside;
            }
            // All vertices inside can still leave an edge poking out between them, so real
            // crossings are checked next.
            var ixs = Intersect(poly);
            if (ixs.Any(pix => pix.IsCross))
            {
                return CONTAIN.Outside;
            }
            // Intersections that touch without crossing mean the candidate shares part of the
            // boundary.
            if (allowBoundary && ixs.Any())
            {
                return CONTAIN.OnBoundary;
            }
            return CONTAIN.Inside;
        }
        #endregion Contains

        /// <summary>
        /// Intersects two segments but drops the ordinary joint between consecutive segments, so a
        /// path's own connections never count as intersections. For a line ending at (1,0) whose
        /// NextLoop starts there, the contact at end and start is skipped, while overlaps are
        /// always kept.
        /// </summary>
        public static IEnumerable<Intersection> IntersectSegs(Segment seg1, Segment seg2)
        {
            foreach (var ix in Segment.Intersect(seg1, seg2))
            {
                // Kept when it is a boundary overlap, or when it is not the end of one segment
                // meeting the start of its NextLoop, in either order.
                if (ix.Itype == INTERSECTION.BoundaryOverlap
                    || (!(ix.Ref1.Seg.NextLoop() == ix.Ref2.Seg && ix.Ref1.AtOrNearEnd && ix.Ref2.AtOrNearStart)
                    && !(ix.Ref2.Seg.NextLoop() == ix.Ref1.Seg && ix.Ref2.AtOrNearEnd && ix.Ref1.AtOrNearStart)))
                {
                    yield return ix;    // This could be reported twice if adjacent or the same
                }
            }
        }
        /// <summary>
        /// Raw intersections of one outside segment against every segment of this poly, before
        /// grouping.
        /// </summary>
        protected IEnumerable<Intersection> _Intersect(Segment seg)
        {
            foreach (var seg2 in Segments)
            {
                foreach (var ix in IntersectSegs(seg2, seg))
                {
                    yield return ix;    // This could be reported twice if adjacent or the same
                }
            }
        }

        /// <summary>
        /// Raw hits are grouped into PolyIntersection records by
        /// PolyIntersection.ProcessIntersections.
        /// </summary>
        public List<PolyIntersection> Intersect(Segment seg)
        {
            return PolyIntersection.ProcessIntersections(_Intersect(seg).ToList());
        }

        /// <summary>
        /// Tests every segment of the other poly against every segment of this one, then groups the
        /// hits.
        /// </summary>
        public List<PolyIntersection> Intersect(Poly poly)
        {
            var ixs = new List<Intersection>();
            foreach (var seg in poly.Segments)
            {
                ixs.AddRange(_Intersect(seg));
            }
            return PolyIntersection.ProcessIntersections(ixs);
        }

        /// <summary>
        /// Tests each unordered pair of segments once (4 segments give 6 pairs) and skips
        /// degenerate polys, which would otherwise report their two straight pieces as overlapping.
        /// </summary>
        public List<PolyIntersection> SelfIntersections()
        {
            if (IsDegenerate())
            {
                return new List<PolyIntersection>();
            }
            var ixs = new List<Intersection>();
            var n = 1;
            foreach (var seg1 in Segments)
            {
                // n is one past seg1's position, so seg2 runs only over the segments after seg1.
                foreach (var seg2 in Segments.Skip(n))
                {
                    ixs.AddRange(IntersectSegs(seg1, seg2));
                }
                ++n;
            }
            return PolyIntersection.ProcessIntersections(ixs);
        }

        /// <summary>
        /// Joins a loose segment to either end of an open, non-empty poly when its ends meet within
        /// 0.001, reversing it first if it points the wrong way. It returns whether the segment was
        /// attached, and a segment that bridges both ends closes the poly.
        /// </summary>
        public bool Attach(Segment seg)
        {
            if (Closed || Count == 0)
            {
                return false;
            }
            const double tolerance = 0.001;
            // A segment whose start meets our start, or whose end meets our end, runs against this
            // path's direction, so it is flipped.
            if (StartPoint.FuzzyClose(seg.StartPoint, tolerance) || EndPoint.FuzzyClose(seg.EndPoint, tolerance))
            {
                seg.Reverse();
            }
            var changed = false;
            // The segment's end is snapped exactly onto our start before it is placed first.
            if (StartPoint.FuzzyClose(seg.EndPoint, tolerance))
            {
                seg.EndPoint = StartPoint;
                AddFirst(seg);
                CheckSetEndClosed();
                changed = true;
            }
            // Also runs after a prepend: a segment touching both ends is not added twice, and only
            // its start is snapped to our end.
            if (Last.EndPoint.FuzzyClose(seg.StartPoint, tolerance))
            {
                seg.StartPoint = Last.EndPoint;
                if (!changed)
                {
                    AddLast(seg);
                    CheckSetEndClosed();
                }
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Same joining rules as Attach(Segment) for a whole poly, which may be reversed and is
        /// then prepended or appended through SegmentList.
        /// </summary>
        public bool Attach(Poly poly)
        {
            if (Closed || Count == 0)
            {
                return false;
            }
            const double tolerance = 0.001;
            // Reversing the other poly flips its segments' direction so its ends line up with
            // ours.
            if (StartPoint.FuzzyClose(poly.StartPoint, tolerance) || EndPoint.FuzzyClose(poly.EndPoint, tolerance))
            {
                poly.Reverse();
            }
            var changed = false;
            if (StartPoint.FuzzyClose(poly.EndPoint, tolerance))
            {
                poly.EndPoint = StartPoint;
                Prepend(poly);
                CheckSetEndClosed();
                changed = true;
            }
            if (Last.EndPoint.FuzzyClose(poly.StartPoint, tolerance))
            {
                poly.StartPoint = Last.EndPoint;
                if (!changed)
                {
                    Append(poly);
                    CheckSetEndClosed();
                }
                changed = true;
            }
            return changed;
        }
        /// <summary>
        /// Union of the segment bounds and the sub layer's bounds, cached until a physical change
        /// empties _Bounds.
        /// </summary>
        public override Rect2 Bounds
        {
            get
            {
                if (_Bounds.IsEmpty)
                {
                    _Bounds = new Rect2(Segments.Select(s => s.Bounds));
                    if (HasSubLayer)
                    {
                        _Bounds.Enclose(SubLayer.Bounds);
                    }
                }
                return _Bounds;
            }
        }

        /// <summary>
        /// Not cached. Hidden polys report Empty, and the sub layer adds only its own visible
        /// bounds.
        /// </summary>
        public override Rect2 VisibleBounds
        {
            get
            {
                if (!Visible)
                {
                    return Rect2.Empty;
                }
                var rect = new Rect2(Segments.Select(s => s.Bounds));
                if (HasSubLayer)
                {
                    rect.Enclose(SubLayer.VisibleBounds);
                }
                return rect;
            }
        }

        /// <summary>
        /// An empty poly reports Vector2.MaxValue, a point that no real end point will be close to.
        /// </summary>
        public Vector2 StartPoint
        {
            get
            {
                if (Count == 0)
                {
                    return Vector2.MaxValue;
                }
                return First.StartPoint;
            }
            // Moves only the first segment's start; on a closed poly the last segment's end is not
            // moved with it.
            set
            {
                First.StartPoint = value;
            }
        }

        /// <summary>
        /// Same sentinel as StartPoint for an empty poly.
        /// </summary>
        public Vector2 EndPoint
        {
            get
            {
                if (Count == 0)
                {
                    return Vector2.MaxValue;
                }
                return Last.EndPoint;
            }
            set
            {
                Last.EndPoint = value;
            }
        }

        /// <summary>
        /// Passes places down to every segment and to the sub layer; Untangled calls it with 6.
        /// </summary>
        public override void Fix(int places)
        {
            foreach (var seg in Segments)
            {
                seg.Fix(places);
            }
            if (HasSubLayer)
            {
                SubLayer.Fix(places);
            }
        }
        #region Transform
        /// <summary>
        /// Applies the matrix to the base unit, every segment, the sub layer and the cloud inside a
        /// SuppressChange scope, then raises a single "Segments" change.
        /// </summary>
        public override void Transform(Matrix2 mat)
        {
            using (SuppressChange)
            {
                base.Transform(mat);
                foreach (var seg in Segments)
                {
                    seg.Transform(mat);
                }
                if (HasSubLayer)
                {
                    SubLayer.Transform(mat);
                }
                if (_Cloud != null)
                {
                    _Cloud = _Cloud.Select(p => p.TransformPoint(mat)).ToList();
                }
                // Joints that no longer coincide exactly are snapped together again before the
                // change is raised.
                CheckConnected();
                RaisePropertyChanged("Segments", true);
            }
        }
        #endregion Transform
        #region Points
        /// <summary>
        /// Samples the path by asking each segment for T values spaced by segmentLength (the
        /// drawing default when null) and turning them into points; Area, GetPolyPoints and
        /// LargestContainedRect use these points.
        /// </summary>
        public IEnumerable<Vector2> CurvePoints(double? segmentLength = null)
        {
            // The default sampling length is resolved once, before iterating.
            segmentLength ??= GetCurveSegmentLength();
            foreach (var seg in Segments)
            {
                foreach (var t in seg.ToLines(segmentLength.Value))
                {
                    yield return seg.TtoPoint(t);
                }
            }
        }
        #endregion Points

        /// <summary>
        /// A closed poly through the convex hull of all vertex points, joined by straight lines.
        /// </summary>
        public Poly BuildConvexPoly()
        {
            return new Poly(VectorList.ConvexHull(Vertices().Select(v => v.Point)), true);
        }
        #region Cleanup
        /// <summary>
        /// Merges near-collinear lines first, then fits arcs to the merged lines; SmoothArcs
        /// finishes by merging arcs.
        /// </summary>
        public void CleanUp(double epsilon)
        {
            Smooth(epsilon);
            SmoothArcs(epsilon);
        }

        /// <summary>
        /// Yields segments from start to end along NextLoop, including end unless includeEnd is
        /// false. The walk stops early if the chain ends before reaching end, and start == end
        /// yields just end.
        /// </summary>
        public IEnumerable<Segment> SegSeq(Segment start, Segment end, bool includeEnd = true)
        {
            while (start != end)
            {
                yield return start;
                start = start.NextLoop();
                if (start == null)
                {
                    yield break;
                }
            }
            if (includeEnd)
            {
                yield return end;
            }
        }
        /// <summary>
        /// Yields up to count segments from start; an earlier end of the chain stops it.
        /// </summary>
        public IEnumerable<Segment> SegSeq(Segment start, int count)
        {
            while (count-- > 0)
            {
                yield return start;
                start = start.NextLoop();
                if (start == null && count!=0)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Merges runs of consecutive lines that stay within epsilon (at least 0.001) of a straight
        /// chord. A corridor of two boundary lines offset by ±epsilon at the far end is kept around
        /// the merged line. A following line is absorbed only while its end lies between the
        /// boundaries, and each absorbed end narrows them. For example (0,0)-(1,1.0003)-(2,2)
        /// becomes one line (0,0)-(2,2).
        /// </summary>
        public void Smooth(double epsilon)
        {
            epsilon = Math.Max(epsilon, 0.001);
            if (HasSubLayer)
            {
                SubLayer.Smooth(epsilon);
            }
            // if closed poly, first is not null (sanity check by if Count < 2)
            for (var seg1 = First; seg1 != null && !seg1.IsLastOpen() && Count > 1;)
            {
                if (!(seg1 is Line line))
                {
                    seg1 = seg1.Next();
                    continue;
                }
                // found first line: start merge line segments
                var lineNew = (Line)line.Clone();
                // The two boundary lines share the merged line's start and end epsilon to each
                // side of its end, forming a narrow wedge.
                var lineLeft = (Line)lineNew.Clone();
                var lineRight = (Line)lineNew.Clone();
                var offset = lineNew.Normal.Normalize * epsilon;
                lineLeft.EndPoint = lineNew.EndPoint - offset;
                lineRight.EndPoint = lineNew.EndPoint + offset;
                // Stops at the last segment of an open poly, where nothing follows to merge.
                while (!seg1.IsLastOpen() && Count > 1)
                {
                    var seg2 = seg1.NextLoop() as Line;
                    if (seg2 == null)
                    {
                        seg1 = seg1.Next();
                        break;
                    }
                    // A backward-pointing line that is long, or that reverses the direction by
                    // about 180 degrees (within 5), is a real feature, not noise, so the run ends.
                    if (!seg2.IsForward() && (seg2.Length > epsilon || Math2.FuzzyEQ(line.AngleTo(seg2, true), 180.0, 5)))
                    {
                        seg1 = seg1.Next();
                        break;
                    }
                    // An end outside the wedge would move the merged line more than epsilon from a
                    // point already absorbed.
                    if (seg2.EndPoint.ClassifyLR(lineLeft, 0.00025) == CLASSIFYLR.LEFT
                        || seg2.EndPoint.ClassifyLR(lineRight, 0.00025) == CLASSIFYLR.RIGHT)
                    {
                        seg1 = seg1.Next();
                        break;
                    }
                    lineNew.EndPoint = seg2.EndPoint;
                    // A merge that would produce an exactly horizontal or vertical chord is
                    // refused and the run ends at seg1.
                    if (Math2.FuzzyEQ(lineNew.StartPoint.x, lineNew.EndPoint.x, 1e-10)
                        || Math2.FuzzyEQ(lineNew.StartPoint.y, lineNew.EndPoint.y, 1e-10))
                    {
                        seg1 = seg1.Next();
                        break;
                    }
                    // Each boundary is narrowed only when the new end's offset point lies inside
                    // it, so the wedge only ever gets tighter.
                    offset = lineNew.Normal.Normalize * epsilon;
                    var leftPt = seg2.EndPoint - offset;
                    var rightPt = seg2.EndPoint + offset;
                    if (leftPt.ClassifyLR(lineLeft, 0.00025) == CLASSIFYLR.RIGHT)
                    {
                        lineLeft.EndPoint = leftPt;
                    }
                    if (rightPt.ClassifyLR(lineRight, 0.00025) == CLASSIFYLR.LEFT)
                    {
                        lineRight.EndPoint = rightPt;
                    }
                    // The first line of the run is extended to cover seg2, which is then removed;
                    // seg1 stays in place to try the next line.
                    line.EndPoint = seg2.EndPoint;
                    Remove(seg2);
                }
            }
        }
        #endregion Cleanup

        /// <summary>
        /// Sample point for arc fitting: for a line longer than 10 whose Tag holds a point lying
        /// near its middle (T within 0.5 ± 0.3), that point is used; otherwise the chord midpoint.
        /// </summary>
        private static Vector2 MidOrErrPt(Segment seg)
        {
            if (seg is Line)
            {
                if (seg.Tag is Vector2 pt)
                {
                    if (seg.Length > 10 && seg.PointToT(pt).FuzzyEQ(.5, .3))
                    {
                        return pt;
                    }
                }
            }
            return seg.Chord.MidPoint;
        }

        /// <summary>
        /// Replaces runs of short lines that follow a circular arc with one EllipticalArc. Mid and
        /// end points of consecutive lines are gathered, and once five points exist each added line
        /// triggers an ArcFit2 fit. The longest run that fits within epsilon and keeps the same
        /// bend side is then replaced by an arc, or by a single line when the arc is almost flat.
        /// MergeArcs runs afterwards.
        /// </summary>
        public void SmoothArcs(double epsilon)
        {
            epsilon = Math.Max(epsilon, 0.001);
            if (HasSubLayer)
            {
                SubLayer.SmoothArcs(epsilon);
            }
            for (var seg1 = First; seg1 != null; seg1 = seg1.Next())
            {
                if (!(seg1 is Line line1))
                {
                    continue;
                }
                // Collected in path order: midpoint and end of line1, then midpoint and end of
                // each following line.
                List<Vector2> pts = new List<Vector2>();
                DIR dir = DIR.CW;
                Vector2 centerFinal = default;
                var foundFit = false;
                Segment fitLast = null;
                // found first line: start fit arc
                pts.Add(MidOrErrPt(line1));
                // After line1 there are 2 points, and each further line adds its midpoint before
                // the fit check and its end after. The first fit therefore happens on the third
                // line, when the count reaches 5.
                pts.Add(line1.EndPoint);
                var g = CLASSIFYLR.BEYOND;
                for (var seg2 = seg1.Next(); seg2 != null; seg2 = seg2.Next())
                {
                    if (!(seg2 is Line line2))
                    {
                        break;
                    }
                    pts.Add(MidOrErrPt(line2));
                    // The run has wrapped round a closed poly back to line1, so it stops before
                    // reusing the start.
                    if (seg2.NextLoop() == line1)
                    {
                        break;
                    }
                    // Below five points, a fit would be too loosely determined to trust.
                    if (pts.Count >= 5)
                    {
                        var eps = EllipticalArc.ArcFit2(line1.StartPoint, line2.EndPoint, pts, out var classifyLR, out var centerArc);

                        // BEYOND means the fit found no side; otherwise the run must keep bending
                        // to the side first seen, and a change of side ends it.
                        if (classifyLR != CLASSIFYLR.BEYOND)
                        {
                            if (g == CLASSIFYLR.BEYOND)
                            {
                                g = classifyLR;
                            }
                            else if (classifyLR != g)
                            {
                                break;
                            }
                            // A good numeric fit is also checked for order: each sample projected
                            // onto the candidate arc must have a T no smaller than the previous
                            // one, or the arc would double back over the points.
                            if (eps <= epsilon)
                            {
                                var tMax = 0.0;
                                var arc = new EllipticalArc(centerArc, line1.StartPoint,
                                    line2.EndPoint, classifyLR == CLASSIFYLR.RIGHT ? DIR.CCW : DIR.CW);
                                foreach (var ptX in pts)
                                {
                                    var pt = arc.NearestPointToPoint(ptX);
                                    var t = arc.PointToT(pt);
                                    if (t >= tMax)
                                    {
                                        tMax = t;
                                    }
                                    else
                                    {
                                        eps = Double.MaxValue;
                                        break;
                                    }
                                }
                            }
                            // Each passing fit replaces the previous one, so the longest
                            // qualifying run wins.
                            if (eps <= epsilon)
                            {
                                foundFit = true;
                                fitLast = line2;
                                centerFinal = centerArc;
                                dir = classifyLR == CLASSIFYLR.RIGHT ? DIR.CCW : DIR.CW;
                            }
                            else if (eps >= 5 * epsilon)
                            {
                                // An error five times the tolerance means adding more lines will
                                // not bring the fit back, so the search stops.
                                break;
                            }
                        }
                    }
                    pts.Add(line2.EndPoint);
                }
                if (foundFit)
                {
                    var arc = new EllipticalArc(centerFinal, line1.StartPoint, fitLast.EndPoint, dir);
                    // Chord height is the arc's bulge; a bulge no more than epsilon replaces the
                    // run by its straight chord instead of an arc.
                    var h = arc.ChordHeight();
                    if (h <= epsilon)
                    {
                        var line = arc.Chord;
                        Replace(line1, fitLast, line);
                        seg1 = line;
                    } 
                    else if(arc.XRadius > epsilon*3)    // since EllipticalArc.PointToT has error
                    { 
                        // Only arcs with a radius above three times epsilon are used, because
                        // EllipticalArc.PointToT is less exact for small radii; smaller fits leave
                        // the lines unchanged.
                        Replace(line1, fitLast, arc);
                        seg1 = arc;
                    }
                }
            }
            // Neighbouring arcs made by this pass are merged with each other and with lines lying
            // on their circle.
            MergeArcs(epsilon);
        }

        /// <summary>
        /// Grows each arc by absorbing neighbours on the same circle: a preceding line, then a
        /// following line (each only when its far end and its MidOrErrPt lie within epsilon of the
        /// radius), then a following arc with the same direction. When the result is the whole of a
        /// closed poly, the poly is rebuilt as one circle. The loop resumes at each merged arc, so
        /// it keeps growing.
        /// </summary>
        public void MergeArcs(double epsilon)
        {
            epsilon = Math.Max(epsilon, 0.001);
            if (HasSubLayer)
            {
                SubLayer.MergeArcs(epsilon);
            }
            for (var seg1 = First; seg1 != null; )
            {
                // One segment left means nothing is left to merge.
                if (Count == 1)
                {
                    break;
                }
                if (!(seg1 is EllipticalArc arc))
                {
                    seg1 = seg1.Next();
                    continue;
                }
                // Only arcs not at the open start of a path have a previous segment to absorb.
                if (!arc.IsFirstOpen())
                {
                    var line = arc.PrevLoop() as Line;
                    if (line != null)   // careful of quadrant and arc0
                    {
                        arc.PrevLoop();
                        var rad = arc.XRadius;
                        // Both the line's far end and its sample point must sit on the circle,
                        // which rules out lines that only touch it at one end.
                        if (Math2.FuzzyEQ(rad, (line.StartPoint - arc.Center).Length, epsilon))
                        {
                            var prev = line;
                            var r1 = MidOrErrPt(prev);
                            // The radius comes from XRadius alone, so this treats the arc as
                            // circular.
                            if (Math2.FuzzyEQ(rad, (r1 - arc.Center).Length, epsilon))
                            {
                                // use center, rad, start an arc2
                                var arc2 = new EllipticalArc(arc.Center, arc.StartPoint, arc.StartPoint,
                                    arc.Direction);
                                // An arc and a line that together make up a whole closed poly
                                // become the single circle-shaped arc2.
                                if (Count == 2 && Closed)
                                {
                                    Clear();
                                    AddLast(arc2);
                                    break;
                                }
                                // The line's far end is projected onto the circle, so the merged
                                // arc begins exactly on it.
                                var pt = arc2.NearestPointToPoint(prev.StartPoint);
                                var arc3 = new EllipticalArc(arc2.Center, pt, arc.EndPoint, arc.Direction);
                                Replace(prev, arc, arc3);
                                seg1 = arc3;
                                // The new arc's neighbours are joined to it, and the loop revisits
                                // it to absorb more.
                                arc3.Connect();
                                continue;
                            }
                        }
                    }
                }
                // Same check on the following side, using the line's end point as the far end.
                if (!arc.IsLastOpen())
                {
                    var line = arc.NextLoop() as Line;
                    if (line != null)
                    {
                        var rad = arc.XRadius;
                        if (Math2.FuzzyEQ(rad, (line.EndPoint - arc.Center).Length, epsilon))
                        {
                            var next = line;
                            var r1 = MidOrErrPt(next);
                            if (Math2.FuzzyEQ(rad, (r1 - arc.Center).Length, epsilon))
                            {
                                // use center, rad, start an arc2
                                var arc2 = new EllipticalArc(arc.Center, arc.StartPoint, arc.StartPoint,
                                    arc.Direction);
                                if (Count == 2 && Closed)
                                {
                                    Clear();
                                    AddLast(arc2);
                                    break;
                                }
                                var pt = arc2.NearestPointToPoint(next.EndPoint);
                                var arc3 = new EllipticalArc(arc2.Center, arc.StartPoint, pt, arc.Direction);
                                if (arc3.Length + arc.Length < arc.Length)
                                {
                                    seg1 = seg1.Next();
                                    continue;
                                }
                                Replace(arc, next, arc3);
                                seg1 = arc3;
                                arc3.Connect();
                                continue;
                            }
                        }
                    }
                }
                // Two consecutive arcs with the same direction may share a circle; this looks for
                // one circle that fits both.
                if (!arc.IsLastOpen())
                {
                    if (arc.NextLoop() is EllipticalArc arc2)
                    {
                        if (arc.Direction == arc2.Direction)
                        {
                            // find center and rad of existing circle
                            var cir = new EllipticalArc(arc.Center, arc.XRadius, arc.StartAngle, arc.StartAngle, DIR.CW);
                            // First try arc's own circle: it must pass within epsilon of arc2's
                            // midpoint and end.
                            if (!new[] { arc2.TtoPoint(.5), arc2.EndPoint }.All(p => cir.Center.DistanceTo(p)
                            .FuzzyEQ(cir.XRadius, epsilon)))
                            {
                                cir = new EllipticalArc(arc2.Center, arc2.XRadius, arc2.StartAngle, arc2.StartAngle, DIR.CW);
                                if (!new[] { arc.StartPoint, arc.TtoPoint(.5) }.All(p => cir.Center.DistanceTo(p)
                                .FuzzyEQ(cir.XRadius, epsilon)))
                                {
                                    // If neither arc's circle fits the other, a circle with
                                    // averaged centre and radius must fit five sample points of
                                    // both arcs.
                                    cir = new EllipticalArc((arc.Center + arc2.Center) / 2, (arc.XRadius + arc2.XRadius) / 2,
                                        arc.StartAngle, arc.StartAngle, DIR.CW);
                                    if (!new[] { arc.StartPoint, arc.TtoPoint(.5), arc.EndPoint, arc2.TtoPoint(.5), arc2.EndPoint }.
                                        All(p => cir.Center.DistanceTo(p).FuzzyEQ(cir.XRadius, epsilon)))
                                    {
                                        cir = null;
                                    }
                                }
                            }
                            // A fitting circle is found; a closed two-arc poly becomes that circle
                            // outright.
                            if (cir != null)
                            {
                                if (Count == 2 && Closed)
                                {
                                    Clear();
                                    AddLast(cir);
                                    break;
                                }
                                var pt1 = cir.NearestPointToPoint(arc.StartPoint);
                                var pt2 = cir.NearestPointToPoint(arc2.EndPoint);
                                var arc3 = new EllipticalArc(cir.Center, pt1, pt2, arc.Direction);
                                // A merged arc shorter than the original means it went the short
                                // way round; only when every vertex lies within epsilon of the
                                // circle is the whole poly replaced by the circle, otherwise the
                                // pair is left as it is.
                                if (arc3.Length < arc.Length)   // likely smaller by many segs
                                {
                                    if(Vertices().All(v=>cir.DistanceToPoint(v.Point)<epsilon))
                                    {
                                        Clear();
                                        AddLast(cir);
                                        break;
                                    }
                                    seg1 = seg1.Next();
                                    continue;
                                }
                                Replace(arc, arc2, arc3);
                                seg1 = arc3;
                                arc3.Connect();
                                continue;
                            }
                        }
                    }
                }
                seg1 = seg1.Next();
            }
        }

        /// <summary>
        /// Replaces runs of short segments (see IsShortSegment) with curves fitted within epsilon
        /// by CurveFitting.FitCurve. A fit is used only when it has no more pieces than the run it
        /// replaces. At least 3 segments (closed) or 2 (open) always remain.
        /// </summary>
        public void SmoothCurves(double epsilon)
        {
            if (HasSubLayer)
            {
                SubLayer.SmoothCurves(epsilon);
            }
            // With fewer segments than this floor there is nothing that may be merged.
            var req = Closed ? 3 : 2;
            if (Count < req)
            {
                return;
            }
            Segment seg0 = null;
            var seg1 = First;
            Segment segEnd = null;
            var wrap = false;
            // In a closed poly the scan starts right after a long segment and ends when it returns
            // to it, so a run of short segments that crosses First is not cut in two. If all
            // segments are short, wrap makes the walk use Next and stop at the list's end.
            if (Closed)
            {
                var segLong = Segments.FirstOrDefault(s => !IsShortSegment(s));
                if (segLong == null)
                {
                    wrap = true;    // all segs are short
                }
                else
                {
                    seg1 = segLong.NextLoop();    // start here, same start point
                    segEnd = segLong;
                }
            }

            // seg0 holds where the next run search starts, set inside the body.
            for (Segment seg = seg1; seg != segEnd && Count > req; seg = seg0)
            {
                var points = new List<Vector2> { seg.StartPoint };
                Segment segx = seg, segLast = seg;
                int countSegs = 0;
                // Each short segment adds its end point, and a curve also adds its deviation
                // sample points, so the fit follows the real shape and not only the joints.
                for (; IsShortSegment(segx) && Count - countSegs > req; segx = wrap ? segx.Next() : segx.NextLoop())
                {
                    ++countSegs;
                    segLast = segx;
                    if (segx is Curve crv)
                    {
                        points.AddRange(crv.DeviationPointsT().Select(t => crv.TtoPoint(t)));
                    }
                    points.Add(segx.EndPoint);
                }
                // After a run, the search continues at the first segment that ended it.
                if (countSegs > 0)
                {
                    seg0 = segx;
                }
                else
                {
                    // No run here, so the search moves on one segment.
                    seg0 = wrap ? segx?.Next() : segx?.NextLoop();
                }
                // A single segment is never refitted; at least two segments and three points are
                // needed.
                if (countSegs >= 2 && points.Count >= 3)
                {
                    var crvs = CurveFitting.FitCurve(points.ToArray(), epsilon);
                    // A fit with more pieces than the original run would make the path more
                    // complex, so it is rejected; fitted pieces under 0.001 long are dropped and
                    // linear ones become lines.
                    if (crvs.Count() <= countSegs)
                    {
                        Replace(seg, segLast, crvs
                            .Where(b => b.Length > 0.001)
                            .Select(b => { return b.Linear ? new Line(b.StartPoint, b.EndPoint) : (Segment)b; })
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Short means not an arc, at most 0.3 long, and for curves a maximum deviation of at most
        /// 0.002.
        /// </summary>
        internal static bool IsShortSegment(Segment seg)
        {
            if (seg == null || seg is EllipticalArc || seg.Length > 0.3)
            {
                return false;
            }
            if (seg is Curve curve && curve.MaxDeviation() > 0.002)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes every segment no longer than epsilon and reconnects the neighbours, the sub
        /// layer first; the next segment is read before each removal so the walk continues, and one
        /// segment always remains.
        /// </summary>
        public void Condense(double epsilon = 0.001)
        {
            if (HasSubLayer)
            {
                SubLayer.Condense(epsilon);
            }
            // if closed poly, first is not null (sanity check by if Count < 2)
            for (var seg = First; seg != null && Count > 1;)
            {
                var seg2 = seg.Next();
                Condense(seg, epsilon);
                seg = seg2;
            }
        }

        /// <summary>
        /// Removes seg and joins the neighbours it was connected to at its chord midpoint.
        /// </summary>
        public static void Elide(Segment seg)
        {
            var midpt = seg.Chord.MidPoint;
            if (seg.ConnectedEnd())
            {
                seg.NextLoop().StartPoint = midpt;
            }
            if (seg.ConnectedStart())
            {
                seg.PrevLoop().EndPoint = midpt;
            }
            seg.Detach();
        }
        /// <summary>
        /// Removes a segment no longer than epsilon (at least 0.001) and returns true. At an open
        /// start or end, the neighbour is stretched to the removed segment's outer point, so the
        /// path's ends stay where they were. Between two neighbours both meet at the chord
        /// midpoint: a 0.0005 piece from (1,1) to (1,1.0005) leaves them meeting at (1,1.00025).
        /// </summary>
        public static bool Condense(Segment seg, double epsilon)
        {
            epsilon = Math.Max(epsilon, 0.001);
            if (seg.Length <= epsilon)
            {
                if (seg.IsFirstOpen())
                {
                    seg.NextLoop().StartPoint = seg.StartPoint;
                }
                else if (seg.IsLastOpen())
                {
                    seg.PrevLoop().EndPoint = seg.EndPoint;
                }
                else
                {
                    var midpt = seg.Chord.MidPoint;
                    seg.NextLoop().StartPoint = midpt;
                    seg.PrevLoop().EndPoint = midpt;
                }
                seg.Detach();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns every curve whose cubic shape is a line into its straight chord; the sub layer is
        /// processed first.
        /// </summary>
        public void ClearLinearCurves()
        {
            if (HasSubLayer)
            {
                SubLayer.ClearLinearCurves();
            }
            // if closed poly, first is not null (sanity check by if Count < 2)
            for (var seg = First; seg != null && Count > 1;)
            {
                var tmpSeg = seg.Next();
                if (seg is Curve curve)
                {
                    if (curve.CubicShape == CubicShapes.Line)
                    {
                        seg.Poly().Replace(seg, new Segment[] { curve.Chord });
                    }
                }
                seg = tmpSeg;
            }
        }

        #region Trim
        /// <summary>
        /// Cleans small artifacts. Curves are dehooked, cusp curves unlooped and line-shaped curves
        /// made straight. Then each segment is checked for a line that doubles back on the previous
        /// line, a Z fold (CheckFold), and a line nearly tangent to a J-shaped curve that lies on
        /// the curve's circle of curvature and can be absorbed into it.
        /// </summary>
        public void Trim()  // try to remove bumps
        {
            if (HasSubLayer)
            {
                SubLayer.Trim();
            }
            // Minimum segments to keep: 2 for closed polys, 1 for open ones.
            var req = Closed ? 2 : 1;
            // Snapshot, since Replace changes the segment list being read.
            foreach (var curve in Segments.OfType<Curve>().ToList())
            {
                if (curve.Dehook() is Curve cX)
                {
                    Replace(curve, new Segment[] { cX });
                }
            }

            foreach (var curve in Segments.OfType<Curve>().Where(b=>b.CubicShape==CubicShapes.Cusp).ToList())
            {
                var lx = curve.Deloop().ToList();
                if (lx.Count > 0)
                {
                    Replace(curve, lx);
                }
            }

            foreach (var curve in Segments.OfType<Curve>().Where(b => b.CubicShape == CubicShapes.Line).ToList())
            {
                Replace(curve, new Segment[] { curve.Chord });
            }
            // if closed poly, first is not null (sanity check by if Count < 2)
            for (var segx = First; segx != null && Count > req;)
            {
                var segNext = segx.Next();
                var delay = false;
                // A line whose end point classifies as BEGIN or END of the previous line retraces
                // it, so the previous line is stretched to this end and this line removed.
                if (segx is Line line1) // always changes polygon area
                {
                    var prev = line1.PrevLoop() as Line;
                    if (prev != null)
                    {
                        var classify = line1.EndPoint.Classify(prev, 0.00025);
                        switch (classify)
                        {
                            case CLASSIFY.BEGIN:
                            case CLASSIFY.END:
                                prev.EndPoint = line1.EndPoint;
                                prev.PointToT(line1.StartPoint);
                                Remove(line1);
                                delay = true;
                                break;
                        }
                    }
                }
                // A removed line cannot be folded or merged, so the other checks are skipped for
                // it.
                if (!delay)
                {
                    var tmpSeg = CheckFold(segx);
                    if (tmpSeg != segx)
                    {
                        segx = tmpSeg;
                        continue;
                    }
                }

                // A J curve preceded by a line meeting it at under 5 degrees may be the curve's
                // own continuation that was cut off.
                if (!delay && segx is Curve curve1 && segx.PrevLoop() is Line line)
                {
                    if (curve1.CubicShape == CubicShapes.J && Math.Abs(curve1.PointVertex(0).Angle) < 5)
                    {
                        var err = double.MaxValue;
                        // The circle of curvature at the curve's start; the line is absorbed only
                        // if its start lies within 0.03 of that circle, so it continues the bend.
                        var radius1 = curve1.GetCurvatureRadius(0.0);
                        if (!double.IsInfinity(radius1) && !double.IsNaN(radius1))
                        {
                            var ctr1 = curve1.StartPoint + curve1.NormalAtT(0).Normalize * radius1;
                            var arc1 = new EllipticalArc(ctr1, radius1, DIR.CW);
                            err = arc1.DistanceToPoint(line.StartPoint);
                        }
                        // The stretched curve is kept only if its shape class is still J.
                        if (err < 0.03)
                        {
                            // combine the line before with the curve to make a curve continuation
                            var curveN = curve1.Clone() as Curve;
                            curveN.StartPoint = line.StartPoint;
                            if (curveN.CubicShape == curve1.CubicShape)
                            {
                                Replace(line, curve1, curveN);  // also trims hooks
                                segx = curveN;
                                continue;
                            }
                        }
                    }
                }
                // Mirror case: a line leaving a J curve, tested with the circle of curvature at T
                // = 1.
                if (!delay && segx is Line line2)
                {
                    if (segx.PrevLoop() is Curve curve)
                    {
                        if (curve.CubicShape == CubicShapes.J && Math.Abs(segx.PointVertex(0).Angle) < 5)
                        {
                            var err = double.MaxValue;
                            var radius1 = curve.GetCurvatureRadius(1.0);
                            if (!double.IsInfinity(radius1) && !double.IsNaN(radius1))
                            {
                                var ctr1 = curve.EndPoint + curve.NormalAtT(1).Normalize * radius1;
                                var arc1 = new EllipticalArc(ctr1, radius1, DIR.CW);
                                err = arc1.DistanceToPoint(line2.EndPoint);
                            }
                            if (err < 0.03)
                            {
                                // combine the curve with the following line to make a curve continuation
                                var newseg = curve.Clone() as Curve;
                                newseg.EndPoint = line2.EndPoint;
                                if (newseg.CubicShape == curve.CubicShape)
                                {
                                    Replace(curve, line2, newseg);  // also trims hooks
                                    segx = newseg;
                                    continue;
                                }
                            }
                        }
                    }
                }

                segx = segNext;
            }
        }

        /// <summary>
        /// Cuts out a Z fold: a line that turns back sharply at both ends (both vertex angles
        /// within 16 degrees of 180) and lies within 0.05 of its neighbours. The neighbours are
        /// trimmed at a common point and the fold removed. It returns the new first piece so the
        /// caller resumes there, or seg unchanged when nothing was done.
        /// </summary>
        protected Segment CheckFold(Segment seg)
        {
            // do Z test for duplicated line segments: seg that goes out and comes directly back
            if (seg is Line line2 && seg.PrevLoop() != null && seg.NextLoop() != null)
            {
                var seg0 = line2.PrevLoop();
                var seg2 = line2.NextLoop();
                // if lines is <0.3, likely a hook
                if (line2.Length < 0.3 || (seg0 is Line && seg2 is Line))
                {
                    // The angle at each end of the line; an absolute value near 180 means the path
                    // reverses there.
                    var v1 = line2.PointVertex(0).Angle;
                    var v2 = line2.PointVertex(1).Angle;
                    if (Math2.FuzzyEQ(Math.Abs(v1), 180.0, 16) && Math2.FuzzyEQ(Math.Abs(v2), 180.0, 16))
                    {
                        var distFromPrev = seg2.DistanceToPoint(line2.StartPoint);
                        var distFromNext = seg0.DistanceToPoint(line2.EndPoint);
                        // Both ends must be close to the opposite neighbour, so the three segments
                        // really lie on top of each other.
                        if (distFromPrev <= 0.05 && distFromNext <= 0.05)
                        {
                            // The cut point is the projection onto whichever neighbour is closer.
                            var crossPt = distFromPrev <= distFromNext ? seg2.NearestPointToPoint(line2.StartPoint)
                                : seg0.NearestPointToPoint(line2.EndPoint);
                            // The neighbours are cut down to the cut point, and the fold line is
                            // dropped by Replace.
                            var newseg1 = seg0.SubSegment(seg0.StartPoint, crossPt);
                            var newseg2 = seg2.SubSegment(crossPt, seg2.EndPoint);
                            Replace(seg0, seg2, new[] { newseg1, newseg2 });
                            return newseg1;
                        }
                    }
                }
            }
            return seg;
        }

        #endregion Trim
        #region Test
        /// <summary>
        /// Hit testing: the sub layer is searched first, then this poly's nearest segment. Inside a
        /// closed poly and farther than maxDistance from every edge, the distance is made negative,
        /// which selects the poly itself instead of a segment. The starting value 1e300 means no
        /// hit.
        /// </summary>
        public override double NearestHit(Vector2 point, out Object element,
            double maxDistance, bool ignoreVisibility = true)
        {
            element = null;
            var nearestHit = 1e300;
            if (!Visible && !ignoreVisibility)
            {
                return nearestHit;
            }
            if (HasSubLayer)
            {
                nearestHit = SubLayer.NearestHit(point, out element, maxDistance, ignoreVisibility);
            }

            var dist = NearestSegment(point, out Segment seg);
            // A negative distance marks a hit on the poly's interior, not near any edge.
            if (Closed && dist > maxDistance
                && Contains(point, false) == CONTAIN.Inside)
            {
                // point is inside the poly, so switch to negative
                dist = -dist;
            }
            if (HitDistLT(dist, nearestHit, maxDistance))
            {
                // The element is the poly for interior hits and the nearest segment for edge hits.
                element = dist < 0 ? (object)this : (object)seg;
                nearestHit = dist;
            }
            return nearestHit;
        }

        /// <summary>
        /// Linear scan for the closest segment; an empty poly returns double.MaxValue and a null
        /// segment.
        /// </summary>
        public double NearestSegment(Vector2 point, out Segment segment)
        {
            var dist = double.MaxValue;
            segment = null;
            foreach (var seg in Segments)
            {
                var distS = seg.DistanceToPoint(point);
                if (distS < dist)
                {
                    dist = distS;
                    segment = seg;
                }
            }
            return dist;
        }

        /// <summary>
        /// Sub layer selections come first, then each segment whose whole bounding box lies inside
        /// the marquee.
        /// </summary>
        public override IEnumerable<Object> MarqueeSelect(Rect2 marquee)
        {
            if (HasSubLayer)
            {
                foreach (var obj in SubLayer.MarqueeSelect(marquee))
                {
                    yield return obj;
                }
            }
            foreach (var segment in Segments)
            {
                if (marquee.Contains(segment.Bounds))
                {
                    yield return segment;
                }
            }
        }

        #endregion Test
        #region Convert
        /// <summary>
        /// Replaces every segment with its line approximation at the current curve segment length,
        /// sub layer first, then closes the ends if they meet.
        /// </summary>
        public void CurvesToLines()
        {
            if (HasSubLayer)
            {
                SubLayer.CurvesToLines();
            }
            var curveLength = GetCurveSegmentLength();
            for (var seg = First; seg != null;)
            {
                // The next segment is read before Replace removes seg.
                var seg2 = seg.Next();
                Replace(seg, seg.CurvesToLines(curveLength));
                seg = seg2;
            }
            CheckSetEndClosed();
        }

        /// <summary>
        /// The curve list is copied first because Replace changes the collection being read.
        /// </summary>
        public void Atomize()
        {
            foreach (var crv in Segments.OfType<Curve>().ToList())
            {
                Replace(crv, crv.Atomize());
            }
            if (HasSubLayer)
            {
                SubLayer.Atomize();
            }
        }

        public void CurvesToCircArcs(double epsilon)
        {
            foreach (var crv in Segments.OfType<Curve>().ToList())
            {
                Replace(crv, crv.ArcApproximation(epsilon));
            }
            if (HasSubLayer)
            {
                SubLayer.CurvesToCircArcs(epsilon);
            }
        }

        public void ArcsToCurves()
        {
            foreach (var crv in Segments.OfType<EllipticalArc>().ToList())
            {
                Replace(crv, Curve.FromEllipticalArc(crv));
            }
            if (HasSubLayer)
            {
                SubLayer.ArcsToCurves();
            }
        }

        /// <summary>
        /// Rounds the corner between two different lines with a tangent arc. The tangent length is
        /// radius / tan(angle/2): at a 90-degree corner with radius 1 it is 1, so each line is cut
        /// back 1 unit from the corner. Nothing happens for radii up to 0.001, non-line edges, a
        /// straight corner, or lines too short for the cut.
        /// </summary>
        public void RoundCorner(SegVertex vertex, double radius)
        {
            if (radius <= 0.001)
            {
                return;
            }
            if (!(vertex.EdgeIn is Line l1) || !(vertex.EdgeOut is Line l2) || l1 == l2)
            {
                return;
            }
            // l2l is the incoming line reversed so both chords point away from the corner; AngleTo
            // with true gives the angle between them on a 0-360 scale.
            var l2l = l1.Chord;
            l2l.Reverse();
            var l2n = l2.Chord;
            var angle = l2n.AngleTo(l2l, true);  // flow of line1 to line2
            if (Math2.FuzzyEQ(angle, 180.0, 0.5))
            {
                return;
            }
            // An angle over 180 turns the other way; it is mirrored so the tangent length formula
            // always sees the inner angle.
            var dir = angle > 180 ? DIR.CW : DIR.CCW;   // flow of line out direction
            if (dir == DIR.CW)
            {
                angle = 360 - angle;
            }
            var fillet = radius / Math2.TanD(angle / 2);
            if (fillet > l2l.Length || fillet > l2n.Length)
            {
                return;
            }
            // The tangent points lie the tangent length along each line, measured from the corner.
            var pt1 = l2l.StartPoint + l2l.Direction.Normalize * fillet;
            var pt2 = l2n.StartPoint + l2n.Direction.Normalize * fillet;
            // The centre sits one radius from the outgoing tangent point along that line's normal,
            // on the side the direction picks.
            var arc = new EllipticalArc((pt2 + l2n.Normal.Normalize * (dir == DIR.CCW ? -radius : radius)),
                pt1, pt2, dir);
            l1.EndPoint = pt1;
            l2.StartPoint = pt2;
            AddAfter(l1, arc);
        }

        /// <summary>
        /// Sets every line-to-line corner to one radius: arcs under 180 degrees that are tangent to
        /// a line on each side are first removed and the sharp corner restored, then each vertex is
        /// rounded. A radius of 0 only restores sharp corners; radii in (0, 0.001] do nothing.
        /// </summary>
        public void RoundCorners(double radius)
        {
            if (radius <= 0.001 && radius != 0)
            {
                return;
            }
            // Copied to a list because arcs are removed while looping.
            foreach (var arc in Segments.OfType<EllipticalArc>().ToList())
            {
                if (Math2.FuzzyGE(arc.SweepAngle, 180, 0.5))
                {
                    continue;
                }
                if (!(arc.PrevLoop() is Line l1) || !(arc.NextLoop() is Line l2))
                {
                    continue;
                }
                var t = arc.TangentAtT(0);
                if (!t.Normalize.FuzzyClose(l1.Direction.Normalize, 0.001))
                {
                    continue;
                }
                t = arc.TangentAtT(1);
                if (!t.Normalize.FuzzyClose(l2.Direction.Normalize, 0.001))
                {
                    continue;
                }
                // An arc that already has this radius is kept as it is.
                if (arc.IsCircular && Math2.FuzzyEQ(arc.XRadius, radius, 1e-10))
                {
                    continue;
                }
                // The two lines are extended as rays and meet at the original corner point, where
                // both are then cut.
                var l1l = l1.MakeRay();
                var l2l = l2.MakeRay();
                l2l.Reverse();
                var ix = l1l.Intersect(l2l).First();
                arc.Detach();
                l2.StartPoint = ix.Point; // flatten corner
                l1.EndPoint = ix.Point;
            }
            // Radius 0 stops here, leaving the corners sharp.
            if (radius <= 0.001)
            {
                return;
            }
            // Vertices are copied first because rounding inserts arcs.
            foreach (var v in Vertices().ToList())
            {
                RoundCorner(v, radius);
            }
        }

        /// <summary>
        /// Fillets one LEFT or RIGHT corner by using the offset path as a guide. The poly is offset
        /// by the radius toward the corner's inside with round joins, and the offset vertex paired
        /// with the corner becomes the arc centre. Both edges must lie exactly one radius (within
        /// 0.001) from that centre, or it returns false. Offset also condenses and trims the poly
        /// itself.
        /// </summary>
        public static bool FilletCorner(SegVertex vertexCorner, double radius)
        {
            switch (vertexCorner.VertexType)
            {
                case CLASSIFYLR.LEFT:
                case CLASSIFYLR.RIGHT:
                    // The offset sign follows the corner side, so the offset always moves toward
                    // the corner's inside.
                    var rad = vertexCorner.VertexType == CLASSIFYLR.LEFT ? -radius : radius;
                    var poly = vertexCorner.Seg.Poly();
                    var vCorner = vertexCorner.Point;
                    // More than one offset piece means the corner's region split, so the centre
                    // would be ambiguous.
                    var offsets = poly.Offset(rad, LineJoin.Round, 10);
                    if (offsets.Count != 1)
                    {
                        return false;
                    }
                    var offsetPoly = offsets.PolyUnits().First();
                    // Join.FromPolys pairs original vertices with offset vertices; the pair whose
                    // original lies within 0.001 of the corner gives the centre.
                    var pair = Join.FromPolys(poly, offsets).SelectMany(j => j.JoinPairs)
                        .FirstOrDefault(p => p.vtOrigin.Point.FuzzyClose(vCorner, 0.001));
                    var vCornerO = pair.vtOrigin;
                    var vMid = pair.vtPair;
                    if (vCornerO == null || vMid == null)
                    {
                        return false;
                    }
                    var ptMid = vMid.Point;
                    var edgeInO = vCornerO.EdgeIn;
                    var edgeOutO = vCornerO.EdgeOut;
                    var ptNearIn = edgeInO.NearestPointToPoint(ptMid);
                    // The centre is only valid when the incoming edge passes exactly one radius
                    // from it.
                    if (!Math2.FuzzyEQ(ptNearIn.DistanceTo(ptMid), radius, 0.001))
                    {
                        return false;
                    }
                    edgeInO.PointToT(ptNearIn);
                    var ptNearOut = edgeOutO.NearestPointToPoint(ptMid);
                    if (!Math2.FuzzyEQ(ptNearOut.DistanceTo(ptMid), radius, 0.001))
                    {
                        return false;
                    }
                    edgeOutO.PointToT(ptNearOut);

                    // The fillet arc turns the same way as the corner.
                    var direction = vCornerO.VertexType == CLASSIFYLR.LEFT ? DIR.CCW : DIR.CW;
                    var arc = new EllipticalArc(ptMid, ptNearIn, ptNearOut, direction);
                    var seg1 = edgeInO.SubSegment(edgeInO.StartPoint, ptNearIn);
                    var seg2 = edgeOutO.SubSegment(ptNearOut, edgeOutO.EndPoint);
                    // The two edges and the corner between them are replaced by the shortened
                    // edges with the arc in between.
                    poly.Replace(edgeInO, edgeOutO, new Segment[] { seg1, arc, seg2 });

                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces a single segment with the given segments.
        /// </summary>
        public Segment Replace(Segment seg, IEnumerable<Segment> segs, bool connect = true)
        {
            return Replace(seg, seg, segs, connect);
        }

        /// <summary>
        /// Removes seg1 through seg2 (following NextLoop, inclusive) and inserts segs in their
        /// place, skipping nulls. With connect, each inserted segment's start is joined to its
        /// predecessor and the following segment is joined to the last one. It returns the first
        /// inserted segment, or the following one when nothing was inserted.
        /// </summary>
        public Segment Replace(Segment seg1, Segment seg2, IEnumerable<Segment> segs, bool connect = true)
        {
            // Both successors are read before removal: seg from the plain order as the insert
            // position, next along the loop as the segment to reconnect.
            var seg = seg2.Next();
            var next = seg2.NextLoop();
            // seg2 must be reachable from seg1, or the walk does not stop at it.
            for (var seg0 = seg1; seg0 != seg2;)
            {
                var seg3 = seg0.NextLoop();
                Remove(seg0);
                seg0 = seg3;
            }
            Remove(seg2);
            Segment first = null;
            // Each new segment goes before seg, so inserting before the same anchor keeps segs in
            // their given order.
            foreach (var seg0 in segs)
            {
                if (seg0 != null)
                {
                    if (first == null)
                    {
                        first = seg0;
                    }
                    AddBefore(seg, seg0);
                    // The poly's first segment has no predecessor to connect to.
                    if (connect && seg0 != this.First)
                    {
                        seg0.ConnectStart();
                    }
                }
            }
            if (connect && next != null)
            {
                next.ConnectStart();
            }
            // Callers resume their loops from this segment.
            return first ?? next;
        }

        public Segment Replace(Segment seg1, Segment seg2, Segment seg, bool connect = true)
        {
            return Replace(seg1, seg2, new[] { seg }, connect);
        }

        #endregion Convert
        #region Draw

        /// <summary>
        /// Draws fill, then outline, then children, then cloud. The fill uses the nested path, so
        /// child outlines share one GraphicsPath with the outer one and the path's fill mode
        /// decides their interiors. A closed outline is stroked from the cached path unless
        /// RenderSegs is set; open polys draw segment by segment.
        /// </summary>
        public override void OnDraw(RenderContext rc)
        {
            var dc = RenderDC(rc);
            if (dc.Style.FillStyleEnabled)
            {
                // Built in model coordinates, so the graphics transform is changed for the fill
                // and restored afterwards.
                var gpn = GetPathNested();
                var stateFill = dc.Graphics.Save();
                dc.Graphics.MultiplyTransform(DrawContext.Matrix(dc.Transform));
                dc.Graphics.FillPath(dc.Style.GetBrush(), gpn);
                dc.Graphics.Restore(stateFill);
            }
            if (dc.Style.LineStyleEnabled)
            {
                if (Closed && dc.Style.RenderSegs != true)
                {
                    var gp = GetPath();
                    if (gp != null)
                    {
                        // The cached path is cloned before being transformed, so the cache stays
                        // in model coordinates.
                        gp = (GraphicsPath)gp.Clone();
                        gp.Transform(DrawContext.Matrix(dc.Transform));
                        dc.Graphics.DrawPath(dc.GetPen(), gp);
                        gp.Dispose();
                    }
                }
                else
                {
                    foreach (var seg in Segments)
                    {
                        seg.Draw(dc);
                    }
                }
            }
            if (HasSubLayer)
            {
                SubLayer.Draw(rc);
            }
            DrawCloud(rc.DrawContext);
        }

        /// <summary>
        /// Highlight draws every segment and the cloud; children are drawn one level deeper with
        /// LineWidth -2 and half-brightness colour.
        /// </summary>
        public override void DrawHighlight(DrawContext dc, int level)
        {
            foreach (var seg in Segments)
            {
                seg.Draw(dc);
            }
            DrawCloud(dc);
            if (HasSubLayer)
            {
                // These writes go to dc.Style, so they also apply to anything drawn with this
                // context afterwards.
                dc.Style.LineWidth = -2;
                Vector3 vDkcolor = dc.Style.LineColor;
                vDkcolor *= 0.5;
                dc.Style.LineColor = (Color)vDkcolor;
                SubLayer.DrawHighlight(dc, level + 1);
            }
        }

        /// <summary>
        /// One style object for all polys' cloud markers, created on first use.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static Style CloudStyle;
        /// <summary>
        /// Draws each cloud point as a circle inflated by 12 around the point after the transform,
        /// in MediumBlue; it stops once the pushed style has no line style.
        /// </summary>
        public void DrawCloud(DrawContext dc)
        {
            if (_Cloud == null)
            {
                return;
            }
            if (CloudStyle == null)
            {
                CloudStyle = new Style
                {
                    LineWidth = -4,
                    LineColor = Color.MediumBlue
                };
            }
            dc = dc.Push(CloudStyle);
            foreach (var pt in _Cloud)
            {
                if (!dc.Style.LineStyleEnabled)
                {
                    return;
                }
                var rect = new Rect2(pt.TransformPoint(dc.Transform)).Inflated(12);
                dc.Graphics.DrawEllipse(dc.GetPen(), rect.Rectangle());
            }
        }
        /// <summary>
        /// Plotter output: a move to the start with z 0, every segment's cursors, a move to the end
        /// with z 1, then the sub layer. Hidden polys yield nothing.
        /// </summary>
        public IEnumerable<PlotCursor> Plot(PlotDevice plotDev)
        {
            if (!Visible)
            {
                yield break;
            }
            var pt = plotDev.TransformPoint(StartPoint);
            // z 0 on the first move; Rasterize treats steps between two z 0 cursors as drawn.
            yield return plotDev.MoveTo(new Vector3l(pt.x, pt.y, 0));
            foreach (var seg in Segments)
            {
                foreach (var cursor in seg.Plot(plotDev))
                {
                    yield return cursor;
                }
            }
            pt = plotDev.TransformPoint(EndPoint);
            yield return plotDev.MoveTo(new Vector3l(pt.x, pt.y, 1));   // pen up, pen not moving
            if (HasSubLayer)
            {
                foreach (var cursor in SubLayer.Plot(plotDev))
                {
                    yield return cursor;
                }
            }
        }

        /// <summary>
        /// Rebuilds the path from plotter steps: each move between two z 0 cursors with a non-zero
        /// step becomes a line in a poly with the same settings.
        /// </summary>
        public Poly Rasterize(PlotDevice plotDev)
        {
            Poly poly = CloneSettings();
            foreach (var cursor in Plot(plotDev))
            {
                if (cursor.Cursor.z == 0 && cursor.LastCursor.z == 0)
                {
                    if (!(cursor.StepDir.IsZero ))
                    {
                        var line = new Line(cursor.LastCursor, cursor.Cursor);
                        poly.AddLast(line);
                    }
                }
            }
            return poly;
        }

        /// <summary>
        /// Adds this outline to a shared path and closes the figure for closed polys; children
        /// follow in the same path. Hidden polys add nothing.
        /// </summary>
        public override void BuildPath(GraphicsPath path)
        {
            if (!Visible)
            {
                return;
            }
            foreach (var seg in Segments)
            {
                seg.BuildPath(path);
            }
            if (Closed)
            {
                path.CloseFigure();
            }
            if (HasSubLayer)
            {
                SubLayer.BuildPath(path);
            }
        }

        /// <summary>
        /// Outline path for this poly alone, cached until a physical change. It is null for hidden
        /// or empty polys.
        /// </summary>
        private GraphicsPath GetPath()
        {
            if (_Path == null && Visible && Count > 0)
            {
                _Path = new GraphicsPath();
                foreach (var seg in Segments)
                {
                    seg.BuildPath(_Path);
                }
                if (Closed)
                {
                    _Path.CloseFigure();
                }
            }
            return _Path;
        }

        GraphicsPath _Path;
        GraphicsPath _PathNested;

        /// <summary>
        /// Clone of this poly's path with each direct child poly's outline added as separate
        /// figures; children of children are not included.
        /// </summary>
        private GraphicsPath GetPathNested()
        {
            if (_PathNested == null)
            {
                 _PathNested = (GraphicsPath)GetPath()?.Clone();
                if (_PathNested != null)
                {
                    if (HasSubLayer)
                    {
                        foreach (var poly in SubLayer.FirstPolys())
                        {
                            var gp = poly.GetPath();
                            if (gp != null)
                            {
                                // false keeps each child outline as its own figure instead of
                                // joining it to the last one.
                                _PathNested.AddPath(gp, false);
                            }
                        }
                    }
                }
            }
            return _PathNested;
        }
        #endregion Draw
        #region Save / Load
        /// <summary>
        /// Writes a "segments" element only when there are segments, then the sub layer as a child
        /// element.
        /// </summary>
        protected override void OnSaveXml(XElement unitElem) // derived classes may extend
        {
            if (Count > 0)
            {
                var segmentsElem = Xml3.AddElement(unitElem, "segments");
                foreach (var seg in Segments)
                {
                    seg.SaveXml(segmentsElem);
                }
            }
            if (HasSubLayer)
            {
                SubLayer.SaveXml(unitElem);
            }
        }

        /// <summary>
        /// Reads segments in order and appends each, so the saved order is kept, then loads the sub
        /// layer from a "layer" or "Unit" element.
        /// </summary>
        protected override void OnLoadXml(XElement polyElem)
        {
            var segmentsElem = polyElem.Element("segments");
            if(segmentsElem !=null)
            {
                foreach (var segElem in segmentsElem.Elements())
                {
                    AddLast(SegExtension.LoadXml(segElem));
                }
            }

            var unitElem = polyElem.Element("layer") ?? polyElem.Element("Unit");	// SubLayer
            if (unitElem != null)
            {
                SubLayer = (Layer)LoadXml(unitElem);
            }
        }
        #endregion

        #region Area

        /// <summary>
        /// Computed from the sampled outline, so arcs and curves give the area of their sampled
        /// polygon; cached until the next physical change.
        /// </summary>
        public double Area()
        {
            if (_Area == null)
            {
                _Area = Area(CurvePoints());
            }
            return _Area.Value;
        }

        // Gauss' Area formula:
        //
        //     2A = (x1*y2 - x2*y1) + (x2*y3 - x3*y2) + ... + (xn*y1 - x1*yn)
        //
        public static double Area(IEnumerable<Vector2> points)
        {
            // Uses the equivalent form (x_i + x_{i+1})(y_i - y_{i+1}) per edge plus a closing edge
            // back to the first point, then halves the magnitude. For the square
            // (0,0),(1,0),(1,1),(0,1) the terms are 0, -2, 0 and 0 for the closing edge, giving
            // |-2|/2 = 1. The sign, which depends on winding, is discarded.
            var area = 0.0;
            var ptl = Vector2.Zero;
            var first = true;
            foreach (var pt in points)
            {
                if (first)
                {
                    ptl = pt;
                    first = false;
                    continue;
                }
                // One edge term; a closing point that repeats the first point adds zero.
                area += (ptl.x + pt.x) * (ptl.y - pt.y);
                ptl = pt;
            }
            // The closing edge; an empty sequence makes points.First() throw, and the sequence is
            // enumerated again here.
            area += (ptl.x + points.First().x) * (ptl.y - points.First().y);
            return Math.Abs(area / 2);
        }

        #endregion Area

        /// <summary>
        /// Plain average of the vertex points, not the area centroid, so a side with many small
        /// segments pulls it toward that side.
        /// </summary>
        public Vector2 Centroid()
        {
            Vector2 centroid = default;
            foreach (var vert in Vertices().Select(v => v.Point))
            {
                centroid += vert;
            }
            return centroid / Vertices().Count();
        }

        /// <summary>
        /// Finds a point inside a closed poly with a horizontal scanline. It takes the widest gap
        /// between the y values of segment start vertices and the bounds. The line runs across that
        /// gap's middle, and the point is the midpoint of the two leftmost crossings. For a 10 by
        /// 10 square from the origin the y values are 0 and 10, so y = 5 and the crossings at x = 0
        /// and 10 give (5,5). Open or degenerate polys, and scanlines with fewer than two
        /// crossings, fall back to the centroid.
        /// </summary>
        public Vector2 FindPointInside()
        {
            if (!Closed || IsDegenerate())
            {
                return Centroid();
            }
            if (Count == 1)
            {
                if (First is EllipticalArc arc && arc.IsFull)
                {
                    return arc.Center;
                }
            }
            var rect = Bounds;
            // Only the primary vertices (T == 0) are used; distinct sorted y values mark where
            // segments begin.
            var yMatches = Vertices()
                .Where(v => v.T == 0)
                .Select(v => v.Point.y)
                .OrderBy(v => v).Distinct().ToList();
            // The bounds' top and bottom are added, so gaps next to extreme curve bulges are also
            // considered.
            if(!yMatches.Contains(rect.Min.y))
            {
                yMatches.Insert(0, rect.Min.y);
            }
            if(!yMatches.Contains(rect.Max.y))
            {
                yMatches.Add(rect.Max.y);
            }
            var yArr = yMatches.ToArray();
            double? y = null;
            // The widest gap is chosen because its middle lies farthest from any vertex, so the
            // scanline avoids hitting a corner exactly.
            if(yArr.Length>1)
            {
                double maxSpread = 0.0;
                int index = -1;
                for(int i = 0; i < yArr.Length - 1; ++i)
                {
                    var spread = yArr[i + 1] - yArr[i];
                    if(spread > maxSpread)
                    {
                        maxSpread = spread;
                        index = i;
                    }
                }
                // Gaps of 0.003 or less are too thin to trust, so the bounds' middle is used
                // instead.
                if(maxSpread > 0.003) // avoid round-off problems
                {
                    y = (yArr[index] + yArr[index + 1]) / 2;
                }
            }
            if(y == null)
            {
                y = (rect.Top + rect.Bottom) / 2;
                // If the only vertex y is at the middle, the scanline moves to the upper quarter
                // so it does not pass through that vertex.
                if (yArr.Length == 1 && yArr[0].FuzzyEQ(y.Value, 0.002))
                {
                    y = (y + rect.Top) / 2;
                }
            }
            // The scanline reaches 2 units past the bounds on both sides, so it crosses the whole
            // poly.
            var line = new Line(new Vector2(rect.Left - 2, y.Value), new Vector2(rect.Right + 2, y.Value));
            var ixs = Intersect(line).OrderBy(ix => ix.Point.x).Take(2).ToArray();
            if (ixs.Length < 2)
            {
                return Centroid();
            }
            // For an overlap the crossing point is ambiguous, so the end of the overlapping part
            // is used on the left and its start on the right.
            var pt1 = ixs[0].Itype != INTERSECTION.BoundaryOverlap ? ixs[0].Point : ixs[0].RefA.EndPoint;
            var pt2 = ixs[1].Itype != INTERSECTION.BoundaryOverlap ? ixs[1].Point : ixs[1].RefA.StartPoint;
            return (pt1 + pt2) / 2;
        }

        /// <summary>
        /// Writes one binary STL facet: the normal (0,0,1), three vertices as floats taken from
        /// each line's start in reverse segment order, and a zero attribute count. It requires
        /// exactly three lines, closed, with no sub layer. A non-line segment throws only after the
        /// normal has been written.
        /// </summary>
        public void SaveSTL(BinaryWriter bw)
        {
            if (Count != 3)
            {
                throw new InvalidOperationException("Poly for STL does not have three segments");
            }
            if (!Closed)
            {
                throw new InvalidOperationException("Poly for STL is Open");
            }
            if (HasSubLayer)
            {
                throw new InvalidOperationException("Poly for STL has SubLayer");
            }
            // The facet normal points along +Z, since every vertex lies in the drawing plane.
            bw.Write(0.0f);
            bw.Write(0.0f);
            bw.Write(1.0f);
            // Vertices are the line start points in reverse order, so the facet winds the opposite
            // way from the segment list.
            foreach (var seg in Segments.Reverse())
            {
                if (seg is Line line)
                {
                    Vector3 pt = line.StartPoint;
                    for (var j = 0; j <= 2; j++)
                    {
                        bw.Write((float)pt[j]);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Poly for STL contains non-line segment");
                }
            }
            // The 16-bit attribute byte count that ends every binary STL facet.
            bw.Write((ushort)0);
        }
        /// <summary>
        /// ASCII STL form of the same facet: it writes only the facet block, with vertices rounded
        /// to three decimals and z written as 0; the surrounding solid and endsolid lines are not
        /// written here.
        /// </summary>
        public void SaveSTLText(StreamWriter sw)
        {
            if (Count != 3)
            {
                throw new InvalidOperationException("Poly for STL does not have three segments");
            }
            if (!Closed)
            {
                throw new InvalidOperationException("Poly for STL is Open");
            }
            if (HasSubLayer)
            {
                throw new InvalidOperationException("Poly for STL has SubLayer");
            }
            sw.WriteLine("facet normal 0 0 1");
            sw.WriteLine("outer loop");
            foreach (var seg in Segments.Reverse())
            {
                if (seg is Line line)
                {
                    sw.WriteLine("vertex {0:0.###} {1:0.###} 0", line.StartPoint.x, line.StartPoint.y);
                }
                else
                {
                    throw new InvalidOperationException("Poly for STL contains non-line segment");
                }
            }
            sw.WriteLine("endloop");
            sw.WriteLine("endfacet");
        }

        #region Regular Polygon
        /// <summary>
        /// Regular polygon whose edges are tangent to the unit circle; fewer than 3 sides throws
        /// ArgumentException.
        /// </summary>
        public static Poly RegularPolygon(int sides)
        {
            if (sides < 3)
            {
                throw new ArgumentException("Regular Polygon must have 3 or more sides.");
            }
            return new Poly(RegularPolygonVertices(sides), true);
        }

        /// <summary>
        /// Places the vertices at radius 1/cos(step/2) starting half a step round, so every edge
        /// midpoint lies at distance 1. For 4 sides, step 90 and angle 45 give radius √2 and the
        /// vertices (1,1), (-1,1), (-1,-1), (1,-1).
        /// </summary>
        public static IEnumerable<Vector2> RegularPolygonVertices(int Sides)
        {
            var step = 360.0 / Sides;
            var angle = step / 2.0;
            // This radius puts the edge midpoints, not the vertices, on the unit circle.
            var radius = 1.0 / Math2.CosD(angle);
            for (var i = 0; i < Sides; i++)
            {
                var v = Vector2.FromAngle(angle) * radius;
                yield return v;
                angle += step;
            }
        }
        #endregion Regular Polygon
        #region Path
        /// <summary>
        /// Turns this poly into the path of a PathText unit: the poly is detached, wound CW and
        /// marked as a hole, then wrapped in a new PathText added to the layer it came from. The
        /// radius passed in is a tenth of the smaller bounds dimension.
        /// </summary>
        public PathText PathText()
        {
            // The layer is read before Detach so the new unit can be added where this poly was.
            var layer = Layer;
            Detach();
            Direction = DIR.CW;	// Hole must be CW, so that Outside On fills the Hole
            Hole = true;
            // Taken from this poly's bounds once it is detached, so it follows the poly's own
            // size.
            var radius = Bounds.Size.MinXY / 10;
            var polyText = new PathText(this, "Text", Layer.DefaultFont, radius, 0, 0, 0.1, false, true);
            layer.Add(polyText);
            return polyText;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool PathTextEnable
        {
            get
            {
                return !HasSubLayer && Parent is Layer;
            }
        }
        #endregion
        #region Background

        /// <summary>
        /// Splits a self-intersecting poly into simple pieces, sub layer first, and replaces this
        /// poly in its layer with them. The crossing rule follows the fill mode: Winding uses
        /// non-zero, anything else even-odd.
        /// </summary>
        public void Untangle()
        {
            if (HasSubLayer)
            {
                SubLayer.Untangle();
            }
            PointInsideRule rule = RenderStyle().FillMode == FillMode.Winding
                ? PointInsideNonZeroRule
                : (PointInsideRule)PointInsideEvenOddRule;
            var polys = Untangled(rule);
            Layer.ReplaceUnit(this, polys);
        }

        /// <summary>
        /// Only a closed poly can be degenerate: one with no segments, or two straight pieces that
        /// go out and straight back.
        /// </summary>
        public bool IsDegenerate()
        {
            if (!Closed)
            {
                return false;
            }
            if (Count == 2 && Segments.All(s => s is Line || s is Curve curv && curv.CubicShape == CubicShapes.Line))
            {
                return true;
            }
            return Count == 0;
        }
        #endregion

        #region Style

        /// <summary>
        /// Writes the layered style into this poly's own style; holes take only the line style,
        /// since their fill comes from their owner.
        /// </summary>
        public override void RealizeStyle()
        {
            if (Hole)
            {
                Style.LineStyle = LayeredStyle();
            }
            else
            {
                Style = LayeredStyle();
            }
            if (HasSubLayer)
            {
                SubLayer.RealizeStyle();
            }
        }

        /// <summary>
        /// Reverse of RealizeStyle: keeps only what differs from the layer's style, with holes
        /// again limited to their line style.
        /// </summary>
        public override void OptimizeStyle()
        {
            if (Hole)
            {
                Style = Layer?.LayeredStyle().Optimize(Style.LineStyle);
            }
            else
            {
                Style = Layer?.LayeredStyle().Optimize(Style);
            }
            if (HasSubLayer)
            {
                SubLayer.OptimizeStyle();
            }
        }
        #endregion

        #region Purify
        /// <summary>
        /// Turns a stroked outline into filled geometry. Open strokes become expanded bands, and a
        /// closed poly filled with its line colour grows by half the width. Otherwise the stroke
        /// becomes an outline band, or the poly is contracted when its parent's fill already
        /// matches the line colour. With no stroke width, the sub layer is purified and line styles
        /// are cleared. If a conversion throws, the poly is marked with a red style and returned
        /// unchanged.
        /// </summary>
        public Unit Purify()
        {
            var rc = ActualRenderContext();
            var style = RenderStyle(rc);
            var ds = rc.DrawContext.Style;
            // A line width with the line style disabled counts as 0.
            var width = ds.LineWidth ?? 0;
            if (!ds.LineStyleEnabled)
            {
                width = 0;
            }
            // A degenerate poly with nothing to stroke is removed; otherwise its closing segment
            // is removed so it strokes as an open line with caps.
            if (IsDegenerate())
            {
                // hides legacy mistakes
                if(Count == 0 || width <= 0)
                {
                    Detach();
                    return null;    // .Purify may have chained elements
                }
                // Removes the segment that made the out-and-back loop closed.
                Last.Detach();
                Closed = false;
                Hole = true;
                // Both caps become round when the join is round and flat otherwise.
                ds.EndCap = ds.StartCap = ds.LineJoin == LineJoin.Round ? LineCaps.Round : LineCaps.Flat;
            }
            // Each conversion below offsets by half the line width, since a stroke spreads equally
            // to both sides of the path.
            if (width > 0)
            {
                var lj = ds.LineJoin ?? LineJoin.Miter;
                // Miter limits below 1 are raised to 1, and a missing limit defaults to 10.
                var ml = Math.Max(1, ds.MiterLimit ?? 10);
                var noFill = !ds.FillStyleEnabled;
                // When the enclosing poly is filled with the line colour, the inner half of the
                // stroke cannot be seen against it, so a contraction is enough.
                var isParentSameColor = ParentPoly?.RenderStyle().FillColor.Matches(ds.LineColor) ?? false;
                // An open poly becomes a closed band covering its stroke, with the style's caps at
                // each end.
                if (!Closed) //open
                {
                    Poly ret;
                    try
                    {
                        ret = Expand(width / 2, lj, ml, ds.StartCap ?? LineCaps.Flat, ds.EndCap ?? LineCaps.Flat);
                    }
                    catch (Exception)
                    {
                        // The red marker style shows failed conversions and keeps the original
                        // fill colour from the line colour.
                        Style = new Style { LineColor = Color.Red, LineWidth = -5, FillColor = ds.LineColor, Visible = Style.Visible };
                        return this;
                    }
                    return ret;
                }
                if (!noFill)   // open done, now closed
                {
                    // Same fill and line colour: growing the filled shape by half the width covers
                    // both.
                    if (style.FillColor.Matches(ds.LineColor))
                    {
                        // same color: expand poly by half the line width
                        Poly ret;
                        try
                        {
                            ret = Expand(width / 2, lj, ml, LineCaps.Flat, LineCaps.Flat);
                        }
                        catch (Exception)
                        {
                            Style = new Style { LineColor = Color.Red, LineWidth = -5, FillColor = ds.LineColor, Visible = Style.Visible };
                            return this;
                        }
                        ret.Style = Style.Clone();
                        ret.Style.ClearLineStyles();
                        ret.Hole = false;
                        if (ret.HasSubLayer)
                        {
                            ret.SubLayer.Purify();
                        }
                        return ret;
                    }
                    // Different colours: a band around the edge takes the line colour and the
                    // interior keeps the fill.
                    if (!isParentSameColor)
                    {
                        // expand line region around poly
                        return PurifyOutline(width, ds.LineColor, style.FillColor, lj, ml);
                    }
                    // contract poly, so line sticks out inside poly
                    return PurifyContract(width, style.FillColor, lj, ml);
                }
                // no fill
                if (isParentSameColor)
                {
                    // contract poly, so line sticks out inside poly
                    return PurifyContract(width, Color.Transparent, lj, ml);
                }
                // Unfilled poly whose parent does not match: an outline band with an empty fill,
                // which makes its inner area a hole.
                return PurifyOutline(width, ds.LineColor, Color.Empty, lj, ml);
            }
            // No visible stroke: only the children are converted, and the unused line style is
            // cleared.
            if (HasSubLayer)
            {
                SubLayer.Purify();
            }
            Style.ClearLineStyles();
            return this;
        }

        /// <summary>
        /// Builds the stroke as a band (Outline with Both), fills the band with the line colour,
        /// and styles each new inner poly with the fill colour. When that fill is empty the inner
        /// poly becomes a hole. The band's children are then purified in turn.
        /// </summary>
        private Unit PurifyOutline(double width, Color lineColor, Color fillColor, LineJoin lineJoin, double miterLimit)
        {
            // Children that existed before are kept apart from the inner polys that Outline
            // creates, so only the new ones are restyled.
            var oldSub = SubLayer.Units.ToList();
            Unit u;
            try
            {
                // Half the line width here becomes a full-width band in Outline's Both branch.
                u = Outline(width / 2, Poly.OutlineDirection.Both, lineJoin, miterLimit);
            }
            catch (Exception)
            {
                Style = new Style { LineColor = Color.Red, LineWidth = -5, Visible = Style.Visible };
                return this;
            }
            var polyOut = u as Poly;
            polyOut.Style = new Style
            {
                LineColor = Color.Transparent,
                FillColor = lineColor,
                Top = Style.Top,
                Bottom = Style.Bottom,
                Visible = Style.Visible
            };
            polyOut.Hole = false;
            foreach (var p in polyOut.SubLayer.PolyUnits())
            {
                if (!oldSub.Contains(p))
                {
                    p.Style = new Style
                    {
                        LineColor = Color.Transparent,
                        FillColor = fillColor,
                        Top = Style.Top,
                        Bottom = Style.Bottom,
                        Visible = Style.Visible
                    };
                    // An empty fill colour means the inner region shows through, so it becomes a
                    // hole.
                    p.Hole = fillColor.IsEmpty;
                }
            }
            polyOut.SubLayer.Purify();
            return polyOut;
        }

        /// <summary>
        /// Shrinks the poly by half the line width; the result, a Poly or a Layer of pieces, takes
        /// the given fill with transparent lines.
        /// </summary>
        private Unit PurifyContract(double width, Color fillColor, LineJoin lineJoin, double miterLimit)
        {
            var oldSub = SubLayer.Units.ToList();
            Unit u;
            try
            {
                u = Contract(width / 2, lineJoin, miterLimit);
            } 
            catch(Exception)
            {
                Style = new Style { LineColor = Color.Red, LineWidth = -5, Visible = Style.Visible };
                return this;
            }
            // Contract returns a Layer when the shape split into several pieces; each new piece is
            // styled, old children are left alone, and the layer is purified.
            var poly = u as Poly;
            if (poly != null)
            {
                poly.Style = new Style { LineColor = Color.Transparent, FillColor = fillColor, Visible = Style.Visible };
            }
            else
            {
                var layer = u as Layer;
                if (layer != null)
                {
                    foreach (var u0 in layer.Units)
                    {
                        if (!oldSub.Contains(u0))
                        {
                            u0.Style = new Style { LineColor = Color.Transparent, FillColor = fillColor, Visible = Style.Visible };
                        }
                    }
                    layer.Purify();
                }
            }
            return u;
        }
        #endregion
        #region Outline and Expand
        /// <summary>
        /// Builds an outline in the chosen direction: Outside replaces this poly with a grown one
        /// and keeps this one inside it as a hole, and Inside adds inward offsets to this poly's
        /// children as holes. Both replaces this poly with a band 2*offset wide straddling its
        /// edge. Open polys and offsets under 0.001 throw; use Expand for open polys.
        /// </summary>
        public Unit Outline(double offset, OutlineDirection direction, LineJoin lineJoin, double miterLimit = 10)
        {
            if (!Closed)
            {
                throw new Exception("Cannot Outline non-Closed Poly. Try Expand.");
            }
            // Offsets below 0.001 are rejected; Offset treats such values as zero and returns an
            // empty layer.
            if (offset < 0.001)
            {
                throw new ArgumentOutOfRangeException(nameof(offset),
                    String.Format("must be larger than {0}", 0.001));
            }

            switch (direction)
            {
                // The sign of the offset is chosen from the winding, opposite to the Inside
                // branch.
                case OutlineDirection.Outside:
                    {
                        // Every offset piece is temporarily a hole; nesting then picks the outer
                        // one as the single top-level result.
                        var plyrRaw = Offset(Direction == DIR.CCW ? offset : -offset, lineJoin, miterLimit);
                        plyrRaw.RemovePolys(p => p.IsDegenerate());
                        plyrRaw.AllStrictPolys().Do(p =>
                        {
                            p.Style = null;
                            p.Hole = true;
                        });
                        // nest Closed polys, leave offset Open Polys floating
                        plyrRaw.Nest(true);
                        // The outward offset of a closed outline must give exactly one outer poly.
                        if (plyrRaw == null || plyrRaw.Count != 1)
                        {
                            throw new Exception("Outline failed");	// something went wrong
                        }
                        var polyRaw0 = plyrRaw.PolyUnits().First();
                        // The new outer poly takes this poly's settings but shows only fill, and
                        // it is not a hole.
                        CopySettings(polyRaw0);
                        polyRaw0.Style.ClearLineStyles();
                        polyRaw0.Hole = false;
                        // Children created by the offset are set aside so this poly's existing
                        // children can become the new poly's sub layer, and the offset's children
                        // are then added to it.
                        var subLayer = polyRaw0.HasSubLayer ? polyRaw0.SubLayer : null;
                        polyRaw0.SubLayer = null;
                        if (HasSubLayer)
                        {
                            polyRaw0.SubLayer = SubLayer;
                        }
                        if (subLayer != null)
                        {
                            polyRaw0.SubLayer.Transfer(subLayer);
                        }
                        // The new poly takes this poly's place in its layer, and this poly is
                        // nested inside it as an unstyled hole.
                        Layer.ReplaceUnit(this, new Unit[] { polyRaw0 });
                        polyRaw0.NestUnit(this, true);
                        Style = null;
                        Hole = true;
                        return polyRaw0;
                    }
                case OutlineDirection.Inside:
                    {
                        // Inward offsets become holes nested under this poly, which stays a solid.
                        var plyrRaw = Offset(Direction == DIR.CCW ? -offset : offset, lineJoin, miterLimit);
                        plyrRaw.RemovePolys(p => p.IsDegenerate());
                        plyrRaw.PolyUnits().Do(sp => sp.Hole = true);
                        // nest Closed polys, leave offset Open Polys floating
                        plyrRaw.Nest(true);
                        // SubLayer.Transfer moves the nested offset units into this poly's
                        // children.
                        SubLayer.Transfer(plyrRaw);
                        Hole = false;
                        return this;
                    }
                case OutlineDirection.Both:
                    {
                        // The private Outline's width is the full band, centred on the edge, so
                        // 2*offset reaches offset to each side.
                        var polyOut = Outline(2 * offset, lineJoin, miterLimit);
                        if (polyOut == null)
                        {
                            throw new Exception("Outline failed");	// something went wrong
                        }
                        // For a non-hole, the band's inner polys are the gaps inside it, so they
                        // are made holes.
                        if (!Hole && polyOut.HasSubLayer)
                        {
                            polyOut.SubLayer.PolyUnits().Do(p => p.Hole = true);
                        }
                        if (HasSubLayer)
                        {
                            polyOut.SubLayer.Transfer(SubLayer);
                            polyOut.SubLayer.Nest(true);
                        }
                        CopySettings(polyOut);
                        Layer.ReplaceUnit(this, new Unit[] { polyOut });
                        return polyOut;
                    }
                default:
                    throw new ArgumentException(String.Format("Invalid direction parameter: {0}", direction));
            }
        }

        /// <summary>
        /// Grows a poly by offset. An open poly becomes a closed band twice as wide, with caps,
        /// filled with its line colour. A closed poly is offset outward once, and the single result
        /// adopts this poly's settings, name and children. Either way the result replaces this poly
        /// in its layer, and a failure throws.
        /// </summary>
        public Poly Expand(double offset, LineJoin lineJoin = LineJoin.Miter,
            double miterLimit = 10, LineCaps startCap = LineCaps.Flat, LineCaps endCap = LineCaps.Flat)
        {
            Poly poly;
            if (!Closed) //for Open Polys, do not require positive Direction
            {
                // The private Outline builds the two-sided band and closes it with the given caps.
                poly = Outline(2 * offset, lineJoin, miterLimit, startCap, endCap);
                if (poly == null)
                {
                    throw new Exception("Expand of non-Closed Poly failed");
                }
                CopySettings(poly);
                poly.Hole = false;
                poly.Style.ClearLineStyles();
                // The band's fill takes the line colour, because the band now stands for the
                // stroke.
                poly.Style.FillColor = LayeredStyle().LineColor;	// capture the line color
                if (poly.HasSubLayer)
                {
                    poly.SubLayer.PolyUnits().Do(p => p.Hole = true);
                }
                Layer.ReplaceUnit(this, new Unit[] { poly });
                return poly;
            }

            // Outward is a positive offset for CCW polys and a negative one for CW polys, as in
            // Outline's Outside branch.
            var plyrRaw = Offset(Direction == DIR.CCW ? offset : -offset, lineJoin, miterLimit);
            plyrRaw.RemovePolys(p => p.IsDegenerate());
            plyrRaw.PolyUnits().Do(p => p.Hole = true);
            plyrRaw.Nest(true);	// nest Closed entirely inside new Poly
            // Any result other than one top-level unit means the expansion broke the shape apart.
            if (plyrRaw.Count != 1)
            {
                throw new Exception("Expand failed");	// something went wrong
            }

            // will retain this line's name
            poly = plyrRaw.First as Poly;
            CopySettings(poly);
            // The offset's own children are added to this poly's existing children instead of
            // replacing them.
            var subLayer = poly.HasSubLayer ? poly.SubLayer : null;
            poly.SubLayer = null;
            if (HasSubLayer)
            {
                poly.SubLayer = SubLayer;
            }
            if (subLayer != null)	// add new poly sub elements to new sublayer
            {
                poly.SubLayer.Transfer(subLayer);
            }
            Layer.ReplaceUnit(this, new Unit[] { poly });
            return poly;
        }

        /// <summary>
        /// Shrinks a closed poly by offset. When it splits into several pieces, a Layer holding
        /// them replaces this poly; otherwise the single piece does. Existing children move into
        /// the result, and open polys throw.
        /// </summary>
        public Unit Contract(double offset, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10)
        {
            if (!Closed)
            {
                throw new Exception("Cannot Contract non-Closed Poly");
            }
            // Inward is the opposite sign from Expand for the same winding.
            var plyrRaw = Offset(Direction == DIR.CCW ? -offset : offset, lineJoin, miterLimit);
            plyrRaw.RemovePolys(p => p.IsDegenerate());
            plyrRaw.PolyUnits().Do(p => CopySettings(p));
            plyrRaw.Nest(true);	// nest Closed entirely inside new Poly
            if (HasSubLayer)
            {
                plyrRaw.Transfer(SubLayer);    // retain children
            }
            // A single piece is returned directly; several pieces are returned as their layer.
            var res = plyrRaw.Count == 1 ? plyrRaw.First : plyrRaw;
            // this line's name is not carried forward
            Layer.ReplaceUnit(this, new Unit[] { res });
            return res;
        }

        /// <summary>
        /// Builds a closed region covering the stroke of width widthIn (or the style's width) by
        /// offsetting both sides by half the width. A closed poly's two offsets are merged and
        /// nested, so the inner one becomes a hole. An open poly's two sides are joined with caps
        /// into one loop. It returns null when the width is 0 or the sides cannot be joined into
        /// one piece.
        /// </summary>
        Poly Outline(double? widthIn = null, LineJoin? lineJoinIn = null, double? miterLimitIn = null,
            LineCaps? startCapIn = null, LineCaps? endCapIn = null)
        {
            var style = RenderStyle();
            double width;
            LineJoin lineJoin;
            double miterLimit;
            // Negative widths are clamped to 0, and a missing width falls back to the style and
            // then 0.
            width = Math.Max(0, widthIn ?? style.LineWidth ?? 0);
            if (width == 0)
            {
                return null;
            }
            // For CW polys the sign flips, so the same +width/2 and -width/2 offsets land on the
            // same physical sides as for CCW.
            if (Closed && Direction == DIR.CW)    //must use closed Polys to make holes, or result is too wide
            {
                width = -width;    //AND direction MUST BE CCW for hole
            }
            lineJoin = lineJoinIn ?? style.LineJoin ?? LineJoin.Miter;
            miterLimit = Math.Max(1, miterLimitIn ?? style.MiterLimit ?? 10);
            // One offset for each side of the path.
            var plyrRaw = Offset(width / 2, lineJoin, miterLimit);
            var plyrRaw2 = Offset(-width / 2, lineJoin, miterLimit);
            plyrRaw.RemovePolys(p => p.IsDegenerate());
            plyrRaw2.RemovePolys(p => p.IsDegenerate());
            if (!Closed)
            {
                // Only the open offset piece from each side forms the band edges; closed pieces
                // are handled after the band is built.
                var polyRaw1 = plyrRaw2.PolyUnits().FirstOrDefault(p => !p.Closed);
                var polyRaw0 = plyrRaw.PolyUnits().FirstOrDefault(p => !p.Closed);
                if (polyRaw1 == null || polyRaw0 == null)
                {
                    return null;
                }
                polyRaw1.Detach();
                polyRaw0.Detach();
                // One side is reversed so the loop runs out along one side, across the end cap,
                // back along the other side and across the start cap.
                polyRaw1.Reverse();
                // The end cap joins the outward side's end to the reversed side's start, and the
                // start cap closes the other end.
                var endCapPoly = CapLine(endCapIn ?? style.EndCap ?? LineCaps.Flat, this, false, width, polyRaw0, polyRaw1);
                var startCapPoly = CapLine(startCapIn ?? style.StartCap ?? LineCaps.Flat, this, true, width, polyRaw1, polyRaw0);
                polyRaw0.Append(endCapPoly);
                polyRaw1.Append(startCapPoly);
                // Joining both sides and caps makes one loop, which is marked closed so Untangled
                // can split any place where the band crosses itself.
                polyRaw0.Append(polyRaw1);
                polyRaw0.Closed = true;
                // More than one untangled piece means the band could not become a single region,
                // and the caller gets null.
                var ret = polyRaw0.Untangled();
                if (ret != null)
                {
                    if (ret.Count == 1)
                    {
                        polyRaw0 = ret.First();
                        if (polyRaw0.HasSubLayer)
                        {
                            // Child polys winding against this path, or containing phantom fill
                            // segments, come from the offsets' overlapping side, so they are
                            // removed.
                            var badPolys = polyRaw0.SubLayer.AllPolys().Where(p => p.Direction != Direction || p.Segments.Any(s => s.Phantom)).ToList();
                            badPolys.ForEach(p => p.Detach());
                        }
                    } 
                    else
                    {
                        return null;
                    }
                }
                // Closed offset loops from either side are loose pieces; those winding like this
                // path are nested into the band.
                var segsToNest = new List<Poly>();
                segsToNest.AddRange(plyrRaw2.PolyUnits());
                segsToNest.AddRange(plyrRaw.PolyUnits());
                foreach (Poly pr in segsToNest)
                {
                    pr.Detach();
                    // Only closed pieces with the same winding are kept; the rest are simply
                    // detached.
                    if (pr.Direction == Direction && pr.Closed)
                    {
                        polyRaw0.NestUnit(pr, true);
                    }
                }
                return polyRaw0;
            } 
            else
            {
                // Both offsets go into one layer, and nesting decides which one becomes the hole.
                plyrRaw.Transfer(plyrRaw2);
                plyrRaw.Nest(true);     // identifies holes
                plyrRaw.SetDirection(Direction);
                return plyrRaw.First as Poly;
            }
        }

        /// <summary>
        /// Builds a cap poly that joins the end of polyFrom to the start of polyTo around one end
        /// of polyMid. The unit cap shape is scaled by width, turned to face the path's end, and
        /// moved there. Its ends are then fitted onto the two offset sides, which are trimmed to
        /// meet it. If the cap's ends do not land on those sides, a flat straight join is used
        /// instead.
        /// </summary>
        protected static Poly CapLine(LineCaps lineCap, Poly polyMid, bool start, double width, Poly polyFrom, Poly polyTo)
        {
            Poly lineCapPoly;
            switch (lineCap)
            {
                case LineCaps.Square:
                    lineCapPoly = CapSquare();
                    break;
                case LineCaps.Round:
                    lineCapPoly = CapRound();
                    break;
                case LineCaps.Triangle:
                    lineCapPoly = CapTriangle();
                    break;
                case LineCaps.SquareAnchor:
                    lineCapPoly = CapSquareAnchor();
                    break;
                case LineCaps.RoundAnchor:
                    lineCapPoly = CapRoundAnchor();
                    break;
                case LineCaps.DiamondAnchor:
                    lineCapPoly = CapDiamondAnchor();
                    break;
                case LineCaps.ArrowAnchor:
                    lineCapPoly = CapArrowAnchor();
                    break;
                default:
                    // Flat, and any cap kind not listed, is a straight line across the band's end.
                    return new Poly(new Line(polyFrom.EndPoint, polyTo.StartPoint));
            }
            // Cap shapes are made at unit width, with their ends at y = -0.5 and 0.5, so scaling
            // by width puts the ends on the two band edges.
            lineCapPoly.ScaleAt(width, Vector2.Zero);
            // Anchor caps reach back to negative x; half that reach sets how far along the path
            // the cap's direction is measured. For SquareAnchor at width 2 the reach is about
            // 1.414, so the offset is about 0.707.
            var offset = Math.Abs(Math.Min(0,lineCapPoly.Bounds.Left))/2;
            var cursor = new PathCursor(polyMid);
            Line line;
            // The direction is taken from the path normal at that distance in from the end, if the
            // path is long enough; otherwise the chord between the two band ends is used.
            if (offset > 0 && Math2.FuzzyLT(offset, cursor.Length, 0.001))
            {
                cursor.Increment(start ? offset : polyMid.Length - offset);
                var ptAt = cursor.Ref.Seg.TtoPoint(cursor.Ref.T);
                var normal = cursor.Ref.Seg.NormalAtT(cursor.Ref.T).Normalize;
                line = start
                    ? new Line(ptAt - normal, ptAt + normal)
                    : new Line(ptAt + normal, ptAt - normal);
            } 
            else
            {
                // Caps with no backward reach, such as Square, Round and Triangle, take their
                // direction from the chord between the band ends.
                line = new Line(polyFrom.EndPoint, polyTo.StartPoint);
            }
            // this assumes line cap is pointing west
            lineCapPoly.RotateAt(line.PolarAngle - 90, Vector2.Zero);
            // Each cap is centred on the path's own start or end point.
            lineCapPoly.Translate(start ? polyMid.StartPoint : polyMid.EndPoint);
            // The cap's start must project onto a segment of polyFrom; a projection outside 0..1,
            // or at the very start of polyFrom, means the cap misses that side and the flat cap is
            // used.
            var min = polyFrom.NearestSegment(lineCapPoly.StartPoint, out var seg1);
            var t1 = seg1.PointToT(lineCapPoly.StartPoint);
            // Grouped as (first segment and T at 0) or T < 0 or T > 1.
            if (seg1 == polyFrom.First && t1.FuzzyLE(0, 1e-10) || t1 < 0 || t1 > 1)
            {
                return CapLine(LineCaps.Flat, polyMid, start, width, polyFrom, polyTo);
            }
            var seg1Ref = new SegRef(seg1, t1);
            var max = polyTo.NearestSegment(lineCapPoly.EndPoint, out var seg2);
            var t2 = seg2.PointToT(lineCapPoly.EndPoint);
            if (seg2 == polyTo.Last && t2.FuzzyGE(1, 1e-10) || t2 < 0 || t2 > 1)
            {
                return CapLine(LineCaps.Flat, polyMid, start, width, polyFrom, polyTo);
            }
            var seg2Ref = new SegRef(seg2, t2);
            // Unless the cap meets polyFrom exactly at its end, polyFrom is split at the meeting
            // point and everything after it is dropped.
            if (!min.FuzzyEQ0(0.001) || seg1Ref.Seg != polyFrom.Last || !seg1Ref.T.FuzzyEQ1(1e-08))
            {
                var (p1, p2) = seg1Ref.Seg.Split(seg1Ref.T);
                polyFrom.Replace(seg1Ref.Seg, polyFrom.Last, p1 ?? p2);
            }
            // The cap's ends are snapped onto the trimmed sides so the loop is connected.
            lineCapPoly.StartPoint = polyFrom.EndPoint;
            if (!max.FuzzyEQ0(0.001) || seg2Ref.Seg != polyTo.First || !seg2Ref.T.FuzzyEQ0(1e-08))
            {
                var (p2, p3) = seg2Ref.Seg.Split(seg2Ref.T);
                polyTo.Replace(polyTo.First, seg2Ref.Seg, p3 ?? p2);
            }
            lineCapPoly.EndPoint = polyTo.StartPoint;
            return lineCapPoly;
        }

        /// <summary>
        /// The square cap runs from (0,-0.5) out to x = 0.5 and back to (0,0.5), extending the band
        /// by half its width.
        /// </summary>
        protected static Poly CapSquare()
        {
            return new Poly(
                new Line(new Vector2(0, -0.5), new Vector2(0.5, -0.5)),
                new Line(new Vector2(0.5, -0.5), new Vector2(0.5, 0.5)),
                new Line(new Vector2(0.5, 0.5), new Vector2(0, 0.5)));
        }

        /// <summary>
        /// A half circle of radius 0.5 around the path end.
        /// </summary>
        protected static Poly CapRound()
        {
            return new Poly(new EllipticalArc(Vector2.Zero, new Vector2(0, -0.5), new Vector2(0, 0.5), DIR.CCW));
        }

        /// <summary>
        /// A point at x = 0.5 on the path's axis.
        /// </summary>
        protected static Poly CapTriangle()
        {
            return new Poly(
                 new Line(new Vector2(0, -0.5), new Vector2(0.5, 0)),
                 new Line(new Vector2(0.5, 0), new Vector2(0, 0.5)));
        }

        /// <summary>
        /// Wider than the band (y from -1 to 1) and starting half a unit back, so it reaches past
        /// the line's end.
        /// </summary>
        protected static Poly CapDiamondAnchor()
        {
            return new Poly(
                new Line(new Vector2(-0.5, -0.5), new Vector2(0, -1)),
                new Line(new Vector2(0, -1), new Vector2(1, 0)),
                new Line(new Vector2(1, 0), new Vector2(0, 1)),
                new Line(new Vector2(0, 1), new Vector2(-0.5, 0.5)));
        }

        /// <summary>
        /// A square of half-size √2/2 around the end, entered and left along the band edges at y =
        /// ±0.5.
        /// </summary>
        protected static Poly CapSquareAnchor()
        {
            var w = Math.Sqrt(2) / 2;
            return new Poly(
                    new Line(new Vector2(-w, -0.5), new Vector2(-w, -w)),
                    new Line(new Vector2(-w, -w), new Vector2(w, -w)),
                    new Line(new Vector2(w, -w), new Vector2(w, w)),
                    new Line(new Vector2(w, w), new Vector2(-w, w)),
                    new Line(new Vector2(-w, w), new Vector2(-w, 0.5)));
        }

        /// <summary>
        /// ox = √0.75 puts (-ox, ±0.5) on the circle of radius 1 around the end, so the arc leaves
        /// and rejoins exactly at the band edges.
        /// </summary>
        protected static Poly CapRoundAnchor()
        {
            var ox = Math.Sqrt(0.75);
            return new Poly(new EllipticalArc(Vector2.Zero, new Vector2(-ox, -0.5), new Vector2(-ox, 0.5), DIR.CCW));
        }

        /// <summary>
        /// 1.732 is about √3; the arrow's back edge sits that far behind the tip at (0,0).
        /// </summary>
        protected static Poly CapArrowAnchor()
        {
            var ox = 1.732;
            return new Poly(new Line(new Vector2(-ox, -0.5), new Vector2(-ox, -1)),
                new Line(new Vector2(-ox, -1), new Vector2(0, 0)),
                new Line(new Vector2(0, 0), new Vector2(-ox, 1)),
                new Line(new Vector2(-ox, 1), new Vector2(-ox, 0.5)));
        }
        #endregion Outline and Expand

        #region Offset

        /// <summary>
        /// Offsets one segment and keeps phantom pieces only where needed: if any real piece
        /// exists, all phantom pieces are dropped. If all pieces are phantom, those at an open end
        /// of the path are trimmed, from the tail for the last segment and from the head for the
        /// first.
        /// </summary>
        public static List<Segment> Offset(Segment segx, double offset)
        {
            var segsx = new List<Segment>();
            foreach (var seg in segx.Offset(offset))
            {
                segsx.Add(seg);
            }
            // Phantom pieces are kept only to hold the sequence together while every piece is
            // phantom.
            if (segsx.Any(s => s.Phantom))
            {
                if (segsx.Any(s => !s.Phantom))
                {
                    segsx.RemoveAll(s => s.Phantom);
                }
                else
                {
                    // No NextLoop means this is the last segment of an open path, so trailing
                    // phantom pieces have nothing to connect to.
                    if (segx.NextLoop() == null)
                    {
                        while (segsx.LastOrDefault()?.Phantom == true)
                            segsx.Remove(segsx.Last());
                    }
                    if (segx.PrevLoop() == null)
                    {
                        while (segsx.FirstOrDefault()?.Phantom == true)
                            segsx.Remove(segsx.First());
                    }
                }
            }
            return segsx;
        }


        /// <summary>
        /// Offsets the poly by a signed distance and returns the valid pieces as a layer of holes.
        /// It first condenses and trims this poly and numbers its segments. Offset1 makes the
        /// offset pieces, Offset2 fills the corners, and untangling with the non-zero rule follows.
        /// Pieces with phantom segments are dropped, and for closed polys pieces winding against
        /// goodDir are too, unless the offset is in the hole direction.
        /// </summary>
        public Layer Offset(double offset, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10)
        {
            Layer offsetLayer = new Layer();
            // Offsets within 0.001 of zero produce an empty layer.
            if (offset.FuzzyEQ0(0.001))
            {
                return offsetLayer;
            }
            // These calls modify this poly itself, removing tiny segments and folds that would
            // produce bad offset pieces.
            Condense(0.003);
            Trim();
            // Ids start at 1, so GapFill can match each offset piece to its source edge by Id and
            // mark fill segments with the negative Id.
            var iSegNumber = 1;
            foreach (var seg in Segments)
            {
                seg.Id = iSegNumber++;
            }
            // One offset piece list per source segment, in path order, still unconnected at the
            // corners.
            var offsetPoly = Offset1(offset);
            if (offsetPoly.Count == 0)
            {
                return new Layer();
            }

            // The winding a valid offset piece should have for this sign.
            var goodDir = offset < 0 ? DIR.CCW : DIR.CW;
            Offset2(offsetPoly, offset, lineJoin, miterLimit);
            
            // The non-zero rule splits self-intersections; null means no split was needed, so the
            // whole offset poly is kept.
            List<Poly> goodPolys = offsetPoly.Untangled(PointInsideNonZeroRule);
            if (goodPolys == null)
            {
                goodPolys = new List<Poly> { offsetPoly };
            }
            // An open path's offset may start or end with phantom fills and short stubs, which are
            // cut away so the open result keeps its real pieces.
            if (!Closed)
            {
                // for open polys, must replace offsetPoly with phantom-less
                if (offsetPoly.Segments.Any(s => s.Phantom))
                {
                    DetachLeadingPhantom(offsetPoly.Segments);
                    DetachLeadingPhantom(offsetPoly.Segments.Reverse());
                    // Walks inward from one end: segments no longer than |offset| before the first
                    // phantom count as stubs and are detached with it, and a longer segment before
                    // any phantom ends the search with nothing removed.
                    void DetachLeadingPhantom(IEnumerable<Segment> segs)
                    {
                        var shortSegs = new List<Segment>();
                        Segment firstPhantom = null;
                        foreach (var seg in segs)
                        {
                            if (seg.Phantom)
                            {
                                firstPhantom = seg;
                                break;
                            }
                            else if (seg.Length <= Math.Abs(offset))
                            {
                                shortSegs.Add(seg);
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Nothing is removed unless a phantom was actually reached.
                        if (firstPhantom != null)
                        {
                            shortSegs.ForEach(s => s.Detach());
                            firstPhantom.Detach();
                        }
                    }
                }
            }
            // Any piece still holding a phantom segment comes from the overlapping side of a
            // corner and is not part of the offset.
            goodPolys.RemoveAll(p => p.Segments.Any(s => s.Phantom));
            if (Closed)
            {
                // True when a CCW poly is offset positively or a CW poly negatively.
                var isHoleDir = (Direction == DIR.CCW) == (offset > 0);
                if(!isHoleDir)
                {
                    // In the other direction, pieces whose winding is not goodDir are discarded.
                    goodPolys.RemoveAll(p => p.Direction != goodDir);
                }
                // Nested children of the kept polys are checked too: those with phantoms are
                // always detached, and in the hole direction also those with the wrong winding.
                var unneededArcs = goodPolys.SelectMany(p => p.AllPolys()
                    .Where(p2 => !goodPolys.Contains(p2))).ToList();
                (isHoleDir
                    ? unneededArcs.Where(p => p.Direction != goodDir || p.Segments.Any(s => s.Phantom))
                    : unneededArcs.Where(p => p.Segments.Any(s => s.Phantom)))
                    .ToList().ForEach(p => p.Detach());
            }
            else
            {
                goodPolys.RemoveAll(p => p.IsDegenerate());
            }
            // The layer is trimmed once more after untangling, and every piece is marked as a hole
            // for callers to re-flag.
            offsetLayer = new Layer(goodPolys);
            offsetLayer.Trim();
            offsetLayer.AllPolys().Do(p => p.Hole = true);
            return offsetLayer;
        }

        /// <summary>
        /// Copies the settings into a new visible poly and appends each segment's offset pieces in
        /// order; GapFill relies on those pieces carrying their source segment's Id.
        /// </summary>
        public Poly Offset1(double offset)
        {
            var offsetPoly = CloneSettings();
            // A positive line width in the copied style is dropped by clearing the style.
            if (offsetPoly.Style.LineWidth > 0)
            {
                offsetPoly.Style = null;
            }
            offsetPoly.Visible = true;
            if (Count == 0)
            {
                return offsetPoly;
            }
            // The pieces are not joined here; the corners are filled in Offset2.
            foreach (var seg in Segments)
            {
                var segs = Offset(seg, offset);
                offsetPoly.AddRange(segs);
            }
            return offsetPoly;
        }

        /// <summary>
        /// Fills the gap at every primary corner between consecutive offset pieces, then removes
        /// zero-length phantom segments. A corner's fill is phantom when the offset lies on its
        /// overlapping side: LEFT corners with a negative offset, straight (BEYOND) corners never,
        /// and the rest with a positive offset.
        /// </summary>
        public void Offset2(Poly offsetPoly, double offset, LineJoin lineJoin, double miterLimit)
        {
            // Only T == 0 vertices are true corners between source segments.
            foreach (var vPrimary in Vertices().Where(v => v.T == 0))
            {
                if (vPrimary.EdgeIn != null && vPrimary.EdgeOut != null)
                {
                    var vertexType = vPrimary.VertexType;
                    var dir = vertexType == CLASSIFYLR.RIGHT ? DIR.CW : DIR.CCW;
                    // Phantom fills let the untangle step separate the loop formed where offset
                    // pieces overlap.
                    var phantom = vertexType switch
                    {
                        CLASSIFYLR.LEFT => offset < 0,
                        CLASSIFYLR.BEYOND => false,
                        _ => offset > 0,
                    };
                    GapFill(offsetPoly, vPrimary, dir, phantom, lineJoin, miterLimit);
                }
            }
            // Removes zero-length phantom fills one at a time, since removal changes the list.
            while (true)
            {
                var seg = offsetPoly.Segments.FirstOrDefault(s => s.Phantom && s.LengthEQ0);
                if (seg == null)
                {
                    break;
                }
                offsetPoly.Remove(seg);
            }
        }

        /// <summary>
        /// Locates the offset pieces on either side of one corner by Id and bridges the gap between
        /// them. Gaps of 0.002 or less are closed by meeting at their midpoint, real gaps get a
        /// round, bevel or miter join, and phantom gaps get a straight phantom line. A miter limit
        /// below 1 throws, and other join values leave the gap open.
        /// </summary>
        static void GapFill(Poly offsetPoly, SegVertex vPrimary, DIR dir, bool phantom, LineJoin lineJoin, double miterLimit)
        {
            if (miterLimit < 1)
            {
                throw new ArgumentOutOfRangeException("Miter Limit", "must be >= 1");
            }
            // The piece whose Id matches the corner's outgoing edge is found; without it the
            // corner is skipped.
            var seg1 = offsetPoly.Segments.FirstOrDefault(s2 => s2.Id == vPrimary.EdgeOut.Id);
            if (seg1 == null)
            {
                return;
            }
            var seg0 = seg1.PrevLoop();
            if (seg0 == null)
            {
                return;
            }

            // The gap chord doubles as the phantom fill when needed.
            var dist = new Line(seg0.EndPoint, seg1.StartPoint);
            if (dist.Length <= 0.002)
            {
                var ptMid = dist.MidPoint;
                seg0.EndPoint = ptMid;
                seg1.StartPoint = ptMid;
                return;
            }

            // Real fills follow the line join style.
            if (!phantom)
            {
                switch (lineJoin)
                {
                    case LineJoin.Round:
                        GapFillRound(offsetPoly, vPrimary, dir, seg0, seg1);
                        break;

                    case LineJoin.Bevel:
                        GapFillBevel(offsetPoly, seg0, seg1);
                        break;

                    case LineJoin.Miter:
                    case LineJoin.MiterClipped:
                        GapFillMiter(offsetPoly, vPrimary, dir, miterLimit, seg0, seg1);
                        break;
                }
            }
            else
            {
                // The phantom line takes the negative Id of the piece it follows, like other fill
                // segments.
                dist.Id = -seg0.Id;
                offsetPoly.AddAfter(seg0, dist);
                dist.Phantom = true;
            }
        }

        /// <summary>
        /// An arc centred on the original corner joins the two offset ends, so its radius equals
        /// the offset distance.
        /// </summary>
        static void GapFillRound(Poly offsetPoly, SegVertex vPrimary, DIR dir, Segment seg1, Segment seg2)
        {
            var arc = new EllipticalArc(vPrimary.Point, seg1.EndPoint, seg2.StartPoint, dir) { Id = -seg1.Id };
            offsetPoly.AddAfter(seg1, arc);
        }

        /// <summary>
        /// A straight line across the gap.
        /// </summary>
        static void GapFillBevel(Poly offsetPoly, Segment seg1, Segment seg2)
        {
            var line = new Line(seg1.EndPoint, seg2.StartPoint) { Id = -seg1.Id };
            offsetPoly.AddAfter(seg1, line);
        }

        /// <summary>
        /// Extends the two offset pieces' tangents to their crossing point. A miter whose distance
        /// from the corner exceeds miterLimit times the offset is clipped square at that distance
        /// along the bisector. At a 90-degree corner with offset 1 the crossing is √2 away, a ratio
        /// of 1.414, so a limit of 10 draws the full miter. Parallel tangents, which do not cross,
        /// get a bevel.
        /// </summary>
        static void GapFillMiter(Poly offsetPoly, SegVertex vPrimary, DIR dir, double miterLimit, Segment seg1, Segment seg2)
        {
            // A phantom neighbour has no meaningful tangent, so a round join is used.
            if (seg1.Phantom || seg2.Phantom)
            {
                GapFillRound(offsetPoly, vPrimary, dir, seg1, seg2);
                return;
            }
            // The incoming ray follows seg1's end tangent and the second follows seg2's start
            // tangent backwards, so they meet on the outside of the corner.
            var ray1 = Line.FromPtDirection(seg1.EndPoint, seg1.TangentAtT(1), LINETYPE.LINE);
            var ray2 = Line.FromPtDirection(seg2.StartPoint, -seg2.TangentAtT(0), LINETYPE.LINE);
            var ix = ray1.Intersect(ray2).FirstOrDefault();
            if (ix != null && ix.Itype == INTERSECTION.Point) // Infinite tangents cross at only one point, or parallel
            {
                Segment newSeg1;
                Segment newSeg2;
                Segment tmpSeg = null;
                var ptIntr = ix.Point;
                var line1 = new Line(vPrimary.Point, ptIntr);
                // The offset distance at this corner, measured from the corner to seg1's offset
                // end.
                var baseLen = (vPrimary.Point - seg1.EndPoint).Length;
                // Miter length relative to the offset distance, the quantity the miter limit caps.
                var ratio = line1.Length / baseLen;
                if (ratio > miterLimit)
                {
                    // Now find angle bisection
                    var miterLength = baseLen * miterLimit;
                    // The clip point is miterLimit offsets out from the corner, in the direction
                    // of the crossing point.
                    var miterPt = vPrimary.Point + line1.Direction.Normalize * miterLength;
                    // The cut line runs through the clip point at right angles to the bisector,
                    // and the cut edge lies between its crossings with both rays.
                    Segment miterSegL = Line.FromPtDirection(miterPt, line1.Normal, LINETYPE.RAY);
                    var miterIx = miterSegL.Intersect(ray1).FirstOrDefault();
                    var miterPt1 = miterIx?.Itype == INTERSECTION.Point ? miterIx.Point : miterPt;
                    miterIx = miterSegL.Intersect(ray2).FirstOrDefault();
                    var miterPt2 = miterIx?.Itype == INTERSECTION.Point ? miterIx.Point : miterPt;
                    var lineIn = new Line(miterPt1, miterPt2);
                    // A cut shorter than 0.002 means the clip barely removes anything, so the full
                    // miter is drawn instead.
                    if (lineIn.Length <= 0.002)	// likely arc prim or cap
                    {
                        newSeg1 = new Line(seg1.EndPoint, ptIntr);
                        newSeg2 = new Line(ptIntr, seg2.StartPoint);
                    }
                    else
                    {
                        newSeg1 = new Line(seg1.EndPoint, miterPt1);
                        tmpSeg = lineIn;
                        newSeg2 = new Line(miterPt2, seg2.StartPoint);
                    }
                }
                else    //if not too long, just draw the full miter
                {
                    newSeg1 = new Line(seg1.EndPoint, ptIntr);
                    newSeg2 = new Line(ptIntr, seg2.StartPoint);
                }
                // Pieces of 0.001 or less are not inserted; the next piece's start is moved back
                // instead so the chain stays joined.
                if (newSeg1.Length > 0.001)
                {
                    newSeg1.Id = -seg1.Id;
                    offsetPoly.AddAfter(seg1, newSeg1);
                }
                else
                {
                    if (tmpSeg != null)
                    {
                        tmpSeg.StartPoint = newSeg1.StartPoint;
                    }
                    else
                    {
                        newSeg2.StartPoint = newSeg1.StartPoint;
                    }
                    newSeg1 = null;
                }
                if (tmpSeg != null)
                {
                    if (tmpSeg.Length > 0.001)
                    {
                        tmpSeg.Id = -seg1.Id;
                        offsetPoly.AddAfter(newSeg1 ?? seg1, tmpSeg);
                    }
                    else
                    {
                        newSeg2.StartPoint = tmpSeg.StartPoint;
                        tmpSeg = null;
                    }
                }
                if (newSeg2.Length > 0.001)
                {
                    newSeg2.Id = -seg2.Id;
                    offsetPoly.AddAfter(tmpSeg ?? newSeg1 ?? seg1, newSeg2);
                }
                else
                {
                    // When every fill piece was too short, seg2 is simply pulled onto seg1's end.
                    if ((newSeg1 ?? tmpSeg ?? newSeg2) == null)
                    {
                        seg2.StartPoint = seg1.EndPoint;
                    }
                }
            }
            else
            {
                // Tangents that do not meet at one point are joined with a straight bevel.
                GapFillBevel(offsetPoly, seg1, seg2);
            }
        }
        #endregion Offset
        #region Close Phantom
        /// <summary>
        /// Closes an open poly with a phantom arc from its end to its start. Sweeps of 10, 20, up
        /// to 350 degrees are tried, turning with the winding, until one crosses no part of the
        /// poly. If none works the poly stays open.
        /// </summary>
        public void ClosePhantom()  // connect end to start with arc
        {
            if (Closed)
            {
                return;
            }
            // The arc bends the way the path winds, so the closing arc follows the same turning
            // sense.
            var dir1 = Direction == DIR.CCW ? 1 : -1;
            var angle = 10.0;
            while (true)
            {
                // This EllipticalArc overload takes the two end points and a signed sweep.
                var arc = new EllipticalArc(EndPoint, StartPoint, angle * dir1);
                var ixs = Intersect(arc);
                if (!ixs.Any(i => i.IsCross))
                {
                    arc.Phantom = true;
                    AddLast(arc);
                    CheckSetEndClosed();
                    return;
                }
                angle += 10;
                // Gives up at 360 degrees, since a full turn cannot join two distinct points.
                if (angle >= 360)
                {
                    break;
                }
            }
        }
        #endregion
        #region Pip
        /// <summary>
        /// Non-zero winding test: a ray from pt in direction dir, long enough to leave the bounds,
        /// is intersected with the poly. Each crossing adds -1 or +1 depending on which way the
        /// poly's tangent turns from the ray. For a CCW unit square and the point (0.5,0.5) with a
        /// +X ray, the right edge's tangent is 90 degrees, giving -1 and so Inside.
        /// </summary>
        public static CONTAIN PointInsideNonZeroRule(Poly poly, Vector2 pt, Vector2 dir, bool allowBoundary)
        {
            // Bounds width plus height plus 2 is longer than any distance inside the bounds, so
            // the ray always ends outside.
            var line = new Line(pt, pt + dir.Normalize * (poly.Bounds.Size.SumXY + 2));
            var ixs = poly.Intersect(line).ToList();
            if (allowBoundary)
            {
                // RefB is the ray; a boundary hit at its start means pt itself lies on the edge.
                if (ixs.Any(i => (i.Itype == INTERSECTION.BoundaryVertex || i.Itype == INTERSECTION.BoundaryOverlap) && i.RefB.AtStart))
                {
                    return CONTAIN.OnBoundary;
                }
            }
            var cnt = 0;
            // Only true crossings count; touching contacts do not change the winding.
            foreach (var ix in ixs.Where(i => i.IsCross))
            {
                // Just because this is a cross does not mean that the intersection vectors do not align
                // They could form an arrowhead, or be antiparallel, so more care needed
                var dir1 = ix.ExitRefs[0]?.Seg != null ? ix.ExitRefs[0].Seg.TangentAtT(ix.ExitRefs[0].T1)
                    : ix.EntryRefs[0].Seg.TangentAtT(ix.EntryRefs[0].T2);
                var onXSeg = ix.ExitRefs[0].SubSegment();
                var dir2 = onXSeg.EndTrendPoint - onXSeg.EndPoint;
                var angle1 = dir2.PolarAngle;
                var angle2 = line.Direction.PolarAngle;
                var angle3 = dir1.PolarAngle;
                // Bringing the difference into [-180, 180] makes its sign show which way the edge
                // turns relative to the ray.
                var angleDiff = angle3 - angle2;
                if (angleDiff > 180.0)
                {
                    angleDiff -= 360.0;
                }
                else if (angleDiff < -180.0)
                {
                    angleDiff += 360.0;
                }
                // Edges crossing from one side add and edges crossing the other way subtract, so a
                // point inside a doubly wound loop gets ±2.
                cnt -= Math.Sign(angleDiff);
            }
            // Any non-zero total counts as inside, unlike the even-odd rule.
            return cnt != 0 ? CONTAIN.Inside : CONTAIN.Outside;
        }

        /// <summary>
        /// Even-odd test: a ray from pt that leaves the bounds, where an odd number of crossings
        /// means inside. A ray from inside a square crosses one edge, while one from outside on the
        /// left crosses two.
        /// </summary>
        public static CONTAIN PointInsideEvenOddRule(Poly poly, Vector2 pt, Vector2 dir, bool allowBoundary)
        {
            var line = new Line(pt, pt + dir.Normalize * (poly.Bounds.Size.SumXY + 2));
            var ixs = poly.Intersect(line).ToList();
            if (allowBoundary)
            {
                if (ixs.Any(i => (i.Itype == INTERSECTION.BoundaryVertex || i.Itype == INTERSECTION.BoundaryOverlap) && i.RefB.AtStart))
                {
                    return CONTAIN.OnBoundary;
                }
            }
            // The low bit of the crossing count decides.
            return (ixs.Count(i => i.IsCross) & 1) != 0 ? CONTAIN.Inside : CONTAIN.Outside;
        }
        #endregion
        #region Intersect
        /// <summary>
        /// Splits the poly where two parts of it run along each other (a boundary overlap),
        /// returning the separate loops, each trimmed. Other intersection types return null. The
        /// local BuildSplitPoly copies the path from one split point to another, wrapping to the
        /// path's start when it runs off the end, and closes the copy when its ends meet.
        /// </summary>
        public List<Poly> SplitCoincidentIntersection(PolyIntersection pix)
        {
            // Starts with the remaining part of refStart's segment and copies whole segments until
            // refEnd's segment.
            Poly BuildSplitPoly(SegRef refStart, SegRef refEnd)
            {
                var poly = (Poly)CopySettings(new Poly());
                poly.AddLast(refStart.SubSegment());
                var seg = refStart.Seg.NextLoop();
                for (; seg != null && seg != refEnd.Seg; seg = seg.NextLoop())
                {
                    poly.AddLast(seg.Clone());
                }
                if (refEnd.Seg != null)
                {
                    // Running off the end without reaching refEnd means the section wraps round,
                    // so the pieces before refEnd are added at the front.
                    if (seg == null)
                    {
                        poly.AddFirst(refEnd.SubSegment());
                        seg = refEnd.Seg.PrevLoop();
                        for (; seg != null; seg = seg.PrevLoop())
                        {
                            poly.AddFirst(seg.Clone());
                        }
                    } 
                    else
                    {
                        poly.AddLast(refEnd.SubSegment());
                    }
                }
                poly.CheckSetEndClosed();
                return poly;
            }
            // Only overlaps are split here; point crossings are handled by the sequence builders.
            if (pix.Itype != INTERSECTION.BoundaryOverlap)
            {
                return null;
            }
            var rc = new List<Poly>();
            // Tells whether the overlap starts exactly at the start of each overlapping part.
            var isSp0 = pix.Point.FuzzyClose(pix.RefA.StartPoint, 0.001);
            var isSp1 = pix.Point.FuzzyClose(pix.RefB.StartPoint, 0.001);
            // When only one part begins at the overlap point, the overlapping pieces form their
            // own small loop and each remaining side forms another.
            if (isSp0 != isSp1)
            {
                var segNextLoop = pix.RefA.Seg?.NextLoop() == pix.RefB.Seg;
                var segPrevLoop = pix.RefB.Seg?.NextLoop() == pix.RefA.Seg;
                // When each overlapping segment is the other's successor, the overlap is the whole
                // poly and there is nothing to split off.
                if (segNextLoop && segPrevLoop)
                {
                    return null;
                }

                // The two overlapping pieces together make the small loop.
                var p0 = (Poly)CopySettings(new Poly());
                p0.AddLast(pix.RefA.SubSegment());
                p0.AddLast(pix.RefB.SubSegment());
                p0.CheckSetEndClosed();
                rc.Add(p0);
                // The remainder between the overlap's two ends becomes another loop, unless the
                // pieces are adjacent along that side.
                if (!segNextLoop)
                {
                    rc.Add(BuildSplitPoly(pix.ExitRefs[0], pix.EntryRefs[1]));
                }
                if (!segPrevLoop)
                {
                    rc.Add(BuildSplitPoly(pix.ExitRefs[1], pix.EntryRefs[0]));
                }
            }
            else
            {
                // Otherwise the poly splits into two loops, each starting with one of the
                // overlapping pieces.
                var p0 = BuildSplitPoly(pix.ExitRefs[0], pix.EntryRefs[1]);
                p0.AddFirst(pix.RefA.SubSegment());
                p0.CheckSetEndClosed();
                rc.Add(p0);

                p0 = BuildSplitPoly(pix.ExitRefs[1], pix.EntryRefs[0]);
                p0.AddFirst(pix.RefB.SubSegment());
                p0.CheckSetEndClosed();
                rc.Add(p0);
            }
            // Trim removes folds left where the split points meet.
            rc.ForEach(p => p.Trim());
            return rc;
        }

        /// <summary>
        /// Splits at the first overlap, then splits each resulting piece again until no overlaps
        /// remain. It returns null when there is no overlap or the split is not possible, which
        /// callers read as "leave the poly whole".
        /// </summary>
        public List<Poly> SplitCoincidentIntersections()
        {
            var pix = SelfIntersections().FirstOrDefault(i => i.Itype == INTERSECTION.BoundaryOverlap);
            if (pix == null)
            {
                return null;
            }
            var rc = new List<Poly>();
            // Pieces that cannot be split further are kept as they are.
            var sp = SplitCoincidentIntersection(pix);
            if (sp == null)
            {
                return null;
            }
            foreach (var poly in sp)
            {
                // Recursion ends once a piece has no overlap.
                var sp2 = poly.SplitCoincidentIntersections();
                if (sp2 == null)
                {
                    rc.Add(poly);
                }
                else
                {
                    rc.AddRange(sp2);
                }
            }
            return rc;
        }

        /// <summary>
        /// Cuts the path into sequences between self-crossings, the raw material for untangling.
        /// Each crossed segment is split at every crossing T into SegRef pieces, and each
        /// crossing's entry and exit refs are pointed at those pieces. Sequences are then built
        /// from every crossing in both directions, plus from the start of an open path. It returns
        /// null when there are no point crossings.
        /// </summary>
        public List<SegRefSeq> GenIxSequences()
        {
            var rc = new List<SegRefSeq>();
            var ix = SelfIntersections();
            // Only single-point crossings are used here; overlaps are split earlier by
            // SplitCoincidentIntersections.
            ix.RemoveAll(i => i.Itype != INTERSECTION.Point);
            if (ix.Count == 0)
            {
                return null;
            }
            List<SegRef> segrefsSplits = new List<SegRef>();
            foreach (var seg in Segments)
            {
                var ix2 = ix.Where(i => i.UsesSeg(seg)).ToList();
                if (ix2.Count == 0)
                {
                    continue;
                }
                // T values along this segment, mapped to crossing points and sorted so pieces come
                // out in order.
                var tPts = new SortedDictionary<double, Vector2>();
                foreach (var i2 in ix2)
                {
                    // Picks which side (index 0 or 1) of the crossing belongs to this segment.
                    var superId = i2.EntryRefs[0].Seg == seg || i2.ExitRefs[0].Seg == seg ? 0 : 1;
                    if (i2.EntryRefs[superId].Seg == seg)
                    {
                        MapPoint(i2.EntryRefs[superId].T2, i2.Point);
                    } else if (i2.ExitRefs[superId].Seg == seg)
                    {
                        MapPoint(i2.ExitRefs[superId].T1, i2.Point);
                    }
                }
                // Both ends of the segment are added unless a crossing is already there.
                if (tPts.First().Key != 0)
                {
                    tPts.Add(0, seg.StartPoint);
                }
                if (tPts.Last().Key != 1)
                {
                    tPts.Add(1, seg.EndPoint);
                }
                // Keyed by each piece's end T: crossings at T 0.3 and 0.7 give pieces keyed 0.3,
                // 0.7 and 1, covering [0,0.3], [0.3,0.7] and [0.7,1].
                var segSplits = new SortedDictionary<double, SegRef>();
                var tLast = tPts.First().Key;
                var ptLast = tPts.First().Value;
                foreach (var kp in tPts.Skip(1))
                {
                    // Each piece records the segment, its start point and T, and its end point and
                    // T.
                    segSplits[kp.Key] = new SegRef(seg, ptLast, tLast, kp.Value, kp.Key);
                    tLast = kp.Key;
                    ptLast = kp.Value;
                }
                // The crossing's entry ref becomes the piece ending at its T, and its exit ref
                // becomes the first piece beginning after that T.
                foreach (var pix in ix2)
                {
                    var superId = pix.EntryRefs[0].Seg == seg || pix.ExitRefs[0].Seg == seg ? 0 : 1;
                    if (pix.EntryRefs[superId].Seg == seg)
                    {
                        var tVal = pix.EntryRefs[superId].T2;
                        pix.EntryRefs[superId] = segSplits[tVal];
                    }
                    if (pix.ExitRefs[superId].Seg == seg)
                    {
                        var tVal = pix.ExitRefs[superId].T1;
                        // With pieces keyed by end T, an exit at 0.3 maps to the piece keyed 0.7,
                        // the one starting at 0.3.
                        pix.ExitRefs[superId] = segSplits.First(i => i.Key > tVal).Value;
                    }
                }
                segrefsSplits.AddRange(segSplits.Select(i => i.Value));
                // Keeps the first point seen for a T, so two crossings at the same T do not add a
                // duplicate key.
                void MapPoint(double t, Vector2 pt)
                {
                    if (!tPts.TryGetValue(t, out Vector2 ptFound))
                    {
                        tPts.Add(t, pt);
                    }
                }
            }
            // Each crossing starts two sequences, one for each direction flag passed to
            // FromIntersection.
            foreach (var pix in ix)
            {
                var seq = SegRefSeq.FromIntersection(pix, true, ix, segrefsSplits);
                if (seq != null)
                {
                    rc.Add(seq);
                }
                seq = SegRefSeq.FromIntersection(pix, false, ix, segrefsSplits);
                if (seq != null)
                {
                    rc.Add(seq);
                }
            }
            // An open path also has a sequence from its very first segment, which no crossing
            // starts.
            if (!Closed)
            {
                var seq = SegRefSeq.FromSegRef(new SegRef(First), ix, segrefsSplits);
                rc.Add(seq);
            }
            return rc;
        }

        /// <summary>
        /// Sorts the sequences by what lies on each side of them. The midpoint of the first
        /// non-null piece is tested with rays along its normal, one each way, and the index bits
        /// record which sides are not inside. 0 means inside on both sides, 1 outside only on the
        /// positive side, 2 outside only on the negative side, and 3 outside on both.
        /// </summary>
        public List<SegRefSeq>[] CategorizeIxSequences(PointInsideRule rule)
        {
            var seqs = GenIxSequences();
            if (seqs == null)
            {
                return null;
            }

            const int sMax = 4;
            var rc = new List<SegRefSeq>[sMax];
            // Open paths are closed with a phantom arc so inside tests work; the arc is removed
            // and the flag restored afterwards.
            var doPhants = false;
            if (!Closed)
            {
                doPhants = true;
                ClosePhantom();
            }
            foreach (var seq in seqs)
            {
                // The first non-null piece of the sequence supplies the test point and normal.
                var segMid = seq.Select(r => r.SubSegment()).FirstOrDefault(s => s != null);
                if (segMid != null)
                {
                    var dirN = segMid.NormalAtT(.5);
                    var dirP = dirN.Normalize;
                    // The normal is flipped for CW polys, so "positive" is the same geometric side
                    // whatever the winding.
                    if (Direction == DIR.CW)
                    {
                        dirP = -dirP;
                    }
                    // allowBoundary is false, so the start point on the edge itself does not end
                    // the test.
                    var inPos = rule(this, segMid.TtoPoint(.5), dirP, false);
                    var inNeg = rule(this, segMid.TtoPoint(.5), -dirP, false);
                    // Bit 0 is set when the positive side is not inside and bit 1 when the
                    // negative side is not inside.
                    var index = (inPos == CONTAIN.Inside ? 0 : 1) | (inNeg == CONTAIN.Inside ? 0 : 2);
                    if (rc[index] == null)
                    {
                        rc[index] = new List<SegRefSeq>();
                    }
                    rc[index].Add(seq);
                }
            }
            // Only a phantom arc added by ClosePhantom is removed, then the path is made open
            // again.
            if (doPhants)
            {
                if(Last.Phantom)
                {
                    Last.Detach();
                }
                Closed = false;
            }
            return rc;
        }

        /// <summary>
        /// Builds polys from each category of sequences. A closed poly winding against this one
        /// moves to the category with both bits flipped (sId ^ 3, so 1 and 2 swap and 0 and 3
        /// swap). Open pieces are coalesced, and the closed results (or all pieces, for an open
        /// source) join category 1, the set Untangle1 keeps.
        /// </summary>
        public List<Poly>[] CategorizeIxPolys(PointInsideRule rule)
        {
            List<SegRefSeq>[] rc = CategorizeIxSequences(rule);
            if (rc == null)
            {
                return null;
            }
            var rcf = new List<Poly>[4] {
                    new List<Poly>(),
                    new List<Poly>(),
                    new List<Poly>(),
                    new List<Poly>()
                };
            var rcsParts = new List<Poly>();
            for (var sId = 0; sId < rc.Length; ++sId)
            {
                // Empty categories have no list, and no polys are built for them.
                var polys = rc[sId] == null ? null : SegRefSeq.BuildPolys(rc[sId]);
                if (polys != null)
                {
                    foreach (var poly in polys)
                    {
                        // Pieces that did not close are set aside to be joined with others.
                        if (!poly.Closed)
                        {
                            rcsParts.Add(poly);
                            continue;
                        }
                        CopySettings(poly);
                        // The category is defined relative to this poly's winding, so reversed
                        // pieces swap sides.
                        var dir1 = poly.Direction == Direction ? sId : (sId ^ 3);
                        rcf[dir1].Add(poly);
                    }
                }
            }
            // Coalesce joins the loose pieces end to end where they meet.
            if (rcsParts.Count > 0)
            {
                var layerPart = new Layer(rcsParts);
                layerPart.Coalesce();
                layerPart.PolyUnits().Do(p => CopySettings(p));
                // For a closed source only joined pieces that close are kept; an open source keeps
                // open pieces too.
                if (Closed)
                {
                    rcf[1].AddRange(layerPart.PolyUnits().Where(p => p.Closed));
                }
                else
                {
                    rcf[1].AddRange(layerPart.PolyUnits());
                }
                layerPart.Clear();
            }

            return rcf;
        }


        /// <summary>
        /// Returns the simple pieces of a self-intersecting poly. It cleans this poly (Condense
        /// 0.003, Trim, Fix(6)), splits overlaps, and untangles each piece by crossings. When the
        /// fill is enabled, it re-nests the closed pieces and sets Hole by even-odd depth or
        /// non-zero winding, following the fill mode. It returns null when nothing needed
        /// untangling.
        /// </summary>
        public List<Poly> Untangled(PointInsideRule rule = null)
        {
            // These calls change this poly itself, not a copy.
            Condense(0.003);
            Trim();
            Fix(6);
            // Overlapping parts are split first, because the crossing-based untangle handles only
            // point crossings.
            var coincidants = SplitCoincidentIntersections();
            // With no overlaps the whole poly goes straight to Untangle1, which may return null.
            if (coincidants == null)
            {
                return Untangle1(rule);
            }
            var untangled = new List<Poly>();
            foreach (var p in coincidants)
            {
                var us = p.Untangle1(rule);
                if (us == null)
                {
                    untangled.Add(p);
                } else
                {
                    untangled.AddRange(us);
                }
            }
            // Fill rules only matter when the fill is shown; unfilled results are returned
            // unnested.
            var style = RenderStyle();
            if (style.FillStyleEnabled)
            {
                var lay1 = new Layer();
                // Closed pieces are nested into a temporary layer so their depths decide which are
                // holes.
                foreach (var pClosed in untangled.Where(p => p.Closed))
                {
                    lay1.NestUnit(pClosed, true);
                }
                lay1.AddRange(untangled.Where(p => !p.Closed));
                // Alternate fills alternate levels, so a poly is a hole when it sits at an
                // even-odd position; Winding uses the non-zero count.
                switch (style.FillMode.GetValueOrDefault())
                {
                    case FillMode.Alternate:
                        lay1.DoAllStrictPolysEvenOdd((poly, odd) =>
                        {
                            poly.Hole = !odd;
                        }, true);
                        break;

                    case FillMode.Winding:
                        lay1.DoAllStrictPolysNonZero((poly, nonZ) =>
                        {
                            poly.Hole = !nonZ;
                        }, 0);
                        break;
                }
                // Without a visible stroke a degenerate poly draws nothing, so it is removed.
                if (!style.LineStyleEnabled || style.LineWidth <= 0)
                {
                    lay1.AllStrictPolys().Where(p => p.IsDegenerate()).ToList().ForEach(p => p.Detach());
                }
                untangled = new List<Poly>(lay1.PolyUnits());
                lay1.Clear();
            }
            return untangled;
        }

        /// <summary>
        /// Untangles by crossings alone. It returns null for degenerate polys and for polys without
        /// point crossings. Tiny and degenerate pieces are dropped, category 1 is kept, and the
        /// other pieces and existing children are nested into the first category-1 poly that
        /// contains them. Open polys instead return every category in the order 1, 2, 0, 3.
        /// </summary>
        protected List<Poly> Untangle1(PointInsideRule rule)
        {
            if (IsDegenerate())
            {
                return null;
            }

            // Without an explicit rule, the fill mode picks it, as in Untangle.
            if(rule == null)
            {
                rule = RenderStyle().FillMode == FillMode.Winding
                   ? PointInsideNonZeroRule
                   : (PointInsideRule)PointInsideEvenOddRule;
            }
            // Nest (below) tries category-1 polys in order and stops at the first that accepts the
            // unit.
            var catPolyLists = CategorizeIxPolys(rule);
            void Nest(Poly polyx)
            {
                foreach (var poly in catPolyLists[1])
                {
                    if(poly.NestUnit(polyx, true))
                    {
                        return;
                    }
                }
            }
            if (catPolyLists == null)
            {
                return null;
            }
            // Closed pieces under 0.01 in area are slivers left by the splitting.
            for (var i = 0; i < catPolyLists.Length; ++i)
            {
                catPolyLists[i].RemoveAll(p => p.IsDegenerate() || (p.Closed && p.Area() < 0.01));
            }

            // Existing children are moved to whichever new piece now contains them.
            if (HasSubLayer && Closed)
            {
                foreach (var poly in SubLayer.PolyUnits().ToList())
                {
                    Nest(poly);
                }
            }

            // Open paths have no inside, so all pieces are kept.
            if (!Closed)
            {
                return catPolyLists[1].Concat(catPolyLists[2]).Concat(catPolyLists[0]).Concat(catPolyLists[3]).ToList();
            }
            var style = RenderStyle();
            // Category 0 (inside on both sides) pieces stay as nested children when the fill is
            // off or the stroke differs from the fill; otherwise they are dropped.
            if (!style.FillStyleEnabled || (style.LineStyleEnabled
                && style.LineWidth > 0 && style.LineColor != style.FillColor))
            {
                foreach (var poly in catPolyLists[0].Where(p=>p.Closed))
                {
                    Nest(poly);
                }
            }
            // Category 2 pieces always become children of a kept piece.
            foreach (var p in catPolyLists[2])
            {
                Nest(p);
            }

            // Category 1 (outside only on the positive side) pieces are the top-level results.
            return catPolyLists[1];
        }
        #endregion
        #region Largest Contained Rectangle

        /// <summary>
        /// Searches for a large rectangle inside a closed poly, trying each angle, several centres
        /// and a range of aspect ratios. For each combination it binary-searches the width, testing
        /// a rotated candidate for containment each time. It returns the best rectangle unrotated
        /// around its centre, together with its angle; callers must rotate it themselves. Open or
        /// zero-area polys return (Empty, 0).
        /// </summary>
        public (Rect2, double) LargestContainedRect(
            double maxAspectRatio = 15.0,
            double minWidth = 0.0,
            double minHeight = 0.0,
            int nTries = 20,
            double[] angles = null,
            double[] aspectRatios = null,
            Vector2[] origins = null)
        {
            // Only a closed outline has an interior to fit into.
            if (!Closed)
            {
                return (Rect2.Empty, 0);
            }
            if (angles == null)
            {
                angles = new[] { 0.0 };
            }
            // Works on a polyline resampled at most 1 unit apart (finer for short paths,
            // Length/100), so containment tests see only straight lines.
            var poly = new Poly(CurvePoints(Math.Min(Length / 100, 1)), true);
            if (poly.Count < 3 || poly.Area() == 0)
            {
                return (Rect2.Empty, 0);
            }
            var rect = poly.Bounds;
            // The binary search stops once the width bracket is under a fiftieth of the smaller
            // bounds dimension.
            var epsDist = rect.Size.MinXY / 50;

            // A full circle uses its centre; otherwise candidates are the centroid if inside plus
            // random interior points.
            if (origins == null)
            {
                if (First is EllipticalArc arc && arc.IsFull)
                {
                    origins = new[] { arc.Center };
                }
                else
                {
                    var originsT = new List<Vector2>();
                    var centroid = poly.Centroid();
                    if (poly.Contains(centroid) == CONTAIN.Inside)
                    {
                        originsT.Add(centroid);
                    }

                    // sample randomly in bounding box
                    var r = new Random(12345);
                    // A fixed seed makes the random sample, and so the result, the same on every
                    // run; at most 999 draws are made for up to nTries points.
                    var trials = 1000;
                    while (originsT.Count < nTries && --trials > 0)
                    {
                        var v = new Vector2(r.NextDouble() * rect.Width + rect.Min.x,
                                                r.NextDouble() * rect.Height + rect.Min.y);
                        if (poly.Contains(v) == CONTAIN.Inside && !originsT.Contains(v))
                        {
                            originsT.Add(v);
                        }
                    }
                    origins = originsT.ToArray();
                }
            }

            // The rectangle, its angle and its area so far; the area also prunes later candidates.
            var bestRect = Rect2.Empty;
            var bestAngle = 0.0;
            var bestArea = 0.0;
            foreach (var angle in angles)
            {
                // Each origin is replaced by the midpoints of its chords along the angle and
                // across it, which are better centred candidates.
                var intersections = new List<Vector2>();
                foreach (var orig in origins)
                {
                    var (pt0, pt2) = poly.IntersectPointAngle(orig, angle);
                    var v = (pt0 + pt2) / 2;
                    if (!intersections.Contains(v))
                    {
                        intersections.Add(v);
                    }
                    (pt0, pt2) = poly.IntersectPointAngle(orig, angle + 90.0);
                    v = (pt0 + pt2) / 2;
                    if (!intersections.Contains(v))
                    {
                        intersections.Add(v);
                    }
                }
                // Each centre's chord distances bound the largest rectangle that can be centred
                // there.
                foreach (var orig in intersections)
                {
                    var (pt0, pt2) = poly.IntersectPointAngle(orig, angle);
                    if (pt0.IsNaN || pt2.IsNaN)
                    {
                        continue;
                    }
                    // Twice the distance to the nearer crossing bounds the width, since the
                    // rectangle is centred on orig.
                    var d1 = Math.Min((orig - pt0).SquaredLength, (orig - pt2).SquaredLength);
                    var minWid = 2 * Math.Sqrt(d1);
                    var (pt3, pt4) = poly.IntersectPointAngle(orig, angle + 90.0);
                    if (pt3.IsNaN || pt4.IsNaN)
                    {
                        continue;
                    }
                    var d2 = Math.Min((orig - pt3).SquaredLength, (orig - pt4).SquaredLength);
                    var minHigh = 2 * Math.Sqrt(d2);
                    // Candidates whose bounding width times height cannot beat the best area are
                    // skipped.
                    if (minWid * minHigh >= bestArea)
                    {
                        //
                        // find best aspect and size
                        //
                        List<double> aspects = new List<double>();
                        if (aspectRatios != null)
                        {
                            aspects.AddRange(aspectRatios);
                        }
                        else
                        {
                            // Without given ratios, aspects run from at least 1 upward in steps of
                            // 0.5 to below maxAspectRatio, narrowed by the current best. With
                            // nothing found yet, minWidth 0 and minHeight 0, that is 1, 1.5, up to
                            // 14.5.
                            var aspectMin = Math.Max(1.0,
                                 Math.Max(minWidth / minHigh,
                                 bestArea / (minHigh * minHigh)));
                            var aspectMax = Math.Min(maxAspectRatio,
                                 Math.Min(minWid / minHeight,
                                 minWid * minWid / bestArea));
                            // Divisions by a zero minHeight or bestArea give infinity, which
                            // Math.Min then ignores.
                            for (var aspect = aspectMin; aspect < aspectMax; aspect += 0.5)
                            {
                                aspects.Add(aspect);
                            }
                        }

                        foreach (var aspectRatio in aspects)
                        {
                            // The width cannot exceed the chord width nor, at this aspect, the
                            // chord height times the aspect.
                            var xHigher = Math.Min(minWid, minHigh * aspectRatio);
                            if (xHigher * minHigh < bestArea)
                            {
                                continue;
                            }
                            // The lower bound starts from the width that would only equal the best
                            // area at this aspect.
                            var xLower = Math.Max(minWidth, Math.Sqrt(bestArea * aspectRatio));
                            // Binary search on width: a rectangle that fits raises the lower bound
                            // and one that does not lowers the upper bound.
                            while (xHigher - xLower >= epsDist)
                            {
                                var xMid = (xLower + xHigher) / 2;
                                var yMid = xMid / aspectRatio;

                                var dif = new Vector2(xMid, yMid) / 2;
                                var recCand = new Rect2(orig - dif, orig + dif);
                                var polyRect = new Poly(recCand);
                                polyRect.RotateAt(angle, orig);
                                // Touching the boundary is allowed, so a rectangle fitted exactly
                                // along a straight side still counts.
                                if (poly.Contains(polyRect, true) != CONTAIN.Outside)
                                {
                                    bestRect = recCand;
                                    bestAngle = angle;
                                    bestArea = xMid * yMid;
                                    xLower = xMid;  // we are searching from bottom up
                                }
                                else
                                {
                                    xHigher = xMid;
                                }
                            }
                        }
                    }
                }
            }

            return (bestRect, bestAngle);
        }

        /// <summary>
        /// Finds the crossing nearest to point on the line through it at angle, and on the line at
        /// angle + 180. It returns (backward, forward), with NaN for a side that has no crossing.
        /// </summary>
        public (Vector2, Vector2) IntersectPointAngle(Vector2 point, double angle)
        {
            var forward = Intersect(Line.FromPtDirection(point, Vector2.FromAngle(angle), LINETYPE.LINE))
                .Select(i => i.Point).ToList();
            var ptForward = Vector2.NaN;
            if (forward.Count != 0)
            {
                // Sorts by squared distance from point, so the first entry is the nearest
                // crossing.
                forward.Sort((a, b) => Math.Sign((point - a).SquaredLength - (point - b).SquaredLength));
                ptForward = forward[0];
            }
            var backward = Intersect(Line.FromPtDirection(point, Vector2.FromAngle(angle + 180.0), LINETYPE.LINE))
                .Select(i => i.Point).ToList();
            var ptBackward = Vector2.NaN;
            if (backward.Count != 0)
            {
                backward.Sort((a, b) => Math.Sign((point - a).SquaredLength - (point - b).SquaredLength));
                ptBackward = backward[0];
            }
            // The backward point comes first in the tuple, matching the (pt0, pt2) pairs in
            // LargestContainedRect.
            return (ptBackward, ptForward);
        }
        #endregion

        #region PathCursor
        /// <summary>
        /// Walks a poly by arc length: Ref is the current segment and T, Position the distance
        /// covered, and Length the whole poly's length. CapLine uses it to find a point a set
        /// distance in from either end.
        /// </summary>
        public class PathCursor
        {
            public SegRef Ref;
            public double Position;
            public double Length;

            /// <summary>
            /// Fraction of the total length covered so far.
            /// </summary>
            public double T
            {
                get { return Position / Length; }
            }

            /// <summary>
            /// t is clamped to 0..1 and the cursor then advances that fraction of the length from
            /// the first segment.
            /// </summary>
            public PathCursor(Poly poly, double t = 0)
            {
                t = Math2.MinMax(t, 0, 1);
                Ref = new SegRef(poly.First, 0);
                Length = Ref.Seg.Poly().Length;
                if (t > 0)
                {
                    Increment(Length * t);
                }
            }

            public void Reset()
            {
                Ref = new SegRef(Ref.Seg.Poly().First, 0);
                Position = 0;
            }

            /// <summary>
            /// Advances by distance along the segments, moving to the next one each time a
            /// segment's end is reached. Negative distances count as zero, so it never moves
            /// backward. At the end of the last segment Position becomes Length and the distance
            /// left over is returned.
            /// </summary>
            public double Increment(double distance)
            {
                var remaining = Math.Max(0, distance);
                var seg = Ref.Seg;
                var t = Ref.T;
                while (remaining > 0)
                {
                    // PathIncrement advances t within one segment and returns the distance it
                    // could not cover there.
                    var left = seg.PathIncrement(ref t, remaining);
                    Position += remaining - left;
                    remaining = left;
                    // Reaching t = 1 means the segment is used up, so the walk goes on from the
                    // start of the next one.
                    if (t == 1)
                    {
                        if (seg.Next() == null)
                        {
                            Position = Length;
                            break;
                        }
                        t = 0;
                        seg = seg.Next();
                    }
                }
                Ref = new SegRef(seg, t);
                return remaining;
            }
        }
        #endregion PathCursor
    }
}
