/*
 * Runs the main window under Windows Forms and checks its title and top menus. It also checks that
 * the dialogs and context menus the window shows get disposed. Each fact creates and shows its own
 * MainForm inside a using block. The second fact opens a modal dialog, so a timer firing inside
 * that dialog's message loop drives it. The last fact reads the toolkit's internal window table by
 * reflection to find context menus that are still live.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DrateVik;
using QuavaFen;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void MainFormOpensWithTitleAndMenu()
    {
        using (var form = new MainForm())
        {
            form.Show();
            // Lets the shown form handle its pending messages before it is checked.
            Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Equal("DrateVik", form.Text);
            Assert.Equal(new[] { "&File", "&Edit", "&View", "&Tools" },
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<ToolStripItem>(form.MainMenuStrip.Items), i => i.Text)));
        }
    }

    [Fact]
    public void DebugFlagsDialogReleasesItsFormAndMenus()
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Poly).TypeHandle);   // Poly's flags
        using (var form = new MainForm())
        {
            form.Show();
            PropertyBrowser dialog = null;
            var menus = new List<ContextMenuStrip>();
            var timer = new Timer { Interval = 100 };   // selects each category row, then cancels
            timer.Tick += (s, e) =>
            {
                // PerformClick below blocks while the modal dialog runs, so this tick fires inside
                // it; ticks before the dialog opens just return.
                dialog = Application.OpenForms.OfType<PropertyBrowser>().FirstOrDefault(d => d.Modal);
                if (dialog == null) return;
                timer.Stop();
                var grid = dialog.propertyGrid;
                var root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                foreach (GridItem category in root.GridItems)
                {
                    grid.SelectedGridItem = category;
                    // Records the grid's context menu after each category is selected, so every
                    // menu it showed can be checked for disposal.
                    menus.Add(grid.ContextMenuStrip);
                }
                dialog.DialogResult = DialogResult.Cancel;
            };
            timer.Start();
            var tools = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "&Tools");
            tools.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Debug flags...").PerformClick();
            timer.Stop();
            // Once PerformClick returns, the cancelled dialog and every recorded menu must be
            // disposed. More than one menu shows that selecting a category swapped the menu.
            Assert.True(dialog.IsDisposed);
            Assert.True(menus.Count > 1);
            Assert.All(menus, m => Assert.True(m.IsDisposed));
        }
    }

    [Fact]
    public void ANodesMenuIsReleasedWhenTheNextRightClickReplacesIt()
    {
        using (var form = new MainForm())
        {
            form.Show();
            form.Doc.Add(new Layer());
            form.tree.RefreshFolder();
            Application.DoEvents();
            var node = form.tree.Nodes[0];
            // OnNodeMouseClick is protected, so reflection calls it to simulate right-clicks
            // without a mouse.
            var click = typeof(TreeView).GetMethod("OnNodeMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // the menus still held by a window (Mono keeps each window in Hwnd.windows)
            var windows = (System.Collections.Hashtable)typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd")
                .GetField("windows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            System.Collections.Generic.List<ContextMenuStrip> Menus() => windows.Values.Cast<object>().Select(h => Control.FromHandle((System.IntPtr)h.GetType().GetProperty("Handle").GetValue(h)))
                .OfType<ContextMenuStrip>().Where(m => !m.IsDisposed).Distinct().ToList();
            var earlier = Menus();      // other tests' menus
            for (int i = 0; i < 3; i++)
            {
                click.Invoke(form.tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Right, 1, 10, 10) });
                Application.DoEvents();
            }
            // Three right-clicks on the same node must leave exactly one new live menu, since each
            // click releases the menu from the click before.
            Assert.Single(Menus().Except(earlier));
        }
    }
}
