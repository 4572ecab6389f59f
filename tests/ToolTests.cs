/*
 * Drives the 2D drawing, select, marquee, handle, pan and zoom tools by calling Control's
 * protected mouse and key handlers through reflection on a TestView. NewView builds a 400x300 view
 * on an empty Folder and registers the select, marquee and rectangle tool sets. Drag sends a
 * press, a move to the midpoint, a move to the end and a release; Click is a drag of zero length.
 * Results are read back as Poly units and LayerSelection items, and client pixels map to world
 * units through the scale and origin stated in the class comment.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DrateVik;
using QuavaFen;
using Xunit;

// The tools are singletons whose Token and Arg every ToolSet.Find sets: test classes that make views or
// main forms must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The 2D tools driven through the view with mouse and key events. Scale 10 px/unit, client 400x300:
// client (200,150) is world (0,0), y up.
public class ToolTests
{
    /// <summary>
    /// The view reads its modifier keys from ModifierState, so tests set Shift or Control through
    /// the Keys field and not through the real keyboard.
    /// </summary>
    class TestView : GraphicView
    {
        public Keys Keys;
        protected override Keys ModifierState => Keys;
    }

    /// <summary>
    /// The pan test expects the M key to find Marquee among these registered tool sets.
    /// </summary>
    static TestView NewView(ToolSet set)
    {
        var v = new TestView { Size = new Size(400, 300), Folder = new Folder(), ToolSet = set };
        v.ToolSets.AddRange(new[] { StdToolSet.Select, StdToolSet.Marquee, ToolRectangle.Tools });
        return v;
    }

    /// <summary>
    /// The mouse and key handlers are protected, so they are looked up by name as nonpublic
    /// instance methods; a misspelt name gives null here and then a NullReferenceException.
    /// </summary>
    static void Call(Control v, string name, System.EventArgs e) =>
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, new object[] { e });

    static MouseEventArgs At(int x, int y, MouseButtons b = MouseButtons.Left) => new MouseEventArgs(b, 1, x, y, 0);

    /// <summary>
    /// The midpoint move gives the tool motion between press and release; integer division rounds
    /// it down, so 200 to 250 passes through 225.
    /// </summary>
    static void Drag(Control v, int x1, int y1, int x2, int y2, MouseButtons b = MouseButtons.Left)
    {
        Call(v, "OnMouseDown", At(x1, y1, b));
        Call(v, "OnMouseMove", At((x1 + x2) / 2, (y1 + y2) / 2, b));
        Call(v, "OnMouseMove", At(x2, y2, b));
        Call(v, "OnMouseUp", At(x2, y2, b));
    }

    static void Click(Control v, int x, int y) => Drag(v, x, y, x, y);

    static Poly[] Polys(GraphicView v) => v.Folder.Units.OfType<Poly>().ToArray();
    /// <summary>
    /// Several tests compare Items as arrays, so the order of the selection matters to them.
    /// </summary>
    static object[] Selected(GraphicView v) => ((LayerSelection)v.Folder.Selection).Items.ToArray();

    /// <summary>
    /// Arguments are left, bottom, right, top, each compared to 6 decimal places.
    /// </summary>
    static void AssertRect(Rect2 r, double l, double b, double rt, double t)
    {
        Assert.Equal(l, r.Min.x, 6); Assert.Equal(b, r.Min.y, 6); Assert.Equal(rt, r.Max.x, 6); Assert.Equal(t, r.Max.y, 6);
    }

    [Theory]
    [InlineData("Rectangle")]
    [InlineData("Circle")]
    [InlineData("Line")]
    [InlineData("Arc")]
    [InlineData("Curve")]
    public void DrawingToolAddsAShapeAndSelectsIt(string tool)
    {
        // Picks the tool set at the position of the name in the parallel name array.
        var set = new[] { ToolRectangle.Tools, ToolCircle.Tools, ToolLine.Tools, ToolArc.Tools, ToolCurve.Tools }
            [new[] { "Rectangle", "Circle", "Line", "Arc", "Curve" }.ToList().IndexOf(tool)];
        var v = NewView(set);
        // From client (200,150), world (0,0), to client (250,100), world (5,5).
        Drag(v, 200, 150, 250, 100);
        var poly = Assert.Single(Polys(v));
        Assert.Equal(tool == "Rectangle" || tool == "Circle", poly.Closed);
        Assert.NotEmpty(Selected(v));
        if (tool == "Rectangle") AssertRect(poly.Bounds, 0, 0, 5, 5);
        // The circle is centred on the press point with the drag length as its radius: sqrt(5² +
        // 5²) = 7.071068.
        if (tool == "Circle") AssertRect(poly.Bounds, -7.071068, -7.071068, 7.071068, 7.071068);
        if (tool == "Line")                             // a line from an open end joins that poly
        {
            // This drag starts at client (250,100), the line's open end, and the test expects a
            // second segment in the same poly and no new poly.
            Drag(v, 250, 100, 300, 150);
            Assert.Equal(2, Assert.Single(Polys(v)).Segments.Count());
        }
    }

    [Fact]
    public void ClickSelectsTogglesNudgesAndMovesByHandle()
    {
        var v = NewView(ToolRectangle.Tools);
        Drag(v, 200, 150, 240, 110);                    // (0,0)-(4,4)
        Drag(v, 300, 150, 340, 110);                    // (10,0)-(14,4)
        var poly = Polys(v)[0];
        v.ToolSet = StdToolSet.Select;
        Click(v, 300, 50);                              // empty: clears
        Assert.Empty(Selected(v));
        Click(v, 215, 135);                             // inside
        Assert.Equal(new object[] { poly }, Selected(v));
        // Left moves by one world unit, from x 0..4 to -1..3; Shift+Up then moves by 0.1, and
        // Shift+Down restores y to 0 before the handle drag.
        Call(v, "OnKeyDown", new KeyEventArgs(Keys.Left));
        AssertRect(poly.Bounds, -1, 0, 3, 4);
        Call(v, "OnKeyDown", new KeyEventArgs(Keys.Up | Keys.Shift));
        AssertRect(poly.Bounds, -1, 0.1, 3, 4.1);
        Call(v, "OnKeyDown", new KeyEventArgs(Keys.Down | Keys.Shift));
        var handle = v.Folder.Selection.GetHandles(v).OfType<TransHandle>().First();
        var p = handle.Position.TransformPoint(v.Transform);
        // The handle's world position is taken to client pixels with v.Transform; 30 px is 3
        // units, so x moves from -1..3 to 2..6.
        Drag(v, (int)p.x, (int)p.y, (int)p.x + 30, (int)p.y);   // +3 world units
        AssertRect(poly.Bounds, 2, 0, 6, 4);
        v.Keys = Keys.Control;                          // toggle: added first, then removed
        Click(v, 315, 135);
        // The poly toggled in with Control comes before the earlier selection in Items.
        Assert.Equal(new object[] { Polys(v)[1], poly }, Selected(v));
        Click(v, 315, 135);
        Assert.Equal(new object[] { poly }, Selected(v));
    }

    [Fact]
    public void MarqueeReplacesAddsAndRemoves()
    {
        var v = NewView(ToolRectangle.Tools);
        Drag(v, 200, 150, 240, 110);                    // A (0,0)-(4,4)
        Drag(v, 300, 150, 340, 110);                    // B (10,0)-(14,4)
        var a = Polys(v)[0].Segments.ToArray();
        var b = Polys(v)[1].Segments.ToArray();
        v.ToolSet = StdToolSet.Marquee;
        // Client x 190..250 and y 100..160 is world -1..5 on both axes, which encloses A; the
        // selection then holds A's four segments and not the poly.
        Drag(v, 190, 100, 250, 160);
        Assert.True(new HashSet<object>(a).SetEquals(Selected(v)));
        v.Keys = Keys.Shift;
        Drag(v, 290, 100, 350, 160);
        // 4 segments of A plus 4 of B.
        Assert.Equal(8, Selected(v).Length);
        v.Keys = Keys.Control;
        // Control over A's area removes A's segments and leaves B's.
        Drag(v, 190, 100, 250, 160);
        Assert.True(new HashSet<object>(b).SetEquals(Selected(v)));
        v.Keys = Keys.None;                             // a click on nothing clears
        Click(v, 390, 290);
        Assert.Empty(Selected(v));
    }

    [Fact]
    public void SizeAndRotateHandlesOfAnArc()
    {
        var v = NewView(ToolCircle.Tools);
        Drag(v, 200, 150, 250, 150);                    // radius 5 at (0,0)
        var arc = (EllipticalArc)Polys(v)[0].Segments.First();
        v.ToolSet = StdToolSet.Select;
        // A click on empty space clears the selection first.
        Click(v, 300, 20);
        Click(v, 200, 200);                             // on the edge at (0,-5): the segment
        Assert.Equal(new object[] { arc }, Selected(v));
        // The handle at client (250,100) is world (5,5); dragging it to world (10,10) doubles both
        // radii to 10.
        Drag(v, 250, 100, 300, 50);                     // resize handle (5,5) -> (10,10)
        Assert.Equal(10, arc.XRadius, 6);
        Assert.Equal(10, arc.YRadius, 6);
        Drag(v, 200, 50, 200, 100);                     // y size handle (0,10) -> (0,5): an ellipse
        Assert.Equal(5, arc.YRadius, 6);
        // Client (240,150) is world (4,0) and (230,120) is world (3,3), so the handle turns by 45
        // degrees about the centre while XRadius stays 10.
        Drag(v, 240, 150, 230, 120);                    // rotate handle 40 px right of the centre, to (3,3)
        Assert.Equal(45, arc.Rotation, 6);
        Assert.Equal(10, arc.XRadius, 6);
    }

    [Fact]
    public void PanZoomWheelAndToolSetKey()
    {
        var v = NewView(StdToolSet.Pan);
        IGraphicView gv = v;
        // Dragging 20 px right and 20 px up moves the content 2 units with the mouse, so the
        // centre goes to (-2,-2).
        Drag(v, 200, 150, 220, 130);
        Assert.Equal(-2, gv.Center.x, 6);
        Assert.Equal(-2, gv.Center.y, 6);
        // One wheel notch of 120 at the view's centre takes the scale from 10 to 10.5.
        Call(v, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 150, 120));
        Assert.Equal(10.5, gv.Scale, 6);
        v.ToolSet = StdToolSet.Zoom;                    // drag right zooms in about the press point
        var w0 = new Vector2(250, 100).TransformPoint(v.TransformInverse);
        // The expected scale is two factors of 1.1 after the drag's two moves of 10 px each; w0
        // and w1 must match, so the point under the press stays fixed.
        Drag(v, 250, 100, 270, 100);
        Assert.Equal(10.5 * 1.1 * 1.1, gv.Scale, 6);
        var w1 = new Vector2(250, 100).TransformPoint(v.TransformInverse);
        Assert.Equal(w0.x, w1.x, 6);
        Assert.Equal(w0.y, w1.y, 6);
        Call(v, "OnKeyDown", new KeyEventArgs(Keys.M));
        Assert.Same(StdToolSet.Marquee, v.ToolSet);
    }

    [Fact]
    public void EditDeleteRemovesTheSelection()
    {
        using (var form = new MainForm())
        {
            var v = form.graphicView;
            v.Size = new Size(400, 300);
            v.ToolSet = ToolRectangle.Tools;
            Drag(v, 200, 150, 240, 110);
            Assert.Single(Polys(v));
            // The menu item is found by its text, including the & mnemonic.
            form.editMenu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "&Delete").PerformClick();
            Assert.Empty(Polys(v));
            Assert.Equal(0, v.Folder.Selection.Count);
        }
    }
}
