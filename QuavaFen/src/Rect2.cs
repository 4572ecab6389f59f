using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// Rect2
    /// Use for rectangles with double values (Rect2l is the long-integer twin)
    ///     - "Left" is starting x (Min.x); "Right" is ending x (Max.x)
    ///     - "Top" is starting y (Min.y); "Bottom" is ending y (Max.y)
    /// Empty is inverted (Min = MaxValue, Max = MinValue), so that Enclose grows from it.
    /// </summary>
    public struct Rect2 {
        public Vector2 Min;
        public Vector2 Max;

        public Rect2(Vector2 min, Vector2 max) {
            Min = min;
            Max = max;
        }

        public Rect2(Vector2 point) : this(point, point) {
        }

        /// <summary>
        /// Starting from Empty lets the first point set both corners; no points leave the rectangle
        /// empty.
        /// </summary>
        public Rect2(IEnumerable<Vector2> points) : this(Vector2.MaxValue, Vector2.MinValue) {
            foreach (var v in points) {
                Enclose(v);
            }
        }

        public Rect2(IEnumerable<Rect2> rects) : this(Vector2.MaxValue, Vector2.MinValue) {
            foreach (var r in rects) {
                Enclose(r);
            }
        }

        public static Rect2 Empty {
            get {
                return new Rect2(Vector2.MaxValue, Vector2.MinValue);
            }
        }

        /// <summary>
        /// Inverted on either axis counts as empty.
        /// </summary>
        public bool IsEmpty => Min.x > Max.x || Min.y > Max.y;

        public Vector2 Location => Min;
        public Vector2 Size => Max - Min;
        public double Left => Min.x;
        public double Right => Max.x;
        public double Top => Min.y;
        public double Bottom => Max.y;
        public double Width => Max.x - Min.x;
        public double Height => Max.y - Min.y;
        /// <summary> width / height </summary>
        public double Aspect => Width / Height;
        public Vector2 TopLeft => Min;
        public Vector2 TopRight => new Vector2(Max.x, Min.y);
        public Vector2 BottomLeft => new Vector2(Min.x, Max.y);
        public Vector2 BottomRight => Max;
        public Vector2 Center => (Min + Max) / 2;

        /// <summary> the same rectangle with Min &lt;= Max </summary>
        public Rect2 Normalize => new Rect2(new Vector2(Math.Min(Min.x, Max.x), Math.Min(Min.y, Max.y)),
            new Vector2(Math.Max(Min.x, Max.x), Math.Max(Min.y, Max.y)));

        /// <summary> the corners, from TopLeft through TopRight, BottomRight and BottomLeft </summary>
        public IEnumerable<Vector2> Points() {
            yield return TopLeft;
            yield return TopRight;
            yield return BottomRight;
            yield return BottomLeft;
        }

        public void Enclose(Vector2 v) {
            Min = new Vector2(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y));
            Max = new Vector2(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y));
        }

        public void Enclose(Rect2 r) {
            // Without this check, an empty r would add its MaxValue and MinValue corners and grow
            // the rectangle to the whole plane.
            if (r.IsEmpty) return;
            Enclose(r.Min);
            Enclose(r.Max);
        }

        public Rect2 Enclosed(Vector2 v) {
            var r = this;
            r.Enclose(v);
            return r;
        }

        public void Inflate(double d) {
            this = Inflated(d, d);
        }
        public Rect2 Inflated(double d) => Inflated(d, d);
        public Rect2 Inflated(double dx, double dy) {
            var v = new Vector2(dx, dy);
            return new Rect2(Min - v, Max + v);
        }

        public bool Contains(Vector2 v) {
            // Edges count as inside on every side.
            return v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && !(v.y > Max.y);
        }

        public bool Contains(Rect2 r) {
            // Testing two corners is enough only when r has Min <= Max.
            return this.Contains(r.Min) && this.Contains(r.Max);
        }

        public bool IntersectsWith(Rect2 r) => FuzzyIntersectsWith(r, 0);

        public bool FuzzyIntersectsWith(Rect2 r, double eps) {
            // Touching edges intersect even when eps is 0, and an empty rectangle never intersects
            // anything.
            return !IsEmpty && !r.IsEmpty && r.Min.x <= Max.x + eps && Min.x <= r.Max.x + eps
                && r.Min.y <= Max.y + eps && Min.y <= r.Max.y + eps;
        }

        /// <summary> the gap between the two rectangles along x and y (zero where they overlap) </summary>
        public Vector2 GapTo(Rect2 r) {
            // With x spans 0..2 and 5..7, gx = max(0, max(3, -7)) = 3.
            double gx = Math.Max(0, Math.Max(r.Min.x - Max.x, Min.x - r.Max.x));
            double gy = Math.Max(0, Math.Max(r.Min.y - Max.y, Min.y - r.Max.y));
            return new Vector2(gx, gy);
        }

        /// <summary> the matrix that maps rectangle r onto this one </summary>
        public Matrix2 FitMatrix(Rect2 r) => FitMatrix(r, Size / r.Size);

        /// <summary> the matrix that maps rectangle r into this one, keeping its aspect, centred </summary>
        public Matrix2 FitMatrixNoStretch(Rect2 r) => FitMatrix(r, new Vector2((Size / r.Size).MinXY));

        /// <summary>
        /// Order matters: the scale acts about the origin, so r.Center must be moved there first
        /// for the centres to match.
        /// </summary>
        Matrix2 FitMatrix(Rect2 r, Vector2 scale) {
            var m = Matrix2.TranslateMatrix(-r.Center);
            m.Scale(scale);
            m.Translate(Center);
            return m;
        }

        /// <summary>
        /// Maps all four corners and takes their bounding box, so a rotation yields the enclosing
        /// axis-aligned box.
        /// </summary>
        public Rect2 Transform(Matrix2 m) => new Rect2(Points().Select(p => p.TransformPoint(m)));

        public Rect2 Fix(int places = Math2.PLACES) => new Rect2(Min.Fix(places), Max.Fix(places));

        /// <summary>
        /// returns string of type: "(Min)-(Max)"
        /// </summary>
        public override string ToString() {
            return string.Format("({0})-({1})", this.Min, this.Max);
        }
    }
}
