/*
 * Converts a segment path into a GDI+ GraphicsPath kept in the path's CacheData, and draws a path
 * either as one transformed GraphicsPath or segment by segment. Lines become lines and curves
 * become Béziers or lines. Circles and unrotated full ellipses become ellipses, circular arcs
 * become arcs, and other elliptical arcs become Bézier approximations.
 */
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public static class PathExtension
    {
        public static System.Drawing.Drawing2D.GraphicsPath GetGraphicsPath( this SegPath path )
        {
            // Reuses the first GraphicsPath already stored in the cache.
            var gp = path.CacheData?.OfType<System.Drawing.Drawing2D.GraphicsPath>().FirstOrDefault();
            if ( gp == null )
            {
                gp = new System.Drawing.Drawing2D.GraphicsPath();
                foreach ( var seg in path.Segments )
                {
                    switch ( seg )
                    {
                        case Line line: gp.AddLine( line.StartPoint.PointF(), line.EndPoint.PointF() ); break;
                        case EllipticalArc ea:
                            if ( ea.IsCircular )
                            {
                                if ( ea.IsCircle )
                                    gp.AddEllipse( (float)( ea.Center.x - ea.XRadius ), (float)( ea.Center.y - ea.YRadius ), (float)( ea.XRadius * 2 ), (float)( ea.YRadius * 2 ) );
                                else
                                    gp.AddArc( (float)( ea.Center.x - ea.XRadius ), (float)( ea.Center.y - ea.YRadius ), (float)( ea.XRadius * 2 ), (float)( ea.YRadius * 2 ), (float)ea.StartAngle, (float)ea.SweepAngle );
                            }
                            else if ( ea.IsEllipse && Math2.FuzzyEQ0( ea.Rotation, 0.001 ) )
                            {
                                // AddEllipse takes an axis-aligned bounding box, so only an
                                // unrotated full ellipse fits it; a rotation within 0.001 counts
                                // as none.
                                gp.AddEllipse( (float)( ea.Center.x - ea.XRadius ), (float)( ea.Center.y - ea.YRadius ), (float)( ea.XRadius * 2 ), (float)( ea.YRadius * 2 ) );
                            }
                            else
                            {
                                // Rotated ellipses and non-circular partial arcs are approximated
                                // by cubic Béziers.
                                foreach ( var curve in Curve.FromEllipticalArc( ea ) )
                                {
                                    gp.AddBezier( curve.StartPoint.PointF(), curve.ControlPoint1.PointF(), curve.ControlPoint2.PointF(), curve.EndPoint.PointF() );
                                }
                            }
                            break;
                        case Curve curve:
                            // A curve flagged Linear becomes a straight line between its end
                            // points, and its control points are ignored.
                            if ( curve.Linear )
                                gp.AddLine( curve.StartPoint.PointF(), curve.EndPoint.PointF() );
                            else
                                gp.AddBezier( curve.StartPoint.PointF(), curve.ControlPoint1.PointF(), curve.ControlPoint2.PointF(), curve.EndPoint.PointF() );
                            break;
                    }
                }
                if ( path.Closed ) gp.CloseFigure();

                // The cached path stays untransformed; DrawSegments transforms only a clone, so
                // the cached copy never changes.
                path.CacheData.Add( gp );
            }
            return gp;
        }

        /// <summary>
        /// Draws the whole path in one call only when neither cap is set and the segments join
        /// within 0.001; otherwise each segment draws itself.
        /// </summary>
        public static void DrawSegments( this SegPath path, DrawContext dc )
        {
            //don't bother with caps when drawing lots of tiny segments
            if ( !dc.Style.EndCap.HasValue && !dc.Style.StartCap.HasValue && path.IsConnected( 0.001 ) )
            {
                var gp = path.GetGraphicsPath();
                if ( gp == null ) return;
                // Transform changes a path in place, so the cached original is cloned first, and
                // the clone is disposed after drawing.
                gp = (System.Drawing.Drawing2D.GraphicsPath)gp.Clone();
                gp.Transform( DrawContext.Matrix( dc.Transform ) );
                dc.Graphics.DrawPath( dc.GetPen(), gp );
                gp.Dispose();
                return;
            }
            foreach ( var seg in path.Segments ) seg.Draw( dc );
        }


    }
}
