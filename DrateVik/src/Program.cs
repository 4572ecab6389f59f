using System;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for dialogs, clipboard and drag-and-drop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Settings are loaded before MainForm is created so the form starts with them.
            InitSettings();
            Application.ThreadException += (s, e) => MsgBox.MsgError(e.Exception.Message);   // (Mono ends the program without a handler)
            Application.Run(new MainForm());
        }

        /// <summary>The shared DynInfo, the settings (with the colour theme) and the wheel filter.</summary>
        static void InitSettings()
        {
            DynInfo.GlobalDynInfo = new DynInfo();
            // The theme property must be registered before LoadSettings, or its saved value is not
            // read.
            AppSettings.Settings.Add(ColorThemes.GetSettingsProperty(AppSettings.Settings));
            AppSettings.LoadSettings();
            Application.AddMessageFilter(new WheelFilter());
        }
    }
}
