/*
 * A point or offset of three long integers, with addition, subtraction, absolute value and exact
 * value equality. Equals, == and GetHashCode all use the three fields. The Plot iterator builds
 * its per-pixel Step offsets from this type, with z set to 0.
 */
using System;

namespace QuavaFen {
    /// <summary>
    /// Vector3l
    /// A 3D point or vector of long (64-bit) integers, as used by the PlotDevice
    /// </summary>
    public struct Vector3l : IEquatable<Vector3l> {
        public long x;
        public long y;
        public long z;

        public Vector3l(long x, long y, long z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// All three fields are set to long.MaxValue.
        /// </summary>
        public static readonly Vector3l MaxValue = new Vector3l(long.MaxValue, long.MaxValue, long.MaxValue);

        public bool IsZero => x == 0 && y == 0 && z == 0;
        /// <summary>
        /// Math.Abs throws OverflowException for long.MinValue, because the positive value does not
        /// fit in a long.
        /// </summary>
        public Vector3l Abs => new Vector3l(Math.Abs(x), Math.Abs(y), Math.Abs(z));

        /// <summary>
        /// Sums and differences follow C# long arithmetic, with no range checks.
        /// </summary>
        public static Vector3l operator +(Vector3l a, Vector3l b) => new Vector3l(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3l operator -(Vector3l a, Vector3l b) => new Vector3l(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3l a, Vector3l b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3l a, Vector3l b) => !(a == b);

        public bool Equals(Vector3l v) => this == v;
        public override bool Equals(object obj) => obj is Vector3l v && this == v;
        /// <summary>
        /// The fields are mixed in order, multiplying by 397 between each, so permuted coordinates
        /// usually hash differently.
        /// </summary>
        public override int GetHashCode() => (x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
        public override string ToString() => $"{x}, {y}, {z}";
    }
}
