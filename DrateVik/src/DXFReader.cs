/*
 * Parses an ASCII DXF file into Sections through DXFItem.Read, which reads back through GetLine,
 * PeekToken, NextToken and OnError, then turns the ENTITIES section into units on Layers. Closed
 * shapes, text, points and hatches go straight to their Layer, while open segments are pooled in a
 * PolyBuilder per layer and colour so touching pieces can be joined. Block inserts recurse into
 * Convert with a composed matrix and the insert's layer and colour. The builders are drained last,
 * non-empty layers go into the Folder, and the whole is scaled to millimetres.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// Reads an ASCII DXF file into its sections and turns the entities into a Folder
    /// of Layers (one per DXF layer) of Polys and Text
    /// </summary>
    public class DXFReader : DXFio, IDXFReader
    {
        /// <summary>
        /// Open only during LoadDXF; GetLine reads from it, and it is set back to null afterwards.
        /// </summary>
        private TextReader reader;
        /// <summary>
        /// One token of lookahead, so a PeekToken followed by NextToken yields the same token.
        /// </summary>
        private DXFToken peeked;
        /// <summary>
        /// Handed to the Folder as its LoadErrors list, so messages keep the order they were
        /// reported in.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open-segment pools, one per layer name and entity colour; the key is built in Builder
        /// and, unlike the layers dictionary, is case-sensitive.
        /// </summary>
        private readonly Dictionary<string, PolyBuilder> builders = new Dictionary<string, PolyBuilder>();
        private int depth;

        public int LineNumber { get; private set; }

        public string GetLine()
        {
            var line = reader.ReadLine();
            if (line != null) LineNumber++;
            return line;
        }

        public DXFToken NextToken()
        {
            var t = PeekToken();
            peeked = null;
            return t;
        }

        public DXFToken PeekToken()
        {
            if (peeked == null) peeked = DXFToken.Read(this);
            return peeked;
        }

        public void OnError(string msg, int line = -1)
        {
            errors.Add(line < 0 ? msg : string.Format(Conversion.InvariantCulture, "line {0}: {1}", line, msg));
        }

        public void OnError(string msg, DXFItem i) => OnError(string.Format("{0} ({1})", msg, i));

        public void OnError(string msg, DXFToken t) => OnError(msg, t?.LineNumber ?? -1);

        public Folder LoadDXF(string fileName)
        {
            // The StreamReader detects the encoding from a byte order mark, and the whole file
            // must parse to one DXFSections tree.
            using (reader = new StreamReader(fileName, true))
                Sections = (DXFSections)DXFItem.Read(this, null);
            reader = null;

            var folder = new Folder { LoadErrors = errors };
            // A file with no ENTITIES section, or one of another type, yields a Folder holding
            // only the load errors.
            if (Sections["ENTITIES"] is DXFEntities entities)
                foreach (var e in entities.Entities)
                    Convert(e, null, null, null);
            foreach (var pair in builders)
            {
                // Builders are coalesced with a 0.001 tolerance only after every entity is
                // converted, so pieces from different entities and blocks can meet.
                pair.Value.CoalescePartials(0.001);
                var polys = pair.Value.Complete.Units.ToList();
                // The builder's colour is stamped on every finished poly; Color.Empty leaves the
                // polys' own style alone.
                var color = pair.Value.Complete.Style.LineColor;
                if (!color.IsEmpty) polys.ForEach(p => p.Style.LineColor = color);
                // The part of the key before the newline is the layer name, so the polys join that
                // layer after its directly added units.
                GetLayer(pair.Key.Split('\n')[0]).AddRange(polys);
            }
            foreach (var layer in layers.Values.Where(l => l.Count > 0)) folder.Add(layer);

            var factor = UnitsFactor();
            if (factor != 1.0) folder.Scale(factor);
            // curves are flattened as finely as those of a drawing fitted into the workspace
            var bounds = folder.Bounds;
            // E.g. bounds whose diagonal is ten times the workspace's (about 283 for the ±100
            // square) get ten times the segment length; smaller drawings keep it.
            if (!bounds.IsEmpty) folder.CurveSegmentLength *= Math.Max(1, bounds.Size.Length / Folder.WorkspaceBounds.Size.Length);
            return folder;
        }

        /// <summary>
        /// Millimetres per drawing unit from $INSUNITS, or $MEASUREMENT when that is missing
        /// </summary>
        private double UnitsFactor()
        {
            var units = Sections.GetVariable("$INSUNITS")?.Value;
            if (units == null)
                return Sections.GetVariable("$MEASUREMENT")?.Value == 0 ? 25.4 : 1.0;
            switch ((DxfUnits)(int)units)
            {
                case DxfUnits.Inches: return 25.4;
                case DxfUnits.Feet: return 304.8;
                case DxfUnits.Miles: return 1609344.0;
                case DxfUnits.Centimeters: return 10.0;
                case DxfUnits.Meters: return 1000.0;
                case DxfUnits.Kilometers: return 1000000.0;
                default: return 1.0;
            }
        }

        private Layer GetLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "0";
            if (!layers.TryGetValue(name, out var layer))
            {
                layer = new Layer { Name = name };
                var dxfLayer = (FindTable("LAYER") as DXFLayerTable)?[name];
                // ACI 0 and 256 are BYBLOCK and BYLAYER, which carry no colour of their own, so
                // such layers keep an empty line colour.
                if (dxfLayer != null && dxfLayer.ColorNumber != 0 && dxfLayer.ColorNumber != 256)
                    layer.Style.LineColor = ColorOfNumber(dxfLayer.ColorNumber);
                layers.Add(name, layer);
            }
            return layer;
        }

        /// <summary>
        /// Entity colour: BYLAYER gives Color.Empty, BYBLOCK the colour of the inserting block
        /// </summary>
        private static Color EntityColor(DXFEntity e, Color? blockColor)
        {
            var n = e.ColorNumber ?? 256;
            if (n == 256) return Color.Empty;
            if (n == 0) return blockColor ?? Color.Empty;
            return ColorOfNumber(n);
        }

        private void AddUnit(Unit unit, string layerName, Color color, Matrix2 m)
        {
            if (m != null) unit.Transform(m);
            if (!color.IsEmpty) unit.Style.LineColor = color;
            GetLayer(layerName).Add(unit);
        }

        private void AddSegments(IEnumerable<Segment> segs, bool closed, string layerName, Color color, Matrix2 m)
        {
            var list = segs.ToList();
            if (list.Count == 0) return;
            if (m != null) list.ForEach(s => s.Transform(m));
            var builder = Builder(layerName, color);
            // Closed shapes are already complete and bypass joining; open ones go to the builder
            // shared by their layer and colour.
            if (closed)
            {
                var poly = new Poly(list) { Closed = true };
                if (!color.IsEmpty) poly.Style.LineColor = color;
                GetLayer(layerName).Add(poly);
            }
            else if (list.Count == 1)
                builder.AddSeg(list[0]);
            else
                builder.AddPoly(new Poly(list));
        }

        private PolyBuilder Builder(string layerName, Color color)
        {
            // Empty layer names fold to "0" as in GetLayer; Color.Empty gives ARGB 0 and opaque
            // red -65536, so one layer keeps a separate builder for each colour.
            var key = (string.IsNullOrEmpty(layerName) ? "0" : layerName) + "\n" + color.ToArgb();
            if (!builders.TryGetValue(key, out var builder))
            {
                builder = new PolyBuilder();
                if (!color.IsEmpty) builder.Complete.Style.LineColor = color;
                builders.Add(key, builder);
            }
            return builder;
        }

        private void Convert(DXFEntity e, Matrix2 m, string blockLayer, Color? blockColor)
        {
            // Inside a block, entities on layer 0 or with no layer take the insert's layer; all
            // others keep their own.
            var layerName = blockLayer != null && (e.LayerName == null || e.LayerName == "0") ? blockLayer : e.LayerName;
            var color = EntityColor(e, blockColor);
            switch (e)
            {
                case DXFArc arc:
                    AddSegments(new[] { new EllipticalArc((Vector2)arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, DIR.CCW) }, false, layerName, color, m);
                    break;
                case DXFCircle circle:
                    AddSegments(new[] { new EllipticalArc((Vector2)circle.Center, circle.Radius) }, true, layerName, color, m);
                    break;
                case DXFLine line:
                    AddSegments(new[] { new Line((Vector2)line.StartPoint, (Vector2)line.EndPoint) }, false, layerName, color, m);
                    break;
                case DXFEllipse ellipse:
                {
                    // The ellipse counts as full when its parameters span 2π within 1e-6 or start
                    // equals end, and only then is it added as a closed poly.
                    var full = Math.Abs(ellipse.EndParameter - ellipse.StartParameter - 2 * Math.PI) < 1e-6 || ellipse.StartParameter == ellipse.EndParameter;
                    var arc = new EllipticalArc((Vector2)ellipse.Center, ellipse.MajorRadius, ellipse.MinorRadius,
                        ellipse.StartParameter, ellipse.EndParameter, ellipse.MajorAxisAngle, DIR.CCW, true);
                    AddSegments(new[] { arc }, full, layerName, color, m);
                    break;
                }
                case DXFLWPolyline lw:
                    if (lw.LWPolyPoints != null)
                        AddSegments(Bulges(lw.LWPolyPoints.Select(p => (p.Vertex, p.Bulge)).ToList(), lw.Closed), lw.Closed, layerName, color, m);
                    break;
                case DXFPolyline pl:
                    // Per the DXF standard, polyline flag 16 marks a 3D polygon mesh and 64 a
                    // polyface mesh, both skipped; vertices flagged 16, spline frame control
                    // points, are dropped.
                    if ((pl.Flags & (16 | 64)) == 0)
                        AddSegments(Bulges(pl.Vertexes.Where(v => (v.Flags & 16) == 0).Select(v => ((Vector2)v.Vertex, v.Bulge)).ToList(), pl.Closed), pl.Closed, layerName, color, m);
                    break;
                case DXFSpline spline:
                    AddSegments(SplineSegments(spline), false, layerName, color, m);
                    break;
                case DXFHatch hatch:
                    if (hatch.StartEndPoints != null && hatch.StartEndPoints.Length > 2)
                    {
                        // The polygon is built from each boundary edge's start point and is
                        // closed; fill comes from the entity colour, then the layer's line colour,
                        // then black.
                        var poly = new Poly(hatch.StartEndPoints.Select(p => p.StartPoint), true);
                        if (m != null) poly.Transform(m);
                        var fill = color.IsEmpty ? GetLayer(layerName).Style.LineColor : color;
                        poly.Style.FillColor = fill.IsEmpty ? Color.Black : fill;
                        GetLayer(layerName).Add(poly);
                    }
                    break;
                case DXFPoint point:
                {
                    var poly = new Poly();
                    poly.AddCloudPoint((Vector2)point.Location);
                    AddUnit(poly, layerName, color, m);
                    break;
                }
                case DXFText text:
                {
                    // Left, aligned and fit (0, 3, 5) with baseline (0) place text at the first
                    // alignment point; every other combination uses the second.
                    var aligned = text.HorzJust != 0 && text.HorzJust != 3 && text.HorzJust != 5 || text.VertJust != 0;
                    // Center (1) and middle (4) map to Center and right (2) to Far, all else to
                    // Near; middle also forces vertical Center.
                    var horz = text.HorzJust == 1 || text.HorzJust == 4 ? HorzAlignment.Center : text.HorzJust == 2 ? HorzAlignment.Far : HorzAlignment.Near;
                    var vert = text.HorzJust == 4 ? VertAlignment.Center : VertJust(text.VertJust);
                    var t = new Text((Vector2)(aligned ? text.AlignPoint2 : text.AlignPoint1), text.Height,
                        text.XScale == 0 ? 1 : text.XScale, text.TextString, text.Rotation, horz, vert, null);
                    AddUnit(t, layerName, color, m);
                    break;
                }
                case DXFMText mtext:
                {
                    var builder = new MTextBuilder(mtext.Text ?? "") { Height = mtext.InitialHeight };
                    builder.Build();
                    // Attachment points 1 to 9 run in rows from top left to bottom right, and
                    // values below 1 count as 1; e.g. 6 gives ap 5, column 2 (Far), row 1
                    // (Center).
                    var ap = Math.Max(mtext.AttachmentPoint, 1) - 1;
                    var horz = ap % 3 == 0 ? HorzAlignment.Near : ap % 3 == 1 ? HorzAlignment.Center : HorzAlignment.Far;
                    var vert = ap / 3 == 0 ? VertAlignment.Near : ap / 3 == 1 ? VertAlignment.Center : VertAlignment.Far;
                    var rotation = mtext.XaxisDirection.IsZero ? Math2.RadToDeg(mtext.Rotation) : ((Vector2)mtext.XaxisDirection).PolarAngle;
                    var t = new Text((Vector2)mtext.InsertionPoint, builder.Height ?? mtext.InitialHeight, 1, builder.OutputText, rotation, horz, vert, builder.Font);
                    // A colour set inside the MTEXT string is used only when the entity has no
                    // colour of its own and that colour is not black.
                    AddUnit(t, layerName, color.IsEmpty && builder.Color != Color.Black ? builder.Color : color, m);
                    break;
                }
                case DXFInsert insert:
                {
                    var block = (Sections["BLOCKS"] as DXFBlocks)?[insert.Name];
                    // Inserts nested more than 20 deep also take this branch, which stops
                    // self-referencing blocks from recursing without end; the insert is skipped
                    // and an error recorded.
                    if (block == null || depth > 20)
                    {
                        OnError("missing block " + insert.Name, insert);
                        break;
                    }
                    // The matrix is built from the shift that moves the block's base point to the
                    // origin, the insert's own transform and, for nested inserts, the enclosing
                    // matrix m.
                    var bm = new Matrix2();
                    bm.Translate(-(Vector2)block.BasePoint, true);
                    bm.Multiply(insert.Transform, true);
                    if (m != null) bm.Multiply(m, true);
                    depth++;
                    foreach (var be in block.Entities) Convert(be, bm, layerName, color.IsEmpty ? blockColor : color);
                    depth--;
                    break;
                }
            }
        }

        private static VertAlignment VertJust(int vertJust)
        {
            switch (vertJust)
            {
                case 1: return VertAlignment.Far;
                case 2: return VertAlignment.Center;
                case 3: return VertAlignment.Cap;
                default: return VertAlignment.Baseline;
            }
        }

        /// <summary>
        /// Segments of a polyline whose vertices carry bulges (tangent of a quarter of the sweep)
        /// </summary>
        private static IEnumerable<Segment> Bulges(List<(Vector2 p, double bulge)> vs, bool closed)
        {
            // Open polylines yield one segment fewer than their vertices, and closed ones wrap the
            // last vertex to the first; an empty open list gives n = -1 and no segments.
            var n = closed ? vs.Count : vs.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var a = vs[i].p;
                var b = vs[(i + 1) % vs.Count].p;
                if (a.FuzzyClose(b, 1e-9)) continue;
                // The sweep is 4·atan(bulge): a bulge of 1 gives 180°, a semicircle, and a
                // negative bulge gives a negative sweep.
                if (vs[i].bulge == 0)
                    yield return new Line(a, b);
                else
                    yield return new EllipticalArc(a, b, Math2.RadToDeg(4 * Math.Atan(vs[i].bulge)));
            }
        }

        /// <summary>
        /// A B-spline as Bézier curves: every knot of the domain is inserted (Boehm) until its multiplicity
        /// is the degree, then each span holds a Bézier of the degree's control points
        /// </summary>
        private static IEnumerable<Segment> SplineSegments(DXFSpline spline)
        {
            var p = spline.SplineCurveDegree;
            var cps = spline.ControlPoints?.Select(v => (Vector2)v).ToList() ?? new List<Vector2>();
            var knots = spline.Knots?.Select(k => k.Value).ToList() ?? new List<double>();
            // Only degrees 1 to 3 whose knot count equals control points + degree + 1 take the
            // Bézier path; any other spline that has control points becomes straight lines through
            // them.
            if (cps.Count < 2 || p < 1 || p > 3 || knots.Count != cps.Count + p + 1)
            {
                if (cps.Count < 2)      // fit points only: curves through them
                    foreach (var c in CurveFitting.FitCurve(spline.FitPoints?.Select(v => (Vector2)v).ToList() ?? new List<Vector2>(), spline.FitTolerance))
                        yield return c;
                else
                    for (int i = 0; i + 1 < cps.Count; i++)
                        yield return new Line(cps[i], cps[i + 1]);
                yield break;
            }
            // The domain runs over knots p to Count - p - 1 with duplicates removed; e.g. p = 3
            // and knots 0,0,0,0,1,2,2,2,2 give domain 0,1,2 and end 2.
            var domain = knots.Skip(p).Take(knots.Count - 2 * p).Distinct().ToList();
            var end = knots[knots.Count - p - 1];
            foreach (var u in domain)
                while (knots.Count(k => k == u) < p)
                {
                    // k is the span holding u, the last knot ≤ u; at the domain end it is the span
                    // before the first copy of u, so it stays inside the control polygon.
                    var k = u == end ? knots.IndexOf(u) - 1 : knots.FindLastIndex(x => x <= u);
                    var q = new List<Vector2>();
                    // Each insertion adds one control point: those up to k - p are kept, those
                    // after k shift by one, and the p in between blend neighbours.
                    for (int i = 0; i <= cps.Count; i++)
                    {
                        if (i <= k - p) q.Add(cps[i]);
                        else if (i > k) q.Add(cps[i - 1]);
                        else
                        {
                            var a = (u - knots[i]) / (knots[i + p] - knots[i]);
                            q.Add(cps[i - 1] * (1 - a) + cps[i] * a);
                        }
                    }
                    cps = q;
                    knots.Insert(k + 1, u);
                }
            // Each non-empty span k owns control points k - p to k; in the example, 1 is inserted
            // twice and spans 3 and 6 give cubics over points 0–3 and 3–6.
            for (int k = p; k < knots.Count - p - 1; k++)
            {
                if (knots[k] == knots[k + 1]) continue;
                var b = cps.GetRange(k - p, p + 1);
                // Degree 1 becomes a line and degree 3 a cubic as it stands; degree 2 is raised
                // exactly to a cubic by moving each end control point two thirds of the way toward
                // the middle one.
                if (p == 1)
                    yield return new Line(b[0], b[1]);
                else if (p == 2)
                    yield return new Curve(b[0], b[0] + (b[1] - b[0]) * (2.0 / 3), b[2] + (b[1] - b[2]) * (2.0 / 3), b[2]);
                else
                    yield return new Curve(b[0], b[1], b[2], b[3]);
            }
        }
    }
}
