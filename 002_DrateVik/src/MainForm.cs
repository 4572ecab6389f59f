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

        public MainForm()
        {
            Text = "DrateVik";
            ClientSize = new Size(1000, 700);
            fileMenu.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, editMenu, viewMenu, toolsMenu });
            MainMenuStrip = menu;
            Controls.Add(menu);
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
    }
}
