using System;
using System.Windows.Forms;

namespace QuavaFen {
	//When you need to signal that there's an important background operation going on
	public class HourGlass : IDisposable {
		public HourGlass() {
			Enabled = true;
		}

		public void Dispose() {
			Enabled = false;
		}

		public static bool Enabled {
			get { return Application.UseWaitCursor; }
			set {
				// No count is kept, so disposing any HourGlass clears the wait cursor.
				if (value == Application.UseWaitCursor)
					return;
				Application.UseWaitCursor = value;
				// The cursor is refreshed at once, only from the form's own thread and only once
				// its handle exists.
				Form f = Form.ActiveForm;
				// Send the WM_SETCURSOR message
				if ((f != null) && !f.InvokeRequired && (f.Handle != IntPtr.Zero))
					User32.SendMessage(f.Handle, 0x0020, f.Handle, (IntPtr)HitTest.HTCLIENT);
			}
		}
	}
}
