using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;
using Xunit;

public class GeometryTests
{
    static SegPath Square(double x, double y, double size) =>
        new SegPath(new Rect2(new Vector2(x, y), new Vector2(x + size, y + size)));

    static double ShapeArea(Shape s) => Math.Abs(s.Path.Area()) - s.Holes.Sum(h => Math.Abs(h.Area()));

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

        var ellipse = new EllipticalArc(Vector2.Zero, 2, 1, DIR.CCW, 0);
        Assert.Equal(9.688448220547675, ellipse.Length, 6);
        var half = new EllipticalArc(Vector2.Zero, new Vector2(2, 0), new Vector2(-2, 0), DIR.CCW);
        Assert.Equal(Math.PI * 2, half.Length, 6);
    }

    [Fact]
    public void SquareOffsetsOutwards()
    {
        var shapes = Square(0, 0, 10).Offset(1, false);
        Assert.Single(shapes);
        Assert.Equal(144, ShapeArea(shapes[0]), 3);
    }

    [Fact]
    public void SelfCrossingPathUntangles()
    {
        var bowtie = new SegPath(new[] { new Vector2(0, 0), new Vector2(10, 10), new Vector2(10, 0), new Vector2(0, 10) }, true);
        var shapes = bowtie.Untangle(SegPath.PointInsideNonZeroRule, false);
        Assert.Equal(2, shapes.Count);
        Assert.All(shapes, s => Assert.Equal(25, ShapeArea(s), 3));
    }

    [Fact]
    public void OverlappingSquaresUnite()
    {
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
            var loaded = (Segment)Activator.CreateInstance(seg.GetType());
            new System.Xml.Linq.XElement(System.Xml.Linq.XElement.Parse(xe.ToString())).LoadProperties(loaded);
            Assert.True(loaded.StartPoint.FuzzyEQ(seg.StartPoint) && loaded.EndPoint.FuzzyEQ(seg.EndPoint), xe.ToString());
            Assert.True(loaded.TtoPoint(0.3).FuzzyEQ(seg.TtoPoint(0.3)), xe.ToString());
        }
    }
}
