/*
 * Base for table records that maps the handle to group code 5, the owner to code 330, and a shared
 * subclass marker ahead of each record's own.
 */
using System.ComponentModel;

namespace DrateVik
{
  public class DXFTableRecord : DXFItem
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
    [DefaultValue("AcDbSymbolTableRecord")]
    public string SubClassTableRecord { get; set; }
  }
}
