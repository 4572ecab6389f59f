/*
 * Models the STYLE table of text styles. A style is looked up by name with the indexer or fetched
 * or created through FindOrCreate. Each style maps its font file names, heights, width factor,
 * oblique angle and text generation flags to group codes.
 */
using System.ComponentModel;
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "STYLE", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFStyleTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFStyle> Styles { get; set; }

    public DXFStyle this[string name] => Styles.Find(name);

    public DXFStyle FindOrCreate(string name)
    {
      return FindOrCreateType<DXFStyle>(Styles, name, this);
    }
  }

  [DXFType("STYLE", "", "", false, AcadVersions.AC1006)]
  public class DXFStyle : DXFTableRecord
  {
    [DXFCode(100, true, 0)]
    [DefaultValue("AcDbTextStyleTableRecord")]
    public string SubClassStyle { get; set; }

    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    /// <summary>
    /// Group code 1071 lies in the range of DXF extended data codes, unlike the other codes here.
    /// </summary>
    [DXFCode(1071, false, 0)]
    public int TrueTypeInfo { get; set; }

    [DXFCode(70, true, 0)]
    public int Flags { get; set; }

    [DXFCode(40, true, 0)]
    public double FixedTextHeight { get; set; }

    /// <summary>
    /// WidthFactor and LastHeightUsed declare 1.0 as their default value, while the other numbers
    /// declare none.
    /// </summary>
    [DXFCode(41, true, 0)]
    [DefaultValue(1.0)]
    public double WidthFactor { get; set; }

    [DXFCode(50, true, 0)]
    public double ObliqueAngle { get; set; }

    [DXFCode(71, true, 0)]
    public int TextGenFlags { get; set; }

    [DXFCode(42, true, 0)]
    [DefaultValue(1.0)]
    public double LastHeightUsed { get; set; }

    [DXFCode(3, true, 0)]
    public string PrimaryFontFileName { get; set; }

    [DXFCode(4, false, 0)]
    public string BigFontFileName { get; set; }
  }
}
