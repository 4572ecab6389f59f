/*
 * Adds behavior to Segment through extension methods. Membership in a poly and the links to
 * neighboring segments are kept in a SegSymbiont object stored in the segment's Symbiont slot,
 * which is created on first write. On top of these links, helpers keep a segment's endpoints
 * joined to its loop neighbors, build the editing handles that move lines, arcs and Bezier curves,
 * draw segments with GDI+ or add them to a GraphicsPath, and read or write a segment as XML. The
 * handle callbacks and Connect use NextLoop and PrevLoop to drag neighbors along, so a loop stays
 * closed after an edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Linq;
using QuavaFen;

namespace DrateVik
{
    public static class SegExtension
    {
        #region poly

        /// <summary>
        /// Returns null when the segment has no SegSymbiont, that is, when nothing has set its poly
        /// or links.
        /// </summary>
        public static Poly Poly(this Segment seg) => (seg.Symbiont as SegSymbiont)?.Poly;

        /// <summary>
        /// Reuses the existing SegSymbiont so its links are kept. Only when none exists, or
        /// Symbiont holds some other type, is a new one created, replacing whatever was in the
        /// slot.
        /// </summary>
        internal static void SetPoly(this Segment seg, Poly poly)
        {
            if (seg.Symbiont is SegSymbiont sym)
            {
                sym.Poly = poly;
            }
            else
            {
                seg.Symbiont = new SegSymbiont {Poly = poly};
            }
        }

        public static Folder Folder(this Segment seg) => seg.Poly()?.Folder;

        /// <summary>
        /// Does nothing when the segment has no poly; it returns the same segment so calls can be
        /// chained.
        /// </summary>
        public static Segment Detach(this Segment seg)
        {
            seg.Poly()?.Remove(seg);
            return seg;
        }

        /// <summary>
        /// Clears the poly and both circular links but keeps the SegSymbiont object itself; a
        /// segment without one is left unchanged.
        /// </summary>
        internal static void _invalidate(this Segment seg)
        {
            if (seg.Symbiont is SegSymbiont sym)
            {
                sym.Poly = null;
                sym.NextCircular = null;
                sym.PrevCircular = null;
            }
        }

        // circular links

        public static Segment NextCircular(this Segment seg) => (seg.Symbiont as SegSymbiont)?.NextCircular;

        /// <summary>
        /// Uses the same lazy creation as SetPoly: a newly created SegSymbiont starts with only
        /// this link set.
        /// </summary>
        internal static void SetNextCircular(this Segment seg, Segment value)
        {
            if (seg.Symbiont is SegSymbiont sym)
            {
                sym.NextCircular = value;
            }
            else
            {
                seg.Symbiont = new SegSymbiont {NextCircular = value};
            }
        }

        public static Segment PrevCircular(this Segment seg) => (seg.Symbiont as SegSymbiont)?.PrevCircular;

        internal static void SetPrevCircular(this Segment seg, Segment value)
        {
            if (seg.Symbiont is SegSymbiont sym)
            {
                sym.PrevCircular = value;
            }
            else
            {
                seg.Symbiont = new SegSymbiont {PrevCircular = value};
            }
        }

        // non-circular links

        public static Segment Next(this Segment seg) => (seg.Symbiont as SegSymbiont)?.Next;

        /// <summary>
        /// Like the circular getters, these only read the SegSymbiont; this class has no setter for
        /// Next, Prev, NextLoop or PrevLoop.
        /// </summary>
        public static Segment NextLoop(this Segment seg) => (seg.Symbiont as SegSymbiont)?.NextLoop;

        public static Segment Prev(this Segment seg) => (seg.Symbiont as SegSymbiont)?.Prev;

        public static Segment PrevLoop(this Segment seg) => (seg.Symbiont as SegSymbiont)?.PrevLoop;

        #endregion

        #region helpers

        /// <summary>
        /// Two ends count as joined when they agree within 1e-10. A segment with no loop neighbor
        /// on a side is never connected at that end.
        /// </summary>
        public static bool ConnectedEnd(this Segment seg) => seg.NextLoop() != null && seg.EndPoint.FuzzyEQ(seg.NextLoop().StartPoint, 1e-10);
        public static bool ConnectedStart(this Segment seg) => seg.PrevLoop() != null && seg.StartPoint.FuzzyEQ(seg.PrevLoop().EndPoint, 1e-10);

        /// <summary>
        /// Moves the neighbor, not this segment: the next segment's start is snapped onto this end.
        /// It is skipped when NextLoop returns the segment itself, as in a one-segment loop, where
        /// the write would move the segment's own start.
        /// </summary>
        public static void ConnectEnd(this Segment seg)
        {
            var seg2 = seg.NextLoop();
            if (seg2 != null && seg2 != seg)
            {
                seg2.StartPoint = seg.EndPoint;
            }
        }
        public static void ConnectStart(this Segment seg)
        {
            var seg2 = seg.PrevLoop();
            if (seg2 != null && seg2 != seg)
            {
                seg2.EndPoint = seg.StartPoint;
            }
        }

        /// <summary>
        /// Snaps both neighbors onto this segment's current ends; the move handles below call it
        /// after translating a whole segment.
        /// </summary>
        public static void Connect(this Segment seg)
        {
            seg.ConnectEnd();
            seg.ConnectStart();
        }

        public static bool Connected(this Segment seg) => seg.ConnectedStart() && seg.ConnectedEnd();

        /// <summary>
        /// Requires the segment to belong to a poly, because Poly() is dereferenced without a null
        /// check. It is true only for a segment with no Prev in a poly that is not closed.
        /// </summary>
        public static bool IsFirstOpen(this Segment seg) => seg.Prev() == null && !seg.Poly().Closed;

        public static bool IsLastOpen(this Segment seg) => seg.Next() == null && !seg.Poly().Closed;

        // is the chord of the previous segment more or less in the same direction as the tangent at this segment's start
        public static bool IsForward(this Segment seg) => seg.PrevLoop().Chord.Inverse.Dot(new Line(seg.StartPoint, seg.StartPoint + seg.TangentAtT(0).Normalize)) <= 0;

        /// <summary>
        /// Attach the segment to an end of an open poly of the layer that it meets
        /// </summary>
        /// <returns>false when no open poly end meets it</returns>
        public static bool ConnectSeg(this Segment seg, Layer layer)
        {
            // A null layer gives false. Any stops at the first open poly whose Attach returns
            // true, so later polys are not tried.
            return layer != null && layer.FirstStrictPolys().Where(p => !p.Closed).Any(p => p.Attach(seg));
        }

        #endregion

        #region vertices

        public static SegVertex PointVertex(this Segment seg, double t) => new SegVertex(seg, t);

        /// <summary>
        /// A diamond translate handle; its getter reads EndPoint each time, so the handle follows
        /// later edits to the segment.
        /// </summary>
        public static ControlVertex EndVertex(this Segment seg) => new ControlVertex(ControlTypes.Translate, ControlIcons.Diamond, () => seg.EndPoint, (v) =>
        {
            // if not last segment in loop, move start point of next segment
            seg.EndPoint = v;
            var seg2 = seg.NextLoop();
            if (seg2 != null) seg2.StartPoint = v;
        });
        public static ControlVertex StartVertex(this Segment seg) => new ControlVertex(ControlTypes.Translate, ControlIcons.Diamond, () => seg.StartPoint, (v) =>
        {
            // if not first segment in loop, move end point of previous segment
            seg.StartPoint = v;
            var seg2 = seg.PrevLoop();
            if (seg2 != null) seg2.EndPoint = v;
        });

        /// <summary>
        /// Vertices for hit testing, drawing, and moving
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<SegVertex> Vertices(this Segment seg)
        {
            // Yields the start point always and the interior derivative points that are not at
            // either end. The end point is yielded only when it is not shared with the next
            // segment's start, which that segment already yields as its own t = 0 vertex.
            yield return PointVertex(seg, 0.0);
            foreach (var v in seg.DerivativePointsT().Where(t => !seg.TisStart(t) && !seg.TisEnd(t)).Select(t => PointVertex(seg, t))) yield return v;
            if (!seg.ConnectedEnd()) yield return PointVertex(seg, 1.0);
        }

        // use small handles to move start and end points because large (control) handles over the middle may cover the bump control on the midpoint
        public static List<ControlVertex> Controls(this Segment seg)
        {
            // Line handles: the midpoint plus handle moves the whole line by the drag offset,
            // ignoring zero moves, then Connect pulls both neighbors onto the new ends.
            if (seg is Line line) return new List<ControlVertex>
                {
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => line.MidPoint, v =>
                    {
                        var dv = v - line.MidPoint;
                        if (!dv.IsZero)
                        {
                            line.Transform(Matrix2.TranslateMatrix(dv));
                            seg.Connect();
                        }
                    }),
                    seg.StartVertex(),
                    seg.EndVertex(),
                };

            // A partial arc is moved by its point at t = 0.5: the center shifts by the drag
            // offset, then Connect joins the neighbors.
            if (seg is EllipticalArc arc)
            {
                // A full ellipse has no ends to join, so its handles edit the center, rotation and
                // radii directly.
                if (arc.IsFull) return new List<ControlVertex>
                {
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => arc.Center, v => { arc.Center = v; }),
                    new ControlVertex(ControlTypes.Rotate, ControlIcons.Rotate, () => Vector2.FromAngle(arc.Rotation), v => {
                        arc.Rotation = v.PolarAngle;
                    }),
                    new ControlVertex(ControlTypes.Scale, ControlIcons.Square, () => Vector2.FromAngle(arc.Rotation) * arc.XRadius + arc.Center, v => {
                        // Scales by the ratio of the drag distance from the center to the length
                        // of the current radius vector, with the distance floored at 0.1 so the
                        // radius cannot collapse to zero. Example: if that length is 10 and the
                        // handle is dragged to distance 15, the radius is multiplied by 1.5.
                        arc.XRadius *= Math.Max((v - arc.Center).Length, .1) / (Vector2.FromAngle(arc.Rotation) * arc.XRadius).Length;
                    }),
                    new ControlVertex(ControlTypes.Scale, ControlIcons.Square, () => Vector2.FromAngle(arc.Rotation + 90) * arc.YRadius + arc.Center, v => {
                        arc.YRadius *= Math.Max((v - arc.Center).Length, .1) / (Vector2.FromAngle(arc.Rotation + 90) * arc.YRadius).Length;
                    }),
                    new ControlVertex(ControlTypes.Scale, ControlIcons.Resize, () => arc.Center + new Vector2(arc.XRadius, arc.YRadius).Rotate(arc.Rotation), v => {
                        // Uniform scale: the factor is the drag distance divided by the length of
                        // (XRadius, YRadius), so the aspect ratio is kept. Example: radii 3 and 4
                        // give length 5; a drag to distance 10 gives s = 2 and radii 6 and 8.
                        var s = Math.Max((v - arc.Center).Length, .1) / new Vector2(arc.XRadius, arc.YRadius).Length;
                        arc.XRadius *= s;
                        arc.YRadius *= s;
                    }),
                };
                else return new List<ControlVertex>
                {
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => arc.TtoPoint(0.5), v => { arc.Center += v - arc.TtoPoint(0.5); seg.Connect(); }),
                    seg.StartVertex(),
                    seg.EndVertex(),
                };
            }

            // Curve handles also include the two control points. Moving a control point changes
            // only the shape, so the neighbors are not reconnected.
            if (seg is Curve curve) return new List<ControlVertex>
                {
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => curve.TtoPoint(0.5), v =>
                    {
                        var dv = v - curve.TtoPoint(0.5);
                        if (!dv.IsZero)
                        {
                            curve.Transform(Matrix2.TranslateMatrix(dv));
                            seg.Connect();
                        }
                    }),
                    seg.StartVertex(),
                    seg.EndVertex(),
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Diamond, () => curve.ControlPoint1, v =>
                    {
                        curve.ControlPoint1 = v;
                    }),
                    new ControlVertex(ControlTypes.Translate, ControlIcons.Diamond, () => curve.ControlPoint2, v =>
                    {
                        curve.ControlPoint2 = v;
                    }),
                };

            // Segment types other than these three get no handles.
            return new List<ControlVertex>();
        }

        #endregion

        #region drawing

        public static void Draw(this Segment seg, DrawContext dc)
        {
            // Nothing is drawn when line styles are turned off.
            if (!dc.Style.LineStyleEnabled) return;

            // Phantom segments are drawn in red by pushing a cloned style, so the shared style
            // object is left unchanged.
            if (seg.Phantom)
            {
                var style = dc.Style.Clone();
                style.LineColor = Color.Red;
                dc = dc.Push(style);
            }

            try
            {
                if (seg is Line line) // line
                {
                    // A line with NaN coordinates is skipped rather than passed to GDI+.
                    if (line.IsNaN) return;
                    dc.Graphics.DrawLine(dc.GetPen(), line.StartPoint.TransformPoint(dc.Transform).PointF(), line.EndPoint.TransformPoint(dc.Transform).PointF());
                }
                else if (seg is EllipticalArc arc) // circle or arc
                {
                    // transform first to avoid problems with default clipping rectangle in graphics object
                    arc = (EllipticalArc)arc.Clone();
                    // The clone is the one transformed, so the segment's own geometry stays in
                    // model coordinates.
                    arc.Transform(dc.Transform);
                    var rcBounds = new Rect2(arc.Center).Inflated(arc.XRadius, arc.YRadius);
                    // An arc less than 3 units across in either direction after the transform, or
                    // whose sweep FuzzyEQ0 treats as zero at tolerance 1.0, is drawn as its chord.
                    if (rcBounds.Width < 3 || rcBounds.Height < 3 || arc.SweepAngle.FuzzyEQ0(1.0))
                    {
                        dc.Graphics.DrawLine(dc.GetPen(), arc.StartPoint.PointF(), arc.EndPoint.PointF());
                        return;
                    }
                    // Sweep is clamped just below a full turn while keeping its sign; for example,
                    // -400 becomes -359.999.
                    var sweep = Math.Min(Math.Abs(arc.SweepAngle), 359.999) * Math.Sign(arc.SweepAngle);
                    GraphicsState state = dc.Graphics.Save();
                    // DrawArc draws only axis-aligned ellipses, so a rotated arc is drawn
                    // unrotated with its start angle measured from the rotation. The rotation
                    // about the center is appended to the graphics transform, and Restore in the
                    // finally block undoes it.
                    if (arc.Rotation != 0)
                    {
                        var m2 = Matrix2.RotateAtMatrix(arc.Rotation, arc.Center, true);
                        dc.Graphics.MultiplyTransform(DrawContext.Matrix(m2), MatrixOrder.Append);
                    }
                    try { dc.Graphics.DrawArc(dc.GetPen(), rcBounds.RectangleF(), (float)(arc.StartAngle - arc.Rotation), (float)sweep); }
                    finally { dc.Graphics.Restore(state); }
                }
                else if (seg is Curve curve)
                {
                    if (curve.Linear)
                    {
                        dc.Graphics.DrawLine(dc.GetPen(), curve.StartPoint.TransformPoint(dc.Transform).PointF(), curve.EndPoint.TransformPoint(dc.Transform).PointF());
                    }
                    else
                    {
                        dc.Graphics.DrawBezier(dc.GetPen(),
                            curve.StartPoint.TransformPoint(dc.Transform).PointF(),
                            curve.ControlPoint1.TransformPoint(dc.Transform).PointF(),
                            curve.ControlPoint2.TransformPoint(dc.Transform).PointF(),
                            curve.EndPoint.TransformPoint(dc.Transform).PointF());
                    }
                }
            }
            catch
            {
                // ignore. just can't show
            }
        }

        /// <summary>
        /// Adds the segment to the path in its own coordinates, with no transform, unlike Draw.
        /// </summary>
        public static void BuildPath(this Segment seg, GraphicsPath gp)
        {
            if (seg is Line line)
            {
                gp.AddLine(line.StartPoint.PointF(), line.EndPoint.PointF());
            }
            else if (seg is EllipticalArc arc)
            {
                // Circular arcs map directly onto GDI+ ellipses and arcs. Other elliptical arcs
                // are converted to Bezier curves with Curve.FromEllipticalArc, and each curve is
                // added through this same method.
                if (arc.IsCircular)
                {
                    if (arc.IsCircle) gp.AddEllipse((float)(arc.Center.x - arc.XRadius), (float)(arc.Center.y - arc.YRadius), (float)(arc.XRadius * 2), (float)(arc.YRadius * 2));
                    else gp.AddArc((float)(arc.Center.x - arc.XRadius), (float)(arc.Center.y - arc.YRadius), (float)(arc.XRadius * 2), (float)(arc.YRadius * 2), (float)arc.StartAngle, (float)arc.SweepAngle);
                }
                else
                {
                    foreach (var curve in Curve.FromEllipticalArc(arc)) curve.BuildPath(gp);
                }
            }
            else if (seg is Curve curve)
            {
                if (curve.Linear)
                {
                    gp.AddLine(curve.StartPoint.PointF(), curve.EndPoint.PointF());
                }
                else
                {
                    gp.AddBezier(curve.StartPoint.PointF(), curve.ControlPoint1.PointF(), curve.ControlPoint2.PointF(), curve.EndPoint.PointF());
                }
            }
        }

        #endregion drawing
        #region infrastructure

        /// <summary>
        /// Accepts two type names for each segment kind. An unknown type returns null, and a
        /// missing type attribute throws when Value is read. Loaded values are passed through
        /// Fix(Math2.PLACES).
        /// </summary>
        public static Segment LoadXml(XElement parent)
        {
            var type = parent.Attribute("type").Value;
            Segment seg;
            switch (type)
            {
                case "Line":
                case "LineSeg":
                    seg = new Line();
                    break;
                case "Arc":
                case "EllipticalArcSeg":
                    seg = new EllipticalArc();
                    break;
                case "Curve":
                case "BezierSeg":
                    seg = new Curve();
                    break;
                default:
                    return null;
            }
            Xml3.LoadProperties(parent, seg);
            seg.Fix(Math2.PLACES);
            return seg;
        }

        public static void SaveXml(this Segment seg, XElement parent)
        {
            var xSegment = parent.AddElement("segment");
            string type;
            // Writes the first name of each pair that LoadXml accepts, so saved segments load back
            // as the same kind.
            if (seg is Line) type = "Line";
            else if (seg is EllipticalArc) type = "Arc";
            else if (seg is Curve) type = "Curve";
            else return;
            xSegment.AddAttribute("type", type);
            xSegment.SaveProperties(seg);
        }

        #endregion infrastructure
    }
}
