using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuavaFen
{
  // One vertex as the 3D view's vertex shader reads it (three float4: see Render3D's input layout)
  [StructLayout(LayoutKind.Sequential)]
  public struct VertexShaderInput
  {
    public Vector4f Position;
    public Vector4f Normal;
    public Vector4f Color;

    public VertexShaderInput(Vector3 position, Vector3 normal, Vector3 color)
    {
      // A w of 1 marks a point that translation moves, while the normal's w of 0 keeps it a
      // direction. Colour alpha is always 1.
      Position = new Vector4f((float)position.x, (float)position.y, (float)position.z, 1);
      Normal = new Vector4f((float)normal.x, (float)normal.y, (float)normal.z, 0);
      Color = new Vector4f((float)color.x, (float)color.y, (float)color.z, 1);
    }
  }

  // A triangle list: each three Vertices make one triangle
  public interface IVertexList
  {
    IEnumerable<VertexShaderInput> Vertices { get; }
  }

  // A face of the 3D model that the lift tool picks and moves in Z
  public interface ISurface : IVertexList
  {
    double Z { get; }
    void SetZ(double z, bool local = false);
    Vector3 SelectedColor { get; set; }
  }

  // The surfaces of a model, drawn as one vertex list
  public class SurfaceList : IVertexList
  {
    public readonly List<ISurface> Surfaces;

    public SurfaceList(IEnumerable<ISurface> surfaces)
    {
      Surfaces = surfaces.ToList();
    }

    /// <summary>
    /// Surfaces in list order, concatenated lazily on each enumeration.
    /// </summary>
    public IEnumerable<VertexShaderInput> Vertices => Surfaces.SelectMany(s => s.Vertices);
  }

  public static class VertexListExt
  {
    // The vertices in threes
    public static IEnumerable<VertexShaderInput[]> Triangles(this IVertexList list)
    {
      // A fresh array per triangle, since callers may keep the ones already yielded. Fewer than
      // three trailing vertices are dropped.
      var tri = new VertexShaderInput[3];
      int i = 0;
      foreach (var v in list.Vertices)
      {
        tri[i++] = v;
        if (i == 3)
        {
          yield return tri;
          tri = new VertexShaderInput[3];
          i = 0;
        }
      }
    }
  }
}
