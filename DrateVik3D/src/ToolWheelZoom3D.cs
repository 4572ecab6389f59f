namespace DrateVik3D;

using QuavaFen;
using System;
using System.Windows.Forms;

/// <summary>Zooms the eye towards the target</summary>
public class ToolWheelZoom3D : View3DToolBase
{
    private static ToolWheelZoom3D? _Tool; // singleton reference

    /// <summary>Constructor</summary>
    public ToolWheelZoom3D() => Cursor = null;

    /// <summary>The singleton instance</summary>
    public static ToolWheelZoom3D Tool => _Tool ??= new ToolWheelZoom3D();

    public override void Start(IToolHost host) => base.Start(host);

    #region mouse

    protected override bool MouseWheel(MouseEventArgs e)
    {
        // for some reason zoom operation was moving too fast so fudged it with 20 below
        var line = new Line3(View.Eye, View.Target);
        // Only the sign of Delta is used, so a fast spin and a single notch both move the eye by t
        // = ±0.05.
        var t = Math.Sign(e.Delta) / 20.0;
        View.Eye = line.TtoPoint(t);
        View.Invalidate();
        return true;
    }

    #endregion mouse
}
