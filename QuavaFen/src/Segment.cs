using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using static System.Math;

namespace QuavaFen {

	/// <summary>
	/// Base of every path segment. A segment is linked either through its SegPath or, when it has
	/// no Path, through its Symbiont, and never through both.
	/// </summary>
	public abstract class Segment : IExpandableElement {
		public object Tag;

		public const double EpsilonEndPoint = 1e-07;

		// ---------------------------------------------------------------------------
		// what each kind of segment has to provide
		public abstract Segment Clone();
		public abstract Vector2 StartPoint { get; set; }
		public abstract Vector2 EndPoint { get; set; }
		public abstract Rect2 Bounds { get; }
		public abstract Vector2 TtoPoint(double t);
		public abstract double PointToT(Vector2 pt);
		public abstract Vector2 NormalAtT(double t);
		public abstract Vector2 TangentAtT(double t);
		public abstract Vector2 StartTrendPoint { get; }
		public abstract Vector2 EndTrendPoint { get; }
		public abstract IEnumerable<double> DerivativePointsT();
		public abstract double Length { get; }
		public abstract bool LengthEQ0 { get; }
		public abstract double DistanceToPoint(Vector2 pt);
		public abstract Vector2 NearestPointToPoint(Vector2 pt);
		public abstract Segment Reverse();
		public abstract IEnumerable<Segment> Offset(double d);
		public abstract (Segment, Segment) SplitSegment(double t);
		public abstract Segment SubSegment(double t1, double t2);
		public abstract Segment SubSegment(Vector2 pt1, Vector2 pt2);
		public abstract IEnumerable<double> ToLines(double len);
		public abstract double PathIncrement(ref double t, double distance);
		public abstract void Transform(Matrix2 mat);
		public abstract void Fix(int places = Math2.PLACES);
		public abstract IEnumerable<Intersection> Intersect(Segment seg);
		public abstract CLASSIFYLR ClassifyPoint(double t);
		public abstract IEnumerable<PlotCursor> Plot(PlotDevice plotDev);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public abstract string DisplayName { get; }

		public SegPath Path {
			get;
			internal set;
		}

