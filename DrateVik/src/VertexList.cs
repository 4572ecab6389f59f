using System.Collections.Generic;
using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// A triangle list built vertex by vertex (an STL mesh)
    /// </summary>
    public class VertexList : IVertexList
    {
        /// <summary>
        /// Kept in insertion order. Every three consecutive entries form one triangle.
        /// </summary>
        private readonly List<VertexShaderInput> vertices = new List<VertexShaderInput>();

        /// <summary>
        /// Exposes the live list, not a copy. Render3D reads it again whenever its vertex buffer is
        /// rebuilt.
        /// </summary>
        public IEnumerable<VertexShaderInput> Vertices => vertices;

        /// <summary>
        /// uAxis is the texture axis of an older vertex format: the vertex gets the default fill colour instead
        /// </summary>
        public void Add(Vector3 position, Vector3 normal, Vector3 uAxis)
        {
            vertices.Add(new VertexShaderInput(position, normal, Unit.DefaultFillColor));
        }
    }
}
