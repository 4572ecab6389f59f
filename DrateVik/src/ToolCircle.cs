/*
 * Draws circles interactively: pressing the left button sets the centre, dragging moves a rim
 * point while a rubber-band circle follows, and releasing adds one closed poly. That poly holds a
 * single circular arc, is filled dark grey and is selected. It goes to the layer hit at the
 * centre. Tools bundles this tool with pan, zoom and wheel-zoom bindings under the E key.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
    public class ToolCircle : GraphicViewToolBase
    {
        protected Vector2 Center, Extent;
        private static ToolCircle _Tool = null;
        private static ToolSet _Tools = null;

        /// <summary>
        /// Single shared instance, created on first access.
        /// </summary>
        public static ToolCircle Tool
            => _Tool ?? (_Tool = new ToolCircle());

        public new static ToolSet Tools
        {
            get
            {
                return _Tools ?? (_Tools = new ToolSet(
                    //fancypants mouse extent tracking
                    ToolMap.Create( Tool, MouseButtons.Left, Keys.None, MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, HandleConstraint.Angle | HandleConstraint.Snap ),
                    //from wherever the mouse ended up after lifting up
                    ToolMap.Create( Tool, MouseButtons.Left, Keys.Shift, MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, HandleConstraint.Snap ),
                    //base on generic pan tool
                    ToolMap.Create( ToolPan.Tool, MouseButtons.Right ),
                    //base on generic zoom tool
                    ToolMap.Create( ToolZoom.Tool, MouseButtons.Right, Keys.Shift ),
                    //base on generic wheel zoom tool
                    ToolMap.Create( ToolWheelZoom.Tool, MouseButtons.None ) )
                    { Key = Keys.E } );
            }
        }

        protected EllipticalArc GetCircle()
        {
            // The radius is the centre-to-extent distance with a floor of 0.01; for example,
            // centre (0,0) and extent (3,4) give radius 5.
            return new EllipticalArc( Center, Math.Max( 0.01, Center.DistanceTo( Extent ) ), DIR.CW );
        }
        protected override bool MouseDown( MouseEventArgs e )
        {
            // The centre is constrained but the extent starts at the raw mouse point, so the first
            // rubber band can be tiny.
            Center = this.ConstrainPoint( ptViewMouse );
            Extent = ptViewMouse;
            RubberBand = GetCircle();
            return true;
        }

        protected override bool MouseMove( bool Capture, MouseEventArgs e )
        {
            if ( Capture )
            {
                Extent = this.ConstrainPoint( ptViewMouse );
                RubberBand = GetCircle();
            }
            return true;
        }

        protected override void MouseUp( bool Capture, MouseEventArgs e )
        {
            // The rubber band is cleared first, so it disappears even when no circle is added.
            RubberBand = null;
            if ( !Capture ) return;
            Extent = this.ConstrainPoint( ptViewMouse );
            var arc = GetCircle();
            // Circles with a radius below the snap grid increment are discarded, so a click
            // without a drag usually adds nothing.
            if ( arc == null || arc.Radius < TransHandle.SnapGridIncrement ) return;
            // The target layer is found by hit-testing at the centre; if no layer is hit, nothing
            // is added.
            var layer = ToolSeg.HitLayer( Center, this );
            if ( layer != null )
            {
                var poly = new Poly( new Segment[] { arc } ) { Closed = true, Hole = false };
                poly.Style.FillColor = Color.DarkGray;
                poly.Style.LineColor = Color.Black;
                layer.AddUnit( poly );
                SelectionServer.Selection = new LayerSelection( poly );
            }
        }

    }
}
