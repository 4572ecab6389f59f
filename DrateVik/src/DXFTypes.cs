using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;

namespace DrateVik
{
    /// <summary>
    /// DXF version tags ($ACADVER)
    /// </summary>
    public enum AcadVersions { AC1006, AC1009, AC1012, AC1015 }

    /// <summary>
    /// Value class of a DXF group code
    /// </summary>
    public enum DXFCodeTypes { Unknown, String, Comment, Double, Int16, Int32, Int64, HexHandle, HexBinaryChunk, Bool }

    /// <summary>
    /// $INSUNITS values
    /// </summary>
    public enum DxfUnits { Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

    /// <summary>
    /// Maps a property to a DXF group code. Code -1 marks the child item list,
    /// CountCode names the code of the property holding the element count of an array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DXFCodeAttribute : Attribute
    {
        /// <summary>
        /// By default a code is optional and has no count code.
        /// </summary>
        public DXFCodeAttribute(int code, bool required = false, int countCode = 0)
        {
            Code = code;
            Required = required;
            CountCode = countCode;
        }

        public int Code { get; }
        public bool Required { get; }
        public int CountCode { get; }
    }

    /// <summary>
    /// Maps a class to the name of its 0 code, "PARENTTYPE:PARENTNAME" being the fallback for
    /// any item under that parent and ItemName "*" the fallback for any name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DXFTypeAttribute : Attribute
    {
        public DXFTypeAttribute(string typeName, string itemName, string terminator, bool terminatorIsItem, AcadVersions version)
        {
            TypeName = typeName;
            ItemName = itemName;
            Terminator = terminator;
            TerminatorIsItem = terminatorIsItem;
            Version = version;
        }

        public string TypeName { get; }
        public string ItemName { get; }
        public string Terminator { get; }
        public bool TerminatorIsItem { get; }
        public AcadVersions Version { get; }
        public Type ItemType { get; set; }
    }

    /// <summary>
    /// A cached group code attribute, its property and its default value
    /// </summary>
    public class ItemPropData
    {
        public DXFCodeAttribute codeAttr;
        public PropertyInfo pi;
        public object defValue;

        public ItemPropData(DXFCodeAttribute codeAttr, PropertyInfo pi, object defValue)
        {
            this.codeAttr = codeAttr;
            this.pi = pi;
            this.defValue = defValue;
        }
    }

    public class DXFItemConverter : ExpandableObjectConverter
    {
    }

    /// <summary>
    /// The AutoCAD Color Index (ACI) table
    /// </summary>
    public static class DXFData
    {
        /// <summary>
        /// Holds the 256 ACI colours, indexed by colour number, and is built once when the type
        /// initializes.
        /// </summary>
        public static readonly Color[] AciColors = MakeAciColors();

        static Color[] MakeAciColors()
        {
            var c = new Color[256];
            c[0] = Color.Black;
            int[] basic = { 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0x000000, 0x808080, 0xC0C0C0 };
            // Color.FromArgb(int) of an 0xRRGGBB value has alpha 0, so alpha is forced to 255.
            // NumberOfColor treats alpha 0 as no colour.
            for (int i = 1; i <= 9; i++) c[i] = Color.FromArgb(255, Color.FromArgb(basic[i - 1]));
            // 10..249: 24 hues of 15 degrees, 5 values, full and half saturation
            int[] values = { 255, 204, 153, 127, 76 };
            for (int i = 10; i < 250; i++)
            {
                // i/10-1 gives the hue index 0..23, 15 degrees each, which is then turned into a
                // 60-degree sector position. Pairs of indexes share a value, and odd indexes get
                // min = v/2. For example, i=21 gives h=0.25, v=255, min=127.5 and RGB
                // (255,159,127).
                double h = (i / 10 - 1) * 15 / 60.0, v = values[i % 10 / 2], min = i % 2 == 0 ? 0 : v / 2;
                int sector = (int)h;
                // Within a sector, up rises linearly from min to v and down falls linearly from v
                // to min.
                double f = h - sector, up = min + (v - min) * f, down = v - (v - min) * f;
                double r, g, b;
                switch (sector)
                {
                    case 0: r = v; g = up; b = min; break;
                    case 1: r = down; g = v; b = min; break;
                    case 2: r = min; g = v; b = up; break;
                    case 3: r = min; g = down; b = v; break;
                    case 4: r = up; g = min; b = v; break;
                    // This case is sector 5, since h never exceeds 23*15/60 = 5.75.
                    default: r = v; g = min; b = down; break;
                }
                // The fractions are truncated toward zero, and this overload makes the colour
                // opaque.
                c[i] = Color.FromArgb((int)r, (int)g, (int)b);
            }
            int[] grays = { 51, 80, 105, 130, 190, 255 };
            // Indexes 250..255 are greys that get lighter with the index.
            for (int i = 250; i < 256; i++) c[i] = Color.FromArgb(grays[i - 250], grays[i - 250], grays[i - 250]);
            return c;
        }
    }
}
