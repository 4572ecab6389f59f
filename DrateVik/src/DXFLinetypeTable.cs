/*
 * Models the LTYPE table, its linetype records and the dash elements of each pattern. A linetype
 * carries an element count, a total pattern length and an array of elements. Each element is a
 * length with optional shape flags and offsets, all mapped to group codes by attributes.
 */
using System.ComponentModel;
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "LTYPE", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFLinetypeTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFLinetype> Linetypes { get; set; }

    public DXFLinetype this[string name] => Linetypes.Find(name);

    public DXFLinetype FindOrCreate(string name)
    {
      return FindOrCreateType<DXFLinetype>(Linetypes, name, this);
    }
  }

  [DXFType("LTYPE", "", "", false, AcadVersions.AC1006)]
  public class DXFLinetype : DXFTableRecord
  {
    [DXFCode(100, true, 0)]
    [DefaultValue("AcDbLinetypeTableRecord")]
    public string SubClassLinetype { get; set; }

    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    [DXFCode(70, true, 0)]
    public int Flags { get; set; }

    [DXFCode(3, true, 0)]
    [DefaultValue("_")]
    public string Description { get; set; }

    [DXFCode(72, true, 0)]
    [DefaultValue(65)]
    public int Alignment { get; set; }

    [DXFCode(73, true, 0)]
    public int NumberOfElements { get; set; }

    [DXFCode(40, true, 0)]
    public double TotalPatternLength { get; set; }

    /// <summary>
    /// The third attribute argument, 73, matches the group code of NumberOfElements, just as 70 on
    /// the table lists matches MaxEntries.
    /// </summary>
    [DXFCode(49, false, 73)]
    public DXFLinetypeElement[] Elements { get; set; }
  }

  public class DXFLinetypeElement
  {
    [DXFCode(49, true, 0)]
    public double Length { get; set; }

    [DXFCode(74, false, 0)]
    public int ComplexLinetype { get; set; }

    [DXFCode(44, false, 0)]
    public double Xoffset { get; set; }

    [DXFCode(45, false, 0)]
    public double Yoffset { get; set; }
  }
}
