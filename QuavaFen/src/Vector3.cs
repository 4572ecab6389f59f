/*
 * A triple of doubles that serves as a 3D vector and as a colour. As a vector it has component
 * arithmetic, an indexer, cross product, normalisation and a tolerance comparison. As a colour it
 * converts to and from System.Drawing.Color, with components in 0..1, and between RGB and HSL.
 * RGBtoHSL and HSLtoRGB invert each other for colours in range. == and Equals compare exactly,
 * while FuzzyEQ compares with a tolerance.
 */
using System;
using System.Drawing;
using System.Globalization;
using static System.Math;

namespace QuavaFen {
    /// <summary>
    /// Vector3
    /// A 3D point or vector of doubles; also an RGB colour (components 0..1) or an HSL colour (hue, saturation, lightness, 0..1)
    /// </summary>
    public struct Vector3 : IEquatable<Vector3> {
        public double x;
        public double y;
        public double z;

        public Vector3(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(Vector2 v, double z = 0) : this(v.x, v.y, z) {
        }

        public static readonly Vector3 UnitX = new Vector3(1, 0, 0);
        public static readonly Vector3 UnitY = new Vector3(0, 1, 0);
        public static readonly Vector3 UnitZ = new Vector3(0, 0, 1);

        /// <summary>
        /// Only the indices 0, 1 and 2 are valid. Any other index throws IndexOutOfRangeException,
        /// for reads and for writes alike.
        /// </summary>
        public double this[int i] {
            get { return i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException(); }
            set {
                switch (i) {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public double SquaredLength => x * x + y * y + z * z;
        public Vector3 Normalize {
            get {
                var len = Sqrt(SquaredLength);
                // A zero vector is returned unchanged, because dividing it by its zero length
                // would give NaN components.
                return len == 0 ? this : this / len;
            }
        }
        public bool IsZero => x == 0 && y == 0 && z == 0;

        public Vector3 Cross(Vector3 v) => new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public Vector3 Fix(int places = Math2.PLACES) => new Vector3(x.Fix(places), y.Fix(places), z.Fix(places));
        /// <summary>
        /// Each component is tested on its own, so the two vectors must agree in every axis, which
        /// is a box test and not a distance test.
        /// </summary>
        public bool FuzzyEQ(Vector3 v, double eps = Math2.Epsilon) => x.FuzzyEQ(v.x, eps) && y.FuzzyEQ(v.y, eps) && z.FuzzyEQ(v.z, eps);

        /// <summary> this RGB colour as (hue, saturation, lightness) </summary>
        public Vector3 RGBtoHSL {
            get {
                // l is the midpoint of the largest and smallest channel, and d is their spread.
                // Grey has d = 0, so its hue and saturation stay 0. For pure red (1,0,0): l is 0.5
                // and s is 1/1 = 1. Red is the largest channel, so h is 0, giving (0,1,0.5).
                double max = Max(x, Max(y, z)), min = Min(x, Min(y, z));
                double l = (max + min) / 2, h = 0, s = 0, d = max - min;
                if (d > 0) {
                    s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                    // Adding 6 keeps the hue of reddish colours from going negative. For example,
                    // with (1,0,0.5), h is -0.5 + 6 = 5.5, and after dividing by 6 it is about
                    // 0.917.
                    if (max == x) h = (y - z) / d + (y < z ? 6 : 0);
                    else if (max == y) h = (z - x) / d + 2;
                    else h = (x - y) / d + 4;
                    h /= 6;
                }
                return new Vector3(h, s, l);
            }
        }

        /// <summary> this (hue, saturation, lightness) colour as RGB </summary>
        public Vector3 HSLtoRGB {
            get {
                // Any hue wraps into [0,1): 1.25 becomes 0.25 and -0.25 becomes 0.75. Saturation
                // and lightness are limited to 0..1. For (0,1,0.5): q is 1 and p is 0. Red samples
                // Hue at t=1/3 and gets q=1, green at t=0 and gets 0, blue at t=2/3 and gets p=0,
                // which gives (1,0,0) back.
                double h = x - Floor(x), s = Math2.MinMax(y, 0, 1), l = Math2.MinMax(z, 0, 1);
                if (s == 0) return new Vector3(l, l, l);
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
                return new Vector3(Hue(p, q, h + 1 / 3.0), Hue(p, q, h), Hue(p, q, h - 1 / 3.0));
            }
        }

        /// <summary>
        /// A single wrap by ±1 is enough here, because the callers pass h ± 1/3 with h in [0,1), so
        /// t lies in (-1/3, 4/3). The result rises from p to q over the first sixth, holds at q
        /// until one half, falls back to p by two thirds, and stays at p after that.
        /// </summary>
        static double Hue(double p, double q, double t) {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1 / 2.0) return q;
            if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
            return p;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        /// <summary>
        /// This product multiplies component by component and is not a dot product.
        /// </summary>
        public static Vector3 operator *(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator *(Vector3 a, double d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(double d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, double d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static explicit operator Vector3((double, double, double) t) => new Vector3(t.Item1, t.Item2, t.Item3);
        /// <summary> RGB of a colour, 0..1 </summary>
        public static implicit operator Vector3(Color c) => new Vector3(c.R / 255.0, c.G / 255.0, c.B / 255.0);
        /// <summary>
        /// Each channel is limited to 0..1, then scaled and rounded, and the alpha is opaque.
        /// Math.Round rounds halves to even, so 0.5 becomes 127.5 and then 128.
        /// </summary>
        public static explicit operator Color(Vector3 v) =>
            Color.FromArgb((int)Round(Math2.MinMax(v.x, 0, 1) * 255), (int)Round(Math2.MinMax(v.y, 0, 1) * 255), (int)Round(Math2.MinMax(v.z, 0, 1) * 255));

        public bool Equals(Vector3 v) => this == v;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => (x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
        /// <summary>
        /// The round-trip "R" format and the invariant culture print doubles that parse back to the
        /// same values, with a '.' separator in every locale.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:R}, {1:R}, {2:R}", x, y, z);
    }
}
