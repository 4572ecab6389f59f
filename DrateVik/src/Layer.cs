using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using QuavaFen;

namespace DrateVik {
  /// <summary>
  /// A layer is an ordered list of Units drawn sequentially with the boundaries of
  /// polygonal units acting as clipping regions
  /// </summary>
  [DebuggerDisplay("Layer ({Units.Count})")]
  public class Layer : Unit {
    public Layer() {
      Units = new List<Unit>();
    }
    
    public Layer(IEnumerable<Unit> list)
      : this() {
      AddRange(list);
    }

    public Layer(params Unit[] list)
      : this(list.AsEnumerable()) {
    }

    

    /// <summary>
    /// Event handler called when a sub-unit has a property value (subject to persistence) changes
    /// </summary>
    /// <param name="sender">Sub-unit actually changing</param>
    /// <param name="propertyName">Property changed</param>
    /// <param name="persistent">If true, property change should be logged in Undo stack</param>
    public override void OnSubChange(object sender, string propertyName, bool persistent) {
      // The "Units." prefix lets listeners tell a child's change from a change to the layer
      // itself.
      if (sender is Unit)
        // relay event of unit change as if this unit had changed
        RaisePropertyChanged("Units." + propertyName, persistent);
    }

    /// <summary>
    /// Return a clone of this layer including all settings and all units
    /// </summary>
    /// <returns></returns>
    public override Unit Clone() {
      var layer = CloneSettings();
      foreach (var unit in Units)
        layer.Add(unit.Clone());
      return layer;
    }

    /// <summary>
    /// Return a clone of this layer with all settings but no units.
    /// </summary>
    /// <returns></returns>
    public Layer CloneSettings() {
      return (Layer)CopySettings(new Layer());
    }

    /// <summary>
    /// List of composite units in the layer in rendering order
    /// </summary>
    public List<Unit> Units { get; protected set; }

    /// <summary>
    /// Implementation of IParent for Layer object
    /// </summary>
    /// <param name="child">child to find (must be a Unit)</param>
    /// <returns>index of (first) child in my list or -1 if not found</returns>
    public override int ChildIndex(object child) {
      var u = child as Unit;
      if (u == null)
        throw new ArgumentException("ChildIndex: must be Unit");
      return Units.IndexOf(u);
    }

    /// <summary>
    /// Implementation of IParent interface
    /// </summary>
    /// <param name="inx">index of child wanted</param>
    /// <returns>child at given index</returns>
    public override object ChildFromIndex(int inx) {
      return Units[inx];
    }

    /// <summary>
    /// Return union of all layer's child polys or sublayer polys
    /// that are not themselves layers (I.e. only polys that directly
    /// belong to this layer)
    /// </summary>
    /// <returns></returns>
    public override IEnumerable<Poly> FirstPolys() {
      return Units.SelectMany(u => u.FirstPolys());
    }

    public IEnumerable<Poly> FirstStrictPolys() {
      // Only Poly and Layer units are kept. The walk descends into child layers but not into the
      // sublayers of polys.
      return Units
        .Where(u => u is Layer || u is Poly)
        .SelectMany(u => {
          var layer = u as Layer;
          if (layer == null)
            return new[] { u as Poly };
          return layer.FirstStrictPolys();
        });
    }
    /// <summary>
    /// Enumerate layer's direct polygon sub-units
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Poly> PolyUnits() {
      return Units.OfType<Poly>();
    }

    /// <summary>
    /// Return union of all polys below this layer
    /// </summary>
    /// <returns></returns>
    public override IEnumerable<Poly> AllPolys() {
      return Units.SelectMany(u => u.AllPolys());
    }

    /// <summary>
    /// Return union of all units below this layer
    /// </summary>
    /// <returns></returns>
    public override IEnumerable<Unit> AllUnits() {
      return Units.SelectMany(u => u.AllUnits());
    }

    /// <summary>
    /// Return union of all polys below this layer
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Poly> AllStrictPolys() {
      return AllUnits().OfType<Poly>();
    }

    /// <summary>
    /// "Unpack" this layers such that if it was added to a parent layer, all
    /// child layers would appear one level higher and this layer would be empty.
    /// </summary>
    /// <returns>A unit that can be selected after this operation</returns>
    public override Unit Explode() {
      // Children are exploded from a copy because exploding may replace entries in Units.
      foreach (var unit in Units.ToList())
        unit.Explode();
      if (Parent != null) {
        // First is read before the units move to the parent.
        var answer = First;
        Layer.ReplaceUnit(this, Units);
        return answer;
      }
      return this;
    }

