/*
 * Models the DIMSTYLE table, keeping its entries as generic DXFUnknown items.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "DIMSTYLE", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFDimStyleTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFUnknown> DimStyles { get; set; }
  }
}
