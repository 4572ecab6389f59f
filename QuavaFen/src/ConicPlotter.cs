using System;
using System.Collections.Generic;

namespace QuavaFen {
    /// <summary>
    /// ConicPlotter
    /// Steps a PlotDevice's cursor in whole device units along an axis-aligned elliptical arc
    /// </summary>
    public class ConicPlotter {
        readonly PlotDevice PlotDev;
        readonly Vector3l Center, P1, P2;
        readonly long RX, RY;
        readonly bool Full;
        readonly DIR Direction;

        ConicPlotter(PlotDevice plotDev, Vector3l center, long rx, long ry, Vector3l p1, Vector3l p2, bool full, DIR dir) {
            PlotDev = plotDev;
            Center = center;
            // Radii are kept at least 1 so AngleOf never divides by zero.
            RX = Math.Max(rx, 1);
            RY = Math.Max(ry, 1);
            P1 = p1;
            P2 = p2;
            // Equal end points plot a full ellipse rather than an empty arc.
            Full = full || p1 == p2;
            // a mirroring device turns the direction round
            var ux = (Vector2)plotDev.TransformVector(new Vector2(1e6, 0));
            var uy = (Vector2)plotDev.TransformVector(new Vector2(0, 1e6));
            // A negative cross product of the transformed unit axes means the device mirrors, so
            // CW and CCW swap.
            Direction = ux.Cross(uy) < 0 ? dir.not() : dir;
        }

        /// <summary> an arc from p1 to p2 (device units) around center with radii rx, ry in direction dir (world) </summary>
        public static ConicPlotter EllipsePlotter(PlotDevice plotDev, Vector3l center, long rx, long ry,
                Vector3l p1, Vector3l p2, bool full, DIR dir) =>
            new ConicPlotter(plotDev, center, rx, ry, p1, p2, full, dir);

        /// <summary>
        /// Dividing by the radii gives the angle on the ellipse's parameter circle, not the
        /// geometric angle.
        /// </summary>
        double AngleOf(Vector3l p) => Math.Atan2((double)(p.y - Center.y) / RY, (double)(p.x - Center.x) / RX);

        public IEnumerable<PlotCursor> Plot() {
            double a1 = AngleOf(P1), sweep = Full ? Math2.TAU : (AngleOf(P2) - a1).LimitCircular(Math2.TAU);
            // For CW the sweep is made negative, and a full ellipse becomes -TAU.
            if (Direction == DIR.CW) sweep = Full ? -Math2.TAU : sweep - Math2.TAU;
            // About one step per device unit of arc on the larger radius. For example, a half turn
            // with a larger radius of 100 gives ceil(314.2) + 1 = 316 steps.
            int n = (int)Math.Ceiling(Math.Abs(sweep) * Math.Max(RX, RY)) + 1;
            var last = P1;
            yield return PlotDev.MoveTo(P1);
            for (int i = 1; i <= n; i++) {
                var a = a1 + sweep * i / n;
                // The last step lands exactly on P2, so rounding never leaves the cursor short. z
                // is taken from P1 throughout.
                var p = i == n ? P2 : new Vector3l(Center.x + (long)Math.Round(RX * Math.Cos(a)), Center.y + (long)Math.Round(RY * Math.Sin(a)), P1.z);
                // Steps that round to no movement are skipped.
                if (p != last) yield return PlotDev.Step(p - last);
                last = p;
            }
        }
    }
}
