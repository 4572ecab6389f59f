/*
 * Exports a folder's drawing to a DXF file. It picks millimetres or inches from the application's
 * metric setting, scales the folder from millimetres into those units when they differ, and hands
 * it to DXFWriter. Export options are one lazily built Dynamo held in a static field, shared by
 * all instances and returned for any extension.
 */
using QuavaFen;
using System.Collections.Generic;

namespace DrateVik
{
    public class DXFExporter : ILayerExporter, IFilterProvider
    {
        private static Dynamo _Options;

        public List<FileType> FileTypes => new List<FileType>
        {
            new FileType("AutoCAD Drawing Interchange Format (DXF)", "dxf"),
        };

        public static Dynamo Options
        {
            get
            {
                if (_Options == null)
                {
                    _Options = Dynamo.FromDynInfo(DXFio.WritePreferences, DynInfo.GlobalDynInfo);
                    _Options.DisplayName = "DXF Export Options";
                    _Options.Description = "Options controlling the export of DXF files";
                }
                return _Options;
            }
        }

        public Dynamo GetFileTypeOptions(string extension) => Options;

        public void Export(Folder folder, string fileName)
        {
            var units = MetricConverter.Units == Units.Metric ? DistanceUnits.Millimeters : DistanceUnits.Inches;
            // Factor is one millimetre expressed in the target units: 1 for Millimeters, so no
            // scaling or clone happens, and about 0.03937 for Inches.
            var factor = MetricDistanceConverter.ConvertUnits(1.0, DistanceUnits.Millimeters, units);
            if (factor != 1.0)
            {
                // The scale is applied to the result of Clone rather than to the folder that was
                // passed in.
                folder = (Folder) folder.Clone();
                folder.Scale(factor);
            }
            new DXFWriter(folder).SaveDXF(fileName, units);
        }
    }
}
