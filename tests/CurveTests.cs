/*
 * xUnit checks on curve geometry: whole-turn and endpoint-parameter elliptical arcs, splitting a
 * ray, translating a curve, the result of an intersection search that finds nothing, and the
 * direction of segments in an open path. Each test builds its own shapes and checks them with
 * exact or fuzzy comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;
using Xunit;

public class CurveTests
{
    [Fact]
    public void ArcOfAWholeTurnGoesThroughItsPoints()
    {
        var p = new Vector2(3, 4);
        // The start and end are the same point with a 360 sweep. The checks below (midpoint at
        // (1,4), length 2π) fit a unit circle centred on (2,4).
        var circle = new EllipticalArc(p, p, 360);
        Assert.True(circle.StartPoint.FuzzyEQ(p, 1e-9));
        Assert.True(circle.TtoPoint(0.5).FuzzyEQ(new Vector2(1, 4), 1e-9));
        Assert.Equal(2 * Math.PI, circle.Length, 6);

        // The expected midpoint (2,2) and length 2π fit a half circle of radius 2 about (2,0)
        // between the two different ends.
        var half = new EllipticalArc(new Vector2(0, 0), new Vector2(4, 0), 360);
        Assert.True(half.TtoPoint(0.5).FuzzyEQ(new Vector2(2, 2), 1e-9));
        Assert.Equal(2 * Math.PI, half.Length, 6);
    }

    [Fact]
    public void ArcFromEndpointParamsMeetsItsEndpoints()
    {
        var a = new Vector2(3, 1);
        var b = new Vector2(-1, 2);
        // The cases are an unrotated ellipse, a rotated ellipse and a rotated circle. The arc
        // built from each must start at a and end at b within 1e-6.
        foreach (var (rx, ry, rotation) in new[] { (4.0, 2.0, 0.0), (4.0, 2.0, 30.0), (3.0, 3.0, 45.0) })
        {
            var arc = EllipticalArc.FromEndpointParams(a, b, rx, ry, rotation, false, false);
            Assert.True(arc.StartPoint.FuzzyEQ(a, 1e-6), $"{rx} {ry} {rotation}: {arc}");
            Assert.True(arc.EndPoint.FuzzyEQ(b, 1e-6), $"{rx} {ry} {rotation}: {arc}");
        }
    }

    [Fact]
    public void RaySplitLeavesARayBeyondThePoint()
    {
        var ray = new Line(new Vector2(0, 0), new Vector2(1, 0), LINETYPE.Ray);
        // The split parameter 2 counts in units of start→end, so the first part ends at (2,0). The
        // rest crosses x=3 but not x=1, so it starts at the split and keeps running outward.
        var (first, rest) = ray.SplitSegment(2);
        Assert.True(first.EndPoint.FuzzyEQ(new Vector2(2, 0), 1e-9));
        Assert.Empty(Segment.Intersect(rest, new Line(new Vector2(1, -1), new Vector2(1, 1))));
        Assert.Single(Segment.Intersect(rest, new Line(new Vector2(3, -1), new Vector2(3, 1))));
    }

    [Fact]
    public void CurveMovedOntoItsEndKeepsItsShape()
    {
        var curve = new Curve(new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        // The tiny y offset is compared exactly below, so translating must keep every coordinate
        // as it was computed.
        curve.Transform(Matrix2.TranslateMatrix(new Vector2(1, 0.00000005)));
        Assert.Equal(new Vector2(1, 0.00000005), curve.StartPoint);
        Assert.Equal(new Vector2(2, 0.00000005), curve.EndPoint);
    }

    [Fact]
    public void IntersectionNotFoundIsFarAway()
    {
        var a = new Line(new Vector2(0, 0), new Vector2(2, 2));
        var b = new Line(new Vector2(0, 2), new Vector2(2, 0));
        var c = new Line(new Vector2(5, 0), new Vector2(5, 2));
        // a and b cross at (1,1), but c never meets a. The search must report no intersection and
        // the distance double.MaxValue.
        var found = Intersection.FindIx(Segment.Intersect(a, b).ToList(), a, c, new Vector2(1, 1));
        Assert.Null(found.Ix);
        Assert.Equal(double.MaxValue, found.Dist);
    }

    [Fact]
    public void FirstSegmentOfAnOpenPathRunsForward()
    {
        // The path is open and has three points, so it has two segments, and both must report
        // forward.
        var path = new SegPath(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(2, 1) }, false);
        Assert.True(path.First.IsForward());
        Assert.True(path.First.Next.IsForward());
    }
}
