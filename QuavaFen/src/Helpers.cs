/*
 * Extension helpers for WinForms code. They convert between Vector2, Rect2, Matrix2 and the
 * matching System.Drawing types, format byte counts, turn off window redraw, build relative paths,
 * raise events across UI threads, find the focused control, and collect fields through the
 * inheritance chain. The methods are independent of each other. The only ones that must be used
 * together are SuspendDrawing and ResumeDrawing, which should be called as a pair.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace QuavaFen
{
    public static class Helpers
    {
        public delegate bool ShowProgressDelegate(float progress);

        public static PointF PointF(this Vector2 v)
        {
            return new PointF((float)v.x, (float)v.y);
        }

        public static SizeF SizeF(this Vector2 v)
        {
            return new SizeF((float)v.x, (float)v.y);
        }

        /// <summary>
        /// The integer conversions use Math.Round, whose default rounds halves to even, so 2.5
        /// becomes 2 and 3.5 becomes 4. The float conversions keep fractions.
        /// </summary>
        public static Point Point(this Vector2 v)
        {
            return new Point((int)Math.Round(v.x), (int)Math.Round(v.y));
        }

        public static Size Size(this Vector2 v)
        {
            return new Size((int)Math.Round(v.x), (int)Math.Round(v.y));
        }

        public static Vector2 Vector2(this PointF v)
        {
            return new Vector2(v.X, v.Y);
        }

        public static Vector2 Vector2(this Point v)
        {
            return new Vector2(v.X, v.Y);
        }

        public static Vector2 Vector2(this SizeF v)
        {
            return new Vector2(v.Width, v.Height);
        }

        public static Vector2 Vector2(this Size v)
        {
            return new Vector2(v.Width, v.Height);
        }

        public static RectangleF RectangleF(this Rect2 v)
        {
            return new RectangleF(PointF(v.Location), SizeF(v.Size));
        }

        public static Rectangle Rectangle(this Rect2 v)
        {
            return new Rectangle(Point(v.Location), Size(v.Size));
        }

        public static Rect2 Rect2(this RectangleF rc)
        {
            // Rect2 is built from the top-left and bottom-right corners, not from a location and a
            // size.
            return new Rect2(new Vector2(rc.Left, rc.Top), new Vector2(rc.Right, rc.Bottom));
        }

        public static Rect2 Rect2(this Rectangle rc)
        {
            return new Rect2(new Vector2(rc.Left, rc.Top), new Vector2(rc.Right, rc.Bottom));
        }

        public static Matrix Matrix(this Matrix2 m)
        {
            double[] e = m.Elements;
            // The six elements follow the GDI+ Matrix order: m11, m12, m21, m22, dx, dy.
            return new Matrix((float)e[0], (float)e[1], (float)e[2], (float)e[3], (float)e[4], (float)e[5]);
        }

        public static Matrix2 Matrix2(this Matrix m)
        {
            return new Matrix2(m.Elements);
        }

        /// <summary>
        /// Values of 1024 and above are divided by 1024, and values of 1024 × 1024 and above by
        /// 1024². For example, 1572864 formats as a value near 1.5 with " MB". Values below 1024
        /// come back as the bare number with no unit.
        /// </summary>
        public static string FileSize(long len)
        {
            if (len >= 1024 * 1024)
                return String.Format("{0} MB", Math2.Str(len / (1024.0 * 1024.0), 3));
            if (len >= 1024)
                return String.Format("{0} KB", Math2.Str(len / 1024.0, 3));
            return len.ToString();
        }

        private const int WM_SETREDRAW = 0x000B;

        public static void SuspendDrawing(this Control parent)
        {
            // Turning off WM_SETREDRAW stops the window from repainting until ResumeDrawing turns
            // it back on. Reading Handle creates the window handle if it does not exist yet.
            User32.SendMessage(parent.Handle, WM_SETREDRAW, false, 0);
        }

        public static void ResumeDrawing(this Control parent)
        {
            User32.SendMessage(parent.Handle, WM_SETREDRAW, true, 0);
            // Re-enabling redraw does not repaint by itself, so Refresh forces the accumulated
            // changes onto the screen.
            parent.Refresh();
        }

        /// <summary>
        /// Tries each ancestor of FileName's folder from the nearest outward, and for each one
        /// climbs BasePath one level at a time, adding "..\" per level. Example: base C:\a\b and
        /// file C:\a\c\f.txt match at C:\a, giving ..\c\f.txt. Comparisons ignore case. Paths with
        /// different roots, or with no common folder, return FileName unchanged.
        /// </summary>
        public static string MakeRelativePath(string BasePath, string FileName)
        {
            if (String.IsNullOrEmpty(FileName) || String.IsNullOrEmpty(BasePath))
                return FileName;
            if (String.Compare(Path.GetPathRoot(FileName), Path.GetPathRoot(BasePath), true) != 0)
                return FileName;
            string separate = Path.DirectorySeparatorChar.ToString();
            string dir = Path.GetDirectoryName(FileName);
            string path = Path.GetFileName(FileName);
            while (!String.IsNullOrEmpty(dir))
            {
                string dir2 = BasePath;
                string rpath = "";
                while (dir2 != null)
                {
                    if (String.Compare(dir, dir2, true) == 0)
                        return rpath + path;
                    dir2 = Path.GetDirectoryName(dir2);
                    rpath += ".." + separate;
                }
                path = Path.Combine(Path.GetFileName(dir), path);
                dir = Path.GetDirectoryName(dir);
            }
            return FileName;
        }

        public static string MakeRelativePathFile(string BaseFile, string FileName)
        {
            // An empty base path passes through, and MakeRelativePath then returns FileName as it
            // is.
            if (String.IsNullOrEmpty(BaseFile))
                return MakeRelativePath(BaseFile, FileName);
            return MakeRelativePath(Path.GetDirectoryName(BaseFile), FileName);
        }

        /// <summary>
        /// Calls each subscriber on its own. Handlers on disposed controls are skipped, handlers on
        /// controls owned by another thread are marshalled with a blocking Invoke, and an
        /// ObjectDisposedException in one handler does not stop the rest. Other exceptions still
        /// propagate.
        /// </summary>
        public static void SafeInvokeEvent(MulticastDelegate evt, params object[] args)
        {
            if (evt == null)
                return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try
                {
                    var c = d.Target as Control;
                    if (c != null && c.IsDisposed)
                        continue;
                    if (c != null && c.InvokeRequired)
                        c.Invoke(d, args);
                    else
                        d.DynamicInvoke(args);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Follows ActiveControl down through nested containers to the innermost control. If
        /// nothing deeper is active, the control passed in is returned.
        /// </summary>
        public static Control FindFocusedControl(Control control)
        {
            var container = control as IContainerControl;
            while (container != null)
            {
                Control c = container.ActiveControl;
                if (c == null)
                    break;
                control = c;
                container = control as IContainerControl;
            }
            return control;
        }

        /// <summary>
        /// Recursion reaches object first and adds fields on the way back, so base-class fields
        /// come before derived ones. DeclaredOnly stops a field from being listed once per
        /// subclass.
        /// </summary>
        public static List<FieldInfo> GetAllFields(this Type type, BindingFlags flags)
        {
            if (type == typeof(object))
                return new List<FieldInfo>();
            var plist = GetAllFields(type.BaseType, flags);
            plist.AddRange(type.GetFields(flags | BindingFlags.DeclaredOnly));
            return plist;
        }

        /// <summary>
        /// GetField does not return private fields declared on base types, so the search climbs
        /// BaseType until it finds one. A field on the most-derived type wins, and the result is
        /// null after object.
        /// </summary>
        public static FieldInfo GetAllField(this Type type, string name, BindingFlags flags)
        {
            FieldInfo r = type.GetField(name, flags);
            if (r != null)
                return r;
            type = type.BaseType;
            if (type == null)
                return null;
            return GetAllField(type, name, flags);
        }
    }
}
