/*
 * Writes the model tree into an SVGExport by dispatching on runtime type: layers visit their
 * units, units route to polys, proxies or nested layers, and polys emit their segments as lines,
 * arcs or curves. Non-renderable layers and proxies, invisible polys and holes without a parent
 * poly are skipped, and any other unit or segment type writes nothing.
 */
using System;
using System.Windows;

using QuavaFen;

namespace DrateVik
{
    static public class SVGExtensions
    {
        public static void SaveSVG(this Layer layer, SVGExport svg)
        {
            if (!layer.Renderable)
                return;

            foreach (var unit in layer.Units)
                unit.SaveSVG(svg);
        }

        public static void SaveSVG(this Unit unit, SVGExport svg)
        {
            if (unit is Poly poly)
                poly.SaveSVG(svg);
            else if (unit is ProxyUnit proxy)
                proxy.SaveSVG(svg);
            else if (unit is Layer layer)
                layer.SaveSVG(svg);
        }

        public static void SaveSVG(this Poly poly, SVGExport svg)
        {
            if (!poly.LayeredStyle().Visible)
                return;
            if (poly.Hole && poly.ParentPoly == null)
                return;

            svg.BeginPath();

            foreach (var seg in poly.Segments)
                seg.SaveSVG(svg);

            if (poly.Closed)
                svg.ClosePath();

            // The sub-layer is written before EndPath, so its polys nest inside this path and
            // share its d data.
            if (poly.HasSubLayer)
                poly.SubLayer.SaveSVG(svg);

            svg.EndPath();
        }

        public static void SaveSVG(this ProxyUnit proxy, SVGExport svg)
        {
            if (!proxy.Renderable)
                return;

            proxy.BackingUnit.SaveSVG(svg);
        }

        public static void SaveSVG(this Segment seg, SVGExport svg)
        {
            if (seg is Line l)
                l.SaveSVG(svg);
            else if (seg is EllipticalArc arc)
                arc.SaveSVG(svg);
            else if (seg is Curve curve)
                curve.SaveSVG(svg);
        }

        public static void SaveSVG(this Line l, SVGExport svg)
        {
            svg.Line(l.StartPoint, l.EndPoint);
        }

        public static void SaveSVG(this EllipticalArc arc, SVGExport svg)
        {
            // SVG draws nothing for an arc whose ends coincide, so a full ellipse is split into
            // two halves; each half spans 180 degrees and so sets the large-arc flag. A null half
            // is skipped.
            if (arc.IsFull)
            {
                (Segment first, Segment last) = arc.SplitSegment(0.5);
                foreach (var seg in new Segment[] { first, last })
                    if (seg != null)
                    {
                        var halfArc = (EllipticalArc)seg;
                        svg.Arc(halfArc.StartPoint, halfArc.EndPoint, halfArc.XRadius, halfArc.YRadius,
                            -halfArc.Rotation, Math.Abs(halfArc.SweepAngle) >= 180, halfArc.Direction == DIR.CW);
                    }
            }
            else
            {
                // Rotation is negated for the mirrored y axis; a sweep of 270 degrees sets the
                // large-arc flag, one of 90 clears it.
                svg.Arc(arc.StartPoint, arc.EndPoint, arc.XRadius, arc.YRadius,
                    -arc.Rotation, Math.Abs(arc.SweepAngle) >= 180, arc.Direction == DIR.CW);    // y flipped: a sweep turns the other way
            }
        }

        public static void SaveSVG(this Curve curve, SVGExport svg)
        {
            svg.Curve(curve.StartPoint, curve.ControlPoint1, curve.ControlPoint2, curve.EndPoint);
        }
    }
}
