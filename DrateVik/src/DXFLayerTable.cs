/*
 * Models the LAYER table and its records. A layer is looked up by name with the indexer or fetched
 * or created through FindOrCreate. Frozen and Locked read and write single bits of a layer's Flags
 * value.
 */
using QuavaFen;
using System.ComponentModel;

namespace DrateVik
{
  [DXFType("TABLE", "LAYER", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFLayerTable : DXFTable
  {
    [DXFCode(-1, false, 70)]
    public DXFItemList<DXFLayer> Layers { get; set; }

    public DXFLayer this[string name] => Layers.Find(name);

    public DXFLayer FindOrCreate(string name)
    {
      return FindOrCreateType<DXFLayer>(Layers, name, this);
    }
  }

  [DXFType("LAYER", "", "", false, AcadVersions.AC1006)]
  public class DXFLayer : DXFTableRecord
  {
    [DXFCode(100, true, 0)]
    [DefaultValue("AcDbLayerTableRecord")]
    public string SubClassLayer { get; set; }

    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    [DXFCode(70, true, 0)]
    public int Flags { get; set; }

    public bool Frozen
    {
      get => (Flags & 1) != 0;
      set
      {
        // The XOR runs only when the state differs, so it flips bit 1 and leaves the other bits
        // alone; for example, Flags 5 with Frozen set to false becomes 4.
        if (Frozen != value) Flags ^= 1;
      }
    }

    public bool Locked
    {
      get => (Flags & 4) != 0;
      set
      {
        if (Locked != value) Flags ^= 4;
      }
    }

    [DXFCode(62, false, 0)]
    public int ColorNumber { get; set; }

    [DXFCode(6, true, 0)]
    public string LinetypeName { get; set; }

    [DXFCode(290, false, 0)]
    public bool PlottingFlag { get; set; }
  }
}
