using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using QuavaFen;

namespace DrateVik {
  /// <summary>
  /// Base of everything in a drawing: Layer, Poly and the parametric ProxyUnits. A unit knows its
  /// parent, its own (inheritable) style, raises PropertyChanged (relayed to the parent through
  /// OnSubChange), transforms, draws and saves itself.
  /// </summary>
  public abstract class Unit : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;

    #region Tree

    [Browsable(false)]
    public Unit Parent { get; set; }

    /// <summary>Parent layer (null when the parent is no layer)</summary>
    [Browsable(false)]
    public Layer Layer => Parent as Layer;

    /// <summary>The document root this unit belongs to</summary>
    [Browsable(false)]
    public Folder Folder {
      get {
        // Walks to the root. Returns null when the root is not a Folder.
        var u = this;
        while (u.Parent != null)
          u = u.Parent;
        return u as Folder;
      }
    }

    /// <summary>The top layer holding this unit: a direct child layer of the root, else the root</summary>
    [Browsable(false)]
    public Layer RootLayer {
      get {
        // The search starts at this unit, so a top-level layer returns itself. A layer counts as
        // top-level when it has no parent or sits directly under a Folder.
        for (var u = this; u != null; u = u.Parent)
          if (u is Layer l && (l.Parent == null || l.Parent is Folder))
            return l;
        return null;
      }
    }

    /// <summary>The nearest layer above this unit</summary>
    [Browsable(false)]
    public Layer AncestorLayer {
      get {
        // The search starts at the parent, so a layer never returns itself.
        for (var u = Parent; u != null; u = u.Parent)
          if (u is Layer l)
            return l;
        return null;
      }
    }

    /// <summary>Remove this unit from its parent</summary>
    public Unit Detach() {
      Parent?.DetachChild(this);
      return this;
    }

    public virtual object DetachChild(object sel) => sel;

    /// <summary>Children shown in the tree: a layer's units, a poly's segments and sub-layer</summary>
    public IEnumerable<object> SubEntities() {
      if (this is Layer layer)
        return layer.Units;
      if (this is Poly poly)
        return poly.Segments.Cast<object>().Concat(poly.HasSubLayer ? new object[] { poly.SubLayer } : new object[0]);
      return Enumerable.Empty<object>();
    }

    public virtual int ChildIndex(object child) => -1;

    public virtual object ChildFromIndex(int inx) => null;

    public virtual IEnumerable<Poly> FirstPolys() => Enumerable.Empty<Poly>();

    public virtual IEnumerable<Poly> AllPolys() => Enumerable.Empty<Poly>();

    public virtual IEnumerable<Unit> AllUnits() {
      yield return this;
    }

    public virtual Unit Explode() => this;

    #endregion Tree

    #region Identity

    [SerializableProperty]
    [DefaultValue(null)]
    public string Name { get; set; }

    [Browsable(false)]
    public int Id { get; set; }

