using QuavaFen;
using System.Collections.Generic;
using System.Linq;

namespace DrateVik
{
    public class OBJExporter : ILayerExporter, IFilterProvider
    {
        public List<FileType> FileTypes => new List<FileType>
        {
            new FileType("Wavefront 3D object (OBJ)", "obj"),
        };

        public Dynamo GetFileTypeOptions(string extension) => null;

        /// <summary>
        /// Finish runs in finally, so both files are closed even when saving a poly throws.
        /// </summary>
        public void Export(Folder folder, string fileName)
        {
            var objExport = new OBJExport(fileName);
            try { folder.SaveOBJ(objExport); }
            finally { objExport.Finish(); }
        }
    }

    public static class OBJExtensions
    {
        // because the test shapes are made with clockwise (first) contours, the mesh is inside out for OBJ/STL
        // so, flip z-axis to make it clockwise from the outside. Also, the face normal determines the color of reflections.
        static Vector3 flipZ = new Vector3(1.0, 1.0, -1.0);

        public static void SaveOBJ(this Folder folder, OBJExport objexp)
        {
            foreach (var poly in folder.AllPolys()) poly.SaveOBJ(objexp);
        }

        public static void SaveOBJ(this Poly poly, OBJExport objexp)
        {
            var surfaces = poly.GetSurfaces();
            if (!surfaces.Any()) return;
            var style = poly.RenderStyle();
            // Each poly that has surfaces gets one OBJ group. Its fill color selects an existing
            // material or creates a new one.
            objexp.Group((Vector3)style.FillColor, null);
            foreach (var surface in surfaces)
            {
                int tricount = 0;
                var verts = new Vector3[3];
                // Vertices are consumed in consecutive triples. One or two vertices left over at
                // the end of a surface never form a face.
                foreach (var vertex in surface.Vertices)
                {
                    tricount++;
                    // The first vertex of each triple goes into slot 2 and the last into slot 0,
                    // so every triangle is written in reverse order. Reusing the array works
                    // because Face reads it before the next triple overwrites it.
                    verts[3 - tricount] = (Vector3)vertex.Position * flipZ;
                    if (tricount == 3)
                    {
                        objexp.Face(verts);
                        tricount = 0;
                    }
                }
            }
        }
    }
}
