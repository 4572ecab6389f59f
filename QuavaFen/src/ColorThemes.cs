using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel;
using System.Drawing;

namespace QuavaFen
{
	/// <summary> Allows for easy changing of the UI theme of forms and settings </summary>
	public static class ColorThemes
	{
		public enum Themes
		{
			/// <summary> A general light theme that lightens all the UI controls </summary>
			Light,
			/// <summary> A general dark theme that darkens all the UI controls </summary>
			Dark,
			/// <summary> A theme designed to mimic the drawing including light but blue colors </summary>
			Blueprint,
			/// <summary> A dark brown theme </summary>
			Chocolate,
			/// <summary> allows a user to input a custom background color. The text will be determined automatically. </summary>
			Custom
		}

		private static Themes _Theme = Themes.Light;
		/// <summary> The color theme of the UI, can be a theme preset or a custom theme </summary>
		[DefaultValue(Themes.Light)]
		public static Themes Theme
		{
			get { return _Theme; }
			set
			{
				// The forms are repainted only when the theme actually changes, so setting the
				// same theme again costs nothing.
				if (Theme != value)
				{
					_Theme = value;
					// Reads Theme after the assignment, so the new theme's color is the one
					// applied.
					ChangeTheme(ThemeToColor(Theme));
				}
			}
		}

		//The forms the color theme is linked to
		private static List<Form> Forms;
		/// <summary> Adds a form to a list which allows the form to change theme </summary>
		public static void AddForm(Form form)
		{
			if (Forms == null)
				Forms = new List<Form>();

			// The Contains check keeps FormClosed from being subscribed twice. A form added again
			// is still repainted below.
			if(!Forms.Contains(form))
			{
				Forms.Add(form);
				form.FormClosed += Form_FormClosed;
			}

			// Every call repaints the form, including one that was already registered.
			ChangeTheme(form, ThemeToColor(Theme));
		}

		/// <summary> Removes the form from the theme selector which prevents the theme from changing the form </summary>
		public static void RemoveForm(Form form)
		{
			if (Forms != null)
			{
				Forms.Remove(form);
				// Unsubscribing here means a removed form no longer reaches Form_FormClosed.
				form.FormClosed -= Form_FormClosed;
			}
		}

		//Just calls the RemoveForm method to delete the form when the form is closed
		private static void Form_FormClosed(object sender, FormClosedEventArgs e)
		{
			RemoveForm(sender as Form);
		}

		//Theme background colors
		private static readonly Color DarkTheme = Color.FromArgb(64, 64, 64);
		private static readonly Color LightTheme = Color.FromArgb(230, 230, 230);
		private static readonly Color BlueprintTheme = Color.FromArgb(0, 16, 100);
		private static readonly Color ChocolateTheme = Color.FromArgb(55, 50, 41);

		private static Color _CustomTheme = Color.Black;
		/// <summary> The background color for a custom theme </summary>
		[DefaultValue(typeof(Color), nameof(Color.Black))]
		[Editor(typeof(AlphaColorEditor), typeof(UITypeEditor))]
		public static Color CustomTheme
		{
			get { return _CustomTheme; }
			set
			{
				// Compares ARGB values rather than Color equality, so Color.Black and FromArgb(0,
				// 0, 0) count as the same color and cause no repaint.
				if (value.ToArgb() != _CustomTheme.ToArgb())
				{
					_CustomTheme = value;
					// A new custom color is stored in every theme, but the forms are repainted
					// only while the Custom theme is active.
					if (Theme == Themes.Custom)
						ChangeTheme(CustomTheme);
				}
			}
		}

		/// <summary> Gets the color for the given theme </summary>
		public static Color ThemeToColor(Themes theme)
		{
			switch(theme)
			{
				case Themes.Light: return LightTheme;
				case Themes.Dark: return DarkTheme;
				case Themes.Blueprint: return BlueprintTheme;
				case Themes.Chocolate: return ChocolateTheme;
				// Custom, and any value outside the named themes, falls back to the custom color.
				default: return CustomTheme;
			}
		}

		/// <summary> Change the theme to the given color for all forms </summary>
		public static void ChangeTheme(Color backColor)
		{
			if (Forms == null)
				return;

			foreach (var form in Forms)
				ChangeTheme(form, backColor);
		}

		/// <summary> The theme renderer used to give to forms </summary>
		private class ThemeRenderer : ToolStripProfessionalRenderer
		{
			public Pen ForePen;
			public Brush BackBrush;
			public Brush LightBrush;

			//For some reason status strip items didnt render themes the same as other controls. The status bar also renders its border irregardless of the Border3DStyle
			protected override void OnRenderToolStripStatusLabelBackground(ToolStripItemRenderEventArgs e)
			{
				// Status labels with a raised or sunken border are filled with the lighter brush,
				// so the border style stays visible.
				if(e.Item is ToolStripStatusLabel label)
					e.Graphics.FillRectangle(label.BorderStyle != Border3DStyle.Flat ? LightBrush : BackBrush, new Rectangle(Point.Empty, e.Item.Size));
				else
					RenderBackground(e);
			}

			//Ensure the correct border & active color on buttons
			protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
			{
				RenderBackground(e);
				if (e.Item is ToolStripButton button && button.Checked)
					e.Graphics.DrawRectangle(ForePen, new Rectangle(Point.Empty, e.Item.Size));
			}

			//Ensure the correct colors on menu blocks
			protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
			{
				RenderBackground(e);
			}

			//Ensure the correct active color on drop down buttons
			protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
			{
				RenderBackground(e);
			}

			protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
			{
				// Only menu item text is recolored. Other items keep the color the base renderer
				// picks.
				if (e.Item is ToolStripMenuItem)
					e.TextColor = ForePen.Color;
				base.OnRenderItemText(e);
			}

			//Allows me to use the same way to render the background multiple times
			protected void RenderBackground(ToolStripItemRenderEventArgs e)
			{
				// The hover highlight appears only on enabled items.
				e.Graphics.FillRectangle(e.Item.Selected && e.Item.Enabled ? LightBrush : BackBrush, new Rectangle(Point.Empty, e.Item.Size));
			}
		}

		/// <summary> Change the theme to the given color for the given form </summary>
		public static void ChangeTheme(Form form, Color backColor)
		{
			// z is the lightness. Backgrounds darker than 0.5 get light grey text, and lighter
			// ones get black.
			var HSL = ((Vector3)backColor).RGBtoHSL;
			var foreColor = HSL.z < 0.5 ? Color.FromArgb(180, 180, 180) : Color.Black;
			// Lightness is raised by 0.08 for controls and by 0.04 for property grid lines. For
			// example, 0.25 becomes 0.33 and 0.29.
			var lightBackColor = (Color)(HSL + (Vector3)(0d, 0d, 0.08)).HSLtoRGB;
			var medBackColor = (Color)(HSL + (Vector3)(0d, 0d, 0.04)).HSLtoRGB;

			// One renderer is built per call and shared by every tool strip of this form.
			var Renderer = new ThemeRenderer
			{
				ForePen = new Pen(foreColor, 2f),
				LightBrush = new SolidBrush(lightBackColor),
				BackBrush = new SolidBrush(backColor)
			};

			void ChangeTheme(Control control)
			{
				// Tool strips keep the base color so the renderer's BackBrush matches them. All
				// other controls get the lighter shade.
				control.BackColor = control is ToolStrip ? backColor : lightBackColor;
				control.ForeColor = foreColor;
				if (control is PropertyGrid PG)
					PG.LineColor = medBackColor;
				if(control.HasChildren)
					foreach (var childControl in control.Controls)
						ChangeTheme((Control)childControl);

				// A replaced ThemeRenderer has its pen and brushes disposed. The check against
				// Renderer keeps the renderer just assigned to an earlier strip from being
				// disposed.
				if (control is ToolStrip ToolStrip)
				{
					//The renderer replaced gives back its pen and brushes
					if (ToolStrip.Renderer is ThemeRenderer Old && Old != Renderer)
					{
						Old.ForePen.Dispose();
						Old.BackBrush.Dispose();
						Old.LightBrush.Dispose();
					}
					ToolStrip.Renderer = Renderer;
				}
			}

			ChangeTheme(form);
		}


		private static Dynamo _ThemeOptions;
		/// <summary> Gets  a Dynamic settings class that contains options users can set relating to this class </summary>
		public static Dynamo ThemeOptions
		{
			get
			{
				// Built on first access only. That is also the only time the theme's UI info is
				// merged into the global DynInfo.
				if (_ThemeOptions == null)
				{
					//Loads the DynInfo class with the UI information for the color theme options
					DynInfo.GlobalDynInfo.MergeFromXmlString(UIDynInfoXml);

					//Creates the Dynamo storage class for a new ColorThemeOptions instance
					_ThemeOptions = Dynamo.FromDynInfo(new ColorThemeOptions(), DynInfo.GlobalDynInfo, null);
					_ThemeOptions.DisplayName = "Color Theme Options";
					_ThemeOptions.Description = "Options for the UI Color Theme";
				}
				return _ThemeOptions;
			}
		}

		//Gets the theme options property of this static class for use in Dynamo settings
		public static IDynamoProperty GetSettingsProperty(Dynamo settings)
		{
			// Exposes the static ThemeOptions property inside a settings Dynamo, under the name
			// "ColorThemeOptions".
			var dynProp = DynProperty.Create(settings, typeof(ColorThemes), null, nameof(ThemeOptions), null);
			dynProp.Name = "ColorThemeOptions";
			return dynProp;
		}

		//This is a string of Dynamo "DynInfo" Xml which is used to add proper UI information to diffferent fields
		private static readonly string UIDynInfoXml =
"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
"<Classes>\r\n" +
"\t<Class Type=\"QuavaFen.ColorThemeOptions\">\r\n" +
"\t\t<Property Name=\"Theme\" Type=\"QuavaFen.ColorThemes+Themes\">\r\n" +
"\t\t\t<Order>0</Order>\r\n" +
"\t\t\t<Qualifier>User</Qualifier>\r\n" +
"\t\t\t<Qualifier>Settings</Qualifier>\r\n" +
"\t\t\t<Description>Standard color themes</Description>\r\n" +
"\t\t</Property>\r\n" +
"\t\t<Property Name=\"CustomTheme\" Type=\"System.Drawing.Color\">\r\n" +
"\t\t\t<Order>1</Order>\r\n" +
"\t\t\t<TypeConverter>QuavaFen.AlphaColorConverter</TypeConverter>\r\n" +
"\t\t\t<Editor>QuavaFen.AlphaColorEditor</Editor>\r\n" +
"\t\t\t<DisplayName>Custom Theme Color</DisplayName>\r\n" +
"\t\t\t<Description>The background color defining the custom color theme</Description>\r\n" +
"\t\t\t<Qualifier>User</Qualifier>\r\n" +
"\t\t\t<Qualifier>Settings</Qualifier>\r\n" +
"\t\t</Property>\r\n" +
"\t</Class>\r\n" +
"</Classes>\r\n";
	}
}