    public bool Visible {
      get => Style.Visible;
      set {
        // Setting the same value raises no change.
        if (Style.Visible == value)
          return;
        Style.Visible = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>True when this unit and all its ancestors are visible</summary>
    [Browsable(false)]
    public bool Renderable => LayeredStyle().Visible;

    [Browsable(false)]
    public virtual string DisplayName => GetType().Name;

    public abstract Unit Clone();

    /// <summary>Copy the settings (not the contents) of this unit to the given unit</summary>
    public virtual Unit CopySettings(Unit unit) {
      unit.Name = Name;
      // Only an own style is cloned. A unit without one passes null, which the target's Style
      // getter replaces with an empty style.
      unit.Style = _Style?.Clone();
      return unit;
    }

    #endregion Identity

    #region Change notification

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Flag SuppressChangeFlag = new Flag();
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool DeferredChange, DeferredPersistent;

    /// <summary>using (SuppressChange) {...}: changes inside are raised once, at the end, as one (null) change</summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never), Browsable(false)]   // reading it starts suppressing (the property grid reads it)
    public IDisposable SuppressChange => SuppressChangeFlag.Interlock(CheckDeferredChange);

    /// <summary>
    /// Runs when the interlock is released. It raises the deferred change only once the flag reads
    /// false again, so nested blocks raise once, at the outermost end.
    /// </summary>
    private void CheckDeferredChange() {
      if (DeferredChange && !SuppressChangeFlag) {
        DeferredChange = false;
        RaisePropertyChanged(null, DeferredPersistent);
      }
    }

    /// <summary>True unless the property changes only looks or identity, not geometry</summary>
    public static bool PhysicalPropertyChange(string propertyName) {
      // A null name stands for a whole-object change and counts as physical.
      if (propertyName == null)
        return true;
      return !(propertyName == nameof(Name) || propertyName == nameof(Visible) || propertyName == nameof(Style) ||
        propertyName.StartsWith("Style."));
    }

    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null, bool persistent = true) {
      if (SuppressChangeFlag) {
        // The deferred change is persistent if any deferred change was. For example, a
        // non-persistent change followed by a persistent one defers as persistent.
        DeferredPersistent = DeferredChange ? DeferredPersistent || persistent : persistent;
        DeferredChange = true;
        return;
      }
      PropertyChanged?.Invoke(this, new PropertyChangedExEventArgs(propertyName, persistent));
      // The parent hears every change through OnSubChange, which by default raises it again there,
      // so changes bubble up to the root.
      Parent?.OnSubChange(this, propertyName, persistent);
    }

    public virtual void OnSubChange(object sender, string propertyName, bool persistent) {
      RaisePropertyChanged(propertyName, persistent);
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null, bool persistent = true, Action act = null) {
      return PropertyChangedExEventArgs.SetProperty(RaisePropertyChanged, ref field, value, propertyName, persistent, act);
    }

    #endregion Change notification

    #region Geometry

    public abstract Rect2 Bounds { get; }

    public abstract Rect2 VisibleBounds { get; }

    public virtual void Fix(int places) {
    }

    public virtual void Transform(Matrix2 mat) {
    }

    public void Translate(Vector2 v) {
      Transform(Matrix2.TranslateMatrix(v));
    }

    /// <summary>Rotate by angle degrees about center (the origin when not given)</summary>
    public void RotateAt(double angle, Vector2? center = null) {
      Transform(Matrix2.RotateAtMatrix(angle, center ?? Vector2.Zero, true));
    }

    public void ScaleAt(double scale, Vector2? center = null) {
      // Zero would collapse the unit to a point that no later scale could restore. Negative
      // factors are allowed.
      if (scale == 0)
        throw new ArgumentException("Scaling factor may not be 0");
      Transform(Matrix2.ScaleAtMatrix(scale, center ?? Vector2.Zero, true));
    }

    /// <summary>Scale about the origin</summary>
    public void Scale(double scale) {
      ScaleVector(new Vector2(scale, scale));
    }

    /// <summary>Scale x and y about the origin</summary>
    public void ScaleVector(Vector2 scale) {
      Transform(Matrix2.ScaleMatrix(scale));
    }

    private void ScaleVectorAt(Vector2 scale, Vector2 center) {
      // Moves the center to the origin, scales, then moves back, so the center stays fixed.
      var mat = Matrix2.TranslateMatrix(-center);
      mat.Multiply(Matrix2.ScaleMatrix(scale), true);
      mat.Multiply(Matrix2.TranslateMatrix(center), true);
      Transform(mat);
    }

    public virtual bool ContainedBy(Poly poly, bool allowBoundary = false) => false;

    public virtual bool NestUnit(Unit unit, bool allowBoundary = true) => false;

    #endregion Geometry

    #region Handles

    [Browsable(false)]
    public virtual Vector2 Center {
      get => Bounds.Center;
      // Setting Center translates by the difference from the current bounds center.
      set => Translate(value - Center);
    }

    [Browsable(false)]
    public virtual Vector2 RotationVector {
      get => Vector2.UnitX;
      set => RotateAt(value.PolarAngle, Center);
    }

    [Browsable(false)]
    public virtual Vector2 XExtent {
      get => Center + new Vector2(Bounds.Width / 2, 0);
      set {
        // Scales x by the ratio of the new half-width to the old one; a half-width of 5 dragged to
        // 10 gives factor 2. A zero width, or a drag onto the center line, is ignored so neither a
        // division by zero nor a collapse occurs.
        var d = (XExtent - Center).x;
        if (d != 0 && value.x != Center.x)
          ScaleVectorAt(new Vector2((value - Center).x / d, 1), Center);
      }
    }

    [Browsable(false)]
    public Vector2 YExtent {
      get => Center + new Vector2(0, Bounds.Height / 2);
      set {
        var d = (YExtent - Center).y;
        if (d != 0 && value.y != Center.y)
          ScaleVectorAt(new Vector2(1, (value - Center).y / d), Center);
      }
    }

    [Browsable(false)]
    public Vector2 XYExtent {
      get => Center + new Vector2(Bounds.Width / 2, Bounds.Height / 2);
      set {
        // Uniform scale by the ratio of corner distances from the center. A corner at distance 5
        // dragged to distance 10 doubles the unit.
        var d = (XYExtent - Center).Length;
        if (d != 0 && !(value - Center).IsZero)
          ScaleAt((value - Center).Length / d, Center);
      }
    }

    public virtual List<ControlVertex> Controls() {
      return new List<ControlVertex> {
        new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => Center, v => Center = v),
        new ControlVertex(ControlTypes.Scale, ControlIcons.Resize, () => XYExtent, v => XYExtent = v),
      };
    }

