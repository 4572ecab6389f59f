using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml.Linq;
using QuavaFen;

namespace DrateVik {
  public enum DashStyles { None, Dash, Dot, DashDot, DashDotDot }

  /// <summary>
  /// Line and fill attributes of a unit. An empty attribute (null, Color.Empty) is inherited from
  /// the parent units' styles; a cleared line or fill (transparent color) overrides what is inherited.
  /// Top and Bottom are the heights a filled poly is extruded between in 3D.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class Style {
    public bool Visible { get; set; } = true;
    public Color LineColor { get; set; }
    public Color FillColor { get; set; }
    /// <summary>Line width in drawing units; negative: in pixels</summary>
    public double? LineWidth { get; set; }
    public double? Top { get; set; }
    public double? Bottom { get; set; }
    public LineCaps? StartCap { get; set; }
    public LineCaps? EndCap { get; set; }
    public LineJoin? LineJoin { get; set; }
    public double? MiterLimit { get; set; }
    public FillMode? FillMode { get; set; }
    public bool? RenderSegs { get; set; }
    public DashStyles? DashStyle { get; set; }

    /// <summary>The root defaults every rendered style falls back on</summary>
    public static Style Default => new Style {
      LineColor = Color.Black, LineWidth = -1, Top = 1, Bottom = 0, FillMode = System.Drawing.Drawing2D.FillMode.Alternate,
    };

    /// <summary>
    /// Unset heights count as 0, so Top 1 with Bottom unset gives 1.
    /// </summary>
    public double Depth => (Top ?? 0) - (Bottom ?? 0);

    /// <summary>
    /// A null LineWidth still enables lines; only an explicit zero width turns them off.
    /// </summary>
    public bool LineStyleEnabled => Visible && !LineColor.IsEmpty && LineColor.A != 0 && LineWidth != 0;

    public bool FillStyleEnabled => Visible && !FillColor.IsEmpty && FillColor.A != 0;

    public Style Clone() => (Style)MemberwiseClone();

    public Style ClearLineStyles() {
      LineColor = Color.Transparent;
      return this;
    }

    public Style ClearFillStyles() {
      FillColor = Color.Transparent;
      return this;
    }

    /// <summary>Only the line attributes; setting copies them in (null clears them)</summary>
    public Style LineStyle {
      get => new Style {
        LineColor = LineColor, LineWidth = LineWidth, StartCap = StartCap, EndCap = EndCap, LineJoin = LineJoin,
        MiterLimit = MiterLimit, DashStyle = DashStyle, RenderSegs = RenderSegs,
      };
      set {
        // A null value empties every line attribute, so they are inherited again.
        value = value ?? new Style();
        LineColor = value.LineColor;
        LineWidth = value.LineWidth;
        StartCap = value.StartCap;
        EndCap = value.EndCap;
        LineJoin = value.LineJoin;
        MiterLimit = value.MiterLimit;
        DashStyle = value.DashStyle;
        RenderSegs = value.RenderSegs;
      }
    }

    /// <summary>This style with its empty attributes taken from s (a new style unless clone is false)</summary>
    public Style Merge(Style s, bool clone = true) {
      var m = clone ? Clone() : this;
      if (s == null)
        return m;
      // A hidden style hides the merged result whatever the other side says.
      m.Visible = Visible && s.Visible;
      // Colors are inherited only when empty. A transparent color is not empty, so a cleared line
      // or fill blocks the inherited one.
      if (m.LineColor.IsEmpty)
        m.LineColor = s.LineColor;
      if (m.FillColor.IsEmpty)
        m.FillColor = s.FillColor;
      m.LineWidth = LineWidth ?? s.LineWidth;
      m.Top = Top ?? s.Top;
      m.Bottom = Bottom ?? s.Bottom;
      m.StartCap = StartCap ?? s.StartCap;
      m.EndCap = EndCap ?? s.EndCap;
      m.LineJoin = LineJoin ?? s.LineJoin;
      m.MiterLimit = MiterLimit ?? s.MiterLimit;
      m.FillMode = FillMode ?? s.FillMode;
      m.RenderSegs = RenderSegs ?? s.RenderSegs;
      m.DashStyle = DashStyle ?? s.DashStyle;
      return m;
    }

    /// <summary>A copy of s without what this (inherited) style already gives it</summary>
    public Style Optimize(Style s) {
      // Every attribute equal to the inherited one is emptied so only overrides remain. Visible is
      // copied from s unchanged.
      var o = s.Clone();
      if (ColorEQ(o.LineColor, LineColor))
        o.LineColor = Color.Empty;
      if (ColorEQ(o.FillColor, FillColor))
        o.FillColor = Color.Empty;
      if (o.LineWidth == LineWidth)
        o.LineWidth = null;
      if (o.Top == Top)
        o.Top = null;
      if (o.Bottom == Bottom)
        o.Bottom = null;
      if (o.StartCap == StartCap)
        o.StartCap = null;
      if (o.EndCap == EndCap)
        o.EndCap = null;
      if (o.LineJoin == LineJoin)
        o.LineJoin = null;
      if (o.MiterLimit == MiterLimit)
        o.MiterLimit = null;
      if (o.FillMode == FillMode)
        o.FillMode = null;
      if (o.RenderSegs == RenderSegs)
        o.RenderSegs = null;
      if (o.DashStyle == DashStyle)
        o.DashStyle = null;
      return o;
    }

