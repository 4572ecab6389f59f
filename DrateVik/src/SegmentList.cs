/*
 * Keeps the segments of one Poly as a circular doubly linked list whose links live on the segments
 * themselves. First is the only stored anchor, Last is First's circular predecessor, and a segment
 * counts as a member when its Poly() equals this list's Poly. All linking and unlinking goes
 * through three private core methods, which maintain Count and bump a version number that the
 * enumerator checks. Public add methods validate, link, then attach the segment to the Poly. The
 * move and splice methods pull segments out of another list through its core removal before adding
 * them here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using QuavaFen;

namespace DrateVik
{
    public class SegmentList : ICollection<Segment>, ICollection
    {
        public Poly Poly;

        public SegmentList(Poly poly)
        {
            Poly = poly;
        }

        /// <summary>
        /// Count changes only in the core insert and remove methods and in Clear.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Count { get; private set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _version;

        public Segment First { get; private set; }

        /// <summary>
        /// Because the ring is closed, the segment before First is the tail, so Last needs no walk.
        /// </summary>
        public Segment Last
        {
            get
            {
                var f = First;

                return f == null ? null : f.PrevCircular();
            }
        }

        public void SetFirst(Segment node)
        {
            ValidateSeg(node);
            First = node;
        }

        /// <summary>
        /// Inserting before seg's circular successor places newSeg right after seg; when seg is
        /// Last, newSeg lands between Last and First and becomes the new Last. A null seg adds at
        /// the front. A null or zero-length non-phantom newSeg is silently ignored.
        /// </summary>
        public void AddAfter(Segment seg, Segment newSeg)
        {
            if (!ValidateNewSeg(newSeg)) {
                return;
            }
            if (seg == null) {
                AddFirst(newSeg);
                return;
            }
            ValidateSeg(seg);
            _coreInsertSegBefore(seg.NextCircular(), newSeg);
            newSeg.SetPoly(Poly);
        }

        /// <summary>
        /// A null seg appends at the end. Inserting before First would leave newSeg as the ring's
        /// tail, so First is moved to it.
        /// </summary>
        public void AddBefore(Segment seg, Segment newSeg)
        {
            if (!ValidateNewSeg(newSeg)) {
                return;
            }
            if (seg == null) {
                AddLast(newSeg);
                return;
            }
            ValidateSeg(seg);
            _coreInsertSegBefore(seg, newSeg);
            newSeg.SetPoly(Poly);
            if (seg == First) {
                First = newSeg;
            }
        }

        public void AddFirst(Segment seg)
        {
            if (!ValidateNewSeg(seg)) {
                return;
            }
            if (First == null) {
                _coreInsertSegToEmptyList(seg);
            } else {
                _coreInsertSegBefore(First, seg);
                First = seg;
            }
            seg.SetPoly(Poly);
        }

        /// <summary>
        /// Inserting before First makes the segment the new Last while First stays put; AddFirst
        /// differs only by moving First.
        /// </summary>
        public void AddLast(Segment seg)
        {
            if (!ValidateNewSeg(seg)) {
                return;
            }
            if (First == null) {
                _coreInsertSegToEmptyList(seg);
            } else {
                _coreInsertSegBefore(First, seg);
            }
            seg.SetPoly(Poly);
        }

        public void AddLast(params Segment[] list)
        {
            foreach (var t in list)
                AddLast(t);
        }

        public void AddRange(IEnumerable<Segment> items)
        {
            foreach (var item in items)
                AddLast(item);
        }

        /// <summary>
        /// Walks from First with NextLoop, so access costs index steps. A negative index throws,
        /// and so does reaching a null neighbour before index hits zero.
        /// </summary>
        public Segment this[int index]
        {
            get
            {
                if (index < 0) {
                    throw new IndexOutOfRangeException();
                }
                var seg = First;
                while (true) {
                    if (seg == null) {
                        throw new IndexOutOfRangeException();
                    }
                    if (index == 0) {
                        break;
                    }
                    seg = seg.NextLoop();
                    index--;
                }
                return seg;
            }
        }

        /// <summary>
        /// Membership is judged by Poly ownership, so a null segment or one from another list
        /// returns false instead of throwing.
        /// </summary>
        public bool Remove(Segment seg)
        {
            if (!Contains(seg)) {
                return false;
            }
            ValidateSeg(seg);
            _coreRemoveSeg(seg);
            return true;
        }

        public void Remove(IEnumerable<Segment> list)
        {
            foreach (var e in list)
                Remove(e);
        }

        public Segment RemoveFirst()
        {
            if (First == null) {
                throw new InvalidOperationException("Poly is empty");
            }
            return _coreRemoveSeg(First);
        }

        public Segment RemoveLast()
        {
            if (Last == null) {
                throw new InvalidOperationException("Poly is empty");
            }
            return _coreRemoveSeg(Last);
        }

        /// <summary>
        /// index may equal Count, which appends; larger values throw, and negative ones throw from
        /// the indexer.
        /// </summary>
        public void InsertAt(int index, Segment newSeg)
        {
            if (index > Count) {
                throw new IndexOutOfRangeException();
            }
            if (index == Count) {
                AddLast(newSeg);
                return;
            }
            var t = this[index];
            AddBefore(t, newSeg);
        }

        /// <summary>
        /// Each item is inserted before the same segment t, so the items keep their enumeration
        /// order ahead of t. If t is First, only the first item becomes First, because later calls
        /// insert before t, which is then no longer First.
        /// </summary>
        public void InsertAt(int index, IEnumerable<Segment> list)
        {
            if (index > Count) {
                throw new IndexOutOfRangeException();
            }
            if (index == Count) {
                AddRange(list);
                return;
            }
            var t = this[index];
            foreach (var e in list) {
                AddBefore(t, e);
            }
        }

        /// <summary>
        /// Takes p's segments from its tail and adds each one at the front, so their order is kept
        /// ahead of the existing segments, and p ends empty. A zero-length non-phantom segment is
        /// removed from p but not added here, because ValidateNewSeg rejects it.
        /// </summary>
        public void Prepend(SegmentList p)
        {
            while (p.Count != 0) {
                AddFirst(p._coreRemoveSeg(p.Last));
            }
        }

        /// <summary>
        /// Drains p from its head onto the end, so p's segments follow the existing ones in their
        /// original order.
        /// </summary>
        public void Append(SegmentList p)
        {
            while (p.Count != 0) {
                AddLast(p._coreRemoveSeg(p.First));
            }
        }

        /// <summary>
        ///     Splices the specified seg-first-last into the poly after the specified insertion point.
        ///     If insertion point is null, splices onto the end of poly.
        /// </summary>
        public void SpliceLoop(Segment seg, SegmentList other, Segment first = null, Segment last = null)
        {
            if (first == null) {
                first = other.First;
                if (first == null) {
                    return;
                }
            }
            if (last == null) {
                last = other.Last;
            }
            // next is read before first is unlinked from other, since removal changes the links it
            // would be read from. Each moved segment becomes the insertion point for the next one,
            // so the run keeps its order. The walk stops after last, or when NextLoop in other
            // returns null.
            while (true) {
                var next = first.NextLoop();
                other._coreRemoveSeg(first);
                if (seg == null) {
                    AddLast(first);
                } else {
                    AddAfter(seg, first);
                }
                if (first == last || next == null) {
                    break;
                }
                seg = first;
                first = next;
            }
        }

        public void Reverse()
        {
            // Captures Next before swapping each segment's circular links, so the ring runs
            // backwards, and the segment whose Next was null, the old tail, becomes First.
            // Example: A,B,C becomes C,B,A, and then each segment's own Reverse is called.
            for (var s = First; s != null;) {
                var next = s.Next();
                var nextCircular = s.NextCircular();
                s.SetNextCircular(s.PrevCircular());
                s.SetPrevCircular(nextCircular);
                if (next == null) {
                    First = s;
                }
                s = next;
            }
            _version++;
            foreach (var seg in this) {
                seg.Reverse();
            }
        }

        public void Clear()
        {
            // Reads Next before each segment is invalidated so that every segment is visited once;
            // First and Count are reset only afterwards.
            var seg = First;
            while (seg != null) {
                var temp = seg;
                seg = seg.Next();
                temp._invalidate();
            }
            First = null;
            Count = 0;
            _version++;
        }

        /// <summary>
        /// Membership is decided by ownership, so no walk is needed.
        /// </summary>
        public bool Contains(Segment seg)
        {
            return seg != null && seg.Poly() == Poly;
        }

        public void CopyTo(Segment[] array, int index)
        {
            if (array == null) {
                throw new ArgumentNullException(nameof(array));
            }
            if (index < 0 || index > array.Length) {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            if (array.Length - index < Count) {
                throw new ArgumentException("Insufficient space in destination array");
            }
            // Copies once around the ring and stops when the walk returns to First; an empty list
            // copies nothing.
            var seg = First;
            if (seg != null) {
                do {
                    array[index++] = seg;
                    seg = seg.NextCircular();
                } while (seg != First);
            }
        }
        

        /// <summary>
        /// Links newSeg between seg and its old predecessor. The predecessor's forward link must be
        /// set before seg's back link is overwritten, since that step reads the old value. In a
        /// one-segment ring seg is its own predecessor, and the result is a two-segment ring.
        /// </summary>
        private void _coreInsertSegBefore(Segment seg, Segment newSeg) {
            newSeg.SetNextCircular(seg);
            newSeg.SetPrevCircular(seg.PrevCircular());
            seg.PrevCircular().SetNextCircular(newSeg);
            seg.SetPrevCircular(newSeg);
            _version++;
            Count++;
        }

        /// <summary>
        /// A lone segment links to itself both ways; this is the ring form that walks rely on to
        /// stop at First.
        /// </summary>
        private void _coreInsertSegToEmptyList(Segment newSeg) {
            newSeg.SetNextCircular(newSeg);
            newSeg.SetPrevCircular(newSeg);
            First = newSeg;
            _version++;
            Count++;
        }

        /// <summary>
        /// Performs no membership check, so seg must belong to this list. A segment linked to
        /// itself is the only one, and removing it empties the list. Otherwise its neighbours are
        /// joined around it; seg's own links are untouched until _invalidate, so First can still
        /// advance to seg's old successor.
        /// </summary>
        private Segment _coreRemoveSeg(Segment seg) {
            if (seg.NextCircular() == seg) {
                First = null;
            } else {
                seg.NextCircular().SetPrevCircular(seg.PrevCircular());
                seg.PrevCircular().SetNextCircular(seg.NextCircular());
                if (First == seg) {
                    First = seg.NextCircular();
                }
            }
            seg._invalidate();
            Count--;
            _version++;
            return seg;
        }

        /// <summary>
        /// Guards operations on an existing member: null throws ArgumentNullException, and a
        /// segment owned by another Poly throws InvalidOperationException.
        /// </summary>
        private void ValidateSeg(Segment seg)
        {
            if (seg == null) {
                throw new ArgumentNullException(nameof(seg));
            }
            if (seg.Poly() != Poly) {
                throw new InvalidOperationException("seg does not belong to this Poly");
            }
        }

        /// <summary>
        /// Returns false, so the add methods quietly skip the segment, for null and for zero-length
        /// segments that are not phantom. A segment still attached to any Poly throws instead.
        /// </summary>
        private bool ValidateNewSeg(Segment seg)
        {
            if (seg == null) {
                return false;
            }
            if (!seg.Phantom && seg.LengthEQ0) {
                return false;
            }
            if (seg.Poly() != null) {
                throw new InvalidOperationException("new seg already attached to a Poly");
            }
            return true;
        }

        #region Interface ICollection<T>

        /// <summary>
        /// Appends like AddLast, including its silent skip of null or zero-length segments.
        /// </summary>
        void ICollection<Segment>.Add(Segment value)
        {
            AddLast(value);
        }

        #endregion

        #region Interface ICollection<T>

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool ICollection<Segment>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// A Segment[] goes to the typed copy. Any other one-dimensional, zero-based array must
        /// have an element type related to Segment and be castable to object[]. A store the runtime
        /// rejects with ArrayTypeMismatchException is reported as ArgumentException.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            if (array == null) {
                throw new ArgumentNullException(nameof(array));
            }
            if (array.Rank != 1) {
                throw new ArgumentException("array must be single-dimensional");
            }
            if (array.GetLowerBound(0) != 0) {
                throw new ArgumentException("array must have zero lower bound");
            }
            if (index < 0) {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            if (array.Length - index < Count) {
                throw new ArgumentException("Insufficient space in destination array");
            }

            var segArray = array as Segment[];
            if (segArray != null) {
                CopyTo(segArray, index);
            } else {
                var targetType = array.GetType().GetElementType();
                var sourceType = typeof(Segment);
                if (!(targetType.IsAssignableFrom(sourceType) || sourceType.IsAssignableFrom(targetType))) {
                    throw new ArgumentException("Invalid array type");
                }
                var objects = array as object[];
                if (objects == null) {
                    throw new ArgumentException("Invalid array type");
                }
                var node = First;
                try {
                    if (node != null) {
                        do {
                            objects[index++] = node;
                            node = node.NextCircular();
                        } while (node != First);
                    }
                } catch (ArrayTypeMismatchException) {
                    throw new ArgumentException("Invalid array type");
                }
            }
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public object SyncRoot
        {
            // Created lazily; CompareExchange installs an object only if none is set yet, so
            // racing callers all get the same instance.
            get
            {
                if (_syncRoot == null) {
                    Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                }
                return _syncRoot;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private object _syncRoot;

        #region Interface ICollection

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsSynchronized
        {
            // Reports false: the list does no locking of its own, and callers that share it must
            // lock SyncRoot themselves.
            get { return false; }
        }

        #endregion

        IEnumerator<Segment> IEnumerable<Segment>.GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        ///     Enumerates the elements of an Poly.
        /// </summary>
        [DebuggerStepThrough]
        public struct Enumerator : IEnumerator<Segment>
        {
            /// <summary>
            /// list and version record the collection and its version at creation; seg is the next
            /// segment to hand out and becomes null once the walk returns to First.
            /// </summary>
            private readonly SegmentList list;
            private Segment seg;
            private readonly int version;

            internal Enumerator(SegmentList p)
            {
                list = p;
                version = list._version;
                seg = list.First;
                current = null;
                index = 0;
            }

            Segment IEnumerator<Segment>.Current => current;

            public object Current
            {
                get
                {
                    // index 0 means no successful MoveNext yet, and Count + 1 means the end was
                    // reached. Only this non-generic Current checks this; the generic one returns
                    // current as it is.
                    if (index == 0 || index == list.Count + 1) {
                        throw new InvalidOperationException(
                            "The enumerator is positioned before the first Segment of the collection or after the last Segment");
                    }
                    return current;
                }
            }

            public bool MoveNext()
            {
                // Any change to the list since creation throws. Each success advances one step
                // round the ring, and landing back on First sets seg to null so that the next call
                // reports the end; an empty list ends at once.
                if (version != list._version) {
                    throw new InvalidOperationException("The collection was modified after the enumerator was created");
                }
                if (seg == null) {
                    index = list.Count + 1;
                    return false;
                }
                index++;
                current = seg;
                seg = seg.NextCircular();
                if (seg == list.First) {
                    seg = null;
                }
                return true;
            }

            public void Reset()
            {
                // Reset also rejects a modified list, then rewinds to First with index back at
                // zero.
                if (version != list._version) {
                    throw new InvalidOperationException("The collection was modified after the enumerator was created");
                }
                current = null;
                seg = list.First;
                index = 0;
            }

            /// <summary>
            /// current stays null until the first successful MoveNext.
            /// </summary>
            private Segment current;
            private int index;

            public void Dispose()
            {
            }
        }
    }
}
