/*
 * Holds a DXF document as Sections, which DXFReader fills and Save writes back line by line
 * through PutLine. TemplateStructure adds the header variable, tables, records and blocks an R2000
 * reader needs, and ColorOfNumber and NumberOfColor convert between ACI numbers and colours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// Holds a DXF document: its sections, tables and colours, and writes it
    /// </summary>
    public class DXFio : IDXFWriter
    {
        public static DXFWriteSettings WritePreferences = new DXFWriteSettings();

        public DXFSections Sections = new DXFSections();

        /// <summary>
        /// Set only while Save runs, so PutLine works only during Sections.Write.
        /// </summary>
        private TextWriter writer;

        public bool VerboseOutput => true;

        /// <summary>
        /// With no arguments fmt is written as it stands, so braces in it need no escaping;
        /// otherwise numbers are formatted with the invariant culture.
        /// </summary>
        public void PutLine(string fmt, params object[] args)
        {
            writer.WriteLine(args.Length == 0 ? fmt : string.Format(Conversion.InvariantCulture, fmt, args));
        }

        /// <summary>
        /// Tables are sorted by this order; a name missing from it gets index -1 and sorts first.
        /// </summary>
        static readonly string[] TableOrder = { "VPORT", "LTYPE", "LAYER", "STYLE", "VIEW", "UCS", "APPID", "DIMSTYLE", "BLOCK_RECORD" };

        /// <summary>
        /// Add the sections, tables and records an R2000 reader requires
        /// </summary>
        public void TemplateStructure()
        {
            var header = (DXFHeader)Sections.FindOrCreate(SectionNames.HEADER);
            if (header.GetVariable("$ACADVER") == null)
                header.Variables.Insert(0, new DXFHeaderVariable("$ACADVER", 1, AcadVersions.AC1015.ToString()));
            var tables = (DXFTables)Sections.FindOrCreate(SectionNames.TABLES);
            foreach (var name in TableOrder) tables.FindOrCreate(name);
            tables.Tables.Sort((a, b) => Array.IndexOf(TableOrder, a.Name) - Array.IndexOf(TableOrder, b.Name));
            FindOrCreateLinetype("ByBlock");
            FindOrCreateLinetype("ByLayer");
            FindOrCreateLinetype("Continuous");
            FindOrCreateLayer("0");
            ((DXFStyleTable)tables["STYLE"]).FindOrCreate("Standard").PrimaryFontFileName = "txt";
            ((DXFAppidTable)tables["APPID"]).FindOrCreate("ACAD");
            var blocks = (DXFBlocks)Sections.FindOrCreate(SectionNames.BLOCKS);
            foreach (var name in new[] { "*Model_Space", "*Paper_Space" })
                blocks.FindOrCreate(name).BlockName = name;
            var modelSpace = ((DXFBlockRecordTable)tables["BLOCK_RECORD"]).FindOrCreate("*Model_Space");
            var entities = (DXFEntities)Sections.FindOrCreate(SectionNames.ENTITIES);
            // Every entity among the section's items is given the *Model_Space block record as its
            // owner.
            foreach (var e in entities.AllItems().OfType<DXFEntity>()) e.Owner = modelSpace.Handle;
        }

        public void Save(string fileName)
        {
            Sections.Tokenize();
            using (writer = new StreamWriter(fileName))
                Sections.Write(this);
            writer = null;
        }

        public DXFTable FindTable(string name)
        {
            return (Sections["TABLES"] as DXFTables)?[name];
        }

        public DXFLinetype FindOrCreateLinetype(string name)
        {
            var tables = (DXFTables)Sections.FindOrCreate(SectionNames.TABLES);
            return ((DXFLinetypeTable)tables.FindOrCreate("LTYPE")).FindOrCreate(name);
        }

        public DXFLayer FindOrCreateLayer(string name)
        {
            var tables = (DXFTables)Sections.FindOrCreate(SectionNames.TABLES);
            var layer = ((DXFLayerTable)tables.FindOrCreate("LAYER")).FindOrCreate(name);
            // A null linetype marks a layer not yet set up, which gets Continuous and colour 7;
            // existing layers keep their values.
            if (layer.LinetypeName == null)
            {
                layer.LinetypeName = "Continuous";
                layer.ColorNumber = 7;
            }
            return layer;
        }

        /// <summary>
        /// The colour of an AutoCAD Color Index
        /// </summary>
        public static Color ColorOfNumber(int aci)
        {
            // The absolute value modulo 256 keeps any int in range: -1 gives 1, and 256 gives 0,
            // black.
            return DXFData.AciColors[Math.Abs(aci) % 256];
        }

        /// <summary>
        /// The nearest AutoCAD Color Index of a colour, -1 for none
        /// </summary>
        public int NumberOfColor(Color color)
        {
            if (color.IsEmpty || color.A == 0) return -1;
            int best = -1, bestDist = int.MaxValue;
            // Index 0 is never returned, and alpha is ignored; only a strictly smaller squared RGB
            // distance replaces the best, so ties keep the lower index. E.g. (255,0,0) matches
            // index 1 at distance 0.
            for (int i = 1; i < 256; i++)
            {
                var c = DXFData.AciColors[i];
                int dr = c.R - color.R, dg = c.G - color.G, db = c.B - color.B, d = dr * dr + dg * dg + db * db;
                if (d < bestDist)
                {
                    best = i;
                    bestDist = d;
                }
            }
            return best;
        }
    }
}
