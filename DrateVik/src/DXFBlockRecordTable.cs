/*
 * Models the BLOCK_RECORD table and its records. DXFBlocks.FindOrCreate gets a record from this
 * table by name, and that record's handle becomes the owner of the new block and of its end
 * marker, which ties each created block to an entry here.
 */
using QuavaFen;

namespace DrateVik
{
  [DXFType("TABLE", "BLOCK_RECORD", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFBlockRecordTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFBlockRecord> BlockRecords { get; set; }

    public DXFBlockRecord FindOrCreate(string name)
    {
      return FindOrCreateType<DXFBlockRecord>(BlockRecords, name, this);
    }
  }

  [DXFType("BLOCK_RECORD", "", "", false, AcadVersions.AC1006)]
  public class DXFBlockRecord : DXFTableRecord
  {
    [DXFCode(100, true, 0)]
    [System.ComponentModel.DefaultValue("AcDbBlockTableRecord")]
    public string SubClassBlockRecord { get; set; }

    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    [DXFCode(70, false, 0)]
    public int Flags { get; set; }
  }
}
