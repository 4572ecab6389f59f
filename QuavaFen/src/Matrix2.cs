using System;
using static System.Math;

namespace QuavaFen {
    /// <summary>
    /// Matrix2
    /// A 2D affine matrix of doubles, laid out like GDI+'s Matrix: elements m11, m12, m21, m22, dx, dy; points are row vectors
    /// (x' = x*m11 + y*m21 + dx, y' = x*m12 + y*m22 + dy). new Matrix2() is the identity. The bool "append" argument of the
    /// operations applies the new operation after this matrix (true) or before it (false).
    /// </summary>
    public class Matrix2 {
        /// <summary>
        /// These initial values make a default-constructed matrix the identity.
        /// </summary>
        double m11 = 1, m12, m21, m22 = 1, dx, dy;

        public Matrix2() {
        }

        public Matrix2(double m11, double m12, double m21, double m22, double dx, double dy) {
            this.m11 = m11;
            this.m12 = m12;
            this.m21 = m21;
            this.m22 = m22;
            this.dx = dx;
            this.dy = dy;
        }

        /// <summary>
        /// Needs at least six elements, in the same order as Elements.
        /// </summary>
        public Matrix2(double[] e) : this(e[0], e[1], e[2], e[3], e[4], e[5]) {
        }

        public Matrix2(float[] e) : this(e[0], e[1], e[2], e[3], e[4], e[5]) {
        }

        /// <summary>
        /// A new array each call; writing into it does not change the matrix.
        /// </summary>
        public double[] Elements => new[] { m11, m12, m21, m22, dx, dy };

        public Matrix2 Clone() => new Matrix2(m11, m12, m21, m22, dx, dy);

        public double Determinant => m11 * m22 - m12 * m21;

        public void Invert() {
            var det = Determinant;
            // Only an exactly zero determinant throws; a nearly singular matrix inverts to very
            // large elements.
            if (det == 0) throw new InvalidOperationException("Matrix2 is not invertible");
            double a = m22 / det, b = -m12 / det, c = -m21 / det, d = m11 / det;
            // With row vectors, the inverse translation is minus (dx, dy) times the inverted
            // linear part.
            double ex = -(dx * a + dy * c), ey = -(dx * b + dy * d);
            m11 = a; m12 = b; m21 = c; m22 = d; dx = ex; dy = ey;
        }

        /// <summary> this = this * m (append) or m * this (prepend) </summary>
        public void Multiply(Matrix2 m, bool append = true) {
            // With row vectors, this * m applies this first and m second, which is why append puts
            // this on the left.
            Matrix2 a = append ? this : m, b = append ? m : this;
            double n11 = a.m11 * b.m11 + a.m12 * b.m21, n12 = a.m11 * b.m12 + a.m12 * b.m22;
            double n21 = a.m21 * b.m11 + a.m22 * b.m21, n22 = a.m21 * b.m12 + a.m22 * b.m22;
            double ndx = a.dx * b.m11 + a.dy * b.m21 + b.dx, ndy = a.dx * b.m12 + a.dy * b.m22 + b.dy;
            m11 = n11; m12 = n12; m21 = n21; m22 = n22; dx = ndx; dy = ndy;
        }

        public void Rotate(double deg, bool append = true) {
            double c = Math2.CosD(deg), s = Math2.SinD(deg);
            // Positive degrees turn the x axis toward +y: 90 maps (1, 0) to (0, 1).
            Multiply(new Matrix2(c, s, -s, c, 0, 0), append);
        }
        public void RotateAt(double deg, Vector2 pt, bool append = true) => Multiply(RotateAtMatrix(deg, pt), append);
        public void Scale(Vector2 scale, bool append = true) => Multiply(ScaleMatrix(scale), append);
        public void Translate(Vector2 v, bool append = true) => Multiply(TranslateMatrix(v), append);

        public static Matrix2 TranslateMatrix(Vector2 v) => new Matrix2(1, 0, 0, 1, v.x, v.y);
        public static Matrix2 ScaleMatrix(Vector2 scale) => new Matrix2(scale.x, 0, 0, scale.y, 0, 0);
        // a rotation or scaling about pt; on a fresh matrix the order flag changes nothing
        public static Matrix2 RotateAtMatrix(double deg, Vector2 pt, bool append = true) {
            // Translate pt to the origin, rotate, then translate back. Each step is appended, so
            // pt stays fixed.
            var m = TranslateMatrix(-pt);
            m.Rotate(deg);
            m.Translate(pt);
            return m;
        }
        public static Matrix2 ScaleAtMatrix(double scale, Vector2 pt, bool append = true) {
            var m = TranslateMatrix(-pt);
            m.Scale(new Vector2(scale));
            m.Translate(pt);
            return m;
        }

        /// <summary> rotation of the x axis, in degrees </summary>
        public double Rotation => Math2.Atan2D(m12, m11);
        /// <summary>
        /// These are row lengths and are always non-negative, so a mirrored axis does not show as a
        /// negative scale.
        /// </summary>
        public Vector2 Scaling => new Vector2(Sqrt(m11 * m11 + m12 * m12), Sqrt(m21 * m21 + m22 * m22));
        public Vector2 Translation => new Vector2(dx, dy);

        public override string ToString() => string.Join(", ", Elements);
    }
}
