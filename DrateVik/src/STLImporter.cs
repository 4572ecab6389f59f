using System;
using System.IO;
using System.Linq;

using QuavaFen;

namespace DrateVik
{
    public class STLImporter
    {
        // Need to apply a transform to flip Z
        static Vector3 flipZ = new Vector3(1, 1, -1);


        /// <summary>
        /// Returns triangles mirrored in Z and with reversed winding, the inverse of what
        /// STLExporter writes.
        /// </summary>
        public static IVertexList OpenStl(string fileName)
        {
            // We need to figure out if we have a text file or a binary file
            // A binary file's size follows from its triangle count, whatever its header says
            bool binary;
            using (var br = new BinaryReader(File.OpenRead(fileName)))
            {
                // Files under 84 bytes never reach ReadUInt32 because of the && below.
                br.BaseStream.Position = Math.Min(80, br.BaseStream.Length);
                // The layout is an 80-byte header, a 4-byte count and 50 bytes per triangle, so 12
                // triangles make 684 bytes. 50L keeps a huge count from overflowing uint.
                binary = br.BaseStream.Length >= 84 && 84 + 50L * br.ReadUInt32() == br.BaseStream.Length;
            }
            if (binary)
                return OpenStlBinary(fileName);

            string header;
            using (var sr = new StreamReader(fileName))
            {
                char[] buf = new char[80];
                // A short file leaves '\0' in the unread characters, so its header cannot end in
                // four spaces.
                sr.Read(buf, 0, 80);
                header = new string(buf).ToLower();
            }
            // Textfiles start with "solid" (a name may follow) and break a line within 80 bytes; a binary header that starts with "solid" ends in "    " instead.
            if (header.StartsWith("solid") && (header.Contains("\n") || !header.EndsWith("    ")))
            {
                return OpenStlText(fileName);
            }

            return OpenStlBinary(fileName);
        }


