/*
 * Panning shifts the eye and the target by the same world offset, so the viewing direction does
 * not change. Mouse drags and arrow keys both go through Pan, which measures screen motion on a
 * plane through the target that faces the eye.
 */
namespace DrateVik3D;

using QuavaFen;
using SharpDX;
using System.Windows.Forms;
using Vector2 = QuavaFen.Vector2;

/// <summary>Translates the eye and target together</summary>
public class ToolPan : View3DToolBase
{
    private static ToolPan? _Tool;

    /// <summary>Constructor</summary>
    public ToolPan() => Cursor = Cursors.SizeAll;

    /// <summary>The singleton instance</summary>
    public static ToolPan Tool => _Tool ??= new();


    #region mouse

    protected override bool MouseMove(bool Capture, MouseEventArgs e)
    {
        return Capture ? Pan(ptMouseLast, ptMouse) : false;
    }

    /// <summary>
    /// A picking ray is cast through each screen point and intersected with the plane through
    /// Target whose normal points toward Eye. Adding hitStart minus hitEnd to both eye and target
    /// moves the camera opposite to the cursor, so the scene appears to follow it. The method
    /// returns false for identical points or when either ray misses the plane, such as a ray
    /// parallel to it. It returns true even when the offset is zero.
    /// </summary>
    protected bool Pan(Vector2 pt1, Vector2 pt2)
    {
        if (pt1 == pt2)
            return false;

        var rayStart = View.GetPickingRay(pt1);
        var rayEnd = View.GetPickingRay(pt2);
        var plane = new SharpDX.Plane(
            D3D.FMV3toV3(View.Target),
            D3D.FMV3toV3(View.Eye - View.Target)
        );
        if (!rayStart.Intersects(ref plane, out SharpDX.Vector3 hitStart)) return false;
        if (!rayEnd.Intersects(ref plane, out SharpDX.Vector3 hitEnd)) return false;
        var v = D3D.V3toFMV3(hitStart) - D3D.V3toFMV3(hitEnd);
        if (v.SquaredLength != 0)
        {
            View.Eye += v;
            View.Target += v;
            View.Invalidate();
        }
        return true;
    }

    #endregion mouse

    #region keys

    protected override bool KeyDown(KeyEventArgs e)
    {
        // Key pans act as a 10-pixel drag from the view center. For example, Up pans from ctr to
        // ctr minus (0,10).
        var ctr = new Vector2(View.Dim.x / 2, View.Dim.y / 2);
        return e.KeyCode switch
        {
            Keys.Up => Pan(ctr, ctr - Vector2.UnitY * 10),
            Keys.Down => Pan(ctr, ctr + Vector2.UnitY * 10),
            Keys.Left => Pan(ctr, ctr - Vector2.UnitX * 10),
            Keys.Right => Pan(ctr, ctr + Vector2.UnitX * 10),
            _ => false,
        };
    }

    #endregion keys
}
