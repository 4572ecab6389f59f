/*
 * A point of two long integers with subtraction and exact value equality. Equals, == and
 * GetHashCode agree, because all three compare or mix both fields.
 */
using System;

namespace QuavaFen {
    /// <summary>
    /// Vector2l
    /// A 2D point or vector of long (64-bit) integers; the integer twin of Vector2
    /// </summary>
    public struct Vector2l : IEquatable<Vector2l> {
        public long x;
        public long y;

        public Vector2l(long x, long y) {
            this.x = x;
            this.y = y;
        }

        public static readonly Vector2l MaxValue = new Vector2l(long.MaxValue, long.MaxValue);
        public static readonly Vector2l MinValue = new Vector2l(long.MinValue, long.MinValue);

        /// <summary>
        /// The differences follow C# long arithmetic, so huge coordinates can exceed the long
        /// range.
        /// </summary>
        public static Vector2l operator -(Vector2l a, Vector2l b) => new Vector2l(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2l a, Vector2l b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2l a, Vector2l b) => !(a == b);

        public bool Equals(Vector2l v) => this == v;
        public override bool Equals(object obj) => obj is Vector2l v && this == v;
        /// <summary>
        /// Multiplying x by 397 before the XOR keeps swapped points apart. For example, (1,2)
        /// hashes to 397^2 = 399, while (2,1) hashes to 794^1 = 795.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() * 397 ^ y.GetHashCode();
        public override string ToString() => $"{x}, {y}";
    }
}
