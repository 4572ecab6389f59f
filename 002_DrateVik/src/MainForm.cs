using System;
using System.Drawing;
using System.Windows.Forms;
using QuavaFen;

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
            InitSettingsMenu();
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
    }
}
