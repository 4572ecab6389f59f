/*
 * Checks the file importers and exporters by writing small files to the temp directory, loading
 * them and asserting on the resulting folders, polys, texts and meshes. DXF input is written from
 * code/value pairs by Dxf, WMF input is assembled from raw records by Record, and STL input is
 * written with a BinaryWriter or as text. Export facts read their output back, through the
 * matching importer or as text, and compare it with the source. The DXF polyline mode is a static
 * setting, so the facts that change it set it back to LWPolyline right after each export.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using DrateVik;
using QuavaFen;
using Xunit;

public class IoTests
{
    /// <summary>
    /// Each name maps to a fixed file in the temp directory, overwritten on every run.
    /// </summary>
    internal static string Temp(string name) => Path.Combine(Path.GetTempPath(), "iotest_" + name);

    /// <summary>A DXF file from whitespace separated code/value pairs; '~' stands for a space in values</summary>
    static string Dxf(string name, string pairs)
    {
        var t = pairs.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        // Pads each group code to three characters and stops before a trailing token that has no
        // value.
        for (int i = 0; i + 1 < t.Length; i += 2)
            sb.Append(t[i].PadLeft(3)).Append('\n').Append(t[i + 1].Replace('~', ' ')).Append('\n');
        var path = Temp(name);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// The header sets $INSUNITS to 4, which DxfReadFileSavesAgain reads back. The LWPOLYLINE on
    /// layer Cut with colour 1 is a closed 50 x 30 rectangle. Its bulge 0.4142 is tan 22.5°, a
    /// quarter of the included angle, and turns the edge (60,10)-(60,40) into a 90° arc.
    /// </summary>
    const string R2000 = @"0 SECTION 2 HEADER 9 $ACADVER 1 AC1015 9 $INSUNITS 70 4 0 ENDSEC
        0 SECTION 2 ENTITIES
        0 LINE 100 AcDbEntity 8 0 100 AcDbLine 10 0.0 20 0.0 30 0.0 11 100.0 21 50.0 31 0.0
        0 LWPOLYLINE 100 AcDbEntity 8 Cut 62 1 100 AcDbPolyline 90 4 70 1
        10 10.0 20 10.0 10 60.0 20 10.0 42 0.414213562373095 10 60.0 20 40.0 10 10.0 20 40.0
        0 ENDSEC 0 EOF";

    /// <summary>
    /// Holds a LINE (0,0)-(100,50), a CIRCLE of radius 10 at (50,25), a quarter ARC of radius 20
    /// about the origin, and a closed three-vertex POLYLINE. The POLYLINE's bulge 1.0 makes its
    /// edge (30,0)-(30,30) a half circle.
    /// </summary>
    const string R12 = @"0 SECTION 2 ENTITIES 0 LINE 8 0 10 0 20 0 30 0 11 100 21 50 31 0
        0 CIRCLE 8 0 10 50 20 25 30 0 40 10 0 ARC 8 0 10 0 20 0 30 0 40 20 50 0 51 90
        0 POLYLINE 8 0 66 1 10 0 20 0 30 0 70 1 0 VERTEX 8 0 10 0 20 0 30 0 70 0
        0 VERTEX 8 0 10 30 20 0 30 0 42 1.0 70 0 0 VERTEX 8 0 10 30 20 30 30 0 70 0 0 SEQEND 8 0 0 ENDSEC 0 EOF";

    // the importer collapses the DXF layers into the folder after realizing their styles
    static Poly[] Polys(Folder f) => f.AllPolys().ToArray();

    [Fact]
    public void DxfR2000LineAndBulgedPolylineImport()
    {
        var f = new DXFImporter().Import(Dxf("r2000.dxf", R2000));
        Assert.Empty(f.LoadErrors);
        Assert.IsType<Line>(Assert.Single(Polys(f).Single(p => !p.Closed).Segments));
        var cut = Polys(f).Single(p => p.Closed);
        Assert.Equal(4, cut.Count);
        var arc = cut.Segments.OfType<EllipticalArc>().Single();
        Assert.Equal(90, Math.Abs(arc.SweepAngle), 3);
        Assert.Equal(Color.Red.ToArgb(), cut.LayeredStyle().LineColor.ToArgb());
        // Worked: the rectangle is 50 x 30 = 1500. The 30 chord under a 90° arc has radius 30/√2,
        // so r² = 450, and the segment adds r²/2 (θ - sin θ) = 225 (π/2 - 1).
        Assert.Equal(50 * 30 + 225 * (Math.PI / 2 - 1), Math.Abs(cut.Area()), 1); // a 90° arc over a 30 chord
    }

    [Fact]
    public void DxfR12LineCircleArcPolylineImportJoinsLooseSegments()
    {
        var f = new DXFImporter().Import(Dxf("r12.dxf", R12));
        var polys = Polys(f);
        // the ARC ends at (20,0) and (0,20), the LINE starts at (0,0): three pieces stay apart
        Assert.Equal(4, polys.Length);
        Assert.Contains(polys, p => p.Closed && p.Count == 1 && p.First is EllipticalArc c && c.IsCircle);
        Assert.Contains(polys, p => p.Closed && p.Count == 3 && p.Segments.OfType<EllipticalArc>().Count() == 1);
        // The width comes from the LINE, which spans x 0 to 100; the arc, circle and polyline all
        // lie within that span.
        Assert.Equal(100, f.Bounds.Width, 3);
    }

    [Fact]
    public void DxfSplineTextAndLongMTextImport()
    {
        var longText = new string('x', 250);
        // The spline has eight knots 0 0 0 0 1 1 1 1, degree 3 and four control points, which is
        // one cubic piece, so it must load as a single Curve holding (20,10). The MTEXT splits its
        // text between a 250-character code 3 chunk and the code 1 remainder, whose \P comes out
        // as a space.
        var f = new DXFImporter().Import(Dxf("text.dxf", $@"0 SECTION 2 ENTITIES
            0 SPLINE 8 0 70 8 71 3 72 8 73 4 74 3 40 0 40 0 40 0 40 0 40 1 40 1 40 1 40 1
            10 0 20 0 30 0 10 10 20 10 30 0 10 20 20 10 30 0 10 30 20 0 30 0 11 0 21 0 31 0 11 15 21 7 31 0 11 30 21 0 31 0
            0 TEXT 8 T 10 5 20 5 30 0 40 2.5 1 Hello
            0 MTEXT 8 T 10 0 20 20 30 0 40 3 3 {longText} 1 \P\fArial|b1;end 0 ENDSEC 0 EOF"));
        var spline = Assert.Single(f.Units.OfType<Poly>());
        var curve = Assert.IsType<Curve>(Assert.Single(spline.Segments));
        Assert.Contains(new Vector2(20, 10), curve.Points);
        var texts = f.Units.OfType<Text>().ToArray();
        Assert.Equal("Hello", texts[0].TextString);
        Assert.Equal(longText + " end", texts[1].TextString);
        Assert.True(texts[1].Font.Bold);
    }

    [Fact]
    public void DxfSplineByFitPointsImportsAsCurveThroughThem()
    {
        // the sample spline_fitpoints.dxf: three fit points, no control points
        var f = new DXFImporter().Import(Dxf("fitpoints.dxf", @"0 SECTION 2 ENTITIES 0 SPLINE 100 AcDbEntity 8 0 100 AcDbSpline
            70 8 71 3 72 0 73 0 74 3 44 0.0000000001 11 0 21 0 31 0 11 5 21 5 31 0 11 10 21 0 31 0 0 ENDSEC 0 EOF"));
        // With only fit points given, the curves must pass within 1e-3 of each of them and none
        // may be a straight line.
        var segs = Assert.Single(Polys(f)).Segments.ToArray();
        Assert.All(segs, s => Assert.False(Assert.IsType<Curve>(s).Linear));
        Assert.All(new[] { new Vector2(0, 0), new Vector2(5, 5), new Vector2(10, 0) }, p => Assert.True(segs.Min(s => s.DistanceToPoint(p)) < 1e-3, p.ToString()));
    }

    [Fact]
    public void DxfBlockInsertHatchPointAndEllipseImport()
    {
        // Worked for the INSERT: block base (1,1), scale 2, rotation 90°, placed at (10,10). The
        // line end (2,1) is (1,0) from the base, is scaled to (2,0), turned to (0,2) and moved to
        // (10,12), while (1,1) lands on (10,10). The HATCH is the triangle (0,0),(5,0),(5,5), area
        // 12.5.
        var f = new DXFImporter().Import(Dxf("blocks.dxf", @"0 SECTION 2 BLOCKS
            0 BLOCK 8 0 2 B 70 0 10 1 20 1 30 0 3 B 0 LINE 8 0 62 0 10 1 20 1 30 0 11 2 21 1 31 0
            0 SOLID 8 0 10 0 20 0 30 0 11 1 21 0 31 0 12 0 22 1 32 0 13 1 23 1 33 0 0 ENDBLK 8 0 0 ENDSEC
            0 SECTION 2 ENTITIES 0 INSERT 8 0 62 5 2 B 10 10 20 10 30 0 41 2 42 2 50 90
            0 HATCH 8 0 62 3 10 0 20 0 30 0 2 SOLID 70 1 71 0 91 1 92 2 72 0 73 1 93 3
            10 0 20 0 10 5 20 0 10 5 20 5 75 0 76 1 98 0
            0 POINT 8 0 10 3 20 4 30 0
            0 ELLIPSE 8 0 10 0 20 0 30 0 11 5 21 0 31 0 40 0.5 41 0 42 6.283185307179586 0 ENDSEC 0 EOF"));
        Assert.Empty(f.LoadErrors); // an entity the reader does not know is kept in a block as under ENTITIES
        // the ellipse touches the hatch's corner (5,0): nesting meets a ray along the hatch's edge
        Assert.True(((EllipticalArc)Polys(f).Single(p => p.Closed && p.Count == 1).First).IsEllipse);
        var line = Polys(f).Single(p => p.Count == 1 && !p.Closed).First;
        Assert.True(line.StartPoint.FuzzyEQ(new Vector2(10, 10), 1e-6) && line.EndPoint.FuzzyEQ(new Vector2(10, 12), 1e-6)
            || line.EndPoint.FuzzyEQ(new Vector2(10, 10), 1e-6) && line.StartPoint.FuzzyEQ(new Vector2(10, 12), 1e-6));
        Assert.Equal(Color.Blue.ToArgb(), line.Poly().LayeredStyle().LineColor.ToArgb()); // BYBLOCK takes the INSERT's colour
        var hatch = Polys(f).Single(p => p.Closed && p.Count == 3);
        Assert.Equal(Color.Lime.ToArgb(), hatch.LayeredStyle().FillColor.ToArgb());
        Assert.Equal(12.5, Math.Abs(hatch.Area()), 6);
        // The POINT entity comes in as a poly holding a point cloud rather than segments.
        Assert.Equal(new Vector2(3, 4), Polys(f).Single(p => p.Cloud != null).Cloud.Single());
    }

    [Fact]
    public void DxfExportImportsBack()
    {
        var f = new DXFImporter().Import(Dxf("r12b.dxf", R12));
        f.Add(new Poly(new EllipticalArc(new Vector2(150, 60), 10, 5, 30, 120, 25, DIR.CCW)));
        Assert.NotNull(new DXFExporter().GetFileTypeOptions("dxf"));
        foreach (var (mode, marker) in new[] { (PolylineModes.LWPolyline, "AcDbPolyline"), (PolylineModes.Polyline, "AcDb2dVertex") })
        {
            // PolylineMode is a static preference, so it is set back before any assertion can fail
            // and leave it changed for later tests.
            DXFio.WritePreferences.PolylineMode = mode;
            var path = Temp("out.dxf");
            new DXFExporter().Export(f, path);
            DXFio.WritePreferences.PolylineMode = PolylineModes.LWPolyline;
            var text = File.ReadAllText(path);
            Assert.Contains("AC1015", text);
            Assert.Contains(marker, text);
            var back = new DXFImporter().Import(path);
            Assert.Empty(back.LoadErrors);
            Assert.Equal(f.AllPolys().Count(), back.AllPolys().Count());
            Assert.True(f.Bounds.Location.FuzzyEQ(back.Bounds.Location, 1e-3) && f.Bounds.Size.FuzzyEQ(back.Bounds.Size, 1e-3)); // loose ends are joined at 4 places
            Assert.Equal(f.AllPolys().Sum(p => Math.Abs(p.Area())), back.AllPolys().Sum(p => Math.Abs(p.Area())), 2);
        }
    }

    [Fact]
    public void DxfReadFileSavesAgain()
    {
        var reader = new DXFReader();
        reader.LoadDXF(Dxf("resave.dxf", R2000));
        var path = Temp("resave_out.dxf");
        reader.Save(path);
        var again = new DXFReader();
        again.LoadDXF(path);
        // The header variable survives a load, a save and a second load, keeping its value 4 from
        // R2000.
        Assert.Equal(4, (int)again.Sections.GetVariable("$INSUNITS").Value);
    }

    [Fact]
    public void ImportReplacesTheDocumentInBothViews()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var f = new DXFImporter().Import(Dxf("form.dxf", R2000));
            // SetDocument must hand the same folder to the 2D view and rebuild the 3D view from
            // that folder's extrusion.
            form.SetDocument(f);
            Assert.Same(f, form.graphicView.Folder);
            Assert.NotEqual(0, form.view3D.View.VertexList.Vertices.Count());
            Assert.Equal(f.Extrude().Vertices.Count(), form.view3D.View.VertexList.Vertices.Count());
        }
    }

    /// <summary>
    /// Builds a 40 x 20 rectangle and a radius 5 circle at its centre on one layer, both black.
    /// Passing filled adds a red fill to the rectangle only; the STL, OBJ and PNG facts pass true.
    /// </summary>
    static Folder Square(bool filled)
    {
        var f = new Folder();
        var layer = new Layer();
        var poly = new Poly(new Rect2(new Vector2(0, 0), new Vector2(40, 20)));
        poly.Style.LineColor = Color.Black;
        if (filled) poly.Style.FillColor = Color.Red;
        layer.Add(poly);
        var circle = new Poly(new EllipticalArc(new Vector2(20, 10), 5)) { Closed = true };
        circle.Style.LineColor = Color.Black;
        layer.Add(circle);
        f.Add(layer);
        return f;
    }

    [Fact]
    public void SvgExportHoldsShapes()
    {
        var path = Temp("out.svg");
        var f = Square(false);
        f.Add(new Poly(new EllipticalArc(new Vector2(20, 10), 10, 5, 30, 120, 25, DIR.CCW)));
        new SVGExporter().Export(f, path);
        var svg = File.ReadAllText(path);
        // The rectangle's 40 width sets the SVG width. The circle comes out as an A command with
        // radii 5 5 and no rotation, and the H check looks for a horizontal line command.
        Assert.Contains("width=\"40\"", svg);
        Assert.Contains("A5 5 0", svg);
        Assert.Contains("A10 5 -25", svg); // y flipped: the rotation turns the other way
        Assert.Contains("H", svg);

        // the R12 quarter arc (centre 0,0, radius 20, 0°-90°): y flipped in a 100 x 50 drawing, its centre is (0,50)
        new SVGExporter().Export(new DXFImporter().Import(Dxf("r12svg.dxf", R12)), path);
        // Captures the start point, the sweep flag and the end point of the radius 20 arc.
        var a = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), @"M(\S+) (\S+) A20 20 0 0 (\d) (\S+) (\S+)").Groups;
        var (p1, p2) = (new Vector2(double.Parse(a[1].Value), double.Parse(a[2].Value)), new Vector2(double.Parse(a[4].Value), double.Parse(a[5].Value)));
        var m = (p1 + p2) / 2;
        // n is the chord turned a quarter turn and scaled so its length is √(r² - (d/2)²), the
        // distance from the chord midpoint to the centre. Worked: endpoints (20,50) and (0,30)
        // give d² = 800 and 400/800 - 0.25 = 0.25. So |n| = √800 × 0.5 ≈ 14.14, and the centre is
        // (10,40) ± n.
        var n = new Vector2(p1.y - p2.y, p2.x - p1.x) * Math.Sqrt(400 / (p2 - p1).SquaredLength - 0.25);
        var c = a[3].Value == "1" ? m + n : m - n;     // sweep 1 turns from +x to +y: the centre lies left of p1 -> p2
        Assert.True(c.FuzzyEQ(new Vector2(0, 50), 1e-3), c.ToString());
    }

    [Fact]
    public void StlExportAndImport()
    {
        var f = Square(true);
        var bin = Temp("out.stl");
        new STLExporter().Export(f, bin);
        // A binary STL has an 84-byte header and count, then 50 bytes per triangle, so this
        // variable holds the triangle bytes rather than a count. For example, 100 bytes would be
        // two triangles and six vertices.
        var triangles = new FileInfo(bin).Length - 84;
        Assert.True(triangles > 0 && triangles % 50 == 0);
        Assert.Equal(triangles / 50 * 3, STLImporter.OpenStl(bin).Vertices.Count());
        var txt = Temp("out_text.stl");
        STLExporter.ExportStlText(f, txt);
        Assert.StartsWith("solid", File.ReadAllText(txt));
        Assert.Equal(triangles / 50 * 3, STLImporter.OpenStl(txt).Vertices.Count());
    }

    [Fact]
    public void StlBinaryWithSolidHeaderAndTabbedTextLoad()
    {
        var bin = Temp("solidheader.stl");
        using (var w = new BinaryWriter(File.Create(bin)))
        {
            // The 80-byte header starts with "solid", as text files do, yet the importer must
            // still read the file as binary.
            w.Write(Encoding.ASCII.GetBytes("solid cube exported as binary".PadRight(80)));
            w.Write(1u);
            // The normal (0,0,-1) comes first, then three vertices: the one triangle the count of
            // 1 announces.
            foreach (var v in new float[] { 0, 0, -1, 0, 0, 0, 0, 10, 0, 10, 10, 0 }) w.Write(v);
            w.Write((ushort)0);
        }
        var vs = STLImporter.OpenStl(bin).Vertices.ToArray();
        Assert.Equal(3, vs.Length);
        var txt = Temp("tabs.stl");
        File.WriteAllText(txt, "solid t\n\tfacet normal 0 0 -1\n\t\touter loop\n\t\t\tvertex 0 0 5\n\t\t\tvertex 0 10 5\n" +
            "\t\t\tvertex 10 10 5\n\t\tendloop\n\tendfacet\nendsolid t\n");
        var ts = STLImporter.OpenStl(txt).Vertices.ToArray();
        Assert.Equal(3, ts.Length);
        // The file places the vertices at z 5; the loaded position has z -5.
        Assert.Equal(-5, ((Vector3)ts[0].Position).z, 6);
    }

    [Fact]
    public void ObjExportHoldsFacesAndMaterial()
    {
        var path = Temp("out.obj");
        new OBJExporter().Export(Square(true), path);
        var obj = File.ReadAllLines(path);
        Assert.Contains(obj, l => l.StartsWith("f "));
        Assert.Contains("usemtl m1", obj);
        Assert.Contains("Kd 1 0 0", File.ReadAllLines(Path.ChangeExtension(path, ".mtl")));
    }

    [Fact]
    public void PngExportHasTheSizeOption()
    {
        var path = Temp("out.png");
        var exporter = new ImageExporter();
        Assert.NotNull(exporter.GetFileTypeOptions("png"));
        exporter.Export(Square(true), path);
        using (var img = Image.FromFile(path))
        {
            Assert.Equal(2000, img.Width);
            Assert.NotEqual(Color.White.ToArgb(), ((Bitmap)img).GetPixel(1000, 1000).ToArgb());
        }
    }

    static byte[] Record(int function, params short[] args)
    {
        // The size field counts 16-bit words of the whole record. The 4-byte size plus the 2-byte
        // function make 3 words and each argument adds one, so two arguments give 5 words and 10
        // bytes.
        var b = new byte[6 + 2 * args.Length];
        BitConverter.GetBytes((uint)(3 + args.Length)).CopyTo(b, 0);
        BitConverter.GetBytes((ushort)function).CopyTo(b, 4);
        for (int i = 0; i < args.Length; i++) BitConverter.GetBytes(args[i]).CopyTo(b, 6 + 2 * i);
        return b;
    }

    [Fact]
    public void WmfPolygonImportsWithPenAndBrushAfterAFont()
    {
        var records = new[]
        {
            Record(0x020B, 0, 0), Record(0x020C, 1000, 1000),
            Record(0x02FB, 100, 0, 0, 0, 400, 0, 0, 0, 0x6941, 0x6C61, 0), // CREATEFONTINDIRECT "Arial"
            Record(0x02FA, 0, 10, 0, 255, 0),                                // red pen
            Record(0x012D, 1),
            Record(0x02FC, 0, 0, 255, 0),                                    // blue brush
            Record(0x012D, 2),
            Record(0x0324, 5, 100, 100, 900, 100, 900, 900, 500, 600, 100, 900),
            Record(0x0418, 800, 700, 200, 300),
            Record(0),
        }.SelectMany(r => r).ToArray();
        var header = new byte[40];
        BitConverter.GetBytes(0x9AC6CDD7).CopyTo(header, 0);
        BitConverter.GetBytes((short)1000).CopyTo(header, 10);
        BitConverter.GetBytes((short)1000).CopyTo(header, 12);
        BitConverter.GetBytes((short)1440).CopyTo(header, 14);
        BitConverter.GetBytes((short)1).CopyTo(header, 22);
        BitConverter.GetBytes((short)9).CopyTo(header, 24);
        BitConverter.GetBytes((short)0x300).CopyTo(header, 26);
        var path = Temp("polygon.wmf");
        File.WriteAllBytes(path, header.Concat(records).ToArray());

        var f = new WMFImporter().Import(path);
        var polys = f.AllPolys().ToArray();
        // The font created before the pen and brush must not disturb their selection, so the
        // five-point polygon carries the red pen and the blue brush.
        Assert.Equal(2, polys.Length);
        var gon = polys.Single(p => p.Count == 5);
        Assert.Equal(Color.Red.ToArgb(), gon.LayeredStyle().LineColor.ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), gon.LayeredStyle().FillColor.ToArgb());
        Assert.IsType<EllipticalArc>(polys.Single(p => p != gon).First);
    }

    [Fact]
    public void DxfSectionIsAddedAfterASectionOutsideTheList()
    {
        var reader = new DXFReader();
        reader.LoadDXF(Dxf("acds.dxf", "0 SECTION 2 HEADER 9 $INSUNITS 70 4 0 ENDSEC 0 SECTION 2 ACDSDATA 0 ENDSEC 0 EOF"));
        Assert.Equal("TABLES", reader.Sections.FindOrCreate(SectionNames.TABLES).Name);
        // FindOrCreate puts the new TABLES section straight after HEADER and before ACDSDATA.
        Assert.Equal(new[] { "HEADER", "TABLES", "ACDSDATA" }, reader.Sections.Sections.Select(s => s.Name));
    }

    [Fact]
    public void DxfMTextFontFlagsAndGroupingBraces()
    {
        var f = new DXFImporter().Import(Dxf("mtext.dxf", @"0 SECTION 2 ENTITIES
            0 MTEXT 8 0 10 0 20 0 30 0 40 3 1 {\fArial|b1|i0|c0|p34;Bold}~rest 0 ENDSEC 0 EOF"));
        var text = Assert.Single(f.Units.OfType<Text>());
        // The braces and the font switch are dropped from the text, and the '~' written by Dxf
        // supplies the space.
        Assert.Equal("Bold rest", text.TextString);
        using (var arial = new FontFamily("Arial"))
            Assert.Equal(arial.Name, text.Font.FontFamily.Name);
        Assert.True(text.Font.Bold);

        // a height is read the same in any culture
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // German culture uses a comma as the decimal separator, so the \H2.5 height must parse the
        // same regardless of the thread culture. The finally block restores the culture for later
        // tests.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var g = new DXFImporter().Import(Dxf("mtexth.dxf", @"0 SECTION 2 ENTITIES 0 MTEXT 8 0 10 0 20 0 30 0 40 3 1 \H2.5;Big 0 ENDSEC 0 EOF"));
            Assert.Equal(2.5, Assert.Single(g.Units.OfType<Text>()).Height);
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void DxfExportWritesANearlyFullArcOfEitherTurnAsAnArc()
    {
        // 358° counter-clockwise and 2° clockwise from 0 are both arcs 2° short of a full turn.
        // Each is closed by a short line and written in Polyline mode, yet must still come out as
        // an ARC entity rather than as polyline vertices.
        foreach (var (start, end, dir) in new[] { (0.0, 358.0, DIR.CCW), (0.0, 2.0, DIR.CW) })
        {
            var f = new Folder();
            var poly = new Poly(new EllipticalArc(new Vector2(20, 20), 10, start, end, dir));
            poly.AddLast(new Line(poly.EndPoint, poly.StartPoint));
            poly.Closed = true;
            poly.Style.LineColor = Color.Black;
            f.Add(poly);
            DXFio.WritePreferences.PolylineMode = PolylineModes.Polyline;
            var path = Temp("fullarc.dxf");
            new DXFExporter().Export(f, path);
            DXFio.WritePreferences.PolylineMode = PolylineModes.LWPolyline;
            var text = File.ReadAllText(path);
            Assert.DoesNotContain("AcDb2dVertex", text);
            Assert.Contains("AcDbArc", text);
        }
    }

    [Fact]
    public void DxfSubclassMarkerEndingAnEntityIsReported()
    {
        // The AcDbLine marker comes after the coordinates, at the end of the entity.
        var f = new DXFImporter().Import(Dxf("marker.dxf", "0 SECTION 2 ENTITIES 0 LINE 8 0 10 0 20 0 30 0 11 100 21 50 31 0 100 AcDbLine 0 ENDSEC 0 EOF"));
        Assert.Contains(f.LoadErrors, e => e.Contains("SubClass mismatch"));
        // The mismatch is reported, yet the line still loads.
        Assert.Single(Polys(f));
    }

    [Fact]
    public void WmfPieUnderANegativeWindowExtentJoinsItsArcCentre()
    {
        var records = new[]
        {
            Record(0x020B, 0, 0), Record(0x020C, -1000, 1000),
            Record(0x081A, 100, 300, 300, 500, 500, 500, 100, 100), // PIE in the box (100,100)-(500,500)
            Record(0),
        }.SelectMany(r => r).ToArray();
        var header = new byte[18];
        BitConverter.GetBytes((short)1).CopyTo(header, 0);
        BitConverter.GetBytes((short)9).CopyTo(header, 2);
        BitConverter.GetBytes((short)0x300).CopyTo(header, 4);
        var path = Temp("pie.wmf");
        File.WriteAllBytes(path, header.Concat(records).ToArray());

        var pie = Assert.Single(new WMFImporter().Import(path).AllPolys());
        var arc = pie.Segments.OfType<EllipticalArc>().Single();
        var lines = pie.Segments.OfType<Line>().ToArray();
        Assert.Equal(2, lines.Length);
        // Under the negative window extent, each of the pie's two straight edges must end at the
        // arc's centre.
        Assert.All(lines, l => Assert.True(l.StartPoint.FuzzyEQ(arc.Center, 1e-6) || l.EndPoint.FuzzyEQ(arc.Center, 1e-6), l.ToString()));
    }

    [Fact]
    public void TextMeasuredAgainReleasesItsOldOutline()
    {
        var text = new Text(new Vector2(0, 0), 10, 1, "A", 0, HorzAlignment.Near, VertAlignment.Near, null);
        var old = text.Path;
        text.TextString = "B";
        // Changing TextString builds a new outline, and the old one must be released, so reading
        // its PointCount throws.
        Assert.NotSame(old, text.Path);
        Assert.ThrowsAny<Exception>(() => old.PointCount);
    }
}