		// a segment in no SegPath (e.g. in a DrateVik Poly) is linked, detached and told of changes through its symbiont
		[Browsable(false), DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public ISegSymbiont Symbiont { get; set; }
		/// <summary>
		/// A segment in a path ignores its Symbiont, so navigation, OnChange and Detach use only
		/// the path's links while Path is set.
		/// </summary>
		ISegSymbiont Sym => Path == null ? Symbiont : null;

		// a prev or next of null means we're at the end of an open path
		Segment _NextCircular, _PrevCircular;
		/// <summary>
		/// With no symbiont this returns the raw stored link, which on a closed path wraps from the
		/// last segment to the first.
		/// </summary>
		public Segment NextCircular { get { return Sym != null ? Sym.NextCircular : _NextCircular; } internal set { _NextCircular = value; } }	// could be null
		public Segment PrevCircular { get { return Sym != null ? Sym.PrevCircular : _PrevCircular; } internal set { _PrevCircular = value; } }	// could be null

		// this returns null, if there is no next seg in this path
		// can use this to iterate over a path's segments
		public Segment Next {
			get {
				if (Sym != null) return Sym.Next;
				// Stops at the wrap-around: on a closed path the last segment's NextCircular is
				// First, which is reported as null here.
				if (NextCircular == null || NextCircular == Path?.First) return null;
				return NextCircular;
			}
		}
		// this returns the first segment, if the path is closed, and we are at the end
		// can use this to iterate along connected segments, no matter whether the path is open or closed
		public Segment NextLoop {
			get {
				if (Sym != null) return Sym.NextLoop;
				// Without a path, or on an open one, this is the same as Next, so the last segment
				// gives null.
				if (!(Path?.Closed ?? false)) return Next;
				return NextCircular;			// which for the last is the first
			}
		}

		// this returns null, if there is no prev seg in this path
		public Segment Prev {
			get {
				if (Sym != null) return Sym.Prev;
				// Mirrors Next: on a closed path the first segment's PrevCircular is Last, which
				// is reported as null here.
				if (PrevCircular == null || PrevCircular == Path?.Last) return null;
				return PrevCircular;
			}
		}

		// this returns the last forward segment, if the path is closed, and we are at the first
		public Segment PrevLoop {
			get {
				if (Sym != null) return Sym.PrevLoop;
				if (!(Path?.Closed ?? false)) return Prev;
				return PrevCircular;
			}
		}

		public bool Phantom { get; set; }   // phantoms are invisible and unselectable

		public bool IsFirstOpen {
			get {
				// A symbiont-linked segment is first-open exactly when its symbiont reports no
				// looped predecessor.
				if (Sym != null) return PrevLoop == null;
				if (Prev != null) return false;       // not first seg
				return !(Path?.Closed ?? false);
			}
		}
		public bool IsLastOpen {
			get {
				if (Sym != null) return NextLoop == null;
				if (Next != null) return false;       // not last seg
				return !(Path?.Closed ?? false);
			}
		}

		/// <summary>
		/// Always true when there is no looped predecessor.
		/// </summary>
		public bool IsForward() {
			// ..this -> |this -> this| -> this..
			// the prev segment (assuming closed loop) whether curved, straight and long or short
			// to the end tangent at this continues into this, we believe it still progresses 
			// forward over this because they tangents don't double back, i.e. are not in opposite
			// directions
			return PrevLoop == null || PrevLoop.Chord.Inverse
				.Dot(new Line(StartPoint, StartPoint + TangentAtT(0).Normalize, LINETYPE.Line)) <= 0;
		}

		public int Id { get; set; }
		/// <summary>
		/// Incremented by every constructor, so the first Id is 1. CopySettings overwrites Id, so a
		/// copy carries its source's Id rather than a new one.
		/// </summary>
		public static int SegId;	// unique IDs for all segments

		//
		// ---------------------------------------------------------------------------
		public Segment() { Id = ++SegId; }

		// copy what ctor set
		public Segment CopySettings(Segment seg) {
			// Copies onto seg and returns seg, so it can wrap a constructor call inline.
			seg.Id = Id;
			seg.Phantom = Phantom;
			seg.Tag = Tag;
			return seg;
		}

		// ---------------------------------------------------------------------------
		protected void OnChange([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
			// At most one of these fires: Sym is null whenever Path is set.
			Path?.OnChange();
			Sym?.PropertyChanged(this, propertyName);
		}

		// setter to only notify when things change, not when the value is the same
		protected void SetProperty<T>(ref T field, T value,
				[System.Runtime.CompilerServices.CallerMemberName] string propertyName = null, Action act = null, bool actOnly = false) {
			// Notifies only on a real change. With actOnly the field is not assigned and act must
			// store the value, but the comparison still uses the field.
			if (!EqualityComparer<T>.Default.Equals(field, value)) {
				if (!actOnly) field = value;
				act?.Invoke();
				OnChange(propertyName);
			}
		}

		// ---------------------------------------------------------------------------

		public bool TinRange(double t) => TRange.Contains(t);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public virtual Range TRange => Range.UnitRange;
		/// <summary>
		/// Exact comparisons. A subclass whose TRange does not start at 0 never reports a start.
		/// </summary>
		public bool TisStart(double t) => TRange.Min == 0 && t == 0;
		public bool TisEnd(double t) => TRange.Max == 1 && t == 1;

		// find a point +-dist away from t, clamped to [0,1]
		// dir must have abs == 1
		public Vector2 TrendPoint(double t, int dir, double delta = 0.001) {
			// Step in t chosen so one step is about delta along the curve. For example, Length 10
			// and delta 0.001 give dt 0.0001. With Length 0, dt is infinite and t clamps to an end
			// on the first step.
			Vector2 pt = TtoPoint(t);
			double dt = delta / Length;
			// Squared so it can be compared with SquaredLength without a square root.
			delta *= delta;
			dir = Sign(dir);
			// Walks until the point has moved more than delta or t reaches 0 or 1. dir has been
			// reduced to its sign.
			for(; ;) {
				t = Math2.MinMax(t + dir * dt, 0, 1);
				Vector2 ptt = TtoPoint(t);
				if (t == 0 || t == 1) return ptt;
				if ((ptt - pt).SquaredLength > delta) return ptt;
			}
		}

		public virtual bool IsLoop { get { return false; } }
		public (Segment, Segment) Split(double t) {
			Vector2 pt = TtoPoint(t);
			// Snaps t to an exact end when it is within 1e-10 of one, or lands on an end point, so
			// SplitSegment sees 0 or 1.
			if (Math2.FuzzyEQ0(t, 1e-10) || pt == StartPoint)
				t = 0;
			else if (Math2.FuzzyEQ1(t, 1e-10) || pt == EndPoint)
				t = 1;
			(Segment s1, Segment s2) = SplitSegment(t);
			Segment[] newSegments = new Segment[2];
			int i = 0;
			// Slot order is kept: a null first piece leaves the first item of the result null.
			foreach (Segment s in new Segment[] { s1, s2 })
				if (s == null)
					i++;
				else
					newSegments[i++] = s;
			return (newSegments[0], newSegments[1]);
		}
		public Segment Detach() {
			// Only one of these can be non-null, as Sym is null while Path is set.
			Path?.Remove(this);
			Sym?.Detach(this);
			return this;
		}

		/// <summary>
		/// ToLines yields the t at the end of each piece. Each piece starts where the previous one
		/// ended, beginning at StartPoint. Every line gets this segment's Id, Phantom and Tag.
		/// </summary>
		public List<Line> CurvesToLines(double curveSegmentLength) {
			var lines = new List<Line>();
			Vector2 start = StartPoint;
			foreach (double t in ToLines(curveSegmentLength)) {
				Vector2 end = TtoPoint(t);
				lines.Add((Line)CopySettings(new Line(start, end, LINETYPE.Line)));
				start = end;
			}
			return lines;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public Line Chord { get { return new Line(StartPoint, EndPoint, LINETYPE.Line); } }

		[Flags]public enum EndPoints { None = 0, Start = 1, End = 2, Both = Start | End };
		public EndPoints Connected() {
			EndPoints endPoints =
				PrevCircular != null && StartPoint.FuzzyClose(PrevCircular.EndPoint, 0.001) ? EndPoints.Start : EndPoints.None;
			if (NextCircular != null)
				if (EndPoint.FuzzyClose(NextCircular.StartPoint, 0.001)) endPoints |= EndPoints.End;
			return endPoints;
		}
		public void Connect(EndPoints ends = EndPoints.Both) {
			if (ends.HasFlag(EndPoints.Start)) ConnectStart();
			if (ends.HasFlag(EndPoints.End)) ConnectEnd();
		}
		public Vector2 GetEndpoint(EndPoints end) {
			switch (end) {
				case EndPoints.Start: return StartPoint;
				case EndPoints.End: return EndPoint;
				default: throw new ArgumentOutOfRangeException("end");
			}
		}
		public void SetEndpoint(EndPoints end, Vector2 v) {
			switch (end) {
				case EndPoints.Start: StartPoint = v; break;
				case EndPoints.End:	 EndPoint = v; break;
				default: throw new ArgumentOutOfRangeException("end");
			}
		}
		public void ConnectStart() {
			Segment prev = PrevLoop;
			// The prev != this check skips a single-segment closed path, where the segment is its
			// own neighbour.
			if (prev != null && prev != this) prev.EndPoint = StartPoint;
		}

		public void ConnectEnd() {
			Segment next = NextLoop;
			if (next != null && next != this) next.StartPoint = EndPoint;
		}

		public bool IsConnectedEnd(double epsilon = 0.001) {
			Segment next = NextLoop;
			// A segment that is its own neighbour is never treated as connected.
			if (next == null || next == this) return false;
			return next.StartPoint.FuzzyClose(EndPoint, epsilon);
		}
		public void TestConnectEnd(double epsilon = 0.001) {
			if (IsConnectedEnd(epsilon)) NextLoop.StartPoint = EndPoint;
		}

		// if this is a really small seg (like epsilon) delete it, and make
		// others that use it's endpoints match
		// returns whether current is nuked
		public bool Condense(double epsilon) {
			// The threshold is never below 0.001. For example, epsilon 1e-5 still condenses
			// segments up to 0.001 long.
			if (Length > Math.Max(epsilon, 0.001)) return false;
			// At an open end the single neighbour takes over the end point. In the middle, both
			// neighbours are moved to meet at this segment's t = 0.5 point.
			if (IsFirstOpen) {
				NextLoop.StartPoint = StartPoint;
				Detach();
			} else if (IsLastOpen) {
				PrevLoop.EndPoint = EndPoint;
				Detach();
			} else {
				Vector2 pt = TtoPoint(0.5);
				NextLoop.StartPoint = pt;
				PrevLoop.EndPoint = pt;
				Detach();
			}
			return true;
		}

		public SegVertex PointVertex(double t) {
			return new SegVertex(this, t);
		}

		public IEnumerable<SegVertex> Vertices() {
			yield return PointVertex(0);
			// The start is always yielded, and derivative points only when they are strictly
			// inside.
			foreach (double t in DerivativePointsT().Where(t => !TisStart(t) && !TisEnd(t)))
				yield return PointVertex(t);
			// The end point is left out when the next segment starts there, so a shared vertex is
			// not yielded twice.
			if (NextLoop == null || !EndPoint.FuzzyClose(NextLoop.StartPoint, 0.001))
				yield return PointVertex(1);
		}

		public List<Segment> OffsetSegment(double offset) {
			var list = new List<Segment>(Offset(offset));
			// Mixed results drop their phantom pieces. An all-phantom result is kept only when
			// both neighbours exist.
			if (list.Any(s => s.Phantom)) {
				//don't offset phantom segments
				if (list.Any(s => !s.Phantom)) list.RemoveAll(s => s.Phantom);
				else if (NextLoop == null || PrevLoop == null) list.Clear();
			}
			return list;
		}

		//tests if seg1 and seg2 intersect, do a simple bbox check within straight segments, pass to type specific tests for more complex situations
		public static IEnumerable<Intersection> Intersect(Segment seg1, Segment seg2) {
			// Lines use TrueBounds instead of Bounds. If the boxes are more than 0.001 apart
			// (squared gap over 1e-6), the type-specific test is skipped.
			Rect2 bbox1 = seg1 is Line ? ((Line)seg1).TrueBounds : seg1.Bounds;
			Rect2 bbox2 = seg2 is Line ? ((Line)seg2).TrueBounds : seg2.Bounds;
			if (bbox1.GapTo(bbox2).SquaredLength > 1e-06) return Enumerable.Empty<Intersection>();
			return seg1.Intersect(seg2);
		}

		public static IEnumerable<Intersection> IntersectSegs(Segment seg1, Segment seg2) {
			foreach (Intersection ix in Intersect(seg1, seg2)) {
				if (ix.Itype == INTERSECTION.COINCIDENT) {
					yield return ix;
				} else if (ix.Ref1.Seg.NextLoop == ix.Ref2.Seg && ix.Ref1.AtOrNearEnd && ix.Ref2.AtOrNearStart) {
					// adjacent segments meeting end to start are not intersections
				} else if (ix.Ref2.Seg.NextLoop == ix.Ref1.Seg && ix.Ref2.AtOrNearEnd && ix.Ref1.AtOrNearStart) {
					// adjacent segments meeting end to start are not intersections
				} else
					yield return ix;
			}
		}

		//detects if ref1's startpoint intersects with the beginning or the end of seg2
		static void CheckShared(List<Intersection> ixList, ref SegRef r1, ref SegRef r2) {
			// Only endpoints within 0.001 of each other count. Both refs are nulled once they
			// match, even if no intersection is added, so each endpoint is used once.
			if (r1 == null || r2 == null || !r1.StartPoint.FuzzyClose(r2.StartPoint, 0.001)) return;
			bool miter = false;
			// Two lines always give ARROW. Curves give MITER when their tangents are parallel or
			// antiparallel within 0.004.
			if (!(r1.Seg is Line && r2.Seg is Line)) {
				Vector2 t1 = r1.Seg.TangentAtT(r1.T).Normalize;
				Vector2 t2 = r2.Seg.TangentAtT(r2.T).Normalize;
				// same or opposite direction
				miter = t1.FuzzyEQ(t2, 0.004) || t1.FuzzyEQ(-t2, 0.004);
			}
			Intersection range = new Intersection(miter ? INTERSECTION.MITER : INTERSECTION.ARROW, r1.Seg, r1.T, r2.Seg, r2.T);
			// Fuzzy marks a match that is within 0.001 but not within 1e-7.
			range.Fuzzy = !r1.StartPoint.FuzzyEQ(r2.StartPoint, EpsilonEndPoint);		// full epsilon
			if (range.RangeCheck())
				if (!ixList.Any(i => i.UsesPoint(range.Point, 0.001))) ixList.Add(range);
			r1 = null;
			r2 = null;
		}

		static void CheckCoincEnd(List<Intersection> ixList, ref SegRef r1, Segment seg2, bool swap) {
			if (r1 == null) return;

			// Tests whether r1's endpoint lies within 0.001 of seg2.
			Vector2 np = seg2.NearestPointToPoint(r1.StartPoint);
			if (!r1.StartPoint.FuzzyClose(np, 0.001))
				return;
			// Within 1e-8 the endpoint is taken as touching seg2 directly (a T junction).
			bool connect = r1.StartPoint.FuzzyEQ(np, 1e-08);	// exact: T junct
			if (!connect) {
				// Otherwise r1's tangent is extended outward (reversed at t = 0 so it points away
				// from the segment) and crossed with seg2's tangent line. The foot point is moved
				// to that crossing when it stays within 0.001, and rejected if it lies behind the
				// extension.
				Line l = Line.FromPtDirection(r1.StartPoint, r1.Seg.TangentAtT(r1.T) * (r1.T == 0 ? -1.0 : 1.0), LINETYPE.Line);
				Line l2 = Line.FromPtDirection(np, seg2.TangentAtT(seg2.PointToT(np)), LINETYPE.Line);
				Vector2 pt = l.IntersectInfiniteLines(l2);
				if (!pt.IsNaN && r1.StartPoint.FuzzyClose(pt, 0.001)) np = pt;
				connect = np.ClassifyFB(l, 1e-08) != CLASSIFYFB.BEHIND;
			}
			if (connect) {
				Intersection range = new Intersection(INTERSECTION.CROSS, r1.Seg, r1.T, seg2, seg2.PointToT(np));
				range.Fuzzy = range.Ref1.Extended = !range.Ref1.StartPoint.FuzzyEQ(np, EpsilonEndPoint);	// full
				if (range.RangeCheck())
					if (!ixList.Any(i => i.UsesPoint(range.Point, 0.001))) ixList.Add(swap ? range.Swap() : range);
				// r1 is nulled only when a connection was found, so a later call cannot reuse it.
				r1 = null;
			}
		}

		public static List<Intersection> CheckEndPoints(List<Intersection> ixList, Segment geoseg1, Segment geoseg2) {
			SegRef seg1_s = new SegRef(geoseg1, 0);
			SegRef seg1_e = new SegRef(geoseg1, 1);
			SegRef seg2_s = new SegRef(geoseg2, 0);
			SegRef seg2_e = new SegRef(geoseg2, 1);

			// Endpoints already covered by an existing intersection's t range are excluded from
			// further checks.
			foreach (Intersection ix in ixList) {
				if (ix.Ref1.TRange.Contains(0)) seg1_s = null;
				if (ix.Ref1.TRange.Contains(1)) seg1_e = null;
				if (ix.Ref2.TRange.Contains(0)) seg2_s = null;
				if (ix.Ref2.TRange.Contains(1)) seg2_e = null;
			}
			//test two miters
			CheckShared(ixList, ref seg1_s, ref seg2_s);
			CheckShared(ixList, ref seg1_s, ref seg2_e);
			CheckShared(ixList, ref seg1_e, ref seg2_s);
			CheckShared(ixList, ref seg1_e, ref seg2_e);
			CheckCoincEnd(ixList, ref seg1_s, geoseg2, false);
			CheckCoincEnd(ixList, ref seg1_e, geoseg2, false);
			// swap is true so that Ref1 stays on geoseg1 for intersections found from geoseg2's
			// ends.
			CheckCoincEnd(ixList, ref seg2_s, geoseg1, true);
			CheckCoincEnd(ixList, ref seg2_e, geoseg1, true);
			return ixList;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public string Description => null;

	}
}
