/*
 * Builds a DXF document from a folder. SaveDXF sets the unit header variables and creates the
 * ENTITIES section. It then writes one DXF layer for the folder and for each non-empty top-level
 * layer, walks the folder through the SaveDXF extensions (which call back into AddEntity), and
 * saves. Entities is only assigned inside SaveDXF, so AddEntity is meant to be reached from there.
 */
using QuavaFen;
using System.Collections.Generic;
using System.Linq;

namespace DrateVik
{
    public class DXFWriter : DXFio
    {

        readonly Folder folder;

        private DXFEntities Entities;
        protected int LineStyleCount;

        public DXFWriter(Folder folder)
        {
            this.folder = folder;
        }

        public void SaveDXF(string fileName, DistanceUnits units = DistanceUnits.Millimeters)
        {
            DxfUnits dxfUnits;
            switch (units)
            {
                case DistanceUnits.Miles: dxfUnits = DxfUnits.Miles; break;
                case DistanceUnits.Feet: dxfUnits = DxfUnits.Feet; break;
                case DistanceUnits.Inches: dxfUnits = DxfUnits.Inches; break;
                case DistanceUnits.Kilometers: dxfUnits = DxfUnits.Kilometers; break;
                case DistanceUnits.Meters: dxfUnits = DxfUnits.Meters; break;
                case DistanceUnits.Centimeters: dxfUnits = DxfUnits.Centimeters; break;
                // Any unit not listed, Millimeters included, is written as millimetres.
                default: dxfUnits = DxfUnits.Millimeters ; break;
            }
            Sections.SetVariable("$INSUNITS", 70, dxfUnits);
            // The metric lookup is indexed by the enum's integer value and gives 1 for metric and
            // 0 otherwise.
            Sections.SetVariable("$MEASUREMENT", 70, MetricDistanceConverter.IsMetric[(int) units] ? 1 : 0);
            Entities = (DXFEntities) Sections.FindOrCreate(SectionNames.ENTITIES);
            DoLayers();
            DoEntities();
            TemplateStructure();
            Save(fileName);
        }

        public void AddEntity(DXFEntity e, string layerName, Style drawStyle)
        {
            // The colour number is set only for a non-empty line colour with non-zero alpha.
            // Otherwise the entity's colour number is left as it was.
            if (!drawStyle.LineColor.IsEmpty)
                if (drawStyle.LineColor.A != 0) e.ColorNumber = NumberOfColor(drawStyle.LineColor);
            var linetype = LineStyleToLinetype(drawStyle);
            if (linetype != null) e.LinetypeName = linetype.Name;
            e.LayerName = layerName;
            Entities.Entities.Add(e, Entities);
        }

        /// <summary>
        /// Returns null when there is no dash style, and Continuous for DashStyles.None. Otherwise
        /// it reuses a linetype whose Tag style matches, or creates one named after the dash style
        /// and tags it, so later matching styles find it.
        /// </summary>
        public DXFLinetype LineStyleToLinetype(Style linestyle)
        {
            if (linestyle?.DashStyle == null) return null;
            if (linestyle.DashStyle == DashStyles.None) return FindOrCreateLinetype("Continuous");
            if (!(FindTable("LTYPE") is DXFLinetypeTable lttable)) return null;
            var lt = lttable.Linetypes.Find(l => Style.LineStyleMatches(linestyle, l.Tag as Style));
            if (lt != null) return lt;
            var name = linestyle.DashStyle.Value.ToString();
            lt = FindOrCreateLinetype(name);
            lt.Tag = linestyle;
            return lt;
        }

        public static string LayerName(Layer layer)
        {
            // Uses the layer's name if it has one, otherwise its Id as text, or null when Id is 0.
            return !string.IsNullOrEmpty(layer.Name) ? layer.Name : layer.Id == 0 ? null : layer.Id.ToString();
        }

        public void DoLayers()
        {
            var n = 0;
            var layers = new List<Layer> {folder};
            layers.AddRange(folder.Units.OfType<Layer>());
            foreach (var l in layers)
            {
                if (l.Count == 0) continue;
                // Unnamed non-empty layers get Ids 1, 2 and so on here. LayerName then yields "1",
                // "2" for both layers and entities, so this must run before DoEntities.
                if (string.IsNullOrEmpty(l.Name)) l.Id = ++n;
                var layer = FindOrCreateLayer(LayerName(l));
                var color = NumberOfColor(l.Style.LineColor);
                // A negative colour number falls back to 7.
                layer.ColorNumber = color < 0 ? 7 : color;
                DXFLinetype lt;
                if (!l.Style.LineStyleEnabled) lt = FindOrCreateLinetype("Continuous");
                else lt = LineStyleToLinetype(l.Style);
                if (lt != null) layer.LinetypeName = lt.Name;
            }
        }

        public void DoEntities()
        {
            folder.SaveDXF(this);
        }
    }
}
