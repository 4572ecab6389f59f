/*
 * Models the UCS table, keeping each entry as a generic DXFUnknown item.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "UCS", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFUcsTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFUnknown> Entries { get; set; }
  }
}
