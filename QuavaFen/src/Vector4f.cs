using System.Runtime.InteropServices;

namespace QuavaFen {
    /// <summary>
    /// Vector4f
    /// Four floats laid out in sequence, for GPU vertex data
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4f {
        /// <summary>
        /// Field order is the memory layout under Sequential, which is what the GPU reads.
        /// </summary>
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4f(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// Drops w without dividing by it.
        /// </summary>
        public static explicit operator Vector3(Vector4f v) => new Vector3(v.x, v.y, v.z);
    }
}
