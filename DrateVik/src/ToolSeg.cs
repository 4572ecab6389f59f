/*
 * Gives line, arc and curve tools a shared drag-to-draw behavior and a rule for choosing the layer
 * that gets new geometry. MouseDown fixes StartPoint, and MouseMove updates EndPoint and the
 * rubber band while captured. MouseUp builds the final segment through the overridable GetSegment
 * and offers it to ConnectSeg first. Only if ConnectSeg refuses is the segment wrapped in a new
 * Poly and added to the layer HitLayer picks at the start point.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuavaFen; 

namespace DrateVik
{
  public abstract class ToolSeg : GraphicViewToolBase
  {
    protected Vector2 StartPoint;
    protected Vector2 EndPoint;

    /// <summary>
    /// Subclasses override this to change the shape; a null result means no segment, which MouseUp
    /// skips.
    /// </summary>
    virtual protected Segment GetSegment()
    {
      return new Line(StartPoint, EndPoint);
    }
    // MouseDown Start new Line
    protected override bool MouseDown(MouseEventArgs e)
    {
      StartPoint = ConstrainPoint(ptViewMouse);
      EndPoint = ptViewMouse;
      RubberBand = GetSegment();
      return true;
    }
    // MouseMove adjust line
    protected override bool MouseMove(bool Capture, MouseEventArgs e)
    {
      if (Capture == true)
      {
        EndPoint = ConstrainPoint(ptViewMouse);
        RubberBand = GetSegment();
      }
      return true;
    }

    // Mouse-Up
    // .. final size and define new line
    protected override void MouseUp(bool Capture, MouseEventArgs e)
    {
      // Cleared before the capture check so the preview is removed even when the drag was not
      // captured.
      RubberBand = null;
      if (Capture == false) return;
      EndPoint = ConstrainPoint(ptViewMouse);
      Segment seg = GetSegment();
      // A null segment, or one of length 0.001 or less, is discarded without touching the
      // selection.
      if (seg != null && seg.Length > 0.001)
      {
        // When ConnectSeg returns false, the segment gets a Poly of its own.
        if (seg.ConnectSeg( SelectionServer as Layer) == false)
        {
          Poly poly = new Poly(seg);
          HitLayer(StartPoint, this).AddUnit(poly);
          Style Rs = poly.RenderStyle();
          // Defaults apply only where the rendered style lacks them: a black line if line style is
          // off, and width -3 if no width is set.
          if (Rs.LineStyleEnabled == false) poly.Style.LineColor = Color.Black;
          if (Rs.LineWidth == null) poly.Style.LineWidth = -3;
        }
        // Selects the segment whether it was connected or placed in a new Poly.
        SelectionServer.Selection = new LayerSelection(seg);
      }
    }

    public  static  Layer HitLayer(Vector2 point,GraphicViewToolBase toolBase)
    {
      // The search radius is twice HitDistance divided by the view scale; with HitDistance 4 and
      // scale 2 it is 4 units.
      LayerSelection ls = toolBase.SelectionServer.HitTest(point, ToolBase.HitDistance * 2 / toolBase.View.Scale) as LayerSelection;
      if (ls != null)
      { 
        if (ls.Count>0)
        {
          object o = ls.Items.First();
          {
            // A segment resolves to its Poly's ancestor layer. A closed Poly resolves to its
            // SubLayer and an open one to its ancestor layer.
            if (o is  Segment seg){return  seg.Poly().AncestorLayer;}
            if (o is Poly poly) { return poly.Closed ? poly.SubLayer : poly.AncestorLayer; }
            if (o is Layer l) { return l; }
            // Any other unit walks up its parents until one is a Poly or a Layer.
            for (Unit u = o as Unit; u != null; u = u.Parent)
            {
              if (u.Parent is Poly unitPoly) return unitPoly.AncestorLayer;
              if (u.Parent is Layer unitLayer) return unitLayer;
            }
          } 
        }
      }
      // If nothing is hit or no rule matches, this returns the SelectionServer when it is a Layer,
      // and null otherwise.
      return toolBase.SelectionServer as Layer;
    }
  }

  public class ToolLine : ToolSeg
  {
    static private ToolLine _Tool;
    static private ToolSet _Tools;

    static public ToolLine Tool
    {
      get { return _Tool ?? (_Tool = new ToolLine()); }
    }
     
    static public ToolSet Tools
    {
      get
      {
        return _Tools ?? (_Tools = new ToolSet(new ToolMap[] 
        {
          ToolMap.Create(Tool, MouseButtons.Left, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.Ortho),
          ToolMap.Create(Tool, MouseButtons.Left, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.None),
          ToolMap.Create(ToolPan.Tool,  MouseButtons.Right, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
        }) { Key = Keys.L });
      }
    }
  }
   
  public class ToolArc : ToolSeg
  {
    static private ToolArc _Tool;
    static private ToolSet _Tools;

    protected override Segment GetSegment()
    {
      // Points within 1E-3 of each other give no arc, so MouseUp adds nothing.
      if (StartPoint.FuzzyClose(EndPoint, 1E-3) == true) return null;
      Line line = new Line(StartPoint, EndPoint);
      // The arc's center is the midpoint between the start and end points, with DIR.Left as its
      // direction.
      return new EllipticalArc(line.MidPoint, StartPoint, EndPoint, DIR.Left);
    }

    static public ToolArc Tool
    {
      get {   return _Tool ?? (_Tool = new ToolArc()); }
    }
     
    static public ToolSet Tools
    {
      get
      {
        return _Tools ?? (_Tools = new ToolSet(new ToolMap[] 
        {
          ToolMap.Create(Tool, MouseButtons.Left, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.Ortho),
          ToolMap.Create(Tool, MouseButtons.Left, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.None),
          ToolMap.Create(ToolPan.Tool,  MouseButtons.Right, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
        }) { Key = Keys.A });
      }
    }
  }
  public class ToolCurve : ToolSeg
  {
    static private ToolCurve _Tool;
    static private ToolSet _Tools;

    protected override Segment GetSegment()
    {
      // As for the arc, coincident points give no curve.
      if (StartPoint.FuzzyClose(EndPoint, 1E-3) == true) return null;
      Line line = new Line(StartPoint, EndPoint);
      double l = line.Length / 2;
      // The inner points sit on either side of the midpoint, offset along the normal by half the
      // line length. From (0,0) to (4,0) the offset is 2, giving (2,2) and (2,-2) in the order the
      // normal's sign sets.
      Vector2 v = line.Normal.Normalize * l;
      return new Curve(StartPoint, line.MidPoint + v, line.MidPoint - v, EndPoint);
    }

    static public ToolCurve Tool
    {
      get { return _Tool ?? (_Tool = new ToolCurve()); }
    }
     
    static public ToolSet Tools
    {
      get
      {
        return _Tools ?? (_Tools = new ToolSet(new ToolMap[] 
        {
          ToolMap.Create(Tool, MouseButtons.Left, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.Ortho),
          ToolMap.Create(Tool, MouseButtons.Left, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, HandleConstraint.None),
          ToolMap.Create(ToolPan.Tool,  MouseButtons.Right, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift, MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
          ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,  MouseButtons.Left|MouseButtons.Right|MouseButtons.Middle, Keys.Shift|Keys.Control, null, null),
        }) { Key = Keys.C });
      }
    }
  }
}
