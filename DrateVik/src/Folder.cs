using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using QuavaFen;

namespace DrateVik {
  /// <summary>
  /// The document: the root layer of a drawing. Its style is the root style (it defines the
  /// extrusion Top and Bottom); it holds the drawing-wide settings.
  /// </summary>
  public partial class Folder : Layer {
    public const double DefaultCurveSegmentLength = 0.25;

    /// <summary>Whether segments show in the layer tree and can be picked and handled one by one</summary>
    public static bool HitSegments = true;

    /// <summary>The area imported drawings are fitted into</summary>
    public static Rect2 WorkspaceBounds = new Rect2(new Vector2(-100, -100), new Vector2(100, 100));

    public Folder() {
      Style.Top = 1;
      Style.Bottom = 0;
    }

    /// <summary>A document holding the units of the given layer (which is emptied)</summary>
    public Folder(Layer layer) : this() {
      Style = layer.Style.Merge(Style);
      Transfer(layer);
    }

    /// <summary>Messages gathered while loading the document</summary>
    [Browsable(false)]
    public List<string> LoadErrors { get; set; } = new List<string>();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _CurveSegmentLength = DefaultCurveSegmentLength;

    /// <summary>Length of the straight pieces curves are split into for areas, meshes and exports</summary>
    [SerializableProperty]
    [DefaultValue(DefaultCurveSegmentLength)]
    public double CurveSegmentLength {
      get => _CurveSegmentLength;
      set {
        if (value <= 0)
          return;
        SetProperty(ref _CurveSegmentLength, value, nameof(CurveSegmentLength), true,
          () => AllPolys().Do(p => p.CurveSegmentLengthChanged()));
      }
    }

    public override Unit Clone() {
      var folder = (Folder)CopySettings(new Folder());
      folder._CurveSegmentLength = _CurveSegmentLength;
      foreach (var unit in Units)
        folder.Add(unit.Clone());
      return folder;
    }

    /// <summary>Render the document, fitted into an image of the given size</summary>
    public Image DrawImage(Vector2 size) {
      var bitmap = new Bitmap((int)Math.Round(size.x), (int)Math.Round(size.y));
      var flip = Matrix2.ScaleMatrix(new Vector2(1, -1));
      var bounds = VisibleBounds;
      using (var g = Graphics.FromImage(bitmap)) {
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (!bounds.IsEmpty) {
          var mat = flip.Clone();
          mat.Multiply(new Rect2(Vector2.Zero, size).FitMatrixNoStretch(bounds.Transform(flip)), true);
          Draw(new RenderContext(new DrawContext(g, mat)));
        }
      }
      return bitmap;
    }

    /// <summary>The 3D surfaces of all polys (tops, bottoms and walls of their extrusions)</summary>
    public IVertexList Extrude() {
      return new SurfaceList(AllPolys().SelectMany(p => p.GetSurfaces()).ToList());
    }
  }
}
