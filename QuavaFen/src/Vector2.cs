/*
 * An immutable 2D value type with arithmetic, geometry helpers and conversions to the program's 3D
 * and integer vector types. Equality comes in three forms: == compares the doubles exactly, Equals
 * uses double.Equals, and FuzzyEQ or FuzzyClose allow a tolerance. Ordering is by x, then by y.
 * ToString and Parse round-trip through invariant "x, y" text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static System.Math;

namespace QuavaFen {
    /// <summary>
    /// Vector2
    /// A 2D point or vector of doubles; y grows upwards, angles are degrees counter-clockwise from +x
    /// </summary>
    public partial struct Vector2 : IComparable<Vector2>, IComparable, IEquatable<Vector2> {
        public readonly double x;
        public readonly double y;

        public Vector2(double x, double y) {
            this.x = x;
            this.y = y;
        }

        public Vector2(double v) : this(v, v) {
        }

        public static readonly Vector2 Zero = new Vector2(0, 0);
        public static readonly Vector2 UnitX = new Vector2(1, 0);
        public static readonly Vector2 UnitY = new Vector2(0, 1);
        /// <summary>
        /// With ==, NaN is unequal even to itself, but Equals treats two NaN vectors as equal.
        /// </summary>
        public static readonly Vector2 NaN = new Vector2(double.NaN, double.NaN);
        public static readonly Vector2 MaxValue = new Vector2(double.MaxValue, double.MaxValue);
        public static readonly Vector2 MinValue = new Vector2(double.MinValue, double.MinValue);

        public static Vector2 FromAngle(double deg) => new Vector2(Math2.CosD(deg), Math2.SinD(deg));

        /// <summary>
        /// t = 0 gives a and t = 1 gives b. Values of t outside 0..1 extrapolate.
        /// </summary>
        public static Vector2 Lerp(Vector2 a, Vector2 b, double t) => a + (b - a) * t;

        /// <summary> signed angle (degrees) at a from the direction a->b to the direction a->c; positive is CCW </summary>
        public static double Angle(Vector2 a, Vector2 b, Vector2 c) {
            var u = b - a;
            var v = c - a;
            // Atan2 of the cross and dot products gives -180..180. With a=(0,0), b=(1,0) and
            // c=(0,1) the result is 90, and swapping b and c gives -90.
            return Math2.RadToDeg(Atan2(u.Cross(v), u.Dot(v)));
        }

        /// <summary>
        /// Only indexes 0 and 1 are valid, and any other index throws.
        /// </summary>
        public double this[int i] => i == 0 ? x : i == 1 ? y : throw new IndexOutOfRangeException();

        public double SquaredLength => x * x + y * y;
        public double Length => Sqrt(x * x + y * y);
        public Vector2 Normalize {
            get {
                var len = Length;
                // A zero vector is returned unchanged instead of being divided by zero.
                return len == 0 ? this : new Vector2(x / len, y / len);
            }
        }
        /// <summary> the right-hand perpendicular </summary>
        public Vector2 Normal => new Vector2(y, -x);
        /// <summary> degrees 0..360, CCW from +x </summary>
        public double PolarAngle {
            get {
                var a = Math2.Atan2D(y, x);
                // Atan2D returns -180..180, so negative angles are shifted: (0, -1) gives -90,
                // which becomes 270.
                return a < 0 ? a + 360 : a;
            }
        }
        public Vector2 SwapXY => new Vector2(y, x);
        public Vector2 InvertY => new Vector2(x, -y);
        public Vector2 Abs => new Vector2(Math.Abs(x), Math.Abs(y));
        public double SumXY => x + y;
        public double MinXY => Min(x, y);
        public bool IsNaN => double.IsNaN(x) || double.IsNaN(y);
        public bool IsZero => x == 0 && y == 0;

        public Vector2 Fix(int places = Math2.PLACES) => new Vector2(x.Fix(places), y.Fix(places));
        /// <summary>
        /// The tolerance applies to each component, which makes this a box test. FuzzyClose below
        /// tests a circle of radius eps and compares squared lengths to avoid a square root.
        /// </summary>
        public bool FuzzyEQ(Vector2 v, double eps = Math2.Epsilon) => x.FuzzyEQ(v.x, eps) && y.FuzzyEQ(v.y, eps);
        /// <summary> within a distance eps </summary>
        public bool FuzzyClose(Vector2 v, double eps = Math2.Epsilon) => (this - v).SquaredLength <= eps * eps;

        public double Dot(Vector2 v) => x * v.x + y * v.y;
        public double Cross(Vector2 v) => x * v.y - y * v.x;
        public double DistanceTo(Vector2 v) => (this - v).Length;

        public CLASSIFYLR ClassifyLR(Vector2 a, Vector2 b, double eps) {
            var d = b - a;
            var len = d.Length;
            // The cross product scales with len, so comparing it with eps * len makes eps a
            // perpendicular distance from the line through a and b. A zero-length segment counts
            // as LINE.
            var c = d.Cross(this - a);
            if (len == 0 || Math.Abs(c) <= eps * len) return CLASSIFYLR.LINE;
            return c > 0 ? CLASSIFYLR.LEFT : CLASSIFYLR.RIGHT;
        }
        public PROXIMITY Proximity(Vector2 v) {
            var d = DistanceTo(v);
            // A distance within 1e-07 is At, within 0.001 is Near, and anything beyond that is
            // None.
            return d <= 1e-07 ? PROXIMITY.At : d <= 0.001 ? PROXIMITY.Near : PROXIMITY.None;
        }

        public Vector2 TransformPoint(Matrix2 m) {
            var e = m.Elements;
            // The translation terms e[4] and e[5] move points. TransformVector below leaves them
            // out, so directions are not shifted.
            return new Vector2(x * e[0] + y * e[2] + e[4], x * e[1] + y * e[3] + e[5]);
        }
        public Vector2 TransformVector(Matrix2 m) {
            var e = m.Elements;
            return new Vector2(x * e[0] + y * e[2], x * e[1] + y * e[3]);
        }
        public Vector2 Rotate(double deg) {
            double c = Math2.CosD(deg), s = Math2.SinD(deg);
            // Rotates counter-clockwise, so (1,0) rotated by 90 gives (0,1), up to rounding.
            return new Vector2(x * c - y * s, x * s + y * c);
        }

        public void Deconstruct(out double x, out double y) {
            x = this.x;
            y = this.y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        /// <summary>
        /// Vector-by-vector * and / act per component; they are not dot or cross products.
        /// </summary>
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator *(Vector2 a, double d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(double d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.x / b.x, a.y / b.y);
        public static Vector2 operator /(Vector2 a, double d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public static implicit operator Vector2((double x, double y) t) => new Vector2(t.x, t.y);
        /// <summary>
        /// This conversion is explicit because it drops z. The reverse conversion is implicit and
        /// sets z to 0.
        /// </summary>
        public static explicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector2(Vector3l v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static explicit operator Vector2l(Vector2 v) => new Vector2l((long)Math.Round(v.x), (long)Math.Round(v.y));
        public static explicit operator Vector3l(Vector2 v) => new Vector3l((long)Math.Round(v.x), (long)Math.Round(v.y), 0);

        public bool Equals(Vector2 v) => x.Equals(v.x) && y.Equals(v.y);
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        /// <summary>
        /// * binds before ^, so this is (x's hash times 397) xor y's hash.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() * 397 ^ y.GetHashCode();

        public int CompareTo(Vector2 v) {
            var c = x.CompareTo(v.x);
            return c != 0 ? c : y.CompareTo(v.y);
        }
        /// <summary>
        /// Throws for null or for anything that is not a Vector2.
        /// </summary>
        public int CompareTo(object obj) => CompareTo((Vector2)obj);

        /// <summary> "x, y" with the invariant culture; Parse reads it back </summary>
        public override string ToString() => x.ToString("R", CultureInfo.InvariantCulture) + ", " + y.ToString("R", CultureInfo.InvariantCulture);

        public static Vector2 Parse(string s) {
            // Accepts surrounding parentheses and spaces, as in "(1.5, -2)". Parts after the
            // second are ignored, and fewer than two parts throw.
            var parts = s.Trim('(', ')', ' ').Split(',');
            return new Vector2(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
