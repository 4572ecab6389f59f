/*
 * Orbits the camera about the target by rotating both the eye offset and the up vector. Mouse drag
 * deltas and arrow keys both feed TrackXY. TrackXY builds a rotation axis in screen space, maps it
 * into world space with the inverse view matrix, and rotates by an angle that grows with drag
 * length but stays below one radian.
 */
namespace DrateVik3D;

using QuavaFen;
using SharpDX;
using System;
using System.Windows.Forms;
using SDXMatrix = SharpDX.Matrix; // avoid ambiguity
using Vector2 = QuavaFen.Vector2;
using Vector3 = QuavaFen.Vector3;

/// <summary>Rotates the eye around the target</summary>
public class ToolTrackBall : View3DToolBase
{
    private static ToolTrackBall? _Tool;
    /// <summary>
    /// A larger Radius makes the same drag rotate less.
    /// </summary>
    public float Radius = 100;

    /// <summary>Constructor</summary>
    public ToolTrackBall() => Cursor = ResourceHelper.LoadCursor("Rotate3D");

    /// <summary>The singleton instance</summary>
    public static ToolTrackBall Tool => _Tool ??= new();

    public override string Name(object token) => "Orbit";

    #region mouse

    protected override bool MouseMove(bool Capture, MouseEventArgs e)
    {
        if (!Capture)
            return false;

        TrackXY(ptDiffLast);

        return true;
    }

    #endregion mouse

    #region keys

    protected override bool KeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up: TrackXY((0, -10)); return true;
            case Keys.Down: TrackXY((0, 10)); return true;
            case Keys.Left: TrackXY((-10, 0)); return true;
            case Keys.Right: TrackXY((10, 0)); return true;
        }
        return false;
    }

    #endregion keys

    public void TrackXY(Vector2 delta)
    {
        var x = (float)-delta.x;
        var y = (float)-delta.y;
        var y2 = y * y;
        var x2 = x * x;
        // The angle is f = length / sqrt(Radius² + length²). For example, a 10-pixel drag with
        // Radius 100 gives a ≈ 100.5 and f ≈ 0.0995 rad, about 5.7°.
        float a = (float)Math.Sqrt(Radius * Radius + x2 + y2);
        float length = (float)Math.Sqrt(x2 + y2);
        if (length != 0)
        {
            Vector3 axis = new Vector3(y / length, x / length, 0);   // on the screen; turned into the world below

            // how far to slide, from 0 to 1
            float f = length / a;
            // TransformNormal ignores translation, so only the rotation part of the inverse view
            // matrix carries the axis into world space.
            var m = SDXMatrix.RotationAxis(SharpDX.Vector3.TransformNormal(D3D.FMV3toV3(axis), SDXMatrix.Invert(View.ViewMatrix)), -f);
            // Up is rotated along with the eye so the camera's roll stays consistent with the new
            // position.
            View.Up = D3D.V4toFMV3(SharpDX.Vector3.Transform(D3D.FMV3toV3(View.Up), m));
            // The eye is rotated as an offset from the target and then moved back, so the target
            // stays fixed.
            View.Eye = D3D.V4toFMV3(SharpDX.Vector3.Transform(D3D.FMV3toV3(View.Eye - View.Target), m)) + View.Target;
            View.Invalidate();
        }
    }

}
