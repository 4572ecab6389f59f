/*
 * Message filter that reroutes mouse-wheel messages to the window under the cursor rather than the
 * one that received them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuavaFen
{
    public class WheelFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 522 /*WM_MOUSEWHEEL*/)
            {
                // LParam holds signed screen coordinates, x in the low 16 bits and y in the high
                // 16; rerouted messages are consumed by returning true.
                var h = User32.WindowFromPoint(new Point((short)(m.LParam.ToInt32() & 65535), m.LParam.ToInt32() >> 16));
                if (h != System.IntPtr.Zero && h != m.HWnd && Control.FromHandle(h) != null)
                {
                    User32.SendMessage(h, m.Msg, m.WParam, m.LParam);
                    return true;
                }
            }
            return false;
        }
    }
}
