/*
 * Wraps an item of unmodelled type as a list of sub-items that can be found by name.
 */
using QuavaFen;

namespace DrateVik
{
  public class DXFUnknown : DXFItem
  {
    [DXFCode(-1)]
    public DXFItemList<DXFItem> SubItems { get; set; }

    public DXFItem this[string name] => SubItems.Find(name);
  }
}
