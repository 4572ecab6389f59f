using System;
using System.Drawing.Drawing2D;
using System.Linq;
using QuavaFen;
using Xunit;

// Path intersections, traced boolean paths and the joins of an offset to its primary path
public class TraceTests
{
    /// <summary>
    /// Pairs a flat x, y list into points: (0,0, 10,0) gives (0,0) and (10,0).
    /// </summary>
    static Vector2[] Points(params double[] xy) =>
        Enumerable.Range(0, xy.Length / 2).Select(i => new Vector2(xy[2 * i], xy[2 * i + 1])).ToArray();

    static SegPath Open(params double[] xy) => new SegPath(Points(xy), false);

    // A square with a notch in its top and a narrow step beside it: offset outward by 1.5, the offsets of the
    // notch (segments 4 to 6) and of the step's foot (7) vanish, and of 6 only its round join (-6) is left.
    static readonly double[] Step = { 0, 0, 10, 0, 10, 10, 6, 10, 6, 5, 4, 5, 4, 10, 3, 10, 3, 14, 0, 14 };
    // An open hook whose last segment's offset lies in a closed loop (2, 3, 4, 1) when offset by -1.2
    static readonly double[] Hook = { 0, 0, 10, 0, 10, 3, 5, 3, 5, 1 };

    [Fact]
    public void TouchWithoutCrossCutsNoSegment()
    {
        // the start of a meets b: the only intersection is no cross, and neither segment is cut
        var cuts = PathIntersection.PatchIxRefs(Open(5, 0, 10, 0).Intersect(Open(5, -5, 5, 5)));
        // Each ref spans its whole segment, 0 to 1, so neither segment is cut.
        Assert.Equal(2, cuts.Count);
        Assert.All(cuts, c => Assert.True(c.T1 == 0 && c.T2 == 1));

        // b's first segment is touched by a's start and crossed by a's last segment: it is cut at the cross alone
        var b = Open(5, -5, 5, 5, 8, -5);
        cuts = PathIntersection.PatchIxRefs(Open(5, 0, 10, 0, 10, 3, 0, 3).Intersect(b));
        // a's last segment, y = 3, crosses b's first segment (5,-5)-(5,5) at (5,3), so t = 8/10 =
        // 0.8. The touch at (5,0), t = 0.5, adds no end, so the pieces end at 0.8 and 1.
        Assert.Equal(new[] { 0.8, 1 }, cuts.Where(c => c.Seg == b.First).Select(c => c.T2).OrderBy(t => t));
    }

    [Fact]
    public void OffsetJoinsPairWithTheNearestRun()
    {
        var step = new SegPath(Points(Step), true);
        var joins = Join.FromOffset(step, step.Offset(1.5, false, LineJoin.Round, 10)).ToList();
        // Join 6 keeps a single pair, on its round join.
        Assert.True(joins[6].JoinPairs.Single().offVert.Point.FuzzyEQ(new Vector2(4.5, 11.4142135624), 1e-6));
        var hook = Open(Hook);
        joins = Join.FromOffset(hook, hook.Offset(-1.2, false, LineJoin.Round, 10)).ToList();
        Assert.True(joins.Last().JoinPairs.Last().offVert.Point.FuzzyEQ(new Vector2(6.2, 1.2), 1e-6));

        // The same two cases through DrateVik's Poly and Join must give the same points.
        var poly = new DrateVik.Poly(Points(Step), true);
        var pairs = DrateVik.Join.FromPolys(poly, poly.Offset(1.5, LineJoin.Round)).ToList();
        Assert.True(pairs[6].JoinPairs.Single().vtPair.Point.FuzzyEQ(new Vector2(4.5, 11.4142135624), 1e-6));
        poly = new DrateVik.Poly(Points(Hook), false);
        pairs = DrateVik.Join.FromPolys(poly, poly.Offset(-1.2, LineJoin.Round)).ToList();
        Assert.True(pairs.Last().JoinPairs.Last().vtPair.Point.FuzzyEQ(new Vector2(6.2, 1.2), 1e-6));
    }

    [Fact]
    public void DiamondTouchingASquareLeavesFourCorners()
    {
        // the diamond touches each side of the square at its middle; the square less the diamond is its four corners
        var square = new Shape(new SegPath(new Rect2(new Vector2(0, 0), new Vector2(10, 10))));
        var diamond = new Shape(new SegPath(Points(5, 0, 10, 5, 5, 10, 0, 5), true));
        // Not takes the diamond away from the square.
        var corners = Shape.BooleanOp(square, diamond, BoolOps.Not);
        Assert.Equal(4, corners.Count);
        // Each corner is a right triangle with legs of 5, so its area is 5 × 5 / 2 = 12.5. The
        // absolute value is taken because the sign follows the path's direction.
        Assert.All(corners, s => Assert.Equal(12.5, Math.Abs(s.Path.Area()), 3));
    }
}
