using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using QuavaFen;
using DrateVik3D;

namespace DrateVik
{
    /// <summary>The program's one main window.</summary>
    public class MainForm : Form, IUndoClient
    {
        public readonly MenuStrip menu = new MenuStrip();
        public readonly ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
        public readonly ToolStripMenuItem editMenu = new ToolStripMenuItem("&Edit");
        public readonly ToolStripMenuItem viewMenu = new ToolStripMenuItem("&View");
        public readonly ToolStripMenuItem toolsMenu = new ToolStripMenuItem("&Tools");
        public readonly GraphicView graphicView = new GraphicView { Dock = DockStyle.Fill };
        public readonly ToolStrip toolStrip2D = new ToolStrip();

        public MainForm()
        {
            Text = "DrateVik";
            ClientSize = new Size(1000, 700);
            fileMenu.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, editMenu, viewMenu, toolsMenu });
            MainMenuStrip = menu;
            Controls.Add(menu);
            AddGraphicView();
            AddView3D();
            AddTreeAndGrid();
            InitSettingsMenu();
            AddImportExport();
        }

        #region Settings, layout and colour theme
        void InitSettingsMenu()
        {
            toolsMenu.DropDownItems.Add("&Settings...", null, (s, e) => AppSettings.EditSettings(this));
            toolsMenu.DropDownItems.Add("&Debug flags...", null, (s, e) => CDebugFlag.EditDebugFlags());
            Load += (s, e) =>
            {
                // Restored on Load, once the named controls built in the constructor exist. It is
                // saved back under the same key on closing.
                SettingsHelper.SettingsFromString(this, AppSettings.SettingsHolder["MainForm"]);
                ColorThemes.AddForm(this);
            };
            FormClosing += (s, e) =>
            {
                AppSettings.SettingsHolder["MainForm"] = SettingsHelper.SettingsToString(this);
                AppSettings.SaveSettings();
            };
        }
        #endregion

        #region 2D view, its tool sets and Edit > Delete
        void AddGraphicView()
        {
            // Buttons follow this order, and the first set is the default.
            graphicView.ToolSets.AddRange(new[] { StdToolSet.Select, StdToolSet.Marquee, StdToolSet.Pan, StdToolSet.Zoom,
                ToolRectangle.Tools, ToolLine.Tools, ToolArc.Tools, ToolCurve.Tools, ToolCircle.Tools });
            AddToolButtons(graphicView, toolStrip2D);
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Delete", null, (s, e) =>
            {
                (graphicView.Folder.Selection as LayerSelection)?.Delete();
                // Cleared so that nothing refers to the deleted units.
                graphicView.Folder.Selection = null;
                graphicView.Invalidate();
            }));
            Controls.Add(toolStrip2D);
            Controls.Add(graphicView);
            toolStrip2D.BringToFront();
            // Docking runs from back to front, so the Fill view must be frontmost to take the
            // space the strips leave.
            graphicView.BringToFront();
        }

        // one button per tool set of a view, checked while the set is active
        void AddToolButtons(ToolHostControl view, ToolStrip strip)
        {
            foreach (var set in view.ToolSets)
            {
                // The button is labelled with the tool the set runs on a plain left drag.
                var tool = set.Find(MouseButtons.Left, Keys.None);
                strip.Items.Add(new ToolStripButton($"{tool.Name(tool.Token)} ({set.Key})", null,
                    (s, e) => view.ToolSet = set) { Tag = set, ToolTipText = set.Label });
            }
            EventHandler check = (s, e) =>
            {
                foreach (ToolStripButton b in strip.Items) b.Checked = b.Tag == view.ToolSet;
            };
            view.ToolSetChanged += check;
            // If no set is active, the first one is used. The check also runs once here, so the
            // buttons start in step with the active set.
            view.ToolSet = view.ToolSet ?? view.ToolSets[0];
            check(view, EventArgs.Empty);
        }
        #endregion

        #region 3D view beside the 2D view, its tool sets and the lift's Z
        public readonly View3DControl view3D = new View3DControl { Dock = DockStyle.Fill };
        public readonly ToolStrip toolStrip3D = new ToolStrip();
        public readonly StatusStrip statusStrip = new StatusStrip();
        readonly ToolStripStatusLabel liftZ = new ToolStripStatusLabel("Z");
        double liftStart = double.NaN, liftLast = double.NaN;

        void AddView3D()
        {
            AddToolButtons(view3D, toolStrip3D);
            // This is two fifths of the starting width, 400 px at 1000.
            var panel = new Panel { Dock = DockStyle.Right, Width = ClientSize.Width * 2 / 5 };
            panel.Controls.Add(view3D);
            panel.Controls.Add(toolStrip3D);
            statusStrip.Items.Add(liftZ);
            var splitter = new Splitter { Name = "split3D", Dock = DockStyle.Right };   // named: its place is kept apart from the grid's own splitter
            Controls.AddRange(new Control[] { panel, splitter, statusStrip });
            statusStrip.SendToBack();
            panel.BringToFront();
            splitter.BringToFront();
            graphicView.BringToFront();

            // a lift writes Style.Top/Bottom; when it ends with a new Z the document changes (an undo step)
            EventHandler lifting = (s, e) =>
            {
                var z = ToolPick.Tool.Z;
                if (!double.IsNaN(z)) liftZ.Text = $"Z {z:0.0}";
                if (double.IsNaN(liftLast)) liftStart = z;
                if (double.IsNaN(z) && liftLast != liftStart && ToolPick.Tool.PickedSurface is PolySurface ps)
                    ps.Poly.Style = ps.Poly.Style;      // raises the change up to the document
                liftLast = z;
            };
            // a double-click on a face selects its poly
            EventHandler doubleClick = (s, e) =>
            {
                var pt = view3D.PointToClient(MousePosition);
                if (ToolPick.Tool.Pick(new Vector2(pt.X, pt.Y)) is PolySurface ps)
                    graphicView.Folder.Selection = new LayerSelection(ps.Poly);
            };
            ToolPick.Tool.Lifting += lifting;
            ToolPick.Tool.DoubleClick += doubleClick;
            // ToolPick.Tool outlives the form, so its handlers must be removed.
            Disposed += (s, e) =>
            {
                ToolPick.Tool.Lifting -= lifting;
                ToolPick.Tool.DoubleClick -= doubleClick;
            };
        }

        /// <summary>The document's polys as solids, seen whole from above; a change rebuilds them (and frames a drawing that had no extent)</summary>
        void Show3D(Folder folder, bool frame = true)
        {
            var v = view3D.View;
            v.VertexList = folder.Extrude();
            var empty = folder.Bounds.IsEmpty;
            folder.PropertyChanged += (s, e) =>
            {
                if (graphicView.Folder != folder) return;
                v.VertexList = folder.Extrude();
                if (empty) Frame3D(folder);
                empty = folder.Bounds.IsEmpty;
            };
            if (frame) Frame3D(folder);
        }

        void Frame3D(Folder folder)
        {
            var v = view3D.View;
            var b = folder.Bounds;
            if (b.IsEmpty) return;
            v.Target = new Vector3(b.Center);
            // For bounds of 100×50 in a 400×300 view, this takes max(50, 100·300/400) = 75 and
            // places the eye 93.75 along −Z. Max(1, …) keeps a zero-width view from dividing by
            // zero.
            v.Eye = v.Target - 1.25 * Math.Max(b.Height, b.Width * v.Dim.y / Math.Max(1, v.Dim.x)) * Vector3.UnitZ;
            v.Up = Vector3.UnitY;
        }
        #endregion

        #region File > Import and Export
        static readonly ILayerImporter[] Importers = { new DXFImporter(), new WMFImporter() };
        static readonly ILayerExporter[] Exporters =
            { new DXFExporter(), new SVGExporter(), new STLExporter(), new OBJExporter(), new ImageExporter() };

        void AddImportExport()
        {
            // Builds a filter such as "Description|*.a;*.b", with the entries joined by "|".
            string Filter(IEnumerable<IFilterProvider> providers) => string.Join("|", providers.SelectMany(p => p.FileTypes)
                .Select(t => t.Description + "|" + string.Join(";", t.Extensions.Select(x => "*." + x))));
            string Ext(string fileName) => Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            // Returns the first provider that lists the lower-case extension, or null if none
            // does.
            T Find<T>(IEnumerable<T> providers, string fileName) where T : IFilterProvider =>
                providers.FirstOrDefault(p => p.FileTypes.Any(t => t.Extensions.Contains(Ext(fileName))));

            fileMenu.DropDownItems.Insert(0, new ToolStripMenuItem("&Import...", null, (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = Filter(Importers) })
                {
                    // The importer is chosen by the file's extension, not by the filter index.
                    if (dlg.ShowDialog(this) != DialogResult.OK || Find(Importers, dlg.FileName) is not ILayerImporter importer) return;
                    Folder folder;
                    try { folder = importer.Import(dlg.FileName); }
                    catch (Exception ex) { MsgBox.MsgError(ex.Message); return; }
                    SetDocument(folder);
                    // At most 30 load errors are shown.
                    if (folder.LoadErrors?.Count > 0) MsgBox.MsgError(string.Join(Environment.NewLine, folder.LoadErrors.Take(30)));
                }
            }));
            fileMenu.DropDownItems.Insert(1, new ToolStripMenuItem("&Export...", null, (s, e) =>
            {
                using (var dlg = new SaveFileDialog { Filter = Filter(Exporters) })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK || Find(Exporters, dlg.FileName) is not ILayerExporter exporter) return;
                    var options = exporter.GetFileTypeOptions(Ext(dlg.FileName));
                    if (options != null)
                        using (var browser = new PropertyBrowser { Text = options.DisplayName })
                        {
                            browser.propertyGrid.SelectedObject = options;
                            // Cancelling the options dialog cancels the export.
                            if (browser.ShowDialog(this) != DialogResult.OK) return;
                        }
                    try { exporter.Export(graphicView.Folder, dlg.FileName); }
                    catch (Exception ex) { MsgBox.MsgError(ex.Message); }
                }
            }));
            fileMenu.DropDownItems.Insert(2, new ToolStripSeparator());
        }

        /// <summary>An imported drawing replaces the document in both views</summary>
        public void SetDocument(Folder folder)
        {
            ShowDocument(folder, true);
            // The 2D view is fitted only when the drawing has an extent.
            if (!folder.Bounds.IsEmpty) graphicView.FitToClient(folder.Bounds);
        }
        #endregion

        #region Layer tree, property grid, undo and the tree's class menu
        public readonly LayerViewTree tree = new LayerViewTree { Name = "layerTree", Dock = DockStyle.Fill, HideSelection = false };
        public readonly PropertyGrid propertyGrid = new PropertyGrid { Name = "propertyGrid", Dock = DockStyle.Fill };
        public readonly SplitContainer splitMain = new SplitContainer { Name = "splitMain", Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        public readonly SplitContainer splitTree = new SplitContainer { Name = "splitTree", Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        ToolStripMenuItem undoItem, redoItem;
        public UndoQueue Undo { get; private set; }
        public Folder Doc => graphicView.Folder;
        readonly Flag SyncingSelection = new Flag();
        LayerSelection watchedSelection;
        bool refreshPending, undoPending, viewMouseDown;

        // the tree over the grid, left of the views
        void AddTreeAndGrid()
        {
            Control views = graphicView;
            while (views.Parent != this) views = views.Parent;
            splitTree.Panel1.Controls.Add(tree);
            splitTree.Panel2.Controls.Add(propertyGrid);
            splitMain.Panel1.Controls.Add(splitTree);
            splitMain.Panel2.Controls.Add(views);
            Controls.Add(splitMain);
            splitMain.BringToFront();
            // Panel1 is fixed, so the tree column keeps its 260 px when the form is resized.
            splitMain.SplitterDistance = 260;
            splitTree.SplitterDistance = 300;
            // an edit inside a unit's Style (Top, FillColor...) is a change of the unit
            propertyGrid.PropertyValueChanged += (s, e) => { foreach (var u in propertyGrid.SelectedObjects.OfType<Unit>()) u.Style = u.Style; };
            tree.SelectedItemsChanged += (s, e) =>
            {
                // SyncingSelection stops the echo from the tree to the document and back to the
                // tree.
                if (!SyncingSelection) using (SyncingSelection.Interlock()) Doc.Selection = new LayerSelection(tree.SelectedItems);
            };
            ContextMenuStrip nodeMenu = null;     // a node's menu, disposed when the next right-click replaces it
            tree.NodeMouseClick += (s, e) =>
            {
                // Only a right-click on a node with a Tag builds a menu, so the placeholder never
                // gets one.
                var menu = e.Button == MouseButtons.Right && e.Node.Tag != null ? ClassMenu(e.Node.Tag) : null;
                if (menu != null) { nodeMenu?.Dispose(); nodeMenu = menu; }
                if (menu?.Items.Count > 0) menu.Show(tree, e.Location);
            };
            var segments = new ToolStripMenuItem("&Segments in Tree") { CheckOnClick = true, Checked = Folder.HitSegments };
            // Segment nodes are added or removed first, and RefreshFolder then puts them in order.
            segments.CheckedChanged += (s, e) => { Folder.HitSegments = segments.Checked; tree.AdjustTreeSegments(); tree.RefreshFolder(); };
            viewMenu.DropDownItems.Add(segments);
            undoItem = new ToolStripMenuItem("&Undo", null, (s, e) => { if (Undo.DoUndoEnable) Undo.DoUndo(); }, Keys.Control | Keys.Z);
            redoItem = new ToolStripMenuItem("&Redo", null, (s, e) => { if (Undo.DoRedoEnable) Undo.DoRedo(); }, Keys.Control | Keys.Y);
            editMenu.DropDownItems.Insert(0, undoItem);
            editMenu.DropDownItems.Insert(1, redoItem);
            // a drag in the 2D view is one undo step, added when the mouse is released
            graphicView.MouseDown += (s, e) => viewMouseDown = true;
            // A change event raised after the drag schedules ApplyDocChange now that the button is
            // up, so the undo step held back during the drag is added.
            graphicView.MouseUp += (s, e) => { viewMouseDown = false; OnDocChanged(s, new PropertyChangedExEventArgs(null, false)); };
            // The class data the context menus are built from. The global instance is created on
            // first use and merged into.
            using (var data = typeof(MainForm).Assembly.GetManifestResourceStream("DrateVik.DynInfo.xml"))
                (DynInfo.GlobalDynInfo ?? (DynInfo.GlobalDynInfo = new DynInfo())).Merge(DynInfo.FromXmlStream(data));
            // Undo must exist before SetDocument, because ShowDocument resets it and reads its
            // state.
            Undo = new UndoQueue(this);
            SetDocument(new Folder());
        }

        /// <summary>Shows a document in the views and the tree; with resetUndo, starts its undo history.</summary>
        void ShowDocument(Folder folder, bool resetUndo)
        {
            // Detaching first means changes to the old document no longer reach this form.
            if (Doc != null)
            {
                Doc.PropertyChanged -= OnDocChanged;
                Doc.SelectionChanged -= OnDocSelectionChanged;
            }
            graphicView.Folder = folder;
            Show3D(folder, resetUndo);     // a state undone or redone keeps the 3D camera
            folder.PropertyChanged += OnDocChanged;
            folder.SelectionChanged += OnDocSelectionChanged;
            tree.SetFolder(folder);
            if (tree.Nodes[0].Nodes.Count > 0) tree.Nodes[0].Expand();   // (Mono keeps an empty node expanded and never fills it)
            // The tree and the grid take the new document's selection.
            OnDocSelectionChanged(folder, EventArgs.Empty);
            // A state reached by undo or redo keeps the existing history.
            if (resetUndo) Undo.ResetUndoState();
            undoItem.Enabled = Undo.DoUndoEnable;
            redoItem.Enabled = Undo.DoRedoEnable;
        }

        // the selection of the 2D view (set anew or changed in place) shows in the tree and the grid
        void OnDocSelectionChanged(object sender, EventArgs e)
        {
            var sel = Doc.Selection as LayerSelection;
            // Only the current selection object is watched, so in-place changes of an old one are
            // ignored.
            if (sel != watchedSelection)
            {
                if (watchedSelection != null) watchedSelection.Changed -= OnDocSelectionChanged;
                watchedSelection = sel;
                if (sel != null) sel.Changed += OnDocSelectionChanged;
            }
            // A null selection gives an empty list, which clears the tree and the grid.
            var items = sel?.Items.ToList() ?? new List<object>();
            if (!SyncingSelection)
                using (SyncingSelection.Interlock())
                {
                    tree.RefreshFolder();       // a unit just added has its node before it is selected
                    tree.SelectedItems = items;
                }
            propertyGrid.SelectedObjects = items.OfType<Unit>().ToArray();
        }

        // document changes are gathered until the message loop is idle
        void OnDocChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change without PropertyChangedExEventArgs counts as persistent. One persistent
            // change in a batch makes the undo step.
            undoPending |= (e as PropertyChangedExEventArgs)?.Persistent ?? true;
            if (refreshPending) return;
            refreshPending = true;
            // BeginInvoke needs a window handle, so before one exists the change is applied at
            // once.
            if (IsHandleCreated) BeginInvoke((Action)ApplyDocChange); else ApplyDocChange();
        }

        /// <summary>After document changes: an undo step for the persistent ones, then the tree and the grid follow.</summary>
        public void ApplyDocChange()
        {
            // Also called directly by AfterCommand, so the queued idle call may find nothing left
            // to do.
            if (!refreshPending) return;
            refreshPending = false;
            // During a drag the undo step stays pending until the mouse is released.
            if (undoPending && !viewMouseDown)
            {
                undoPending = false;
                Undo.AddUndo();
            }
            tree.RefreshFolder();
            propertyGrid.Refresh();
            undoItem.Enabled = Undo.DoUndoEnable;
            redoItem.Enabled = Undo.DoRedoEnable;
        }

        /// <summary>The right-click menu of a tree item: the commands DynInfo's class data lists for its class.</summary>
        public ContextMenuStrip ClassMenu(object item)
        {
            var menu = new ContextMenuStrip();
            DynInfo.GlobalDynInfo.BuildClassMenu(menu, item, AfterCommand);
            return menu;
        }

        // a new unit a command returns goes after its source
        void AfterCommand(object obj, MethodInfo method, object result)
        {
            // A returned unit that is not yet placed goes after its source in the source's layer.
            // The document itself is never placed.
            if (result is Unit unit && unit.Parent == null && unit != Doc && obj is Unit source && source.Layer != null)
                source.Layer.AddAfter(source, unit);
            tree.RefreshFolder();
            // the new unit, else the command's own unit while it is still in the document, is selected
            Doc.Selection = new LayerSelection(new[] { result, obj }.OfType<Unit>().FirstOrDefault(u => u.Folder == Doc));
            // Gathered changes are applied now instead of at idle.
            ApplyDocChange();
            graphicView.Invalidate();
        }

        public bool DocChanged { get; set; }

        public UndoState SaveUndo()
        {
            // A state holds two XML trees: the document and its selection.
            var state = new UndoState { Doc = new XElement("doc"), Selection = new XElement("selection") };
            Doc.SaveXml(state.Doc);
            (Doc.Selection as LayerSelection)?.SaveXml(state.Selection);
            return state;
        }

        public void LoadUndo(UndoState state)
        {
            // Each load builds a new folder, so ShowDocument rewires the handlers. The selection
            // is restored afterwards, against the new folder.
            var folder = (Folder)Unit.LoadXml(state.Doc.Elements().First());
            ShowDocument(folder, false);
            folder.Selection = LayerSelection.LoadXml(state.Selection, folder);
        }
        #endregion
    }
}
