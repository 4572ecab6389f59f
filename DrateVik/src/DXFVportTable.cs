/*
 * Models the VPORT table, keeping each entry as a generic DXFUnknown item.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "VPORT", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFVportTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFUnknown> Vports { get; set; }
  }
}