    #endregion Handles

    #region Hit testing

    public virtual double NearestHit(Vector2 point, out object selectable, double maxDistance, bool ignoreVisibility = true) {
      selectable = null;
      return double.MaxValue;
    }

    public virtual IEnumerable<object> MarqueeSelect(Rect2 marquee) => Enumerable.Empty<object>();

    /// <summary>
    /// "Less than" for hit distances: only distances up to maxDistance hit. A distance within reach
    /// of an outline (positive) beats any inside hit (negative, minus the distance to the outline);
    /// of two inside hits the one whose outline is nearer (the innermost) wins.
    /// </summary>
    public static bool HitDistLT(double d, double best, double maxDistance) {
      // With maxDistance 3, an outline hit at 2 beats an inside hit of -1, and an inside hit of -1
      // beats one of -4. Anything above 3 never wins.
      if (d > maxDistance)
        return false;
      if (best > maxDistance)
        return true;
      if (d >= 0)
        return best < 0 || d < best;
      return best < 0 && d > best;
    }

    #endregion Hit testing

    #region Style and drawing

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Style _Style;

    /// <summary>This unit's own style; empty attributes inherit. Never null: null resets it</summary>
    public Style Style {
      // Created lazily, so reading Style on a unit without one allocates an empty own style.
      get => _Style ?? (_Style = new Style());
      set {
        _Style = value;
        RaisePropertyChanged();
      }
    }

    public static Color DefaultFillColor = Color.LightGray;

    /// <summary>Own style merged with those of all ancestors (without the defaults)</summary>
    public Style LayeredStyle() {
      // The root returns a clone of its own style.
      return Parent == null ? Style.Clone() : Style.Merge(Parent.LayeredStyle());
    }

    /// <summary>The style this unit renders with (a poly's as Poly.RenderDC gives it: default fill, none without depth)</summary>
    public Style RenderStyle(RenderContext rc = null, bool ignoreDepth = false) {
      rc = rc ?? ActualRenderContext();
      // Polys render with the style RenderDC gives. All other units use the context's style.
      return (this as Poly)?.RenderDC(rc, ignoreDepth).Style ?? rc.Style;
    }

    /// <summary>The render context this unit gets when the whole tree is drawn, without Graphics</summary>
    public RenderContext ActualRenderContext() {
      return new RenderContext(Parent?.ActualRenderContext(), this);
    }

    public double GetCurveSegmentLength() {
      // A unit outside a Folder tree uses the default segment length.
      return Folder?.CurveSegmentLength ?? Folder.DefaultCurveSegmentLength;
    }

    public void Draw(RenderContext parentRc) {
      if (!Visible)
        return;
      OnDraw(new RenderContext(parentRc, this));
    }