        /// <summary>
        /// Skips blank lines, lowercases the line and splits it on spaces and tabs. Returns null at
        /// end of file.
        /// </summary>
        private static string[] ReadStlLine(StreamReader sr)
        {
            string line;
            do
            {
                line = sr.ReadLine();
                if (line == null)
                {
                    return null;
                }
            } while (string.IsNullOrWhiteSpace(line));
            line = line.ToLower();

            return line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Read a line from the STL file and check if the obligatory tokens (first words) match.
        /// </summary>
        private static string[] ParseStlLine(StreamReader sr, params string[] tokens)
        {
            return ParseStlLine(ReadStlLine(sr), tokens);
        }

        /// <summary>
        /// Check if the string array that has been created from th elist of tokens matches up to the expected list of tokens.
        /// </summary>
        private static string[] ParseStlLine(string[] sa, params string[] tokens)
        {
            // null means end of file, and the message lists what was expected.
            if (sa == null)
            {
                throw new Exception("Unexpected end-of-file; Read STL Expected: " + string.Join(" ", tokens));
            }

            // Assume success
            for (int i = 0; i < tokens.Length; i++)
            {
                // A line with fewer words than tokens throws IndexOutOfRangeException here
                // instead.
                if (sa[i] != tokens[i])
                {
                    throw new Exception(string.Format("Open STL Expected: {0} -- [{1}]", string.Join(" ", tokens), string.Join(" ", sa)));
                }
            }
            return sa;
        }

        /// <summary>
        /// Parse a vector from 3 strings from the sring array starting at position inx
        /// </summary>
        private static Vector3 ParseStlVector(string[] sa, int inx)
        {
            Vector3 v = new Vector3();

            for (int i = 0; i <= 2; i++)
            {
                // Invariant culture makes '.' the decimal point in any locale. A bad number throws
                // FormatException.
                v[i] = Double.Parse(sa[i + inx], Conversion.InvariantCulture);
            }
            return v;
        }

        public static IVertexList OpenStlText(string fileName)
        {
            VertexList vs = new VertexList();
            using (StreamReader sr = new StreamReader(fileName))
            {
                string[] sa;
                // Any name after "solid" is ignored.
                ParseStlLine(sr, "solid");
                // Read notmals and vertices
                while (true)
                {
                    // (solid name) or (facet normal <normalv>) or (endsold <name>)
                    sa = ReadStlLine(sr);
                    // The loop ends only at an "endsolid" line.
                    if (sa[0] == "endsolid")
                    {
                        break;
                    }

                    // (facet normal <normalv>)
                    sa = ParseStlLine(sa, "facet", "normal");
                    // The normal's words start after "facet normal". It gets the same Z flip as
                    // the vertices.
                    var normalv = ParseStlVector(sa, 2) * flipZ;

                    // (outer loop)
                    ParseStlLine(sr, "outer", "loop");

                    var verts = new Vector3[3];
                    // (vertex <vertex>)
                    for (int i = 0; i <= 2; i++)
                    {
                        sa = ParseStlLine(sr, "vertex");
                        verts[i] = ParseStlVector(sa, 1) * flipZ;
                    }

                    // Fix broken normals
                    if (normalv.IsZero)
                    {
                        var v1 = verts[2] - verts[0];
                        Vector3 perp = v1.Cross(verts[1] - verts[0]);
                        normalv = perp.Normalize;
                    }
                    // Compute U vector from normal
                    Vector3 uAxis;
                    // ±Z faces get a Y axis and faces with z ≈ 0 get X. All others get (1, 1, 0),
                    // which is not unit length.
                    if (normalv.FuzzyEQ(Vector3.UnitZ))
                        uAxis = new Vector3(0, 1, 0);
                    else if (normalv.FuzzyEQ(-Vector3.UnitZ))
                        uAxis = new Vector3(0, 1, 0);

                    else if (Math2.FuzzyEQ0(normalv.z))
                        uAxis = new Vector3(1, 0, 0);
                    else
                        uAxis = new Vector3(1, 1, 0);

                    // Z-mirroring reverses the winding, so the corners are stored 2-1-0 to restore
                    // it.
                    foreach (var spt in verts.Reverse())
                        vs.Add(spt, normalv, uAxis);

                    // (endloop)
                    ParseStlLine(sr, "endloop");

                    // (endfacet)
                    ParseStlLine(sr, "endfacet");
                }
            }
            return vs;
        }

        /// <summary>
        /// Read a vector from the stream.  A vector is a list of 3 floats
        /// </summary>
        private static Vector3 ReadStlVector(BinaryReader br)
        {
            Vector3 v = new Vector3();
            for (int i = 0; i <= 2; i++)
            {
                v[i] = br.ReadSingle();
            }
            return v;
        }

        public static IVertexList OpenStlBinary(string fileName)
        {

            VertexList vs = new VertexList();
            using (FileStream fstr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var br = new BinaryReader(fstr);
                br.ReadBytes(80);                   // skip 80 byte header

                // The count is trusted, and a file that ends early throws EndOfStreamException.
                uint triangleCount = br.ReadUInt32();
                while (triangleCount-- > 0)
                {
                    // Each record holds a normal and three corners (12 floats), then a 2-byte
                    // attribute count.
                    Vector3 normalv = ReadStlVector(br) * flipZ;
                    var verts = new Vector3[3];
                    for (int i = 0; i <= 2; i++)
                    {
                        verts[i] = ReadStlVector(br) * flipZ;
                    }

                    // Fix broken normals
                    if (normalv.IsZero)
                    {
                        var v1 = verts[2] - verts[0];
                        Vector3 perp = v1.Cross(verts[1] - verts[0]);
                        normalv = perp.Normalize;
                    }

                    // Compute U vector from normal
                    Vector3 uAxis;
                    if (normalv.FuzzyEQ(Vector3.UnitZ))
                        uAxis = new Vector3(0, 1, 0);
                    else if (normalv.FuzzyEQ(-Vector3.UnitZ))
                        uAxis = new Vector3(0, 1, 0);
                    else if (Math2.FuzzyEQ0(normalv.z))
                        uAxis = new Vector3(1, 0, 0);
                    else
                        uAxis = new Vector3(1, 1, 0);

                    foreach (var spt in verts.Reverse())
                        vs.Add(spt, normalv, uAxis);

                    br.ReadUInt16();                // skip "attribute byte count" bytes
                }
            }
            return vs;
        }


    }
}
