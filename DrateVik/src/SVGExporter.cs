/*
 * Offers a single SVG file type with no extra options, and exports a folder by sizing an SVGExport
 * to the folder's bounds, letting the folder write itself into it and saving the result.
 */
using System.Collections.Generic;
using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// Exports a layer to an SVG file
    /// </summary>
    public class SVGExporter : ILayerExporter, IFilterProvider
    {
        public List<FileType> FileTypes
        {
            get
            {
                var fileTypes = new List<FileType>();
                fileTypes.Add(new FileType("Scalable Vector Graphics (SVG)",
                                                  new string[] { "svg" }));
                return fileTypes;
            }
        }

        public Dynamo GetFileTypeOptions(string extension)
        {
            return null;
        }

        /// <summary>
        /// Export the layer
        /// </summary>
        public void Export(Folder folder, string fileName)
        {
            var svgx = new SVGExport(folder.Bounds, DistanceUnits.Inches);
            // The folder must be written before WriteFile, which only serialises what is already
            // there.
            folder.SaveSVG(svgx);
            svgx.WriteFile(fileName);
        }


    }
}
