/*
 * A list of DXF items that can set each item's Parent as it is added, and finds the first item
 * whose Name matches, ignoring case, or null when none does.
 */
using System;
using System.Collections.Generic;

namespace DrateVik
{
    /// <summary>
    /// The child items of a DXFItem
    /// </summary>
    public class DXFItemList<T> : List<T> where T : DXFItem
    {
        public void Add(T item, DXFItem parent)
        {
            item.Parent = parent;
            Add(item);
        }

        public T Find(string name) => Find(i => string.Compare(i.Name, name, StringComparison.OrdinalIgnoreCase) == 0);
    }
}