    /// <summary>
    /// Remove the given unit from my sub-unit list
    /// </summary>
    /// <param name="unit"></param>
    /// <returns>True if unit was found</returns>
    public bool Remove(Unit unit) {
      if (Units.Remove(unit)) {
        unit.Parent = null;
        RaisePropertyChanged("Units", true);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Remove the given units from my sub-unit list
    /// </summary>
    /// <param name="list"></param>
    public void Remove(IEnumerable<Unit> list) {
      // Raises one notification for the whole batch, even when nothing was removed.
      foreach (var unit in list) {
        if (Units.Remove(unit))
          unit.Parent = null;
      }
      RaisePropertyChanged("Units", true);
    }

    public void RemovePolys(Func<Poly, bool> action) {
      var remove = PolyUnits().Where(p => action(p)).ToList();
      Remove(remove);
    }

    /// <summary>
    /// Remove all units and return the list of previously existing units
    /// </summary>
    /// <returns></returns>
    public List<Unit> DetachAll() {
      // Returns the old list object itself; the layer starts a new one.
      Units.ForEach(u => u.Parent = null);
      var old = Units;
      Units = new List<Unit>();
      RaisePropertyChanged("Units", true);
      return old;
    }

    public override object DetachChild(object sel) {
      var unit = sel as Unit;
      if (unit != null)
        Remove(unit);
      return sel;
    }

    /// <summary>
    /// Add a new units after a given units already in the layer
    /// </summary>
    /// <param name="unit">Unit existing in this layer to precede the unit being inserted</param>
    /// <param name="newUnit"></param>
    public void AddAfter(Unit unit, Unit newUnit) {
      // If unit is not in this layer, IndexOf gives -1 and newUnit goes to the front.
      Units.Insert(Units.IndexOf(unit) + 1, newUnit);
      newUnit.Parent = this;
      RaisePropertyChanged("Units", true);
    }

    /// <summary>
    /// Insert the given unit at the given position
    /// </summary>
    /// <param name="index"></param>
    /// <param name="unit"></param>
    public void Insert(int index, Unit unit) {
      Units.Insert(index, unit);
      unit.Parent = this;
      RaisePropertyChanged("Units", true);
    }

    /// <summary>
    /// Add the sequence of newly created units to the end of this layer's
    /// unit list. If any unit is really a folder, the contents of that folder will
    /// be inserted into this one to avoid long chains of single unit layers
    /// </summary>
    /// <param name="list"></param>
    public void Add(params Unit[] list) {
      foreach (var unit in list) {
        var folder = unit as Folder;
        // A folder is not added itself; its units are moved in flat. Folders nested inside it are
        // added as they are, because AddRange does not unpack them.
        if (folder != null) {
          AddRange(folder.Units);
        } else {
          Units.Add(unit);
          unit.Parent = this;
        }
      }
      RaisePropertyChanged("Units", true);
    }

    public void AddUnit(Unit unit) {
      Add(unit);
    }

    public void AddRange(IEnumerable<Unit> list) {
      // An empty list raises no notification. The sequence is enumerated twice.
      if (list.Any()) {
        foreach (var unit in list) {
          Units.Add(unit);
          unit.Parent = this;
        }
        RaisePropertyChanged("Units", true);
      }
    }

    public Unit this[string name] => Find(name);

    public void MoveUnitUp(Unit unit) {
      var n = Units.IndexOf(unit);
      if (n <= 0)
        return;
      Units.RemoveAt(n);
      Units.Insert(n - 1, unit);
      RaisePropertyChanged("Units", true);
    }

    public void MoveUnitDown(Unit unit) {
      var n = Units.IndexOf(unit);
      // When n is greater than Count - 2 the unit is already last.
      if (n < 0 || n > Units.Count - 2)
        return;
      Units.RemoveAt(n);
      Units.Insert(n + 1, unit);
      RaisePropertyChanged("Units", true);
    }

    public Unit Find(string name) {
      foreach (var unit in Units)
        if (unit.Name == name)
          return unit;
      return null;
    }

    public virtual void Clear() {
      // Each Remove raises its own notification before the final one.
      while (Units.Count > 0)
        Remove(First);
      RaisePropertyChanged("Units", true);
    }

    public int Count => Units.Count;

    public Unit First => Units.FirstOrDefault();

    public Unit Last => Units.LastOrDefault();

    /// <summary>
    /// Display name of this layer
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      return string.IsNullOrWhiteSpace(Name) ? "Layer" : $"Layer ({Name})";
    }

    public void SetDirection(DIR direction) {
      FirstStrictPolys().Do(p => p.SetDirection(direction));
    }

    public void SetHoles(bool hole) {
      PolyUnits().Do(p => p.Hole = hole);
    }

    public int NumSegs => FirstPolys().Sum(p => p.NumSegs);

    /// <summary>
    /// Replace the given unit with zero or more other units. Units remains
    /// in the parent layer at the same position however it's the caller's
    /// responsibility to dispose of the unit as this function removes it from
    /// the layer.
    /// </summary>
    /// <param name="unit"></param>
    /// <param name="newUnits"></param>
    public void ReplaceUnit(Unit unit, IEnumerable<Unit> newUnits) {
      if (newUnits == null)
        return;
      // The new units go directly after the replaced unit, which is then removed so they take its
      // slot. If newUnits contains unit, it stays in front of them.
      InsertRange(newUnits.Where(u => u != unit), unit);
      if (!newUnits.Contains(unit))
        Remove(unit);
    }

    public void ReplaceUnit(Unit unit, params Unit[] newUnits) {
      ReplaceUnit(unit, (IEnumerable<Unit>)newUnits);
    }

    /// <summary>
    /// Insert a units after a given unit that must already be a child of this layer.
    /// </summary>
    /// <param name="newUnits"></param>
    /// <param name="unitAfter"></param>
    public void InsertRange(IEnumerable<Unit> newUnits, Unit unitAfter = null) {
      // A null unitAfter inserts at the front, not the end. Index 0 with a non-null unitAfter
      // means it was not found. No change notification is raised.
      var index = unitAfter == null ? 0 : Units.IndexOf(unitAfter) + 1;
      if (unitAfter != null && index == 0)
        throw new ArgumentException("Unit not found");
      foreach (var unit in newUnits)
        unit.Parent = this;
      Units.InsertRange(index, newUnits);
    }

    /// <summary>
    /// Remove all sub-units from layer and append them to our units list. If
    /// unitAfter is non-null, units are added to our list after that unit
    /// otherwise we just append then.
    /// </summary>
    /// <param name="layer"></param>
    /// <param name="unitAfter"></param>
    public void Transfer(Layer layer, Unit unitAfter = null) {
      // Units are taken from the front and each is inserted after the previous one, so their order
      // is kept.
      while (layer.Count > 0) {
        var unit = layer.First;
        layer.Remove(unit);
        if (unitAfter != null) {
          AddAfter(unitAfter, unit);
          unitAfter = unit;
        } else
          Add(unit);
      }
    }

    public void TransferTo(Layer layer, int index = 0) {
      // Units are taken from the back and each is inserted at the same index, so they end up in
      // their original order starting at index.
      while (layer.Count > 0) {
        var unit = layer.Last;
        layer.Remove(unit);
        Insert(index, unit);
      }
    }

    /// <summary>
    /// Move all the indicated polygons to this layer. The polys are detached
    /// from their parents at the point they are removed from the parent and added
    /// here.
    /// </summary>
    /// <param name="polys"></param>
    public void TransferRange(IEnumerable<Poly> polys) {
      foreach (var poly in polys)
        Add(poly.Detach());
    }

    public override Rect2 Bounds {
      get {
        // An empty layer gives Rect2.Empty.
        var answer = Rect2.Empty;
        foreach (var unit in Units)
          answer.Enclose(unit.Bounds);
        return answer;
      }
    }

    public override Rect2 VisibleBounds {
      get {
        var answer = Rect2.Empty;
        if (Visible) {
          foreach (var unit in Units)
            answer.Enclose(unit.VisibleBounds);
        }
        return answer;
      }
    }

    /// <summary>
    /// Enumerate all segments in all polys in all layers below this one
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Segment> Segments() {
      foreach (var unit in Units) {
        var poly = unit as Poly;
        if (poly != null) {
          foreach (var seg in poly.AllSegments())
            yield return seg;
        } else {
          var lyr = unit as Layer;
          if (lyr != null)
            foreach (var seg in lyr.Segments())
              yield return seg;
        }
      }
    }

    /// <summary>
    /// For all polys contained in me (to arbitrary depths) round all vertices and arc radii to "places" decimal digits of precision
    /// </summary>
    /// <param name="places">Decimal digits of precision to round to</param>
    public override void Fix(int places) {
      foreach (var unit in Units)
        unit.Fix(places);
    }

    /// <summary>
    /// Transform this unit and all child units by the given affine transform
    /// </summary>
    /// <param name="mat">affine transformation matrix</param>
    public override void Transform(Matrix2 mat) {
      // Suppressed so that each child's transform does not raise its own change.
      using (SuppressChange) {
        base.Transform(mat);
        foreach (var unit in Units)
          unit.Transform(mat);
      }
    }

    /// <summary>
    /// Transform the layer from its current size/position to fit in the given rectangle
    /// </summary>
    /// <param name="rc"></param>
    public void Fit(Rect2 rc) {
      Transform(rc.FitMatrixNoStretch(Bounds));
      Condense(0.001);
    }

    /// <summary>
    /// Add a new segment to this layer. This will try to find an existing poly to append to
    /// and will create as new poly if no unclosed polys exist or the segment is closed
    /// </summary>
    /// <param name="seg"></param>
    public void Attach(Segment seg, Style ds = null) {
      // A full ellipse always becomes its own closed poly. Other segments join the first open poly
      // with a matching style that accepts them, or start a new poly.
      if (seg is EllipticalArc && ((EllipticalArc)seg).IsFull) {
        Add(new Poly(seg) { Closed = true, Style = ds });
        return;
      } else {
        foreach (var p in FirstStrictPolys().Where(p => !p.Closed))
          if (Style.Matches(p.Style, ds))
            if (p.Attach(seg))
              return;
      }
      Add(new Poly(seg) {Style = ds});
    }

    /// <summary>
    /// Convert a GraphicsPath to a layer with polys and segments. N.B. This uses a gloss form for
    /// segment types other than line and Bezier -- it just caputures the points onto a polyline and doesn't
    /// record the fact that the polyline is a simple segent.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static Layer FromGraphicsPath(GraphicsPath path) {
      var data = path.PathData;

      var bounds = Rect2.Empty;
      foreach (var pt in data.Points)
        bounds.Enclose(pt.Vector2());

      var layer = new Layer();
      var contour = new Poly();
      var pccnt = 0;
      for (var i = 0; i < data.Points.Length; i++) {
        // The low three bits of a GDI+ path point type hold the point kind; the higher bits are
        // flags such as CloseSubpath.
        var type = (PathPointType)((int)data.Types[i] & 7);
        var flags = (PathPointType)((int)data.Types[i] & (~7));
        var fpt = data.Points[i].Vector2();
        switch (type) {
        case PathPointType.Start:
          pccnt = 0;
          if (contour.Count > 0) {
            layer.NestUnit(contour);
            contour = new Poly();
          }
          break;
        case PathPointType.Line:
          pccnt = 0;
          // A line runs from the previous point, which exists because every figure begins with a
          // Start point.
          contour.AddLast(new Line(data.Points[i - 1].Vector2(), data.Points[i].Vector2()));
          break;
        case PathPointType.Bezier:
          // Bezier points come in threes after the current point. On the third one a curve is
          // built from points i-3 to i.
          if (++pccnt == 3) {
            contour.AddLast(new Curve(data.Points[i - 3].Vector2(), data.Points[i - 2].Vector2(),
              data.Points[i - 1].Vector2(), data.Points[i].Vector2()));
            pccnt = 0;
          }
          break;
        }
        if (flags.HasFlag(PathPointType.CloseSubpath)) {
          if (contour.Count > 0) {
            // A closing line is added only when the figure does not already end at its start.
            if (!fpt.FuzzyEQ(contour.StartPoint, 1e-10))
              contour.AddLast(new Line(fpt, contour.StartPoint));
            contour.Closed = true;
            layer.NestUnit(contour);
            contour = new Poly();
          }
        }
      }
      if (contour.Count > 0)
        layer.NestUnit(contour);

      layer.OptimizeStyle();
      // Tolerance is 1/400 of the smaller bounds side. For example, text 40 units tall gives 0.1.
      // The y flip below does not change the size.
      var epsilon = bounds.Size.MinXY / 400;
      layer.Condense(epsilon);
      layer.Trim();
      // GDI+ y runs downward.
      layer.ScaleVector(new Vector2(1, -1)); // flip y axis
      // Only the top-level polys are forced positive. Nested polys keep their flipped direction,
      // so negative ones are marked as holes next.
      layer.SetDirection(DIR.POS);
      // The GraphicsPath tool doesn't appear to track hole directions, so we
      // set them here.
      layer.AllPolys().Do(p => p.Hole = p.Direction == DIR.NEG);
      return layer;
    }

