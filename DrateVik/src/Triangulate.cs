using System;
using System.Linq;
using QuavaFen;
using TriangleNet;
using TriangleNet.Geometry;
using TriangleNet.Topology;
using Triangle = TriangleNet.Topology.Triangle;

namespace DrateVik
{
    //
    // Triangulate implements conversion from a polygon to a triangulation defined by Delauney's
    // algorithm. This algorithm forms the triangulation using the criterion that the circle
    // circumscribing any triangle will contain no other vertices in the triangulation.
    //
    public static class Triangulate
    {
        #region DelauneyTriangulate
        /// <summary>
        /// minAngle, 20 by default, is passed to GetMesh. Each resulting triangle becomes a poly in
        /// a new layer.
        /// </summary>
        public static Layer DelauneyTriangulate(this Poly poly, double minAngle = 20)
        {
            return poly.GetMesh(minAngle).ToLayer();
        }
        #endregion

        #region Conversions

        // Convert a mesh to a layer, where all the triangles are polygons in a layer.
        public static Layer ToLayer(this Mesh mesh)
        {
            var layer = new Layer();
            // A null mesh gives an empty layer instead of an exception.
            if (mesh == null) return layer;
            foreach (var t in mesh.Triangles)
            {
                layer.Add(t.ToPoly());
            }
            return layer;
        }


        public static Poly ToPoly(this TriangleNet.Topology.Triangle tri)
        {
            // The vertices keep the triangle's own order: 0, 1, 2.
            return new Poly(new[] {tri.GetVertex(0).ToVector2(), tri.GetVertex(1).ToVector2(), tri.GetVertex(2).ToVector2()}, true);
        }

        public static Vertex ToTriVertex(this Vector2 v)
        {
            return new Vertex(v.x, v.y);
        }

        public static Vector2 ToVector2(this Point pt)
        {
            return new Vector2(pt.X, pt.Y);
        }
        public static Vector3 ToVector3(this Point pt, double z)
        {
            return new Vector3(pt.X, pt.Y, z);
        }
        #endregion
    }
}
