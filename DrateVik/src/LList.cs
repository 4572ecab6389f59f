using System.Collections;
using System.Collections.Generic;

namespace DrateVik
{
    /// <summary>
    /// Node of an intrusive doubly linked list
    /// </summary>
    public class LListNode<T> where T : LListNode<T>
    {
        /// <summary>
        /// The setters are internal so that only LList relinks nodes.
        /// </summary>
        public T Next { get; internal set; }
        public T Previous { get; internal set; }
    }

    /// <summary>
    /// Intrusive doubly linked list: the nodes carry their own links
    /// </summary>
    public class LList<T> : IEnumerable<T> where T : LListNode<T>
    {
        public LList()
        {
        }

        public LList(IEnumerable<T> items)
        {
            foreach (var item in items)
                AddLast(item);
        }

        public T First { get; private set; }
        public T Last { get; private set; }

        /// <summary>
        /// A node belongs to one list at a time. Appending a node that is already linked overwrites
        /// its links without unlinking it from its old neighbours.
        /// </summary>
        public void AddLast(T item)
        {
            item.Previous = Last;
            item.Next = null;
            if (Last != null)
                Last.Next = item;
            else
                First = item;
            Last = item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The walk follows Next live, so relinking during enumeration changes what is visited.
            for (var n = First; n != null; n = n.Next)
                yield return n;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