    public static Layer FromString(string text, FontFamily fontFamily, FontStyle fontStyle,
      float emSize, Vector2 origin, StringFormat format) {
      using (var gp = new GraphicsPath()) {
        gp.AddString(text, fontFamily, (int)fontStyle, emSize, origin.PointF(), format);
        return FromGraphicsPath(gp);
      }
    }

    /// <summary>
    /// Remove all very-close points from all polys in this layer (recursively)
    /// </summary>
    /// <param name="epsilon"></param>
    public void CleanUp(double epsilon) {
      FirstStrictPolys().Do(p => p.CleanUp(epsilon));
    }

    /// <summary>
    /// Remove points in polys that lie close to a straight line or simple curve connecting
    /// indicated start and end five indexes of points
    /// </summary>
    /// <param name="epsilon"></param>
    public void Smooth(double epsilon) {
      FirstStrictPolys().Do(p => p.Smooth(epsilon));
    }

    /// <summary>
    /// Create circular arcs where three consecutive vertices lie close to a common circle. This function should be called
    /// 'conservatively' on floating point coordinates as it may create circle arc segments that traverse large distances
    /// with small inter-vertex distances causing approximate circles to be created opposed to, being traversed linearly
    /// </summary>
    /// <param name="epsilon"></param>
    public void SmoothArcs(double epsilon) {
      FirstStrictPolys().Do(p => p.SmoothArcs(epsilon));
    }