    public virtual void OnDraw(RenderContext rc) {
    }

    public virtual void DrawHighlight(DrawContext dc, int level) {
    }

    public virtual void BuildPath(GraphicsPath path) {
    }

    public virtual void RealizeStyle() {
      Style = LayeredStyle();
    }

    public virtual void OptimizeStyle() {
      if (Parent != null)
        Style = Parent.LayeredStyle().Optimize(Style);
    }

    /// <summary>
    /// What a unit is drawn with: the parent's context, the unit, its resolved style, and a
    /// DrawContext (Graphics and transform of the view, may lack a Graphics) holding that style.
    /// </summary>
    public class RenderContext {
      public RenderContext RenderParent { get; }
      public Unit Unit { get; }
      public DrawContext DrawContext { get; }
      public Style Style { get; }
      // resolved style before a hole drops its fill; what children inherit
      private readonly Style Inherited;

      /// <summary>Root context of a view</summary>
      public RenderContext(DrawContext dc) {
        DrawContext = dc;
        // The view's DrawContext style, merged over the defaults, is what the top units inherit.
        Inherited = dc.Style.Merge(Style.Default);
        Style = Inherited;
      }

      public RenderContext(RenderContext parent, Unit unit) {
        RenderParent = parent;
        Unit = unit;
        // Children inherit the resolved style from before a hole clears its fill, so the holes's
        // empty fill is not passed down to them.
        Inherited = unit.Style.Merge(parent?.Inherited ?? Style.Default);
        // Cloned so clearing a hole's fill leaves Inherited intact.
        Style = Inherited.Clone();
        if (unit is Poly poly && poly.Hole)
          Style.ClearFillStyles();
        var dc = parent?.DrawContext;
        // Without a parent there is no Graphics, and an identity transform is used.
        DrawContext = new DrawContext(dc?.Graphics, dc?.Transform ?? new Matrix2(), Style);
      }
    }

    #endregion Style and drawing

    #region Serialization

    /// <summary>Save this unit as a child element of parent, named after its class (layer, poly, ...)</summary>
    public void SaveXml(XElement parent) {
      var elem = parent.AddElement(GetType().Name.ToLowerInvariant());
      elem.SaveProperties(this);
      _Style?.SaveXml(elem, "style");
      OnSaveXml(elem);
    }

    /// <summary>Create the unit an element written by SaveXml describes</summary>
    public static Unit LoadXml(XElement node) {
      var name = node.Name.LocalName;
      // An element named "Unit" loads as a Layer. Any other name matches a concrete Unit subclass
      // by name, ignoring case, which accepts the lower-case names SaveXml writes.
      var type = name == nameof(Unit) ? typeof(Layer) : typeof(Unit).Assembly.GetTypes()
        .FirstOrDefault(t => t.IsSubclassOf(typeof(Unit)) && !t.IsAbstract && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
      if (type == null)
        throw new FormatException($"Unknown unit element <{name}>");
      // The true argument lets a non-public parameterless constructor be used.
      var unit = (Unit)Activator.CreateInstance(type, true);
      // Loading under SuppressChange turns all the property sets into one change, raised when the
      // block ends.
      using (unit.SuppressChange) {
        node.LoadProperties(unit);
        // Assigned through the field so no separate Style change is raised.
        unit._Style = Style.LoadXml(node, "style");
        unit.OnLoadXml(node);
      }
      return unit;
    }

    // Xml3's hooks for a unit held in a [SerializableProperty] (PathText.Poly)
    public void SaveXml(XElement parent, string name) {
      SaveXml(parent.AddElement(name));
    }

    public static Unit LoadXml(XElement parent, string name) {
      // The unit is the first child element of the named wrapper. A missing or empty wrapper gives
      // null.
      var node = parent.Element(name)?.Elements().FirstOrDefault();
      return node == null ? null : LoadXml(node);
    }

    protected virtual void OnSaveXml(XElement parent) {
    }

    protected virtual void OnLoadXml(XElement node) {
    }

    #endregion Serialization
  }
}
