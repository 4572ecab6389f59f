/*
 * Models the VIEW table, keeping each entry as a generic DXFUnknown item.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "VIEW", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFViewTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFUnknown> Views { get; set; }
  }
}