    /// <summary>
    /// Merge all adjacent arcs in all polys to a single poly if it's a full circle
    /// </summary>
    /// <param name="epsilon"></param>
    public void MergeArcs(double epsilon) {
      FirstStrictPolys().Do(p => p.MergeArcs(epsilon));
    }

    /// <summary>
    /// Recognize and replace curves with circular arcs
    /// </summary>
    /// <param name="epsilon">Distance error allowed (e.g. inches)</param>
    public void SmoothCurves(double epsilon) {
      FirstStrictPolys().Do(p => p.SmoothCurves(epsilon));
    }

    /// <summary>
    /// Remove colinear segments connected end-to-end
    /// </summary>
    /// <param name="epsilon"></param>
    public void Condense(double epsilon = 0.001) {
      FirstStrictPolys().Do(p => p.Condense(epsilon));
    }

    /// <summary>
    /// Replace all curve segments with linear segments
    /// Scan for lines that might simplify the poly by detecting long, but short-deviation joins between segments
    /// </summary>
    public void ClearLinearCurves() {
      FirstStrictPolys().Do(p => p.ClearLinearCurves());
    }

    /// <summary>
    /// Remove doubled points such as would be created by knockout or pattern expansion tools
    /// </summary>
    public void Trim() {
      FirstStrictPolys().Do(p => p.Trim());
    }

    public void Coalesce() {
      // Child layers are coalesced first, and empty polys are dropped before matching ends.
      foreach (var layer in Units.OfType<Layer>())
        layer.Coalesce();
      // Remove any empty Polys found below this
      RemovePolys(p => p.Count == 0);
      // The Coalesce function assumes that all polys are not closed to
      // start with and all polys are created such that the directions match
      // the styles, i.e. if one line should be reversed, the polys are
      // "incomplete" loops.
      foreach (var gp in PolyUnits().GroupBy(p => p.Style, new Style.StyleComparer())) {
        var list = gp.ToList();
        var done = false;
        do {
          done = false;
          // Only polys with the same style are joined. After each join the scan restarts because
          // endpoints have changed. It stops when a full pass joins nothing.
          foreach (var p1 in list.Where(p => !p.Closed && p.Count > 0)) {
            foreach (var p2 in list) {
              if (p1 == p2)
                continue;
              if (p2.Closed || p2.Count == 0)
                continue;
              // The ends face the same way, so p2 is reversed before testing for end-to-start.
              if (p1.StartPoint.FuzzyClose(p2.StartPoint) ||
                  p1.EndPoint.FuzzyClose(p2.EndPoint))
                p2.Reverse();
              if (p1.EndPoint.FuzzyClose(p2.StartPoint)) {
                // Snapping the endpoint first makes the joined chain exactly continuous.
                p2.StartPoint = p1.EndPoint;
                p1.Append(p2);
                done = true;
                break;
              } else if (p1.StartPoint.FuzzyClose(p2.EndPoint)) {
                p2.EndPoint = p1.StartPoint;
                p1.Prepend(p2);
                done = true;
                break;
              }
            }
            if (done) {
              p1.CheckSetEndClosed();
              break;
            }
          }
        } while (done);
      }
      // Removes polys emptied by merging.
      RemovePolys(p => p.Count == 0);
    }

