using System.IO;
using System.Linq;
using System.Text;
using DrateVik;
using QuavaFen;
using Xunit;

// STL import (STLImporter) and the OBJ export's files
public class StlTests
{
    /// <summary>A binary STL of one facet in the plane x = 0, with the given stored normal</summary>
    static string Binary(string name, float nx, float ny, float nz)
    {
        // Binary STL layout: an 80 byte header and a uint32 facet count. Each facet then holds 12
        // floats (the normal, then three vertices) and a uint16 attribute count, 50 bytes in all.
        var path = IoTests.Temp(name);
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("facet".PadRight(80)));
            w.Write(1u);
            // The vertices are (0,0,0), (0,10,0) and (0,0,10). The edges' cross product (0,10,0) ×
            // (0,0,10) = (100,0,0), so the facet faces +x.
            foreach (var v in new float[] { nx, ny, nz, 0, 0, 0, 0, 10, 0, 0, 0, 10 }) w.Write(v);
            w.Write((ushort)0);
        }
        return path;
    }

    static Vector3 Normal(string path) => (Vector3)STLImporter.OpenStl(path).Vertices.First().Normal;

    [Fact]
    public void StoredNormalsFlipLikeTheVertices()
    {
        // the facet's normal is +x; a stored normal and one recomputed from the vertices agree
        var recomputed = Normal(Binary("zero.stl", 0, 0, 0));
        Assert.True(recomputed.FuzzyEQ(new Vector3(1, 0, 0)), recomputed.ToString());
        // A stored normal must come out equal to the recomputed one, whatever the importer does to
        // the vertices' order.
        var stored = Normal(Binary("stored.stl", 1, 0, 0));
        Assert.True(stored.FuzzyEQ(recomputed), stored.ToString());

        // The same facet as text STL, with its stored normal.
        var txt = IoTests.Temp("stored_text.stl");
        File.WriteAllText(txt, "solid t\nfacet normal 1 0 0\nouter loop\nvertex 0 0 0\nvertex 0 10 0\nvertex 0 0 10\nendloop\nendfacet\nendsolid t\n");
        Assert.True(Normal(txt).FuzzyEQ(recomputed), Normal(txt).ToString());
    }

    [Fact]
    public void TextStlWithoutANameOrIndentedLoads()
    {
        const string facet = "  facet normal 0 0 1\n    outer loop\n      vertex 0 0 0\n      vertex 10 0 0\n      vertex 0 10 0\n    endloop\n  endfacet\n";
        foreach (var name in new[] { "", " bracket_left" })      // the second's 80 byte header ends in the indent of a vertex
        {
            var txt = IoTests.Temp("named.stl");
            File.WriteAllText(txt, "solid" + name + "\n" + facet + "endsolid" + name + "\n");
            Assert.Equal(3, STLImporter.OpenStl(txt).Vertices.Count());
        }
    }

    [Fact]
    public void BinaryStlOpenElsewhereForReadingLoads()
    {
        var bin = Binary("shared.stl", 1, 0, 0);
        // Another handle holds the file with read access and read sharing. Loading works only if
        // the importer opens it for reading alone and lets other readers in.
        using (File.Open(bin, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal(3, STLImporter.OpenStl(bin).Vertices.Count());
    }

    [Fact]
    public void ObjExportThatCannotOpenItsObjLeavesTheMtlFree()
    {
        var square = DocTests.Square(0, 0, 10);
        square.Style.FillColor = System.Drawing.Color.Red;
        var folder = new Folder();
        folder.Add(square);
        var obj = IoTests.Temp("busy.obj");
        File.WriteAllText(obj, "");
        // FileShare.None locks the .obj, so the export throws. The second export after the using
        // shows that any .mtl it opened was released.
        using (File.Open(obj, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => new OBJExporter().Export(folder, obj));
        // once the .obj is free, the export writes both files
        new OBJExporter().Export(folder, obj);
        Assert.Contains("f ", File.ReadAllText(obj));
        // The red fill gives a material, named m1 in the .mtl.
        Assert.Contains("newmtl m1", File.ReadAllText(Path.ChangeExtension(obj, ".mtl")));
    }
}
