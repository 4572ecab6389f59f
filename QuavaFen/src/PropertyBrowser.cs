/*
 * Shows a PropertyGrid above a right-to-left row of Cancel and OK buttons; when an IStringHolder
 * is given, the window's layout is read from it on load and written and saved to it on closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavaFen
{
	/// <summary>
	/// A window holding a PropertyGrid with OK and Cancel; its layout is kept in an optional <see cref="IStringHolder"/>.
	/// </summary>
	public class PropertyBrowser : Form
	{
		public PropertyGrid propertyGrid;
		readonly IStringHolder FormSettings;

		public PropertyBrowser(IStringHolder formSettings = null)
		{
			FormSettings = formSettings;
			propertyGrid = new PropertyGrid { Name = "propertyGrid", Dock = DockStyle.Fill };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			// Cancel is added first, so in the right-to-left flow it sits rightmost, with OK to
			// its left.
			foreach (var result in new[] { DialogResult.Cancel, DialogResult.OK })
			{
				var button = new Button { Text = result.ToString(), DialogResult = result };
				// A modeless form does not close through a button's DialogResult, so the click
				// closes it directly.
				button.Click += (s, e) => { if (!Modal) Close(); };
				buttons.Controls.Add(button);
			}
			// The Fill grid is added before the Bottom panel, so docking places the panel first
			// and the grid takes the rest.
			Controls.Add(propertyGrid);
			Controls.Add(buttons);
			ClientSize = new Size(380, 480);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (FormSettings != null)
				SettingsHelper.SettingsFromString(this, FormSettings.Value);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (FormSettings != null)
			{
				FormSettings.Value = SettingsHelper.SettingsToString(this);
				FormSettings.Save();
			}
			base.OnFormClosing(e);
		}
	}
}
