/*
 * Runs a shown MainForm and checks that the layer tree, property grid, graphic view and undo queue
 * stay in step. A grid edit and a whole view drag each add one undo step; undo replaces units with
 * new objects rebuilt from the saved state, and the tree and grid follow the new objects.
 * ClassMenu builds a command menu for each object, whose items add, clone and remove units.
 * Application.DoEvents gives the form's queued and idle work a turn between steps, and the last
 * test closes modal dialogs with a timer to show that a failing command leaves the document as it
 * was.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DrateVik;
using QuavaFen;
using Xunit;

// The main window's layer tree, property grid, undo queue and the tree's class menu.
public class TreeTests
{
    static string[] Texts(ToolStripItemCollection items) => items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();

    [Fact]
    public void GridEditUndoAndRedoRestoreDocumentAndSelection()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var gear = new Gear();
            form.Doc.Add(gear);
            form.Doc.Selection = new LayerSelection(gear);
            // Doc and Selection were changed directly, so the form is told of the change before
            // the tree and grid are checked.
            form.ApplyDocChange();
            Application.DoEvents();     // the grid shows (reads) the gear
            Assert.Same(gear, form.tree.SelectedItems.Single());     // the tree shows the new unit selected
            var width = gear.Bounds.Width;
            // Sets Module through the descriptor of the grid's SelectedObject, as an edit in the
            // grid would; the gear then grows wider.
            TypeDescriptor.GetProperties(form.propertyGrid.SelectedObject)["Module"].SetValue(gear, 3.0);
            Application.DoEvents();     // the edit's undo step is added when idle
            Assert.True(gear.Bounds.Width > width);
            Assert.True(form.Undo.DoUndoEnable);

            form.Undo.DoUndo();
            // After undo the only unit is a new Gear from the saved state, not the edited
            // instance, and the width is back to its old value.
            var before = (Gear)form.Doc.Units.Single();
            Assert.NotSame(gear, before);
            Assert.Equal(width, before.Bounds.Width, 6);
            // The tree and grid now point at the rebuilt gear, not the discarded one.
            Assert.Same(before, form.tree.SelectedItems.Single());
            Assert.Same(before, form.propertyGrid.SelectedObject);
            Assert.True(form.Undo.DoRedoEnable);

            form.Undo.DoRedo();
            Assert.Equal(3.0, ((Gear)form.Doc.Units.Single()).Module);
            // The first undo takes back the Module edit again and the second takes back the Add,
            // leaving an empty document and no undo step.
            form.Undo.DoUndo();
            form.Undo.DoUndo();
            Assert.Empty(form.Doc.Units);
            Assert.False(form.Undo.DoUndoEnable);
        }
    }

    /// <summary>
    /// Calls the protected mouse handler by reflection, then lets the form process pending work
    /// before the next event.
    /// </summary>
    static void Mouse(Control v, string name, QuavaFen.Vector2 p)
    {
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)p.x, (int)p.y, 0) });
        Application.DoEvents();
    }

    [Fact]
    public void DragInTheViewIsOneUndoStep()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var v = form.graphicView;
            var gear = new Gear();
            form.Doc.Add(gear);
            form.Doc.Selection = new LayerSelection(gear);
            Application.DoEvents();
            var x0 = gear.Bounds.Min.x;
            // The handle's world position is taken to client pixels, where the drag starts.
            var p = form.Doc.Selection.GetHandles(v).OfType<TransHandle>().First().Position.TransformPoint(v.Transform);
            Mouse(v, "OnMouseDown", p);
            // Three moves of 10 px, 3 units in all, form one drag, and a single undo takes the
            // whole move back.
            for (int i = 1; i <= 3; i++) Mouse(v, "OnMouseMove", p + new Vector2(10 * i, 0));
            Mouse(v, "OnMouseUp", p + new Vector2(30, 0));
            Assert.Equal(x0 + 3, gear.Bounds.Min.x, 6);     // 10 px a unit

            form.Undo.DoUndo();
            Assert.Equal(x0, ((Gear)form.Doc.Units.Single()).Bounds.Min.x, 6);
        }
    }

    [Fact]
    public void ClassMenusListTheCommandsAndRunThem()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var layer = new Layer();
            var poly = new Poly(new Rect2(new Vector2(0, 0), new Vector2(40, 20)));
            layer.Add(poly);
            form.Doc.Add(layer);
            form.ApplyDocChange();
            // Setting the tree's selection is expected to set the document's selection and the
            // grid's object as well.
            form.tree.SelectedItems = new object[] { poly };     // a tree selection is the view's and the grid's
            Assert.Same(poly, ((LayerSelection)form.Doc.Selection).Items.Single());
            Assert.Same(poly, form.propertyGrid.SelectedObject);

            var layerMenu = form.ClassMenu(layer);
            // Subset only requires these names to be present; the menu may hold more items.
            Assert.Subset(Texts(layerMenu.Items).ToHashSet(), new[] { "Add", "Remove Layer", "Trim", "Untangle", "Reset Style", "Auto Height" }.ToHashSet());
            var add = (ToolStripMenuItem)layerMenu.Items.Cast<ToolStripItem>().First(i => i.Text == "Add");
            // Here the list and its order are exact, so the first item is Gear.
            Assert.Equal(new[] { "Gear", "Rack Gear", "Internal Gear", "Regular Poly", "Ellipse", "Text", "Path Text" }, Texts(add.DropDownItems));
            // Clicking Gear appends a gear to the layer, selects it in the tree and adds an undo
            // step.
            add.DropDownItems[0].PerformClick();
            var gear = Assert.IsType<Gear>(layer.Units.Last());
            Assert.Same(gear, form.tree.SelectedItems.Single());
            Assert.True(form.Undo.DoUndoEnable);

            var polyMenu = form.ClassMenu(poly);
            Assert.Subset(Texts(polyMenu.Items).ToHashSet(), new[] { "Add", "Remove", "Path Text", "Clone", "Round Corners", "Offset" }.ToHashSet());
            Assert.False(polyMenu.Items.Cast<ToolStripItem>().First(i => i.Text == "Remove").Enabled);   // no sub-layer
            var setDirection = (ToolStripMenuItem)polyMenu.Items.Cast<ToolStripItem>().First(i => i.Text == "Set Direction");
            Assert.Equal(new[] { "CW", "CCW" }, Texts(setDirection.DropDownItems));     // DIR's aliases once
            polyMenu.Items.Cast<ToolStripItem>().First(i => i.Text == "Clone").PerformClick();
            // The layer held the poly and the gear; the clone makes 3 and sits at index 1,
            // directly after the poly it was made from.
            Assert.Equal(3, layer.Count);
            Assert.NotSame(poly, Assert.IsType<Poly>(layer.Units[1]));

            form.ClassMenu(layer).Items.Cast<ToolStripItem>().First(i => i.Text == "Remove Layer").PerformClick();
            // The count of 3 matches the three units the layer held.
            Assert.Equal(3, form.Doc.Count);
            Assert.DoesNotContain(layer, form.Doc.Units);
            Assert.Equal(0, form.Doc.Selection.Count);      // the removed layer is no longer selected
        }
    }

    [Fact]
    public void AFailingCommandShowsItsMessageAndTheDocumentStays()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var layer = new Layer();
            var poly = new Poly(new Rect2(new Vector2(0, 0), new Vector2(40, 20))) { Closed = true };
            layer.Add(poly);
            form.Doc.Add(layer);
            var shown = new List<Form>();
            var timer = new Timer { Interval = 100 };   // answers each dialog: OK to the parameters, then to the message
            timer.Tick += (s, e) =>
            {
                // Each tick finds modal forms not answered yet and sets DialogResult to OK, which
                // closes them; the shown list keeps a dialog from being counted twice. The ticks
                // run inside the modal loops that PerformClick enters.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(d => d.Modal).Except(shown).ToList())
                {
                    shown.Add(dialog);
                    dialog.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            form.ClassMenu(poly).Items.Cast<ToolStripItem>().First(i => i.Text == "Outline").PerformClick();    // offset 0: Outline throws
            timer.Stop();
            // Two dialogs: the command's parameter browser first, then the error message.
            Assert.Equal(2, shown.Count);
            Assert.IsType<PropertyBrowser>(shown[0]);
            Assert.Same(poly, layer.Units.Single());
        }
    }
}
