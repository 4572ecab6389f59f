/*
 * Models the APPID table and its records, with each property mapped to a group code by attributes.
 * FindOrCreate passes the AppIDs list and this table to the inherited FindOrCreateType helper to
 * get a record by name.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "APPID", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFAppidTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFAppid> AppIDs { get; set; }

    public DXFAppid FindOrCreate(string name)
    {
      return FindOrCreateType<DXFAppid>(AppIDs, name, this);
    }
  }

  [DXFType("APPID", "", "", false, AcadVersions.AC1006)]
  public class DXFAppid : DXFTableRecord
  {
    [DXFCode(100, true, 0)]
    [System.ComponentModel.DefaultValue("AcDbRegAppTableRecord")]
    public string SubClassAppid { get; set; }

    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    [DXFCode(70, true, 0)]
    public int Flags { get; set; }
  }
}
