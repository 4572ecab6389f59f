using System.ComponentModel;
using System.Drawing.Design;

namespace QuavaFen
{
	/// <summary> Class to hold options related to the color themes </summary>
	public class ColorThemeOptions
	{
		/// <summary>
		/// Both properties forward to static ColorThemes, so every instance shares one setting.
		/// </summary>
		[DefaultValue(typeof(System.Drawing.Color), nameof(System.Drawing.Color.Black))]
		public System.Drawing.Color CustomTheme { get => ColorThemes.CustomTheme; set => ColorThemes.CustomTheme = value; }

		[DefaultValue(ColorThemes.Themes.Light)]
		public ColorThemes.Themes Theme { get => ColorThemes.Theme; set => ColorThemes.Theme = value; }

		/// <summary>
		/// Empty text stops displays of this object from showing its type name.
		/// </summary>
		public override string ToString() => "";
	}
}