    /// <summary>
    /// Return true if this layer (clearly stated) is completely contained in the argument
    /// polygon. If only the bounds fit in the argument polygon, false is still returned
    /// </summary>
    /// <param name="poly"></param>
    /// <returns></returns>
    public override bool ContainedBy(Poly poly, bool allowBoundary = false) {
      // An empty layer is contained by any poly.
      return FirstPolys().All(p => (int)poly.Contains(p, allowBoundary) <= (allowBoundary ? 1 : 0));
    }

    /// <summary>
    /// Push the given unit down into children units that will contain it. If there are none
    /// of my child units that will contain it, create a nested poly and insert the unit
    /// here.
    /// </summary>
    /// <param name="unit"></param>
    public override bool NestUnit(Unit unit, bool allowBoundary = true) {
      var lyr = unit as Layer;
      if (lyr != null) {
        // we only want to execute this loop if we really know its all layers including
        // units in unit's own hierarchy
        foreach (var u in lyr.Units.ToList())
          NestUnit(u, allowBoundary);
        lyr.Detach();
        return true;
      }
      // The first existing child that accepts the unit takes it.
      foreach (var u in Units) {
        if (u.NestUnit(unit, allowBoundary))
          return true;
      }
      // Didn't find a place for us in the existing units then
      foreach (var u in Units.ToList())
        unit.NestUnit(u, allowBoundary);
      Add(unit.Detach());
      return true;
    }

    /// <summary>
    /// Nest all contents
    /// </summary>
    /// <returns></returns>
    public Layer Nest(bool allowBoundary = true) {
      var dst = new Layer();
      // Each NestUnit call detaches First from this layer, which is what lets the loop end.
      while (Count > 0)
        dst.NestUnit(First, allowBoundary);
      Transfer(dst);
      return this;
    }

    /// <summary>
    /// Unnest all units that are inside holes. This ignores nesting
    /// in units that are first-level children of this layer. The polys
    /// are hence assumed to be the main layer that everything is related to.
    /// </summary>
    public void UnNest() {
      using (SuppressChange) {
        // Moves units whose grandparent is a hole poly up to this layer. The list is taken before
        // any detach.
        foreach (var u in AllUnits()
          .Where(u => u.Parent.Parent is Poly && ((Poly)u.Parent.Parent).Hole)
          .ToList())
          Add(u.Detach());
      }
    }

    public void SetPaintOrder() {
      using (SuppressChange) {
        var list = new List<Unit>();
        foreach (var unit in Units) {
          if (unit is Layer)
            ((Layer)unit).SetPaintOrder();
          else if (unit is Poly && ((Poly)unit).HasSubLayer)
            ((Poly)unit).SubLayer.SetPaintOrder();
          // A unit goes in front of the first listed unit whose bounds it encloses, so containers
          // paint before their contents.
          var u1 = list.FirstOrDefault(u => unit.Bounds.Contains(u.Bounds));
          if (u1 == null)
            list.Add(unit);
          else
            list.Insert(list.IndexOf(u1), unit);
        }
        // Clear and AddRange re-parent the reordered units while notifications are suppressed.
        Clear();
        AddRange(list);
      }
    }

    public void DoAllStrictPolysEvenOdd(Action<Poly, bool> action, bool odd = true) {
      foreach (var p in PolyUnits()) {
        // The flag alternates with each nesting depth; top-level polys get odd.
        action(p, odd);
        if (p.HasSubLayer)
          p.SubLayer.DoAllStrictPolysEvenOdd(action, !odd);
      }
    }

    public void DoAllStrictPolysNonZero(Action<Poly, bool> action, int cnt = 0) {
      foreach (var p in PolyUnits()) {
        // Winding count: NEG adds 1 and anything else subtracts 1; filled means the count is
        // nonzero. For example, a NEG outline (1) around a POS hole (0) leaves the hole unfilled.
        var n = cnt + (p.Direction == DIR.NEG ? 1 : -1);
        action(p, n != 0);
        if (p.HasSubLayer)
          p.SubLayer.DoAllStrictPolysNonZero(action, n);
      }
    }

    /// <summary>
    /// Return the nearest manipulable thing in the layer nearest the given point.
    /// It's up to the caller to decide what to do with it. Narrow is the fence-post problem
    /// where we also hit objects when we're this close to them
    /// </summary>
    /// <param name="point"></param>
    /// <param name="maxDistance"></param>
    /// <returns></returns>
    public override double NearestHit(Vector2 point, out object selectable, double maxDistance, bool ignoreVisibility = true) {
      selectable = null;
      // 1e300 means nothing was hit.
      var best = 1e300;
      if (!Visible && !ignoreVisibility)
        return best;

      foreach (var u in Units) {
        var d = u.NearestHit(point, out var sel, maxDistance, ignoreVisibility);
        if (HitDistLT(d, best, maxDistance)) {
          best = d;
          selectable = sel;
        }
      }
      // Return minimum distance so far (It might be 1e300)
      return best;
    }

    public override IEnumerable<object> MarqueeSelect(Rect2 marquee) {
      foreach (var u in Units)
        if (u.Visible)
          foreach (var o in u.MarqueeSelect(marquee))
            yield return o;
    }

    /// <summary>
    /// Convert all the objects in this layer to non-bezier, line based polys
    /// </summary>
    public void CurvesToLines() {
      FirstStrictPolys().Do(p => p.CurvesToLines());
    }

    public void Atomize() {
      FirstStrictPolys().Do(p => p.Atomize());
    }

    /// <summary>
    /// Convert bezier segments to circular arc segment approximations based
    /// on empirically computed best matching circular arcs. Lines are
    /// used if no circle fits the requested epsilon. This replaces all
    /// segments in this poly with Arc and Line segments as returned
    /// by Curve.GetBiarcs
    /// </summary>
    public void CurvesToCircArcs(double epsilon) {
      FirstStrictPolys().Do(p => p.CurvesToCircArcs(epsilon));
    }

