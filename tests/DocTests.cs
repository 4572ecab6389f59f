/*
 * xUnit checks on the document model: Poly direction and containment, nesting, offsetting and
 * outlining, untangling, rounding corners, triangulation, XML round trips, style inheritance,
 * batching of change events, segment links, and drawing into a bitmap. Square and TotalArea are
 * shared helpers, and several tests compare areas with TotalArea. Each test builds its own Layer,
 * Folder or Poly tree, so the tests share no state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Linq;
using DrateVik;
using QuavaFen;
using Xunit;

// The document model, through Layer and Poly
public class DocTests
{
    /// <summary>
    /// Builds an axis-aligned square from two opposite corners of a Rect2.
    /// </summary>
    internal static Poly Square(double x0, double y0, double size) =>
        new Poly(new Rect2(new Vector2(x0, y0), new Vector2(x0 + size, y0 + size)));

    /// <summary>
    /// Holes count as negative. For example, a 10-square holding a 4-square hole totals 100 - 16 =
    /// 84.
    /// </summary>
    internal static double TotalArea(Unit unit) =>
        unit.AllPolys().Sum(p => p.Hole ? -p.Area() : p.Area());

    [Fact]
    public void DirectionAndContainment()
    {
        var p = Square(0, 0, 10);
        var dir = p.Direction;
        p.Reverse();
        Assert.NotEqual(dir, p.Direction);
        Assert.Equal(CONTAIN.Inside, p.Contains(new Vector2(5, 5)));
        Assert.Equal(CONTAIN.Outside, p.Contains(new Vector2(15, 5)));
        Assert.Equal(CONTAIN.Inside, p.Contains(Square(2, 2, 3)));
        // The square at (8,8) spans 8..12, so it crosses the outer edge at 10 and must not report
        // Inside.
        Assert.NotEqual(CONTAIN.Inside, p.Contains(Square(8, 8, 4)));
    }

    [Fact]
    public void NestMovesHoleIntoOuterPoly()
    {
        var outer = Square(0, 0, 10);
        var hole = Square(3, 3, 3);
        // The hole is passed first, so Nest must find the enclosing poly no matter the order.
        // Afterwards the hole's parent is the outer poly's sublayer, whose parent is the poly.
        var layer = new Layer(hole, outer).Nest();
        Assert.Same(outer, layer.Units.Single());
        Assert.Same(hole, outer.SubLayer.Units.Single());
        Assert.Same(outer, hole.Parent.Parent);
    }

    [Fact]
    public void OffsetAndOutlineOfRectangle()
    {
        var p = Square(0, 0, 10);
        // The sign follows the direction so that the offset grows the square. Growing by 1 on each
        // side gives 12 × 12 = 144, so the corners must stay square.
        var grown = p.Offset(p.Direction == DIR.CCW ? 1 : -1).FirstPolys().Single();
        Assert.Equal(144, grown.Area(), 6);

        var layer = new Layer(p);
        // The outline takes p's place in the layer, and p becomes a hole inside it. The band
        // between them is 144 - 100 = 44.
        var outline = (Poly)p.Outline(1, Poly.OutlineDirection.Outside, LineJoin.Miter);
        Assert.Same(outline, layer.Units.Single());
        Assert.Same(p, outline.SubLayer.Units.Single());
        Assert.True(p.Hole);
        Assert.Equal(144 - 100, TotalArea(outline), 6);
    }

    [Fact]
    public void UntangleSplitsFigureEight()
    {
        // The edges (0,0)-(10,10) and (10,0)-(0,10) cross at (5,5). Untangling must leave two
        // triangles, each with a base of 10 and a height of 5, so each has an area of 25.
        var eight = new Poly(new[] { new Vector2(0, 0), new Vector2(10, 10), new Vector2(10, 0), new Vector2(0, 10) }, true);
        var layer = new Layer(eight);
        layer.Untangle();
        var polys = layer.FirstPolys().ToList();
        Assert.Equal(2, polys.Count);
        Assert.All(polys, q => Assert.Equal(25, q.Area(), 6));
        Assert.All(polys, q => Assert.DoesNotContain(q.SelfIntersections(), ix => ix.IsCross));
    }

    [Fact]
    public void RoundCornersReplacesCornersByArcs()
    {
        var p = Square(0, 0, 10);
        // Each corner loses 2 from both of its sides. That leaves 4 × 6 = 24 of straight edges,
        // plus four quarter circles of radius 2 that together measure 4π.
        p.RoundCorners(2);
        var arcs = p.Segments.OfType<EllipticalArc>().ToList();
        Assert.Equal(4, arcs.Count);
        Assert.All(arcs, a => Assert.Equal(2, a.XRadius, 6));
        Assert.True(p.IsConnected());
        Assert.Equal(24 + 4 * Math.PI, p.Length, 6);
    }

    [Fact]
    public void TriangulationOfPolyWithHoleKeepsArea()
    {
        var p = Square(0, 0, 10);
        var hole = Square(3, 3, 4);
        hole.Hole = true;
        p.SubLayer.Add(hole);
        // A ring of 8 vertices with one hole needs at least 8 + 2 - 2 = 8 triangles. Their area
        // must be 100 - 16 = 84.
        var triangles = p.DelauneyTriangulate();
        Assert.True(triangles.Count >= 8);
        Assert.Equal(84, triangles.FirstPolys().Sum(t => t.Area()), 6);
    }

    [Fact]
    public void LayerXmlRoundTrip()
    {
        var p = Square(0, 0, 10);
        p.Style.FillColor = Color.Red;
        var hole = Square(3, 3, 4);
        hole.Hole = true;
        p.SubLayer.Add(hole);
        var arc = new Poly(new EllipticalArc(new Vector2(20, 5), 3)) { Closed = true, Name = "circle" };
        var layer = new Layer(p, arc) { Name = "layer 1" };
        layer.Style.LineWidth = -2;

        var root = new XElement("document");
        // SaveXml adds the layer as a child of root, and LoadXml rebuilds it from that single
        // element.
        layer.SaveXml(root);
        var loaded = (Layer)Unit.LoadXml(root.Elements().Single());

        Assert.Equal("layer 1", loaded.Name);
        Assert.Equal(-2, loaded.Style.LineWidth);
        var polys = loaded.AllPolys().ToList();
        // The order asserted is the square, then its hole, then the circle.
        Assert.Equal(3, polys.Count);
        Assert.Equal(Color.Red.ToArgb(), polys[0].Style.FillColor.ToArgb());
        Assert.True(polys[1].Hole);
        Assert.Equal("circle", polys[2].Name);
        Assert.Equal(TotalArea(layer), TotalArea(loaded), 6);
        // The circle must come back as one arc, not as flattened lines.
        Assert.IsType<EllipticalArc>(polys[2].Segments.Single());
    }

    [Fact]
    public void RenderStyleInheritsThroughTheTree()
    {
        var folder = new Folder();
        folder.Style.LineColor = Color.Blue;
        var layer = new Layer();
        layer.Style.LineWidth = 2;
        var p = Square(0, 0, 10);
        p.Style.FillColor = Color.Green;
        var hole = Square(3, 3, 4);
        hole.Hole = true;
        p.SubLayer.Add(hole);
        layer.Add(p);
        folder.Add(layer);

        // The resolved style takes the line colour from the folder, the width from the layer, and
        // the fill from the poly itself.
        var style = p.RenderStyle();
        Assert.Equal(Color.Blue.ToArgb(), style.LineColor.ToArgb());
        Assert.Equal(2, style.LineWidth);
        Assert.Equal(Color.Green.ToArgb(), style.FillColor.ToArgb());
        Assert.Equal(1, style.Depth);
        Assert.True(style.FillStyleEnabled);
        // a hole draws its outline but no fill of its own
        Assert.False(hole.RenderStyle().FillStyleEnabled);
        Assert.True(hole.RenderStyle().LineStyleEnabled);
        // the explicit style of the poly stays its own
        Assert.True(p.Style.LineColor.IsEmpty);
    }

    [Fact]
    public void SuppressChangeRaisesOnceAtTheEnd()
    {
        var layer = new Layer();
        var p = Square(0, 0, 10);
        layer.Add(p);
        var raised = 0;
        layer.PropertyChanged += (s, e) => raised++;
        // Inside the block no PropertyChanged may reach the layer. Exactly one must follow when it
        // is disposed, and the two (1,1) moves must add up to (2,2).
        using (p.SuppressChange)
        {
            p.Translate(new Vector2(1, 1));
            p.Translate(new Vector2(1, 1));
            Assert.Equal(0, raised);
        }
        Assert.Equal(1, raised);
        Assert.Equal(new Vector2(2, 2), p.Bounds.Min);
    }

    [Fact]
    public void SegmentLinksGoThroughThePoly()
    {
        var p = Square(0, 0, 10);
        var bounds = p.Bounds;
        var seg = p.First;
        Assert.Same(p, seg.Poly());
        // The square is closed, so stepping back from the first segment wraps around to the last.
        Assert.Same(p.Last, seg.PrevLoop());
        seg.Detach();
        Assert.Equal(3, p.Count);
        Assert.Null(seg.Poly());
        // a moved segment end reaches the poly's cached bounds
        p.Last.EndPoint = new Vector2(-5, 0);
        Assert.NotEqual(bounds, p.Bounds);

        var open = new Poly(new Line(new Vector2(0, 0), new Vector2(10, 0)));
        var layer = new Layer(open);
        // The first line starts at the open poly's end (10,0) and is joined to it. The second
        // touches nothing and is refused, so the poly ends with 2 segments.
        Assert.True(new Line(new Vector2(10, 0), new Vector2(10, 10)).ConnectSeg(layer));
        Assert.False(new Line(new Vector2(50, 50), new Vector2(60, 60)).ConnectSeg(layer));
        Assert.Equal(2, open.Count);
    }

    [Fact]
    public void LargestContainedRectOfAnEmptyClosedPolyIsEmpty()
    {
        Assert.True(new Poly { Closed = true }.LargestContainedRect().Item1.IsEmpty);
    }

    [Fact]
    public void AViewsStyleGoesOverTheDefaults()
    {
        var folder = new Folder();
        folder.Add(Square(0, 0, 10));
        using (var bitmap = new Bitmap(20, 20))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            // The square's left edge is at x=0. The pixel next to it must take the red given in
            // the view's style, not a default colour.
            folder.Draw(new Unit.RenderContext(new DrawContext(g, new Matrix2(), new Style { LineColor = Color.Red, LineWidth = -3 })));
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(1, 5).ToArgb());
        }
    }
}
