/*
 * Lets the user drag out an axis-aligned rectangle in the view and add it to a layer as a closed
 * polygon. MouseDown records the anchor corner, and MouseMove moves the opposite corner and
 * redraws the marquee while the mouse is captured. MouseUp clears the marquee and, if the drag was
 * large enough, creates and selects the polygon. Home and Extent carry the two corners between
 * these calls.
 */
using System.Drawing;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
  public class ToolRectangle : GraphicViewToolBase
  {
    protected Vector2 Home;
    protected Vector2 Extent;
    static private ToolRectangle _Tool;
    static private ToolSet _Tools;

    static public ToolRectangle Tool
    {
      get { return _Tool ?? (_Tool = new ToolRectangle()); }
    }
     
    static public ToolSet Tools
    {
      get
      {
        // Built once and cached. Left drag runs this tool with the Ortho constraint and Shift+left
        // drag with none. Right drag pans, Shift+right zooms and the wheel zooms, and R is the
        // set's key.
        return _Tools ?? (_Tools = new ToolSet(new ToolMap[] 
        {
          ToolMap.Create(Tool, MouseButtons.Left, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.Ortho),
          ToolMap.Create(Tool, MouseButtons.Left, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.None),
          ToolMap.Create(ToolPan.Tool,  MouseButtons.Right, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
        }) { Key = Keys.R });
      }
    }
 
    protected Rect2 GetRect()
    {
      return new Rect2(Home, Extent).Normalize;
    }
    // Mouse-Down
    // .. start New rectangle
    protected override bool MouseDown(MouseEventArgs e)
    {
      Home = ConstrainPoint(ptViewMouse);  Extent = ptViewMouse;
      // The rectangle is kept in view coordinates and mapped through View.Transform for the
      // marquee.
      Marquee = GetRect().Transform(View.Transform );
      return true;
    }
    // Mouse-Move
    // .. size new Rectangle
    protected override bool MouseMove(bool Capture, MouseEventArgs e)
    { 
      if (Capture == true)
      {
        Extent = ConstrainPoint(ptViewMouse);
        Marquee =  GetRect().Transform(View.Transform);
      }
      return true;
    }
    // Mouse-Up
    // .. final size and define New Rectangle
    protected override void MouseUp(bool Capture, MouseEventArgs e)
    {  
      // Cleared before the capture check so the preview goes away even when the drag was not
      // captured.
      Marquee = Rect2.Empty;

      if (Capture == false) return;

      Extent = ConstrainPoint(ptViewMouse);

      Layer layer; 
      Rect2 r = GetRect();

      // Drags smaller than one grid increment in either direction add nothing; with an increment
      // of 10, a 40 by 6 drag is dropped. A null layer also adds nothing.
      if (r.Size.MinXY >= TransHandle.SnapGridIncrement)
      {
        layer = ToolSeg.HitLayer(Home, this);
        if (layer != null)
        {
          Poly poly = new Poly(r) { Closed = true, Hole = false };
          poly.Style.FillColor = Color.DarkGray;
          poly.Style.LineColor = Color.Black;
          layer .AddUnit(poly);
          SelectionServer.Selection = new LayerSelection(poly);
        }
      }
    }
  }
}
