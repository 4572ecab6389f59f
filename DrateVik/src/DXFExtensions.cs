/*
 * Walks a layer tree and turns each drawable unit into DXF entities through DXFWriter.AddEntity.
 * Layers recurse into their units and proxies into their backing unit. A poly becomes one polyline
 * entity, either POLYLINE or LWPOLYLINE as WritePreferences.PolylineMode selects, when it is
 * connected, has more than one segment and every segment passes IsPolylineSegment. Otherwise each
 * segment is written on its own as a LINE, CIRCLE, ARC, ELLIPSE, SPLINE or run of lines. A poly's
 * sub-layer is written after the poly itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public static class DXFExtensions
    {
        public static void SaveDXF(this Layer layer, DXFWriter dxf)
        {
            // A layer that is not renderable is skipped together with everything it contains.
            if (!layer.Renderable) return;
            foreach (var unit in layer.Units) unit.SaveDXF(dxf);
        }

        public static void SaveDXF(this Unit unit, DXFWriter dxf)
        {
            // Dispatch is on runtime type, and a unit of any other type writes nothing.
            if (unit is Poly poly) poly.SaveDXF(dxf);
            else if (unit is ProxyUnit proxy) proxy.SaveDXF(dxf);
            else if (unit is Layer layer) layer.SaveDXF(dxf);
        }

        public static void SaveDXF(this Poly poly, DXFWriter dxf)
        {
            var style = poly.LayeredStyle();
            var shown = style.Merge(Style.Default); // what is drawn: unset colours are the defaults'
            // Nothing is written when the merged style is hidden or has both fill and line off.
            // The unmerged style is still what goes to AddEntity for colour and linetype.
            if (!shown.Visible || !shown.FillStyleEnabled && !shown.LineStyleEnabled) return;
            // A single segment, a broken chain or any segment other than a line or a circular arc
            // sends the poly to per-segment output.
            var asPolyline = poly.Count > 1 && poly.IsConnected() && poly.Segments.All(s => IsPolylineSegment(s));
            if (asPolyline && DXFio.WritePreferences.PolylineMode == PolylineModes.Polyline)
            {
                var plineBase = new DXFPolyline
                {
                    Vertexes = new DXFItemList<DXFVertex>()
                };
                foreach (var seg in poly.Segments)
                {
                    var vertex = new DXFVertex
                    {
                        Vertex = (Vector3) seg.StartPoint
                    };
                    // The bulge is the tangent of a quarter of the sweep. A 180 degree arc gives
                    // tan(45°) = 1, and a negative sweep gives a negative bulge. Because
                    // IsPolylineSegment caps the sweep at 357 degrees, the tangent stays finite.
                    if (seg is EllipticalArc arc) vertex.Bulge = Math.Tan(Math2.DegToRad(arc.SweepAngle / 4.0));
                    vertex.LayerName = DXFWriter.LayerName(poly.RootLayer);
                    plineBase.Vertexes.Add(vertex);
                }
                // An open chain needs one extra vertex for its last end point. A closed one
                // returns to its first start point through the Closed flag.
                if (!poly.Closed)
                {
                    var vertex = new DXFVertex
                    {
                        Vertex = (Vector3) poly.Last.EndPoint,
                        LayerName = DXFWriter.LayerName(poly.RootLayer)
                    };
                    plineBase.Vertexes.Add(vertex);
                }
                plineBase.Closed = poly.Closed;
                dxf.AddEntity(plineBase, DXFWriter.LayerName(poly.RootLayer), style);
            }
            else if (asPolyline && DXFio.WritePreferences.PolylineMode == PolylineModes.LWPolyline)
            {
                // The array holds one point per segment start plus one more when the chain is
                // open, so three open segments give four points.
                var plineBase = new DXFLWPolyline
                {
                    LWPolyPoints = new DXFLWPolyPoint[poly.Count + (poly.Closed ? 0 : 1)]
                };
                var number = 0;
                foreach (var seg in poly.Segments)
                {
                    var vertex = new DXFLWPolyPoint
                    {
                        Vertex = seg.StartPoint
                    };
                    if (seg is EllipticalArc arc) vertex.Bulge = Math.Tan(Math2.DegToRad(arc.SweepAngle / 4.0));
                    plineBase.LWPolyPoints[number] = vertex;
                    number++;
                }
                if (!poly.Closed)
                {
                    var vertex = new DXFLWPolyPoint
                    {
                        Vertex = poly.Last.EndPoint
                    };
                    plineBase.LWPolyPoints[number] = vertex;
                }
                plineBase.Closed = poly.Closed;
                dxf.AddEntity(plineBase, DXFWriter.LayerName(poly.RootLayer), style);
            }
            else
            {
                foreach (var seg in poly.Segments) seg.SaveDXF(dxf);
            }
            if (poly.HasSubLayer) poly.SubLayer.SaveDXF(dxf);
        }

        public static void SaveDXF(this ProxyUnit proxy, DXFWriter dxf)
        {
            if (proxy.Renderable) proxy.BackingUnit.SaveDXF(dxf);
        }

        public static void SaveDXF(this Segment seg, DXFWriter dxf)
        {
            if (seg is Line l) l.SaveDXF(dxf);
            else if (seg is EllipticalArc ea) ea.SaveDXF(dxf);
            else if (seg is Curve cv) cv.SaveDXF(dxf);
        }

        /// <summary>
        /// Segment entities take their layer name and style from the owning poly, so they share its
        /// colour and linetype.
        /// </summary>
        private static void AddEntity(DXFWriter dxf, Segment seg, DXFEntity e)
        {
            dxf.AddEntity(e, DXFWriter.LayerName(seg.Poly().RootLayer), seg.Poly().LayeredStyle());
        }

        public static void SaveDXF(this Line l, DXFWriter dxf)
        {
            var line = new DXFLine
            {
                StartPoint = (Vector3) l.StartPoint, EndPoint = (Vector3) l.EndPoint
            };
            AddEntity(dxf, l, line);
        }

        public static void SaveDXF(this EllipticalArc arc, DXFWriter dxf)
        {
            if (arc.IsCircular)
            {
                if (arc.IsCircle)
                {
                    var circle = new DXFCircle
                    {
                        Center = (Vector3) arc.Center, Radius = arc.XRadius
                    };
                    AddEntity(dxf, arc, circle);
                }
                else
                {
                    var darc = new DXFArc();
                    // The arc is rebuilt from its end points, with the large-arc flag taken from
                    // |sweep| > 180 and the sweep flag from clockwise direction. A clockwise
                    // result is then reversed, because a DXF ARC runs counterclockwise from
                    // StartAngle to EndAngle.
                    var vdarc = EllipticalArc.FromEndpointParams(arc.StartPoint, arc.EndPoint, arc.XRadius, arc.YRadius, arc.Rotation, Math.Abs(arc.SweepAngle) > 180.0, arc.Direction == DIR.CW);
                    if (vdarc.Direction == DIR.CW) vdarc.Reverse();
                    darc.Center = (Vector3) vdarc.Center;
                    darc.Radius = vdarc.XRadius;
                    darc.StartAngle = vdarc.StartAngle;
                    darc.EndAngle = vdarc.EndAngle;
                    AddEntity(dxf, arc, darc);
                }
            }
            else
            {
                var ellipse = new DXFEllipse();
                var earc = (EllipticalArc) arc.Clone();
                // The clone is reversed when clockwise, so the start and end parameters below run
                // counterclockwise, and the arc passed in is left unchanged.
                if (earc.Direction == DIR.CW) earc.Reverse();
                // DXF parameters are measured from the major axis, in the ellipse's own frame
                var yMajor = earc.YRadius > earc.XRadius;
                // U moves a point into the ellipse's unrotated frame and divides by the radii to
                // get its parametric angle. It shifts by a quarter turn when Y is the major axis,
                // so that zero lies on the major axis.
                double U(Vector2 p)
                {
                    var l = (p - earc.Center).Rotate(-earc.Rotation);
                    return Math.Atan2(l.y / earc.YRadius, l.x / earc.XRadius) - (yMajor ? Math.PI / 2.0 : 0.0);
                }
                ellipse.Center = (Vector3) earc.Center;
                ellipse.MajorAxisEndpoint = (Vector3) (earc.UtoPoint(yMajor ? Math.PI / 2.0 : 0.0) - earc.Center);
                // Ratio is minor over major and so never exceeds 1: radii 4 and 2 give 0.5 either
                // way round.
                ellipse.Ratio = yMajor ? earc.XRadius / earc.YRadius : earc.YRadius / earc.XRadius;
                ellipse.StartParameter = earc.IsFull ? 0.0 : U(earc.StartPoint);
                ellipse.EndParameter = earc.IsFull ? 2.0 * Math.PI : U(earc.EndPoint);
                // The end parameter must exceed the start: start 5.5 and end 0.5 become 5.5 and
                // 6.78.
                if (ellipse.EndParameter <= ellipse.StartParameter) ellipse.EndParameter += 2.0 * Math.PI;
                AddEntity(dxf, arc, ellipse);
            }
        }

        public static void SaveDXF(this Curve curve, DXFWriter dxf)
        {
            if (DXFio.WritePreferences.SaveCurvesAsLines)
            {
                // The lines are put into a settings copy of the poly inside a settings copy of its
                // layer, because Line.SaveDXF calls Poly() on each line for its layer and style.
                var lines = curve.CurvesToLines(curve.Poly().Folder.CurveSegmentLength);
                var tempLayer = curve.Poly().Layer.CloneSettings();
                var temp = curve.Poly().CloneSettings();
                temp.AddRange(lines);
                tempLayer.Add(temp);
                foreach (var l in lines) l.SaveDXF(dxf);
            }
            else
            {
                var spline = new DXFSpline
                {
                    SplineFlags = 8,
                    SplineCurveDegree = 3,
                    ControlPoints = curve.Points.Select(p => (Vector3) p).ToArray(),
                    Knots = new DXFKnot[8]
                };
                // The knot vector 0,0,0,0,1,1,1,1 is a single clamped cubic span, which fits a
                // cubic with exactly four control points.
                for (var i = 0; i < 4; i++)
                    spline.Knots[i] = new DXFKnot
                    {
                        Value = 0
                    };
                for (var i = 4; i < 8; i++)
                    spline.Knots[i] = new DXFKnot
                    {
                        Value = 1
                    };
                AddEntity(dxf, curve, spline);
            }
        }

        /// <summary>
        /// Lines qualify, and so do circular arcs of at most 357 degrees. A full circle is
        /// therefore written as a CIRCLE rather than as polyline vertices.
        /// </summary>
        internal static bool IsPolylineSegment(Segment seg)
        {
            if (seg is Line) return true;
            if (!(seg is EllipticalArc arc)) return false;
            if (!arc.IsCircular) return false;
            if (Math.Abs(arc.SweepAngle) > 357) return false;
            return true;
        }
    }
}
