/*
 * Tests the parametric units by adding each kind into a square from DocTests.Square that sits in a
 * new folder, using the same Layer.Add(UnitKind) route as the program. Each test then checks the
 * added unit's closed outlines and that it lies inside the square. It also checks a save and load
 * through XML, and that changing a property rebuilds the outline. AddInto builds that folder and
 * host and returns the unit. TipArcs counts gear tooth tips as arcs of one radius. Proxy units are
 * checked through their BackingUnit, which holds the drawn outline.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DrateVik;
using QuavaFen;
using Xunit;

// The parametric units, added the way the program adds them: Layer.Add(UnitKind)
public class UnitTests
{
    /// <summary>
    /// The square goes into the folder before Add is called, so the test can read it back as
    /// folder.First. The folder also gives the XML save a root.
    /// </summary>
    static Unit AddInto(Layer.UnitKind kind, out Folder folder)
    {
        var host = DocTests.Square(0, 0, 60);
        folder = new Folder();
        folder.Add(host);
        return host.Add(kind);
    }

    /// <summary>
    /// Counts elliptical arcs across all outlines whose X radius is within 1e-6 of the given one
    /// and whose sweep is under 180 degrees either way, so arcs of that radius sweeping 180 degrees
    /// or more are not counted.
    /// </summary>
    static int TipArcs(Unit shape, double radius) =>
        shape.AllPolys().SelectMany(p => p.Segments).OfType<EllipticalArc>()
            .Count(a => Math.Abs(a.XRadius - radius) < 1e-6 && Math.Abs(a.SweepAngle) < 180);

    [Theory]
    [InlineData(Layer.UnitKind.Gear)]
    [InlineData(Layer.UnitKind.RackGear)]
    [InlineData(Layer.UnitKind.InternalGear)]
    [InlineData(Layer.UnitKind.RegularPoly)]
    [InlineData(Layer.UnitKind.Ellipse)]
    [InlineData(Layer.UnitKind.Text)]
    [InlineData(Layer.UnitKind.PathText)]
    public void AddedUnitFitsItsPolyAndSurvivesXml(Layer.UnitKind kind)
    {
        var unit = AddInto(kind, out var folder);
        var host = (Poly)folder.First;
        Assert.Same(host.SubLayer, unit.Parent);
        // A proxy unit draws through its backing unit, so its outlines are read from there; any
        // other kind is its own shape.
        var shape = unit is ProxyUnit proxy ? proxy.BackingUnit : unit;
        var polys = shape.FirstPolys().ToList();
        Assert.NotEmpty(polys);
        Assert.All(polys, p => Assert.True(p.Closed && p.Count > 0));
        Assert.True(unit.ContainedBy(host));

        var root = new XElement("document");
        folder.SaveXml(root);
        // The saved folder is the root's only child element, and loading it rebuilds the square
        // with the unit in its sub-layer.
        var loaded = (Folder)Unit.LoadXml(root.Elements().Single());
        var unit2 = ((Poly)loaded.First).SubLayer.Units.Single();
        Assert.IsType(unit.GetType(), unit2);
        // sizes are saved with their 4-place formatting
        Assert.Equal(DocTests.TotalArea(unit), DocTests.TotalArea(unit2), 1);
        // Centres must agree to 1e-3, a tighter check than the one-place area comparison.
        Assert.True(unit.Bounds.Center.DistanceTo(unit2.Bounds.Center) < 1e-3);
    }

    [Fact]
    public void GearHasItsTeethAndRegenerates()
    {
        var gear = (Gear)AddInto(Layer.UnitKind.Gear, out _);
        // The default gear gives 16 tip arcs at half the tip diameter. Setting NumberOfTeeth
        // rebuilds the backing outline, and a clone keeps the new count.
        Assert.Equal(16, TipArcs(((ProxyUnit)gear).BackingUnit, gear.TipDiameter / 2));
        gear.NumberOfTeeth = 12;
        Assert.Equal(12, TipArcs(((ProxyUnit)gear).BackingUnit, gear.TipDiameter / 2));
        Assert.Equal(12, TipArcs(((ProxyUnit)gear.Clone()).BackingUnit, gear.TipDiameter / 2));
    }

    [Fact]
    public void InternalGearIsARingWithInwardTeeth()
    {
        var gear = (InternalGear)AddInto(Layer.UnitKind.InternalGear, out _);
        var ring = (Poly)gear.BackingUnit;
        var profile = ring.SubLayer.FirstPolys().Single();
        Assert.True(profile.Hole);
        Assert.Equal(CONTAIN.Inside, ring.Contains(profile));
        // Inward teeth put the tip circle inside the pitch circle, so the tip radius is module ×
        // (teeth − 2) / 2; for example, module 1 with 20 teeth gives 9.
        var tip = gear.Module * (gear.NumberOfTeeth - 2) / 2;
        Assert.Equal(gear.NumberOfTeeth, profile.Segments.OfType<EllipticalArc>()
            .Count(a => Math.Abs(a.XRadius - tip) < 1e-6));
    }

    [Fact]
    public void RegularPolygonSidesAndCornerRadius()
    {
        var rp = (RegularPolygon)AddInto(Layer.UnitKind.RegularPoly, out _);
        rp.Sides = 6;
        rp.CornerRadius = 1;
        var poly = (Poly)rp.BackingUnit;
        // Six sides with corner radius 1 give six straight edges and six corner arcs of radius 1.
        Assert.Equal(6, poly.Segments.OfType<Line>().Count());
        Assert.Equal(6, poly.Segments.OfType<EllipticalArc>().Count(a => Math.Abs(a.XRadius - 1) < 1e-6));
        var clone = (RegularPolygon)rp.Clone();
        Assert.Equal(1, clone.CornerRadius);
    }

    [Fact]
    public void TextOutlinesFollowTheString()
    {
        var text = (Text)AddInto(Layer.UnitKind.Text, out _);
        // A longer string must give more outlines than the default text.
        var before = text.BackingUnit.FirstPolys().Count();
        text.TextString = "TextText";
        Assert.True(text.BackingUnit.FirstPolys().Count() > before);
    }
}