    public Brush GetBrush() => new SolidBrush(FillColor);

    /// <summary>
    /// Compares by ARGB value, so a named color matches an unnamed one with the same channels. An
    /// empty color matches only another empty color, never a set one, not even a transparent one.
    /// </summary>
    private static bool ColorEQ(Color a, Color b) => a.IsEmpty ? b.IsEmpty : !b.IsEmpty && a.ToArgb() == b.ToArgb();

    public static bool LineStyleMatches(Style a, Style b) {
      a = a ?? new Style();
      b = b ?? new Style();
      return ColorEQ(a.LineColor, b.LineColor) && a.LineWidth == b.LineWidth && a.StartCap == b.StartCap &&
        a.EndCap == b.EndCap && a.LineJoin == b.LineJoin && a.MiterLimit == b.MiterLimit && a.DashStyle == b.DashStyle;
    }

    public static bool Matches(Style a, Style b) {
      if (ReferenceEquals(a, b))
        return true;
      a = a ?? new Style();
      b = b ?? new Style();
      return LineStyleMatches(a, b) && a.Visible == b.Visible && ColorEQ(a.FillColor, b.FillColor) && a.Top == b.Top &&
        a.Bottom == b.Bottom && a.FillMode == b.FillMode && a.RenderSegs == b.RenderSegs;
    }

    public class StyleComparer : IEqualityComparer<Style> {
      public bool Equals(Style x, Style y) => Matches(x, y);

      /// <summary>
      /// Hashes only the colors. Styles that Matches calls equal have equal colors, so their hashes
      /// agree.
      /// </summary>
      public int GetHashCode(Style s) => s == null ? 0 : s.LineColor.ToArgb() ^ s.FillColor.ToArgb();
    }

    #region Serialization

    // Called by Xml3 and Unit: only the attributes that are set are written
    public void SaveXml(XElement parent, string name) {
      var e = new XElement(name);
      if (!Visible)
        e.Add(new XElement(nameof(Visible), false));
      foreach (var (n, c) in new[] { (nameof(LineColor), LineColor), (nameof(FillColor), FillColor) })
        if (!c.IsEmpty)
          e.Add(new XElement(n, c.ToArgb().ToString("X8")));
      foreach (var (n, d) in new[] { (nameof(LineWidth), LineWidth), (nameof(Top), Top), (nameof(Bottom), Bottom), (nameof(MiterLimit), MiterLimit) })
        if (d.HasValue)
          e.Add(new XElement(n, d.Value.ToString("R", CultureInfo.InvariantCulture)));
      foreach (var (n, v) in new (string, object)[] { (nameof(StartCap), StartCap), (nameof(EndCap), EndCap), (nameof(LineJoin), LineJoin),
        (nameof(FillMode), FillMode), (nameof(RenderSegs), RenderSegs), (nameof(DashStyle), DashStyle) })
        if (v != null)
          e.Add(new XElement(n, v.ToString()));
      // A style with nothing set writes no element, and LoadXml then returns an empty style.
      if (e.HasElements)
        parent.Add(e);
    }

    public static Style LoadXml(XElement parent, string name) {
      var e = parent.Element(name);
      var s = new Style();
      if (e == null)
        return s;
      string V(string n) => e.Element(n)?.Value;
      double? D(string n) => V(n) == null ? (double?)null : double.Parse(V(n), CultureInfo.InvariantCulture);
      T? En<T>(string n) where T : struct => V(n) == null ? (T?)null : (T)Enum.Parse(typeof(T), V(n));
      Color C(string n) => V(n) == null ? Color.Empty : Color.FromArgb(int.Parse(V(n), NumberStyles.HexNumber));
      // A missing Visible element means visible, matching SaveXml, which writes it only when
      // false.
      s.Visible = V(nameof(Visible)) == null || bool.Parse(V(nameof(Visible)));
      s.LineColor = C(nameof(LineColor));
      s.FillColor = C(nameof(FillColor));
      s.LineWidth = D(nameof(LineWidth));
      s.Top = D(nameof(Top));
      s.Bottom = D(nameof(Bottom));
      s.MiterLimit = D(nameof(MiterLimit));
      s.StartCap = En<LineCaps>(nameof(StartCap));
      s.EndCap = En<LineCaps>(nameof(EndCap));
      s.LineJoin = En<LineJoin>(nameof(LineJoin));
      s.FillMode = En<FillMode>(nameof(FillMode));
      s.DashStyle = En<DashStyles>(nameof(DashStyle));
      s.RenderSegs = V(nameof(RenderSegs)) == null ? (bool?)null : bool.Parse(V(nameof(RenderSegs)));
      return s;
    }

    #endregion Serialization
  }
}
