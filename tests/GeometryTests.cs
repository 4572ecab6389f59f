/*
 * Exercises the geometry library through xUnit facts: segment intersection, splitting and length,
 * offsetting, untangling, union, curve fitting, XML property round trips, path editing, centroids
 * and path builders. Four static helpers build squares, lines and coordinate-list paths and
 * measure a shape's area. Each fact builds its own inputs, so no state is shared between facts and
 * they can run in any order. Most expected values are worked by hand from the inputs, such as the
 * areas of overlapping squares or triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;
using Xunit;

public class GeometryTests
{
    static SegPath Square(double x, double y, double size) =>
        new SegPath(new Rect2(new Vector2(x, y), new Vector2(x + size, y + size)));

    /// <summary>
    /// Takes absolute values so the result does not depend on path direction: the outline's area
    /// less each hole's area. For example, a 10 square with a 6 square hole gives 100 - 36 = 64.
    /// </summary>
    static double ShapeArea(Shape s) => Math.Abs(s.Path.Area()) - s.Holes.Sum(h => Math.Abs(h.Area()));

    static Line L(double x1, double y1, double x2, double y2) => new Line(new Vector2(x1, y1), new Vector2(x2, y2), LINETYPE.Line);

    /// <summary>
    /// Reads xy as x, y pairs; the integer division drops an odd trailing number.
    /// </summary>
    static SegPath PathOf(bool close, params double[] xy) =>
        new SegPath(Enumerable.Range(0, xy.Length / 2).Select(i => new Vector2(xy[2 * i], xy[2 * i + 1])), close);

    [Fact]
    public void LinesArcsAndCurvesIntersect()
    {
        var cross = Segment.Intersect(new Line(new Vector2(0, 0), new Vector2(2, 2)), new Line(new Vector2(0, 2), new Vector2(2, 0))).ToList();
        Assert.Single(cross);
        Assert.Equal(INTERSECTION.CROSS, cross[0].Itype);
        Assert.True(cross[0].Point.FuzzyEQ(new Vector2(1, 1), 1e-9));

        var circle = new EllipticalArc(Vector2.Zero, 1.0);
        var onCircle = Segment.Intersect(new Line(new Vector2(-2, 0), new Vector2(2, 0)), circle)
            .Select(i => i.Point).OrderBy(p => p.x).ToList();
        Assert.Equal(2, onCircle.Count);
        Assert.True(onCircle[0].FuzzyEQ(new Vector2(-1, 0), 1e-6) && onCircle[1].FuzzyEQ(new Vector2(1, 0), 1e-6));

        var curve = new Curve(new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        // The cubic's y is 3t(1-t), which peaks at 0.75 at t = 0.5. The line y = 0.5 therefore
        // crosses it twice, once on each side of the peak.
        var onCurve = Segment.Intersect(curve, new Line(new Vector2(-1, 0.5), new Vector2(2, 0.5))).ToList();
        Assert.Equal(2, onCurve.Count);
        Assert.All(onCurve, i => Assert.Equal(0.5, i.Point.y, 3));
    }

    [Fact]
    public void SegmentSplitsAndEllipseHasItsLength()
    {
        var curve = new Curve(new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        var (left, right) = curve.SplitSegment(0.25);
        Assert.True(left.EndPoint.FuzzyEQ(curve.TtoPoint(0.25), 1e-9));
        Assert.True(right.StartPoint.FuzzyEQ(left.EndPoint, 1e-9));
        Assert.Equal(curve.Length, left.Length + right.Length, 6);

        // Semi-axes 2 and 1 give a full ellipse perimeter of about 9.6884; the half circle below
        // has radius 2, so its length is 2π.
        var ellipse = new EllipticalArc(Vector2.Zero, 2, 1, DIR.CCW, 0);
        Assert.Equal(9.688448220547675, ellipse.Length, 6);
        var half = new EllipticalArc(Vector2.Zero, new Vector2(2, 0), new Vector2(-2, 0), DIR.CCW);
        Assert.Equal(Math.PI * 2, half.Length, 6);
    }

    [Fact]
    public void SquareOffsetsOutwards()
    {
        // An outward offset of 1 on a 10 square gives 144 = 12 x 12 only if the corners stay
        // square; rounded corners would give 100 + 40 + π ≈ 143.14.
        var shapes = Square(0, 0, 10).Offset(1, false);
        Assert.Single(shapes);
        Assert.Equal(144, ShapeArea(shapes[0]), 3);
    }

    [Fact]
    public void SelfCrossingPathUntangles()
    {
        // The edges (0,0)-(10,10) and (10,0)-(0,10) cross at (5,5), leaving two triangles that
        // each have base 10 and height 5, so area 25.
        var bowtie = new SegPath(new[] { new Vector2(0, 0), new Vector2(10, 10), new Vector2(10, 0), new Vector2(0, 10) }, true);
        var shapes = bowtie.Untangle(SegPath.PointInsideNonZeroRule, false);
        Assert.Equal(2, shapes.Count);
        Assert.All(shapes, s => Assert.Equal(25, ShapeArea(s), 3));
    }

    [Fact]
    public void OverlappingSquaresUnite()
    {
        // The squares overlap in a 5 x 5 corner: 100 + 100 - 25 = 175.
        var shapes = Shape.Union(new[] { new Shape(Square(0, 0, 10)), new Shape(Square(5, 5, 10)) });
        Assert.Single(shapes);
        Assert.Equal(175, ShapeArea(shapes[0]), 3);
    }

    [Fact]
    public void CurveFittingStaysWithinTolerance()
    {
        var points = Enumerable.Range(0, 60).Select(i => new Vector2(i / 6.0, Math.Sin(i / 6.0))).ToList();
        var curves = CurveFitting.FitCurve(points, 0.01);
        Assert.True(curves.First().StartPoint.FuzzyEQ(points.First()) && curves.Last().EndPoint.FuzzyEQ(points.Last()));
        // Allows 10% over the 0.01 tolerance passed to FitCurve.
        Assert.All(points, p => Assert.True(curves.Min(c => c.DistanceToPoint(p)) <= 0.011, p.ToString()));
    }

    [Fact]
    public void SegmentsKeepTheirPointsThroughXml3()
    {
        var curve = new Curve(new Vector2(0, 0), new Vector2(0.5, 1.25), new Vector2(1, 1), new Vector2(2, -0.75));
        var arc = new EllipticalArc(new Vector2(1, 2), 3, 1.5, DIR.CW, 30);
        foreach (var seg in new Segment[] { curve, arc, new Line(new Vector2(-1, 2), new Vector2(3, 4)) })
        {
            var xe = new System.Xml.Linq.XElement("segment");
            xe.SaveProperties(seg);
            // A fresh instance is built through the parameterless constructor and filled only from
            // the re-parsed XML text, so the comparison sees only what the XML carried.
            var loaded = (Segment)Activator.CreateInstance(seg.GetType());
            new System.Xml.Linq.XElement(System.Xml.Linq.XElement.Parse(xe.ToString())).LoadProperties(loaded);
            Assert.True(loaded.StartPoint.FuzzyEQ(seg.StartPoint) && loaded.EndPoint.FuzzyEQ(seg.EndPoint), xe.ToString());
            Assert.True(loaded.TtoPoint(0.3).FuzzyEQ(seg.TtoPoint(0.3)), xe.ToString());
        }
    }

    [Fact]
    public void PathEditsKeepTheirPlaceAndConnect()
    {
        var path = new SegPath(L(0, 0, 10, 0), L(10, 0, 20, 0));
        var first = path.First;
        path.AddAfter(path.Last, L(20, 0, 30, 0));
        // AddAfter on the last node must leave the same first node object in place.
        Assert.Same(first, path.First);
        path.InsertRangeAt(0, new[] { L(-20, 0, -10, 0), L(-10, 0, 0, 0) });
        Assert.Equal(new[] { -20.0, -10, 0, 10, 20 }, path.Segments.Select(s => s.StartPoint.x));

        // a lazily built replacement is the one put in, connected and returned
        var added = path.Replace(path[3], new[] { new Vector2(11, 1) }.Select(v => (Segment)L(v.x, v.y, 20, 0)), true);
        // With true, Replace connects the new segment to its neighbours: the segment before it now
        // ends at the new start (11,1).
        Assert.Same(path, added.Path);
        Assert.True(path[2].EndPoint.FuzzyEQ(new Vector2(11, 1)));
    }

    [Fact]
    public void UntangleAndExpandKeepEveryLoop()
    {
        // two triangles joined by one edge drawn up and back down
        var shapes = PathOf(true, 10, 0, 10, 10, 15, 20, 5, 20, 10, 10, 10, 0, 5, -10, 15, -10)
            .Untangle(SegPath.PointInsideNonZeroRule, false);
        // The triangles (10,10)-(15,20)-(5,20) and (10,0)-(5,-10)-(15,-10) each have base 10 and
        // height 10, so area 50. The doubled edge along x = 10 encloses nothing.
        Assert.Equal(2, shapes.Count);
        Assert.All(shapes, s => Assert.Equal(50, ShapeArea(s), 3));

        // a square stroke left open at a corner keeps its inside as a hole
        var stroke = PathOf(false, 0, 0, 10, 0, 10, 10, 0, 10, 0, 1).Expand(2, true);
        // Expand(2) moves each side in by 2, leaving an inner 6 x 6 square: 10 - 2 - 2 = 6, area
        // 36.
        Assert.Contains(stroke.Holes, h => Math.Abs(Math.Abs(h.Area()) - 36) < 0.01);
    }

    [Fact]
    public void CentroidAveragesTheVerticesOfCurvedPaths()
    {
        var path = new SegPath(L(10, 10, 20, 10), new Curve(new Vector2(20, 10), new Vector2(20, 20), new Vector2(10, 20), new Vector2(10, 10))) { Closed = true };
        Assert.True(path.Centroid().FuzzyEQ(new Vector2(15, 12.5), 1e-9), path.Centroid().ToString());
        var poly = new DrateVik.Poly(L(10, 10, 20, 10), new Curve(new Vector2(20, 10), new Vector2(20, 20), new Vector2(10, 20), new Vector2(10, 10))) { Closed = true };
        // SegPath and Poly built from the same line and curve must agree on the centroid.
        Assert.True(poly.Centroid().FuzzyEQ(new Vector2(15, 12.5), 1e-9), poly.Centroid().ToString());
    }

    [Fact]
    public void BuildersEmptyTheirPartialsAndNestedHolesStayHoles()
    {
        var builder = new PathBuilder();
        builder.AddPath(new SegPath(L(0, 0, 10, 0)));
        builder.AddPath(new SegPath(L(10.0005, 0, 20, 0)));
        // The second path starts 0.0005 from the end of the first, inside the 0.001 tolerance. The
        // two therefore join into one complete path and no partial is left.
        builder.CoalescePartials(0.001);
        Assert.Single(builder.Complete);
        Assert.Empty(builder.Partials);

        var polyBuilder = new DrateVik.PolyBuilder();
        polyBuilder.AddSeg(L(0, 0, 10, 0));
        polyBuilder.AddSeg(L(10.0005, 0, 20, 0));
        polyBuilder.CoalescePartials(0.001);
        Assert.Single(polyBuilder.Complete.Units);
        Assert.Empty(polyBuilder.Partials);

        var nested = new NestedPath(true);
        nested.Nest(new Shape(Square(0, 0, 10), new[] { Square(2, 2, 6) }));
        // After nesting and un-nesting, the inner square must still come back as the outer
        // square's hole rather than as a shape of its own.
        nested.UnNest();
        Assert.Single(Assert.Single(nested.ToShapes()).Holes);
    }
}
