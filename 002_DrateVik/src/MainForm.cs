using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuavaFen;
using DrateVik3D;

namespace DrateVik
{
    /// <summary>The program's one main window.</summary>
    public class MainForm : Form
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
            graphicView.Folder = new Folder();
            graphicView.ToolSets.AddRange(new[] { StdToolSet.Select, StdToolSet.Marquee, StdToolSet.Pan, StdToolSet.Zoom,
                ToolRectangle.Tools, ToolLine.Tools, ToolArc.Tools, ToolCurve.Tools, ToolCircle.Tools });
            foreach (var set in graphicView.ToolSets)
            {
                var tool = set.Find(MouseButtons.Left, Keys.None);
                toolStrip2D.Items.Add(new ToolStripButton($"{tool.Name(tool.Token)} ({set.Key})", null,
                    (s, e) => graphicView.ToolSet = set) { Tag = set, ToolTipText = set.Label });
            }
            graphicView.ToolSetChanged += (s, e) =>
            {
                foreach (ToolStripButton b in toolStrip2D.Items) b.Checked = b.Tag == graphicView.ToolSet;
            };
            graphicView.ToolSet = StdToolSet.Select;
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Delete", null, (s, e) =>
            {
                (graphicView.Folder.Selection as LayerSelection)?.Delete();
                graphicView.Folder.Selection = null;
                graphicView.Invalidate();
            }, Keys.Delete));
            Controls.Add(toolStrip2D);
            Controls.Add(graphicView);
            toolStrip2D.BringToFront();
            graphicView.BringToFront();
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
            foreach (var set in view3D.ToolSets)
            {
                var tool = set.Find(MouseButtons.Left, Keys.None);
                toolStrip3D.Items.Add(new ToolStripButton($"{tool.Name(tool.Token)} ({set.Key})", null,
                    (s, e) => view3D.ToolSet = set) { Tag = set, ToolTipText = set.Label });
            }
            view3D.ToolSetChanged += (s, e) =>
            {
                foreach (ToolStripButton b in toolStrip3D.Items) b.Checked = b.Tag == view3D.ToolSet;
            };
            view3D.ToolSet = Std3dToolSet.Orbit;
            var panel = new Panel { Dock = DockStyle.Right, Width = ClientSize.Width * 2 / 5 };
            panel.Controls.Add(view3D);
            panel.Controls.Add(toolStrip3D);
            statusStrip.Items.Add(liftZ);
            var splitter = new Splitter { Dock = DockStyle.Right };
            Controls.AddRange(new Control[] { panel, splitter, statusStrip });
            statusStrip.SendToBack();
            panel.BringToFront();
            splitter.BringToFront();
            graphicView.BringToFront();

            Show3D(graphicView.Folder);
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
            Disposed += (s, e) =>
            {
                ToolPick.Tool.Lifting -= lifting;
                ToolPick.Tool.DoubleClick -= doubleClick;
            };
        }

        /// <summary>The document's polys as solids, seen whole from above; a change rebuilds them</summary>
        void Show3D(Folder folder)
        {
            var v = view3D.View;
            v.VertexList = folder.Extrude();
            folder.PropertyChanged += (s, e) => { if (graphicView.Folder == folder) v.VertexList = folder.Extrude(); };
            var b = folder.Bounds;
            if (b.IsEmpty) return;
            v.Target = new Vector3(b.Center);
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
            string Filter(IEnumerable<IFilterProvider> providers) => string.Join("|", providers.SelectMany(p => p.FileTypes)
                .Select(t => t.Description + "|" + string.Join(";", t.Extensions.Select(x => "*." + x))));
            string Ext(string fileName) => Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            T Find<T>(IEnumerable<T> providers, string fileName) where T : IFilterProvider =>
                providers.FirstOrDefault(p => p.FileTypes.Any(t => t.Extensions.Contains(Ext(fileName))));

            fileMenu.DropDownItems.Insert(0, new ToolStripMenuItem("&Import...", null, (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = Filter(Importers) })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK || Find(Importers, dlg.FileName) is not ILayerImporter importer) return;
                    Folder folder;
                    try { folder = importer.Import(dlg.FileName); }
                    catch (Exception ex) { MsgBox.MsgError(ex.Message); return; }
                    SetDocument(folder);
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
            graphicView.Folder = folder;
            if (!folder.Bounds.IsEmpty) graphicView.FitToClient(folder.Bounds);
            Show3D(folder);
        }
        #endregion
    }
}
