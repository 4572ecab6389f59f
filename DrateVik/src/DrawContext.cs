using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using QuavaFen;

namespace DrateVik {
  /// <summary>
  /// Where and how to draw: the Graphics (null when only the style is wanted), the model-to-screen
  /// transform and the current style.
  /// </summary>
  public class DrawContext {
    public Graphics Graphics { get; }
    public Matrix2 Transform { get; }
    public Style Style { get; set; }

    public DrawContext(Graphics graphics, Matrix2 transform, Style style = null) {
      Graphics = graphics;
      // A null transform is replaced by a new Matrix2.
      Transform = transform ?? new Matrix2();
      Style = style ?? Style.Default;
    }

    /// <summary>A child context whose style is the given one over this one</summary>
    public DrawContext Push(Style style) {
      // A null style gives a clone of the current style.
      return new DrawContext(Graphics, Transform, style == null ? Style.Clone() : style.Merge(Style));
    }

    /// <summary>Pen of the current style; a negative width is in pixels, a positive one in drawing units</summary>
    public Pen GetPen() {
      // An unset width gives -1, which means 1 pixel. A positive width is scaled by the X scaling,
      // e.g. 0.5 at scale 4 gives 2 pixels.
      var width = Style.LineWidth ?? -1;
      width = width < 0 ? -width : width * Math.Abs(Transform.Scaling.x);
      var pen = new Pen(Style.LineColor.IsEmpty ? Color.Black : Style.LineColor, (float)width);
      if (Style.StartCap.HasValue)
        pen.StartCap = (LineCap)Enum.Parse(typeof(LineCap), Style.StartCap.Value.ToString());
      if (Style.EndCap.HasValue)
        pen.EndCap = (LineCap)Enum.Parse(typeof(LineCap), Style.EndCap.Value.ToString());
      if (Style.LineJoin.HasValue)
        pen.LineJoin = Style.LineJoin.Value;
      if (Style.MiterLimit.HasValue)
        pen.MiterLimit = (float)Style.MiterLimit.Value;
      // None leaves the pen's default solid dash.
      if (Style.DashStyle.HasValue && Style.DashStyle != DashStyles.None)
        pen.DashStyle = (DashStyle)Enum.Parse(typeof(DashStyle), Style.DashStyle.Value.ToString());
      return pen;
    }

    public static Matrix Matrix(Matrix2 m) {
      var e = m.Elements;
      // The elements map in order to m11, m12, m21, m22, dx, dy.
      return new Matrix((float)e[0], (float)e[1], (float)e[2], (float)e[3], (float)e[4], (float)e[5]);
    }
  }
}
