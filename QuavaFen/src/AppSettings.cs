/*
 * Keeps a single settings object in memory and moves it to and from an XML file in the user's
 * local application data. LoadSettings reads the stored "Settings" entry and parses it into the
 * object. SaveSettings turns the object back into XML and writes the file. EditSettings shows a
 * modeless property grid over the same object and saves after each edit. Closing that dialog
 * clears the static reference, so the next EditSettings call builds a new one. None of the lazy
 * getters take a lock.
 */
using System;

namespace QuavaFen
{
	using System;
	using System.IO;
	using System.Windows.Forms;
	using System.Xml.Linq;

	public static class AppSettings
	{
		//-------------------------------------------------------------------------------------------------
		#region Settings
		static Dynamo _Settings;
		public static Dynamo Settings
		{
			get
			{
				// Created on first access, with the qualifier below passed to the Dynamo
				// constructor.
				if (_Settings == null)
					_Settings = new Dynamo(DynInfo.GlobalDynInfo, SettingsQualifier);
				return _Settings;
			}
		}

		static Predicate<string> _SettingsQualifier;
		static Predicate<string> SettingsQualifier
		{
			get
			{
				if (_SettingsQualifier == null)
				{
					// The predicate returns true only for the exact string "Settings"; null, empty
					// and whitespace give false.
					_SettingsQualifier = s =>
					{
						if (string.IsNullOrWhiteSpace(s))
							return false;
						return s == "Settings";
					};
				}
				return _SettingsQualifier;
			}
		}
		#endregion Settings
		//-------------------------------------------------------------------------------------------------
		#region State
		static IStringsHolder _SettingsHolder;
		public static IStringsHolder SettingsHolder
		{
			get
			{
				if (_SettingsHolder == null)
				{
					// GetDirectoryName drops the last folder of LocalUserAppDataPath, so
					// Settings.xml sits one level above that folder.
					_SettingsHolder = new XmlSettings(Path.Combine(Path.GetDirectoryName(Application.LocalUserAppDataPath), "Settings.xml"));
				}
				return _SettingsHolder;
			}
		}
		#endregion State
		//-------------------------------------------------------------------------------------------------
		#region Settings
		public static void LoadSettings()
		{
			string s = SettingsHolder["Settings"];
			// XmlSettings returns "" for a missing entry, so on a first run nothing is loaded and
			// the object keeps its defaults.
			if (!string.IsNullOrWhiteSpace(s))
				Settings.LoadXml(XElement.Parse(s));
		}

		public static void SaveSettings()
		{
			var x = new XElement("Settings");
			Settings.SaveXml(x);
			// The whole tree is stored unformatted, as the text of the single "Settings" entry.
			SettingsHolder["Settings"] = x.ToString(SaveOptions.DisableFormatting);
			SettingsHolder.Save();
		}

		public static PropertyBrowser DlgSettings;

		public static void EditSettings(Form owner)
		{
			if (DlgSettings == null)
			{
				// The dialog's own state goes in the same store under "SettingsForm".
				DlgSettings = new PropertyBrowser(new SettingsStringHolder(AppSettings.SettingsHolder, "SettingsForm")) { Text = "Settings" };
				DlgSettings.propertyGrid.SelectedObject = Settings;
				DlgSettings.propertyGrid.PropertySort = PropertySort.Alphabetical;
				DlgSettings.propertyGrid.PropertyValueChanged += SettingsValueChanged;
				DlgSettings.propertyGrid.ToolbarVisible = false;
				DlgSettings.MinimizeBox = false;
				DlgSettings.MaximizeBox = false;
				DlgSettings.FormClosed += dlgSettings_FormClosed;

				// Walks up to the root grid item and expands each top-level item. With no
				// selection, g stays null and nothing is expanded.
				GridItem g = DlgSettings.propertyGrid.SelectedGridItem;
				while (g?.Parent != null) g = g.Parent;
				if (g != null)
				{
					foreach (GridItem x in g.GridItems) { x.Expanded = true; }
				}

				DlgSettings.Show(owner);
			}
			else
				DlgSettings.Activate();
		}

		/// <summary>
		/// Every property change rewrites the whole file.
		/// </summary>
		public static void SettingsValueChanged(Object sender, PropertyValueChangedEventArgs e)
		{
			AppSettings.SaveSettings();
		}

		static void dlgSettings_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Clearing the field makes the next EditSettings call build a new dialog instead of
			// activating a closed one.
			DlgSettings = null;
		}
		#endregion Settings
	}
}
