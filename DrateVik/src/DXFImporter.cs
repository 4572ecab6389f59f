/*
 * Imports a DXF file into a Folder and offers no import options. After loading, each layer's
 * polygons are nested and oriented by even-odd depth, and then the folder's structure, paint order
 * and style are tidied.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
    public class DXFImporter : ILayerImporter, IFilterProvider
    {
        public List<FileType> FileTypes
        {
            get
            {
                List<FileType> res = new List<FileType>();
                res.Add(new FileType("AutoCAD Drawing Interchange Format (DXF)", "dxf"));
                return res;
            }
        }

        public Dynamo GetFileTypeOptions(string extension)
        {
            return null;
        }

        public Folder Import(string fileName)
        {
            DXFReader dxfReader = new DXFReader();
            Folder folder = dxfReader.LoadDXF(fileName);
            folder.RealizeStyle();
            foreach (Layer layer in folder.Units.OfType<Layer>())
            {
                layer.Nest();
                // Polygons at odd nesting depth become counter-clockwise outlines. The others
                // become clockwise holes.
                layer.DoAllStrictPolysEvenOdd((p, odd) =>
                    {
                        p.Hole = !odd;
                        p.Direction = odd ? DIR.CCW : DIR.CW;
                    });
            }
            folder.Collapse();
            folder.SetPaintOrder();
            folder.OptimizeStyle();
            return folder;
        }
    }
}
