/*
 * Adapters that expose named string stores and single string values through IStringsHolder and
 * IStringHolder. SettingsStringsHolder wraps ApplicationSettingsBase. XmlSettings keeps each entry
 * as a child element of a root element in a file. SettingsStringHolder fixes one name in any
 * store, and PropStringHolder reads and writes a string property by reflection. Save passes
 * through to the backing store, except in PropStringHolder, whose Save writes nothing.
 */
using System;

namespace QuavaFen
{
	using System.IO;
	using System.Windows.Forms;
	using System.Xml.Linq;

	public class SettingsStringsHolder : IStringsHolder
	{
		readonly System.Configuration.ApplicationSettingsBase Settings;

		public SettingsStringsHolder(System.Configuration.ApplicationSettingsBase settings)
		{
			Settings = settings;
		}

		public string this[string name]
		{
			// The cast throws if the stored value is not a string.
			get { return (string)Settings[name]; }
			set { Settings[name] = value; }
		}

		public void Save()
		{
			Settings.Save();
		}
	}

	public class SettingsStringHolder : IStringHolder
	{
		readonly IStringsHolder Settings;
		readonly string Prop;

		public SettingsStringHolder(IStringsHolder settings, string prop)
		{
			Settings = settings;
			Prop = prop;
		}

		public string Value
		{
			get { return Settings[Prop]; }
			set { Settings[Prop] = value; }
		}

		public void Save()
		{
			Settings.Save();
		}
	}

	public class XmlSettings : IStringsHolder
	{
		readonly XElement Doc;
		readonly string FileName;

		public XmlSettings(string fileName)
		{
			FileName = fileName;
			// A missing file starts as an empty "Settings" root; nothing is written to disk until
			// Save.
			if (File.Exists(FileName))
				Doc = XElement.Load(FileName);
			else
				Doc = new XElement("Settings");
		}

		public string this[string name]
		{
			get
			{
				var x = Doc.Element(name);
				// A missing entry reads as "", never null.
				return (x == null) ? "" : x.Value;
			}
			set
			{
				var x = Doc.Element(name);
				// The first write to a name adds its element.
				if (x == null)
					x = Doc.AddElement(name);
				x.Value = value;
			}
		}

		public void Save()
		{
			Doc.Save(FileName);
		}
	}

	public class PropStringHolder : IStringHolder
	{
		readonly Object Target;
		readonly string PropName;
		public PropStringHolder(Object target, string propName)
		{
			Target = target;
			PropName = propName;
		}

		public string Value
		{
			// The property is looked up on each access; it must exist and hold a string.
			get { return (string)Target.GetType().GetProperty(PropName).GetValue(Target); }
			set { Target.GetType().GetProperty(PropName).SetValue(Target, value); }
		}

		public void Save()
		{
		}
	}
}
