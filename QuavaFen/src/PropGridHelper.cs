/*
 * Extension methods that read and change a WinForms PropertyGrid through its selected item chain
 * and its internal grid view. Label-width access reaches a private grid-view field by reflection
 * and falls back to a differently named Mono field when the first lookup gives null. Path helpers
 * walk from the selected item up through Parent links. Selection helpers walk down from the root,
 * matching child values one path step at a time and then matching a label.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace QuavaFen
{
    public static class PropGridHelper
    {
        private const string GridViewName = "gridView";
        private const string MonoGridViewName = "property_grid_view";
        /// <summary>
        /// Climbs Parent links from the selected item to the topmost one; gives null when nothing
        /// is selected.
        /// </summary>
        public static System.Windows.Forms.GridItem RootGridItem(this System.Windows.Forms.PropertyGrid grid)
        {
            System.Windows.Forms.GridItem gridItem = grid.SelectedGridItem;
            while (gridItem?.Parent != null)
            {
                gridItem = gridItem.Parent;
            }
            return gridItem;
        }
        public static int GetLabelWidth(this System.Windows.Forms.PropertyGrid grid)
        {
            var GridViewInstance = Reflection2.GetField(grid, GridViewName);
            // A null field here is taken as the Mono layout, which exposes the splitter position
            // under another field and property name.
            if (GridViewInstance == null) // Mono
                return (int)Reflection2.GetProperty(Reflection2.GetField(grid, MonoGridViewName), "SplitterLocation");
            return (int)Reflection2.GetProperty(GridViewInstance, "InternalLabelWidth");
        }
        public static void SetLabelWidth(this System.Windows.Forms.PropertyGrid grid, int width)
        {
            var GridViewInstance = Reflection2.GetField(grid, GridViewName);
            if (GridViewInstance == null) // Mono keeps the splitter as a fraction of the view's width
            {
                var view = (Control)Reflection2.GetField(grid, MonoGridViewName);
                // Mono takes a fraction rather than pixels, e.g. width 120 on a 400-pixel view
                // sets 0.3; Math.Max keeps a zero-width view from dividing by zero.
                view.GetType().GetProperty("SplitterPercent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, (double)width / Math.Max(1, view.Width));
                return;
            }
            Reflection2.Method(GridViewInstance, "MoveSplitterTo", width);
        }

        /// <summary>
        /// Prepends each label while climbing, so selected "Width" under "Layout" under root "R"
        /// gives "\\\\R\\Layout\\Width\\", with two leading backslashes and one trailing.
        /// </summary>
        public static string GriditemPath(this System.Windows.Forms.PropertyGrid grid)
        {
            string path = "\\";
            System.Windows.Forms.GridItem thisItem = grid.SelectedGridItem;
            while(thisItem!=null)
            {
                path = "\\"+thisItem.Label+path;
                thisItem = thisItem.Parent;
            }
            return "\\" + path;
        }
        /// <summary>
        /// Same walk as GriditemPath, but uses each item's value type name and skips items whose
        /// Value is null.
        /// </summary>
        public static string GriditemTypePath(this System.Windows.Forms.PropertyGrid grid)
        {
            string path = "\\";
            System.Windows.Forms.GridItem thisItem = grid.SelectedGridItem;
            while (thisItem != null)
            {
                if (thisItem.Value!=null)
                    path = "\\" + thisItem.Value.GetType().Name + path;
                thisItem = thisItem.Parent;
            }
            return "\\" + path;
        }

        /// <summary>
        /// Each path element is compared by Equals with child Values, and the first match is
        /// expanded if expandable before recursing with the rest of the path. Once the path is used
        /// up, an empty or whitespace propName selects the current item, otherwise the first child
        /// with that exact label. It returns false when a step or label finds no match.
        /// </summary>
        public static bool SelectGriditemObject(this System.Windows.Forms.GridItem gridItem, string propName, params object[] path)
        {
            if (path == null || path.Length == 0)
            {
                if (string.IsNullOrWhiteSpace(propName))
                {
                    gridItem.Select(); return true;
                }

                foreach (System.Windows.Forms.GridItem gi in gridItem.GridItems)
                {
                    if (propName == gi.Label)
                    {
                        gi.Select();
                        return true;
                    }
                }
                return false;
            }

            foreach (System.Windows.Forms.GridItem gi in gridItem.GridItems)
            {
                if (path[0].Equals( gi.Value))
                {
                    if (gi.Expandable)
                    {
                        gi.Expanded = true;
                    }
                    return gi.SelectGriditemObject(propName, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(path, 1)));
                }
            }

            return false;
        }
        /// <summary>
        /// Starts the search from RootGridItem, so the path is matched from the top no matter which
        /// item is selected.
        /// </summary>
        public static bool SelectGriditemObject(this System.Windows.Forms.PropertyGrid grid, string propName, params object[] path)
        {
            return SelectGriditemObject(grid.RootGridItem(), propName, path);
        }
    }
}
