/*
 * Builds an SVG document sized to the given bounds and fills it with path data. Callers bracket
 * each shape with BeginPath and EndPath; Line, Arc and Curve map model points through xform and
 * emit commands via MoveTo, LineTo, ArcTo or CurveTo, all of which funnel into Command. Text
 * collects in Data and becomes the d attribute when the outermost path ends, and WriteFile turns
 * the "$" breaks that Command inserts into line ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using QuavaFen;

using System.Xml.Linq;

namespace DrateVik
{
    public class SVGExport
    {
        private readonly StringBuilder Data = new StringBuilder();
        private readonly XElement Doc;
        private XElement elPath = null;
        private int PathNesting = 0;
        private Vector2 CurrentPosition = Vector2.NaN;
        /// <summary>
        /// Position in Data just after the last "$" break.
        /// </summary>
        private int LastCut = 0;
        /// <summary>
        /// Last command letter written; a repeated command omits its letter, as SVG allows.
        /// </summary>
        private char LastCmd;

        private readonly XNamespace ns = "http://www.w3.org/2000/svg";
        private readonly Matrix2 xform = new Matrix2();

        public SVGExport(Rect2 bounds, DistanceUnits units)
        {
            string unitName = "";

            Doc = new XElement(ns + "svg");
            Doc.AddAttribute("width", string.Format(Conversion.InvariantCulture, "{0:0.###}{1}", bounds.Width, unitName));
            Doc.AddAttribute("height", string.Format(Conversion.InvariantCulture, "{0:0.###}{1}", bounds.Height, unitName));
            Doc.AddAttribute("fill", "none");
            Doc.AddAttribute("stroke", "#000");
            Doc.AddAttribute("stroke-width", "0.1");

            // In the order written, a point on the bounds' top edge lands on y=0: with location
            // (10,20) and height 5, the point (10,25) goes to (0,5), then (0,-5), then (0,0).
            xform.Translate(-bounds.Location, true);
            xform.Scale(new Vector2(1, -1), true);
            xform.Translate(new Vector2(0, bounds.Height), true);
        }

        public void WriteFile(string fileName)
        {
            // We use "$" as a soft end of line since XML will butcher "\r\n" but no other characters.
            string text = Doc.ToString();
            text = text.Replace("$", "\r\n");
            File.WriteAllText(fileName, text);
        }

        public void BeginPath()
        {
            // Only the outermost call adds a path element, and nested calls, as from a sub-layer,
            // write into it; the position reset makes the next MoveTo emit an M.
            if (PathNesting++ == 0)
            {
                elPath = Doc.AddElement(ns + "path");
            }
            CurrentPosition = Vector2.NaN;
        }

        public void EndPath()
        {
            // Calls must balance, or the d attribute is never set.
            if (--PathNesting == 0)
            {
                elPath.AddAttribute("d", Data.ToString());
                Data.Clear();
                LastCut = 0;
                elPath = null;
            }
        }

        public void Command(char cmd, params double[] args)
        {
            if (LastCmd != cmd)
            {
                LastCmd = cmd;
                Data.Append(cmd);
            }

            foreach (var arg in args)
            {
                string s = string.Format(Conversion.InvariantCulture, "{0:0.###} ", arg);
                // With 190 characters since the last break and a 12-character argument, 202
                // exceeds 200, so "$" goes in first.
                if ((Data.Length - LastCut) + s.Length > 200)
                {
                    Data.Append("$");
                    LastCut = Data.Length;
                }
                Data.Append(s);
            }
        }

        public void Line(Vector2 from, Vector2 to)
        {
            MoveTo(from.TransformPoint(xform));
            LineTo(to.TransformPoint(xform));
        }

        public void Arc(Vector2 from, Vector2 to, double xRadius, double yRadius,
            double rotation, bool largeArc, bool sweep)
        {
            MoveTo(from.TransformPoint(xform));
            ArcTo(
                xRadius, yRadius, rotation, largeArc, sweep,
                to.TransformPoint(xform));
        }

        public void Curve(Vector2 from, Vector2 ctrl1, Vector2 ctrl2, Vector2 to)
        {
            MoveTo(from.TransformPoint(xform));
            CurveTo(ctrl1.TransformPoint(xform), ctrl2.TransformPoint(xform),
                to.TransformPoint(xform)
                );
        }

        public void MoveTo(Vector2 to)
        {
            // Within 0.001 of the pen, no move is written, so segments that join end to start stay
            // one subpath.
            if (!CurrentPosition.IsNaN &&
                    CurrentPosition.FuzzyClose(to, 0.001))
                return;
            Command('M', to.x, to.y);
            CurrentPosition = to;
        }

        public void LineTo(Vector2 to)
        {
            // Exact equality picks the shorter H or V form.
            if (to.y == CurrentPosition.y)
                Command('H', to.x);
            else if (to.x == CurrentPosition.x)
                Command('V', to.y);
            else
                Command('L', to.x, to.y);
            CurrentPosition = to;
        }

        public void CurveTo(Vector2 ctrl1, Vector2 ctrl2, Vector2 to)
        {
            Command('C', ctrl1.x, ctrl1.y, ctrl2.x, ctrl2.y, to.x, to.y);
            CurrentPosition = to;
        }

        public void ArcTo(double xRadius, double yRadius, double rotation,
            bool largeArc, bool sweep, Vector2 to)
        {
            Command('A', xRadius, yRadius, rotation, (largeArc ? 1.0 : 0.0),
                (sweep ? 1.0 : 0.0), to.x, to.y);
            CurrentPosition = to;
        }

        public void ClosePath()
        {
            Command('Z');
        }

    }
}