    /// <summary>
    /// Convert all Arcs to Bezier chains based on the Biarc technique.
    /// This should only be called on individual curves (not groups)
    /// </summary>
    public void ArcsToCurves() {
      FirstStrictPolys().Do(p => p.ArcsToCurves());
    }

    public override void OnDraw(RenderContext rc) {
      foreach (var u in Units)
        u.Draw(rc);
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static Pen _RectPen;
    public const double PixelCloseness = 0.86;

    // Pen for drawing highlight
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static Pen RectPen {
      get {
        // Created once and shared. Semi-transparent dark red, 2 px wide.
        if (_RectPen == null)
          _RectPen = new Pen(Color.FromArgb(192, Color.DarkRed), 2);
        return _RectPen;
      }
    }

    public override void DrawHighlight(DrawContext dc, int level) {
      // At nested levels only the children are highlighted, one level deeper.
      if (level > 0) {
        foreach (var u in Units)
          u.DrawHighlight(dc, level + 1);
        return;
      }
      Rect2 r;
      // An empty layer under a poly highlights the poly's bounds. The rectangle is inflated 3
      // pixels in device space.
      if (Count == 0)
        if (Parent is Poly)
          r = (Parent as Poly).Bounds;
        else
          return;
      else
        r = Bounds;
      var rect = r.Transform(dc.Transform).Inflated(3);
      dc.Graphics.DrawRectangle(RectPen, rect.Rectangle());
    }

    /// <summary>
    /// Generate plotter commands for the layer's visible and output polys
    /// </summary>
    /// <param name="plotDev"></param>
    /// <returns></returns>
    public IEnumerable<PlotCursor> Plot(PlotDevice plotDev) {
      if (!Visible)
        yield break;
      foreach (var poly in PolyUnits()) {
        foreach (var pc in poly.Plot(plotDev))
          yield return pc;
      }
    }

    /// <summary>
    /// Rasterize at the given scale.
    /// </summary>
    /// <param name="scale"></param>
    /// <returns></returns>
    public Layer Rasterize(long scale) {
      // Y is negated for the device and flipped back afterwards.
      var plotDev = new PlotDevice(Matrix2.ScaleMatrix(new Vector2(scale, -scale)));
      var tmp = Rasterize(plotDev);
      tmp.ScaleVector(new Vector2(1, -1));
      return tmp;
    }

    public Layer Rasterize(PlotDevice plotDev) {
      var newLayer = CloneSettings();
      foreach (var poly in PolyUnits()) {
        var np = poly.Rasterize(plotDev);
        newLayer.Add(np);
      }
      return newLayer;
    }

    /// <summary>
    /// Start the current figure and append polys that represent this layer. Note that GraphicsPath
    /// treats any sub-layers as holes. This is a post-pass that then uses the FromGraphicsPath function
    /// to attempt to "uncombine" really separate lines.
    /// N.B. This function throws away units that are non-planar like curves, Arcs, etc.
    /// </summary>
    /// <param name="path"></param>
    public override void BuildPath(GraphicsPath path) {
      if (!Visible)
        return;
      foreach (var u in Units)
        u.BuildPath(path);
    }

    #region Serialization

    /// <summary>
    /// Save the details about this object and its contents in the given element
    /// </summary>
    /// <param name="parent"></param>
    protected override void OnSaveXml(XElement parent) {
      var child = parent.AddElement("units");
      foreach (var unit in Units)
        unit.SaveXml(child);
    }

    /// <summary>
    /// Load the details about this layer and its contents from the given element
    /// </summary>
    /// <param name="layerNode"></param>
    protected override void OnLoadXml(XElement layerNode) {
      var childNodes = layerNode.Element("units");
      if (childNodes != null) {
        foreach (var node in childNodes.Elements()) {
          var unit = LoadXml(node);
          // Loading through Add flattens any folder units.
          Add(unit);
        }
      }
    }

    #endregion Serialization

    /// <summary>
    /// Remove crossing intersections between polygons breaking up the polys
    /// at the intersections but leaving the layer otherwise unchanged
    /// </summary>
    public void Untangle() {
      foreach (var unit in Units.ToList()) {
        var p = unit as Poly;
        if (p != null) {
          p.Untangle();
        } else {
          var l = unit as Layer;
          if (l != null)
            l.Untangle();
        }
      }
    }

    /// <summary>
    /// The Purify function reworks all paths so they become segmented and
    /// each segment will be divided into parts that are inside or outside of
    /// any other polygons. The result is that the intersection of all polys
    /// multiplied by two will be totally removed leaving only the union. Note
    /// that this function will reset direction and holes to be full fill.
    /// This is currently used in view style for fill "Clean-up Intersections"
    /// to create a simpler model layer. The results of this clean-up should
    /// *not* be archived as it breaks the linkage between two poly-sublayer
    /// sections
    /// </summary>
    public Unit Purify() {
      using (SuppressChange) {
        Untangle();
        Condense();
        Trim();
        foreach (var unit in Units.ToList()) {
          var lyr = unit as Layer;
          if (lyr != null)
            lyr.Purify();
          else {
            var mp = unit as Poly;
            if (mp != null)
              mp.Purify();
          }
        }
      }
      return this;
    }

    /// <summary>
    /// Move all the units in this layer to its parent layer. Conceptually this
    /// empties the layer, however it's the caller's responsibility to dispose
    /// of it.
    /// </summary>
    /// <returns></returns>
    public Layer Collapse() {
      void coll(Layer l) {
        foreach (var nested in l.Units.OfType<Layer>().ToList()) {
          // Innermost layers are collapsed first. Each nested layer's units are inserted after it,
          // in order, and then it is detached.
          coll(nested);
          l.Transfer(nested, nested);
          nested.Detach();
        }
      }

      using (SuppressChange)
        coll(this);
      return this;
    }

    #region Style Coders

    /// <summary>
    /// Change this unit and any sub-units to render with
    /// no inherited styles. This way the effective style does
    /// not change if it's moved somewhere else.
    /// </summary>
    public override void RealizeStyle() {
      base.RealizeStyle();
      Units.Do(u => u.RealizeStyle());
    }

    public override void OptimizeStyle() {
      base.OptimizeStyle();
      Units.Do(u => u.OptimizeStyle());
      if (Count > 1) {
        // Examine LineColor
        var lc = Units.Select(u => u.Style.LineColor).Distinct(Math2.Matches);
        if (lc.Count() == 1) {
          var c = lc.First();
          if (c != Color.Empty) {
            Units.Do(u => u.Style.LineColor = Color.Empty);
            Style.LineColor = c;
          }
        }
        else if (lc.All(c => c != Color.Empty)) {
          Style.LineColor = Color.Empty;
        }
        // Holes are left out of the fill, top and bottom hoisting.
        var nonholes = Units.Where(u => !(u is Poly && ((Poly)u).Hole));
        var fc = nonholes.Select(u => u.Style.FillColor).Distinct(Math2.Matches);
        if (fc.Count() == 1) {
          var c = fc.First();
          if (c != Color.Empty) {
            nonholes.Do(u => u.Style.FillColor = Color.Empty);
            Style.FillColor = c;
          }
        }
        else if (fc.All(c => c != Color.Empty)) {
          Style.FillColor = Color.Empty;
        }
        var top = nonholes.Select(u => u.Style.Top).Distinct();
        if (top.Count() == 1) {
          var t = top.First();
          if (t.HasValue) {
            nonholes.Do(u => u.Style.Top = null);
            Style.Top = t;
          }
        }
        else if (top.All(c => c.HasValue)) {
          Style.Top = null;
        }
        var bottom = nonholes.Select(u => u.Style.Bottom).Distinct();
        if (bottom.Count() == 1) {
          var b = bottom.First();
          if (b.HasValue) {
            nonholes.Do(u => u.Style.Bottom = null);
            Style.Bottom = b;
            return;
          }
        }
        else if (bottom.All(c => c.HasValue)) {
          Style.Bottom = null;
        }
      }
    }

    /// <summary>
    /// Reset this layer to defaults by
    /// resetting all holes to false and all styles to <see cref="Style.Default"/>
    /// Reset this layer styles to fill the entire area with black pen that
    /// does not overlap with adjacent layers. These styles will have
    /// no top or bottom so they render on the same level as all other layers.
    /// All sub-layers will be set to inherit the same style so the feeds
    /// are disabled but the colors are passed through.
    /// </summary>
    public void ResetStyle() {
      Style = null;
      var ls = LayeredStyle();
      // Black lines and width -1 are set only when the inherited style leaves them unset.
      if (ls.LineColor == Color.Empty)
        Style.LineColor = Color.Black;
      if (ls.LineWidth == null)
        Style.LineWidth = -1;
      foreach (var unit in Units) {
        var lyr = unit as Layer;
        if (lyr != null)
          lyr.ResetStyle();
        else {
          unit.Style = null;
          var poly = unit as Poly;
          if (poly != null) {
            poly.Hole = false;
            if (poly.HasSubLayer)
              poly.SubLayer.ResetStyle();
          }
        }
      }
    }
    #endregion Style Coders

    #region Editing Helpers

    public enum UnitKind {
      Gear,
      [Description("Rack Gear")]
      RackGear,
      [Description("Internal Gear")]
      InternalGear,
      [Description("Regular Poly")]
      RegularPoly,
      Ellipse,
      Text,
      [Description("Path Text")]
      PathText,
    }

    public static Font DefaultFont = new Font("Arial Rounded MT Bold", 144);

    /// <summary>
    /// Add units to a layer/poly by doing a smart fit into aspect ratios bounding
    /// boxes, etc.
    /// PathText is a special case as for this alone a new sub-poly is created with
    /// a curve instead of just a Text.
    /// </summary>
    /// <param name="unitKind"></param>
    public Unit Add(UnitKind unitKind) {
      Rect2 FixRect(double[] aspectRatios) {
        var poly = Parent as Poly;
        var rect = (poly != null) ? poly.Bounds : Bounds;
        if (rect.IsEmpty)
          rect = new Rect2(new Vector2(-5, -5), new Vector2(5, 5));
        if (poly != null) {
          var r = poly.LargestContainedRect(15, 0, 0, 20, null, aspectRatios).Item1;
          if (!r.IsEmpty)
            rect = r;
        }
        // Inset by 10% of the smaller side less 0.5. For example, a 10 x 10 box inflates by -0.5
        // on each side; at 5 x 5 it is unchanged, and smaller boxes grow.
        rect.Inflate(rect.Size.MinXY * -0.1 + 0.5); // Proportional-0.5 inches.
        rect = rect.Fix(0);
        return rect;
      }

      Unit unit = null;
      Rect2 rect = Rect2.Empty;
      switch (unitKind) {
      case UnitKind.Gear:
      {
        rect = FixRect(new[] { 1.0 });
        unit = new Gear { TipDiameter = rect.Width };
        break;
      }
      case UnitKind.RackGear:
      {
        rect = FixRect(new[] { 16, 12, 8, 4, 1.0 });
        var rack = new RackGear();
        unit = rack;
        // Teeth are dropped down to 3, then the module is shrunk 5% at a time down to 0.2, until
        // the rack fits the width.
        while (rack.Bounds.Width > rect.Width && rack.NumberOfTeeth > 3)
          rack.NumberOfTeeth -= 1;
        while (rack.Bounds.Width > rect.Width && rack.Module > 0.2)
          rack.Module *= 0.95;
        if (rack.Height > rect.Height)
          rack.Height = rect.Height;
        break;
      }
      case UnitKind.InternalGear:
      {
        rect = FixRect(new[] { 1.0 });
        unit = new InternalGear { OuterDiameter = rect.Width };
        break;
      }
      case UnitKind.RegularPoly:
      {
        rect = FixRect(new[] { 1.0 });
        unit = new RegularPolygon { Radius = rect.Width / 2 };
        break;
      }
      case UnitKind.Ellipse:
      {
        rect = FixRect(null);
        unit = new Poly(new EllipticalArc(Vector2.Zero, rect.Size.x / 2, rect.Size.y / 2,
          DIR.POS, 0)) { Closed = true };
          break;
      }
      case UnitKind.Text:
      {
        var text = new Text(Vector2.Zero, 25, 1, "Text", 0, HorzAlignment.Center, VertAlignment.Center, DefaultFont);
        unit = text;
        rect = FixRect(new[] { text.Bounds.Aspect });
        var scale = rect.FitMatrix(text.Bounds).Scaling.MinXY;
        text.Height *= scale;
        break;
      }
      // Path text positions itself by its backing curve, so it is added and returned here instead
      // of using the common centering below.
      case UnitKind.PathText:
      {
        var pathPoly = new Poly();
        var curve = new Curve(new Vector2(-20, -10), new Vector2(-15, 12), new Vector2(15, 12), new Vector2(20, -10));
        pathPoly.AddLast(curve);
        var pathText = new PathText(pathPoly, "Path Text", DefaultFont, 5, 0, 0);
        unit = pathText;
        rect = FixRect(new[] { pathText.BackingUnit.Bounds.Aspect });
        var scale = rect.FitMatrix(pathText.BackingUnit.Bounds).Scaling.MinXY;
        pathText.Height *= scale;
        pathText.ScaleAt(scale, pathText.BackingUnit.Bounds.Center);
        pathText.Translate(rect.Center - pathText.BackingUnit.Bounds.Center);
        pathText.Style.FillColor = Color.Gray;
        Add(pathText);
        return pathText;
      }
      }
      if (unit != null) {
        unit.Translate(rect.Center - unit.Bounds.Center);
        unit.Style.FillColor = Color.Gray;
        Add(unit);
      }
      return unit;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool AddEnable {
      get {
        var poly = Parent as Poly;
        // Adding is allowed at top level or inside a nonempty closed poly.
        return poly == null || (poly.Count > 0 && poly.Closed);
      }
    }

    /// <summary>
    /// Move all contents of this layer out to its parent if it has a parent
    /// The units in this layer style will be merged with the parent's
    /// so that behavior is unchanged on the remaining child units
    /// </summary>
    public void RemoveLayer() {
      var lyr = Parent as Layer;
      if (lyr != null) {
        // Styles are merged before moving so the effective style of each unit is unchanged.
        Units.ForEach(u => u.Style = u.Style.Merge(Style));
        lyr.ReplaceUnit(this, Units.ToList());
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool RemoveLayerEnable => Parent is Layer;

    /// <summary>
    /// Run a set of fills of increasing height
    /// </summary>
    /// <param name="inc"></param>
    /// <param name="start"></param>
    public void AutoHeight(double inc, double start = 0) {
      // Each filled non-hole unit gets Top = start + inc and is lifted one inc above the nearest
      // earlier filled unit of another colour that overlaps it. For example, inc 0.5 and start 0
      // give 0.5, or 1.0 over such a unit. Earlier units passing the same filters already have Top
      // set.
      var units = AllUnits().ToList();
      if (units.Count == 0)
        return;
      // A negative inc is treated as positive.
      inc = Math.Abs(inc);
      start += inc;
      using (SuppressChange) {
        foreach (var unit in units) {
          if (unit is Poly && ((Poly)unit).Hole)
            continue;
          var u = unit.RenderStyle(null, true);
          if (u.FillStyleEnabled) {
            var uc = u.FillColor;
            unit.Style.Top = start;
            foreach (var unit0 in units.Take(units.IndexOf(unit)).Reverse()) {
              if (unit0 is Poly && ((Poly)unit0).Hole)
                continue;
              var u0 = unit0.RenderStyle(null, true);
              if (!u0.FillStyleEnabled)
                continue;
              var uc0 = u0.FillColor;
              if (Math2.Matches(uc, uc0))
                continue;
              if (unit.Bounds.FuzzyIntersectsWith(unit0.Bounds, 1e-6)) {
                var p1 = unit as Poly;
                var p0 = unit0 as Poly;
                if (p1 != null && p0 != null) {
                  // Polys whose bounds overlap but that neither cross nor contain each other are
                  // left at the same height.
                  if (!p1.Intersect(p0).Any(pix => pix.IsCross) &&
                      p0.Contains(p1, true) != CONTAIN.ALL &&
                      p1.Contains(p0, true) != CONTAIN.ALL)
                    continue;
                  unit.Style.Top = unit0.Style.Top.Value + inc;
                  break;
                }
                // Non-poly units count as overlapping only when one bounds box contains the other.
                if (!unit0.Bounds.Contains(unit.Bounds))
                  if (!unit.Bounds.Contains(unit0.Bounds))
                    continue;
                unit.Style.Top = unit0.Style.Top.Value + inc;
                break;
              }
            }
          }
        }
      }
    }

    #endregion Editing Helpers
  }
}
