/*
 * Static helpers that convert between QuavaFen double-precision vectors and SharpDX
 * single-precision vectors, and between System.Drawing colors and normalized float vectors. The
 * pan, pick and trackball tools use these converters to pass view state into SharpDX ray, plane
 * and matrix math and to turn the results back into view properties. FindMode asks DXGI for the
 * largest display mode, and CreateCube builds a flat-shaded cube vertex list with one color per
 * face.
 */
namespace DrateVik3D;

using QuavaFen;
using SharpDX;
using SharpDX.Direct3D11;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;
using Vector2 = QuavaFen.Vector2;
using Vector3 = QuavaFen.Vector3;

public class D3D
{
    /// <summary>
    /// Each double component is narrowed to float, so precision beyond float range or digits is
    /// lost.
    /// </summary>
    public static SharpDX.Vector2 FMV2toV2(Vector2 v) => new((float)v.x, (float)v.y);

    /// <summary>Converts from Vector3 (QuavaFen class) to Vector3 (SharpDX class)</summary>
    public static SharpDX.Vector3 FMV3toV3(Vector3 v) => new((float)v.x, (float)v.y, (float)v.z);

    /// <summary>Converts from Vector4f (QuavaFen class) to Vector3 (SharpDX class)</summary>
    public static SharpDX.Vector3 FMV4ftoV3(Vector4f v) => new(v.x, v.y, v.z);

    /// <summary>Converts from Vector3 (QuavaFen class) to Vector4 (SharpDX class)</summary>
    public static SharpDX.Vector4 FMV3toV4(Vector3 v) => new((float)v.x, (float)v.y, (float)v.z, 1);

    /// <summary>Converts from Vector3 (SharpDX class) to Vector3 (QuavaFen class)</summary>
    public static Vector3 V3toFMV3(SharpDX.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>Converts from Vector4 (SharpDX class) to Vector3 (QuavaFen class)</summary>
    public static Vector3 V4toFMV3(SharpDX.Vector4 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// The reverse direction only widens float to double, so no precision is lost.
    /// </summary>
    public static Vector2 V2toFMV2(SharpDX.Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// Each 0–255 byte channel is divided by 255 to give a value in [0,1]. For example, R=255 gives
    /// 1.0 and R=128 gives about 0.502.
    /// </summary>
    public static SharpDX.Vector4 ColorToV4(Color color) => new(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);
    /// <summary>
    /// This is the inverse of ColorToV4, with W taken as alpha. The int cast truncates, so
    /// 0.502*255=128.01 gives 128. A component outside [0,1] gives a channel outside 0–255, which
    /// Color.FromArgb rejects with an ArgumentException.
    /// </summary>
    public static Color V4ToColor(SharpDX.Vector4 color) => Color.FromArgb((int)(color.W * 255.0f), (int)(color.X * 255.0f), (int)(color.Y * 255.0f), (int)(color.Z * 255.0f));
    /// <summary>
    /// Alpha is dropped and channels become doubles in [0,1].
    /// </summary>
    public static Vector3 ColorToFMV3(Color color) => new(color.R / 255.0, color.G / 255.0, color.B / 255.0);

    /// <summary>Finds the display mode with the highest pixel count</summary>
    public static SharpDX.DXGI.ModeDescription FindMode()
    {
        // If there are no adapters, outputs or matching modes, this default description is
        // returned with zero width and height.
        var mode = default(SharpDX.DXGI.ModeDescription);
        var pixelCount = 0L;

        // The factory is disposed when the method exits, and each adapter and output is disposed
        // as soon as its own loop finishes.
        using var fact = new SharpDX.DXGI.Factory1();
        foreach (var adapter in fact.Adapters)
            using (adapter)
                foreach (var output in adapter.Outputs)
                    using (output)
                        foreach (var m in output.GetDisplayModeList(SharpDX.DXGI.Format.R8G8B8A8_UNorm, SharpDX.DXGI.DisplayModeEnumerationFlags.Interlaced))
                        {
                            // For example, 1920x1080 = 2,073,600 beats 2560x720 = 1,843,200. The
                            // strict greater-than keeps the first mode seen when pixel counts tie.
                            var p = m.Width * m.Height;
                            if (p > pixelCount)
                            {
                                pixelCount = p;
                                mode = m;
                            }
                        }

        return mode;
    }

    /// <summary>
    /// The width and height come from FindMode, so the result is 0x0 when no mode was found.
    /// </summary>
    public static Vector2l FindModeSize()
    {
        var m = FindMode();
        return new Vector2l(m.Width, m.Height);
    }


    /// <summary>Create a List of VertexShaderInput for a unit cube (6 faces, 2 triangles each)</summary>
    public static List<VertexShaderInput> CreateCube() =>
        new()
        {
            //v0: The Vertex. v1: The Normal. v2: The Color
            // +-Z
            new(new(-1,-1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new(-1, 1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new( 1, 1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new(-1,-1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new( 1, 1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new( 1,-1,-1), -Vector3.UnitZ, Vector3.UnitX),
            new(new(-1,-1, 1),  Vector3.UnitZ, Vector3.UnitY),
            new(new( 1, 1, 1),  Vector3.UnitZ, Vector3.UnitY),
            new(new(-1, 1, 1),  Vector3.UnitZ, Vector3.UnitY),
            new(new(-1,-1, 1),  Vector3.UnitZ, Vector3.UnitY),
            new(new( 1,-1, 1),  Vector3.UnitZ, Vector3.UnitY),
            new(new( 1, 1, 1),  Vector3.UnitZ, Vector3.UnitY),
            //+-Y
            new(new(-1, 1,-1),  Vector3.UnitY, Vector3.UnitZ),
            new(new(-1, 1, 1),  Vector3.UnitY, Vector3.UnitZ),
            new(new( 1, 1, 1),  Vector3.UnitY, Vector3.UnitZ),
            new(new(-1, 1,-1),  Vector3.UnitY, Vector3.UnitZ),
            new(new( 1, 1, 1),  Vector3.UnitY, Vector3.UnitZ),
            new(new( 1, 1,-1),  Vector3.UnitY, Vector3.UnitZ),
            new(new(-1,-1,-1), -Vector3.UnitY, new Vector3(1,1,0)),
            new(new( 1,-1, 1), -Vector3.UnitY, new Vector3(1,1,0)),
            new(new(-1,-1, 1), -Vector3.UnitY, new Vector3(1,1,0)),
            new(new(-1,-1,-1), -Vector3.UnitY, new Vector3(1,1,0)),
            new(new( 1,-1,-1), -Vector3.UnitY, new Vector3(1,1,0)),
            new(new( 1,-1, 1), -Vector3.UnitY, new Vector3(1,1,0)),
            //+-X
            new(new(-1,-1,-1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new(-1,-1, 1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new(-1, 1, 1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new(-1,-1,-1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new(-1, 1, 1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new(-1, 1,-1), -Vector3.UnitX, new Vector3(1,0,1)),
            new(new( 1,-1,-1),  Vector3.UnitX, new Vector3(0,1,1)),
            new(new( 1, 1, 1),  Vector3.UnitX, new Vector3(0,1,1)),
            new(new( 1,-1, 1),  Vector3.UnitX, new Vector3(0,1,1)),
            new(new( 1,-1,-1),  Vector3.UnitX, new Vector3(0,1,1)),
            new(new( 1, 1,-1),  Vector3.UnitX,new Vector3(0,1,1)),
            new(new( 1, 1, 1),  Vector3.UnitX,new Vector3(0,1,1)),
        };


}
