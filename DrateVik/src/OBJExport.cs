/*
 * Writes a Wavefront OBJ mesh and a matching MTL material file with the same base name in the same
 * folder. The constructor opens both files and writes their headers. Callers then use Group to
 * start a colored group and Face to add each triangle or quad, and must end with Finish, which
 * writes totals and closes both writers. Vertices and colors are shared across the whole file
 * through two dictionaries, so each distinct point or color (after Fix(3)) is written only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public class OBJExport
    {
        protected readonly StreamWriter swObj;
        protected readonly StreamWriter swMtl;
        protected int GroupCount = 0;
        protected int FaceCount = 0;
        /// <summary>
        /// Maps each point, after Fix(3), to its zero-based order of first appearance; the OBJ
        /// index written for it is this value plus one.
        /// </summary>
        protected Dictionary<Vector3, int> Vertices = new Dictionary<Vector3, int>();
        /// <summary>
        /// Maps each color, after Fix(3), to its material name m1, m2 and so on, numbered in order
        /// of insertion.
        /// </summary>
        protected Dictionary<Vector3, string> Materials = new Dictionary<Vector3, string>();

        public OBJExport(string fileName)
        {
            var fileNameMtl = Path.ChangeExtension(fileName, ".mtl");

            swMtl = new StreamWriter(fileNameMtl);
            swMtl.WriteLine("# WaveFront *.mtl file (generated RenmeRel Extruder)");
            swMtl.WriteLine();

            try { swObj = new StreamWriter(fileName); }
            catch { swMtl.Close(); throw; }
            swObj.WriteLine("# WaveFront *.obj file (generated RenmeRel Extruder)");
            swObj.WriteLine();
            // Only the file name is written, so readers look for the MTL beside the OBJ, which is
            // where ChangeExtension put it.
            swObj.WriteLine("mtllib " + Path.GetFileName(fileNameMtl));
            swObj.WriteLine();
        }

        public void Group(Vector3 color, string name = null)
        {
            GroupCount++;
            if (string.IsNullOrWhiteSpace(name)) name = string.Format("g{0}", GroupCount);
            swObj.WriteLine("g " + name);

            color = color.Fix(3);
            // A new color gets the next name and one newmtl/Kd entry in the MTL. A repeated color,
            // such as the same fill on two polys, reuses its name and adds nothing.
            if (!Materials.TryGetValue(color, out string materialName))
            {
                materialName = string.Format("m{0}", Materials.Count + 1);
                Materials.Add(color, materialName);
                swMtl.WriteLine("newmtl " + materialName);
                swMtl.WriteLine(string.Format(Conversion.InvariantCulture, "Kd {0:0.###} {1:0.###} {2:0.###}", color.x, color.y, color.z));
            }

            swObj.WriteLine("usemtl " + materialName);
            swObj.WriteLine();
        }

        public void Face(IEnumerable<Vector3> verts)
        {
            FaceCount++;
            int count = verts.Count();
            // Only triangles and quads are accepted; verts is enumerated twice, once here and once
            // in the loop below.
            if (count < 3 || count > 4) throw new ArgumentOutOfRangeException("Face # vertices must be 3 or 4");

            // map vertices
            List<int> vList = new List<int>();
            foreach(var v in verts)
            {
                var vFixed = v.Fix(3);
                // A point seen for the first time gets id Vertices.Count, and its v line is
                // written at once, ahead of the f line that uses it. Example: a first triangle
                // writes three v lines and f 1 2 3; a second triangle sharing two of those points
                // writes one v line and uses index 4 for the new point.
                if (!Vertices.TryGetValue(vFixed, out int id))
                {
                    id = Vertices.Count;
                    Vertices.Add(vFixed, id);
                    swObj.WriteLine(string.Format(Conversion.InvariantCulture, "v {0:0.###} {1:0.###} {2:0.###}", vFixed.x, vFixed.y, vFixed.z));
                }
                // index from 1
                vList.Add(id);
            }

            swObj.Write("f");
            foreach (var i in vList) swObj.Write(string.Format(" {0}", i + 1));
            swObj.WriteLine();
        }

        public void Finish()
        {
            swObj.WriteLine();
            swObj.WriteLine(string.Format("# Groups: {0}", GroupCount));
            swObj.WriteLine(string.Format("# Faces: {0}", FaceCount));
            swObj.WriteLine(string.Format("# Vertices: {0}", Vertices.Count));

            // Only this call closes the writers, so every instance must end with Finish.
            swObj.Close();
            swMtl.Close();
        }
    }
}
