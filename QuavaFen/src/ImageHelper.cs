using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen
{
	public static class ImageHelper
	{
		/// <summary>An embedded image of QuavaFen, e.g. "ArrowLeft.png" (QuavaFen.Images.ArrowLeft.png).</summary>
		public static Image LoadImageResource(string name)
		{
			return LoadImageResource(typeof(ImageHelper), name);
		}

		/// <summary>
		/// An embedded image of <paramref name="type"/>'s assembly: a name starting with '.' is relative to the type's
		/// namespace, otherwise the resource whose name is or ends with it. Null when there is none.
		/// </summary>
		public static Image LoadImageResource(Type type, string name)
		{
			var asm = type.Assembly;
			// A leading '.' is prefixed with the namespace, e.g. QuavaFen + ".Images.A.png".
			// Otherwise the first resource in manifest order that equals the name or ends with "."
			// + name is used.
			var full = name.StartsWith(".") ? type.Namespace + name
				: asm.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name));
			using (Stream stream = full == null ? null : asm.GetManifestResourceStream(full))
			{
				if (stream == null)
					return null;
				// The bitmap is copied because an Image read from a stream needs that stream kept
				// open. The copy lets the stream be disposed.
				using (var image = Image.FromStream(stream))
					return new Bitmap(image);
			}
		}
	}

	public static class MsgBox
	{
		public static void MsgError(string message)
		{
			// The caption is the application's product name.
			MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
