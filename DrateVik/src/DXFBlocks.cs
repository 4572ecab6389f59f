/*
 * Holds the BLOCKS section as one flat list in which a block and its end marker are separate
 * entries. FindOrCreate returns an existing block by name. Otherwise it finds the matching
 * BLOCK_RECORD through the root's TABLES section, then appends a DXFBlock and a DXFEndBlock that
 * both name that record's handle as owner.
 */
using QuavaFen;
using System.Linq;

namespace DrateVik
{
  [DXFType("SECTION", "BLOCKS", "ENDSEC", false, AcadVersions.AC1006)]
  public class DXFBlocks : DXFSection
  {
    [DXFCode(-1, false, 0)]
    public DXFItemList<DXFBlockItem> Blocks { get; set; }

    public DXFBlock this[string name] => Blocks.OfType<DXFBlock>().FirstOrDefault(b => b.Name == name);

    public DXFBlock FindOrCreate(string name)
    {
      var block = Blocks.OfType<DXFBlock>().FirstOrDefault(b => b.Name == name);
      if (block != null)
        return block;

      // The TABLES section and its BLOCK_RECORD table are found or created first, so the new items
      // have a record to name as owner.
      var tables = Root.FindOrCreate(SectionNames.TABLES) as DXFTables;
      var blockRecordTable = tables.FindOrCreate("BLOCK_RECORD") as DXFBlockRecordTable;
      var blockRecord = blockRecordTable.FindOrCreate(name);

      block = new DXFBlock();
      block.Owner = blockRecord.GetHandle();
      block.Name = name;
      Blocks.Add(block, this);

      // The end marker is appended straight after its block, so the pair stays adjacent in the
      // list.
      DXFEndBlock endBlock = new DXFEndBlock();
      endBlock.Owner = blockRecord.GetHandle();
      Blocks.Add(endBlock, this);

      return block;
    }
  }

  public class DXFBlockItem : DXFItem
  {
    [DXFCode(5, true, 0)]
    public override int Handle
    {
      get => base.Handle;
      set => base.Handle = value;
    }

    [DXFCode(330, true, 0)]
    public override int Owner
    {
      get => base.Owner;
      set => base.Owner = value;
    }

    [DXFCode(100, true, 0)]
    [System.ComponentModel.DefaultValue("AcDbEntity")]
    public string SubClassBlockItem { get; set; }

    [DXFCode(8, true, 0)]
    [System.ComponentModel.DefaultValue("0")]
    public string LayerName { get; set; }
  }
}
