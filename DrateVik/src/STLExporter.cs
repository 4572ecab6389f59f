/*
 * Exports the extruded mesh of a folder as STL: Export writes the binary form and ExportStlText
 * writes the ASCII form. Both extrude the folder, mirror the z axis the same way as the OBJ
 * export, and shift the model so every bounding-box minimum is positive. They then read the vertex
 * list three at a time as triangles, writing each one with a normal and its vertices in reverse
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using QuavaFen;

namespace DrateVik
{
    public class STLExporter : ILayerExporter, IFilterProvider
    {
        public List<FileType> FileTypes => new List<FileType>
        {
            new FileType("3D STL File (STL)", "stl"),
        };

        public Dynamo GetFileTypeOptions(string extension) => null;

        public void Export(Folder folder, string fileName)
        {
            var ms = folder.Extrude();

            // same as OBJExporter
            var flipZ = new Vector3(1.0, 1.0, -1.0);

            // move entire model into the positive octant
            // it doesn't have to be, but offsets will cause problems with other objects in the scene
            // mainly, the origin is relevant
            var boundingBox = new Box3(ms.Vertices.Select(v => (Vector3)v.Position * flipZ));
            var adj = new Vector3();
            // An axis whose minimum is zero or negative is moved so that its minimum becomes 1;
            // for example, min x = -5 gives adj.x = 6. Axes already above zero are not moved.
            if (boundingBox.Min.x <= 0) adj.x = -boundingBox.Min.x + 1;
            if (boundingBox.Min.y <= 0) adj.y = -boundingBox.Min.y + 1;
            if (boundingBox.Min.z <= 0) adj.z = -boundingBox.Min.z + 1;
            
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                BinaryWriter bw = new BinaryWriter(fs);

                // Left-aligned padding to 80 characters produces the fixed 80-byte ASCII header
                // that binary STL expects.
                string header = String.Format("{0,-80}", "RenmeRel");
                byte[] headerArray = Encoding.ASCII.GetBytes(header);
                bw.Write(headerArray);

                // The triangle count is written as a uint32. Integer division matches the loop
                // below, which writes only complete groups of three vertices.
                bw.Write((uint)(ms.Vertices.Count()/3));

                var verts = new Vector3[3];
                int i = 0;
                foreach (var v in ms.Vertices)
                {
                    verts[i++] = (Vector3)v.Position * flipZ + adj;
                    if (i == 3)
                    {
                        // For input order a, b, c the normal is (c-a)x(b-a) and the vertices are
                        // written c, b, a, followed by the 16-bit attribute field written as zero.
                        Vector3 normal = ((verts[2] - verts[0]).Cross(verts[1] - verts[0])).Normalize;
                        WriteStlVector(bw, normal);
                        foreach (var v2 in verts.Reverse()) WriteStlVector(bw, v2);
                        i = 0;
                        bw.Write((UInt16)0);
                    }
                }
            }
        }

        /// <summary>
        /// Writes x, y and z as 32-bit floats, the vector layout used by binary STL.
        /// </summary>
        private static void WriteStlVector(BinaryWriter bw, Vector3 v)
        {
            for (int i = 0; i <= 2; i++) bw.Write((float)v[i]);
        }

        public static void ExportStlText(Folder folder, string fileName)
        {
            var ms = folder.Extrude();

            // same as OBJExporter
            var flipZ = new Vector3(1.0, 1.0, -1.0);

            // move entire model into the positive octant
            // it doesn't have to be, but offsets will cause problems with other objects in the scene
            // mainly, the origin is relevant
            var boundingBox = new Box3(ms.Vertices.Select(v => (Vector3)v.Position * flipZ));
            var adj = new Vector3();
            if (boundingBox.Min.x <= 0) adj.x = -boundingBox.Min.x + 1;
            if (boundingBox.Min.y <= 0) adj.y = -boundingBox.Min.y + 1;
            if (boundingBox.Min.z <= 0) adj.z = -boundingBox.Min.z + 1;

            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.WriteLine("solid none");
                int i = 3;
                var verts = new Vector3[3];
                foreach (var v in ms.Vertices)
                {
                    // Fills the array from index 2 down to 0, so for input a, b, c it holds c, b,
                    // a. The normal (b-c)x(a-c) equals (c-a)x(b-a), so the facet matches the one
                    // the binary writer produces.
                    verts[--i] = (Vector3)v.Position * flipZ + adj;
                    if (i == 0)
                    {
                        Vector3 normal = ((verts[1]-verts[0]).Cross(verts[2] - verts[0])).Normalize;
                        // Numbers use the invariant culture with at most three decimals, so the
                        // decimal separator is always a point whatever the system locale.
                        sw.WriteLine(string.Format(Conversion.InvariantCulture, "facet normal {0:0.###} {1:0.###} {2:0.###}", normal.x, normal.y, normal.z));
                        sw.WriteLine("outer loop");
                        foreach(Vector3 v2 in verts) sw.WriteLine(string.Format(Conversion.InvariantCulture, "vertex {0:0.###} {1:0.###} {2:0.###}", v2.x, v2.y, v2.z));
                        sw.WriteLine("endloop");
                        sw.WriteLine("endfacet");
                        i = 3;
                    }
                }
                sw.WriteLine("endsolid none");
            }
        }
    }
}
