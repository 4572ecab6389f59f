// Stand-in for Triangle.NET (NuGet "Triangle", not served here): only the members DrateVik calls
// (Poly.GetMesh/ToTriPolygon, Triangulate, PolySurface). The triangulation itself is handed on to
// the served package Clipper2 (Clipper.Triangulate, constrained, without its Delaunay flips, which take
// quadratic time on densely flattened curves). Holes are given to it by reversed orientation;
// QualityOptions.MinimumAngle has no equivalent (no Steiner points are added).
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TriangleNet.Geometry;
using TriangleNet.Meshing;

namespace TriangleNet
{
    public interface IMesh
    {
        ICollection<Topology.Triangle> Triangles { get; }
    }

    public class Mesh : IMesh
    {
        public ICollection<Topology.Triangle> Triangles { get; } = new List<Topology.Triangle>();
    }
}

namespace TriangleNet.Topology
{
    public class Triangle
    {
        private readonly Vertex[] vertices;

        public Triangle(Vertex v0, Vertex v1, Vertex v2)
        {
            vertices = new[] { v0, v1, v2 };
        }

        public Vertex GetVertex(int index) => vertices[index];
    }
}

namespace TriangleNet.Meshing
{
    public class ConstraintOptions
    {
    }

    public class QualityOptions
    {
        public double MinimumAngle { get; set; }
    }
}

namespace TriangleNet.Geometry
{
    public class Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class Vertex : Point
    {
        public Vertex(double x, double y) : base(x, y)
        {
        }
    }

    public class Contour
    {
        public Contour(IEnumerable<Vertex> points)
        {
            Points = points.ToList();
        }

        public List<Vertex> Points { get; }
    }

    public class Polygon
    {
        private readonly List<(Contour Contour, bool Hole)> contours = new List<(Contour, bool)>();

        public void Add(Contour contour, bool hole = false)
        {
            contours.Add((contour, hole));
        }

        /// <summary>Add a hole contour; hole is a point inside it</summary>
        public void Add(Contour contour, Point hole)
        {
            contours.Add((contour, true));
        }

        public IMesh Triangulate(ConstraintOptions options, QualityOptions quality)
        {
            var paths = new PathsD();
            foreach (var (contour, hole) in contours)
            {
                var path = new PathD(contour.Points.Select(p => new PointD(p.X, p.Y)));
                if (Clipper.IsPositive(path) == hole)
                    path = Clipper.ReversePath(path);
                paths.Add(path);
            }
            var mesh = new Mesh();
            if (Clipper.Triangulate(paths, 6, out var solution, false) != TriangulateResult.success)
                return mesh;
            foreach (var tri in solution.Where(t => t.Count == 3))
                mesh.Triangles.Add(new Topology.Triangle(
                    new Vertex(tri[0].x, tri[0].y), new Vertex(tri[1].x, tri[1].y), new Vertex(tri[2].x, tri[2].y)));
            return mesh;
        }
    }
}
