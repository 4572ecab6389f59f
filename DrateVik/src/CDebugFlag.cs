/*
 * Shows a modal property grid for switching debug flags on and off. GetDynamo copies each entry of
 * dbg.Flags into a bool property of a new Dynamo, held in the static currentFlags, which the
 * context-menu handlers also edit. Edits stay in that copy until the dialog closes with OK; then
 * each value is written back with dbg.SetFlag and saved. Selecting a category offers a menu to
 * clear every flag, or to set or clear that category's flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
    public static class CDebugFlag
    {
        /// <summary>
        /// Set only while EditDebugFlags has its dialog open, and reset to null afterwards. The
        /// menu handlers depend on it being set.
        /// </summary>
        static Dynamo currentFlags;

        private static void SetCategory(string Category, bool value)
        {
            // Compares the label carried in the button Tag with each property's Category, which
            // GetDynamo took from the text before the first underscore.
            foreach (IDynamoProperty p in currentFlags.Properties.Where(prop => ((DynProperty)prop).Category == Category))
                p.Value = value;
        }

        private static void ClearAll()
        {
            foreach (IDynamoProperty p in currentFlags.Properties)
                p.Value = false;
        }

        public static void EditDebugFlags()
        {
            PropertyBrowser pb = new PropertyBrowser();
            pb.Text = "Edit Layer Debug Options";
            pb.MinimizeBox = false;
            pb.MaximizeBox = false;
            currentFlags = GetDynamo();
            pb.propertyGrid.SelectedObject = currentFlags;
            pb.propertyGrid.PropertySort = PropertySort.Categorized;
            pb.propertyGrid.ToolbarVisible = false;
            pb.propertyGrid.SelectedGridItemChanged += propertyGrid_SelectedGridItemChanged;
            DialogResult result = pb.ShowDialog();
            // Detaches the static handler and disposes the last menu it created before the browser
            // itself is disposed.
            pb.propertyGrid.SelectedGridItemChanged -= propertyGrid_SelectedGridItemChanged;
            pb.propertyGrid.ContextMenuStrip?.Dispose();
            pb.Dispose();
            // Any other result discards the edits, because only currentFlags was changed.
            if (result == DialogResult.OK)
            {
                foreach (DynValueProperty p in currentFlags.Properties.OfType<DynValueProperty>())
                    dbg.SetFlag(p.Name, (bool)p.Value);
                dbg.SaveDebugFlags();
            }
            currentFlags = null;
        }

        private static void propertyGrid_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
        {
            if (e.NewSelection == null)
                return;
            PropertyGrid pg = sender as PropertyGrid;
            GridItem selectedItem = e.NewSelection;
            // The previous menu is disposed on each selection change. Non-category items get no
            // menu at all.
            pg.ContextMenuStrip?.Dispose();
            if (selectedItem.GridItemType != GridItemType.Category)
            {
                pg.ContextMenuStrip = null;
                return;
            }
            ContextMenuStrip cm = new ContextMenuStrip();
            ToolStripButton tsb = new ToolStripButton("Clear all");
            tsb.Click += new EventHandler(tsb_ClickClearAll);
            cm.Items.Add(tsb);
            tsb = new ToolStripButton("Set all for " + selectedItem.Label);
            // The Tag carries the category label to the click handler, since the handlers
            // themselves are static.
            tsb.Tag = selectedItem.Label;
            tsb.Click += new EventHandler(tsb_ClickSetAllCat);
            cm.Items.Add(tsb);
            tsb = new ToolStripButton("Clear all for " + selectedItem.Label);
            tsb.Tag = selectedItem.Label;
            tsb.Click += new EventHandler(tsb_ClickClearAllCat);
            cm.Items.Add(tsb);
            pg.ContextMenuStrip = cm;
        }

        private static void tsb_ClickClearAll(object sender, EventArgs e)
        {
            ClearAll();
        }

        private static void tsb_ClickSetAllCat(object sender, EventArgs e)
        {
            SetCategory((string)(sender as ToolStripButton).Tag, true);
        }

        private static void tsb_ClickClearAllCat(object sender, EventArgs e)
        {
            SetCategory((string)(sender as ToolStripButton).Tag, false);
        }

        private static Dynamo GetDynamo()
        {
            Dynamo dyn = new Dynamo(null, null);
            int order = 0;
            foreach (KeyValuePair<string, bool> p in dbg.Flags)
            {
                // For example, "Layer_Trim" gets category "Layer" and display name "Layer Trim". A
                // key without an underscore becomes its own category.
                string[] cat = p.Key.Split('_');
                DynValueProperty dyp = new DynValueProperty(dyn, typeof(bool), p.Key, p.Value);
                dyp.Name = p.Key;
                dyp.DisplayName = p.Key.Replace("_", " ");
                dyp.Category = cat[0];
                // The order counter keeps the properties in the sequence in which dbg.Flags
                // enumerates them.
                dyp.Order = order++;
                dyp.Refresh = RefreshProperties.All;
                dyn.Add(dyp);
            }
            return dyn;
        }
    }
}
