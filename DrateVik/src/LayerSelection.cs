/*
 * Keeps an ordered list of selected tree items (Segments and Units) in which no item is held
 * together with one of its ancestors, where an item's parent is found through OParent. Each change
 * to the list raises Changed and drops the cached handle list, so GetHandles rebuilds it on its
 * next call. Translate, Delete and FindSelectedRun treat a chain of adjacent selected segments as
 * one run, so a polyline stays joined when part of it moves. SaveXml writes each item as an index
 * path from its root, and LoadXml follows those paths from a given folder back to a selection.
 */
using QuavaFen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace DrateVik
{
    public class LayerSelection : ISelection, ITransformable
    {
        /// <summary>
        /// Raised by OnChanged. Clear raises it even when the list was already empty, and AddFirst
        /// raises it whenever it gets a LayerSelection.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Static, so one flag covers every selection. When it is false, GetHandles returns a fresh
        /// empty list and discards the cache.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public static bool ShowHandles { get; set; } = true;

        /// <summary>
        /// The order matters: DescendPath uses the first item by default, and AddFirst moves items
        /// to the front.
        /// </summary>
        readonly List<object> list = new List<object>();

        public LayerSelection() { }
        public LayerSelection(object o) { Add(o); }
        public LayerSelection(LayerSelection sel) { Add(sel); }
        /// <summary>
        /// Each constructor goes through Add, so duplicates and nested items are filtered as usual.
        /// A null sequence gives an empty selection.
        /// </summary>
        public LayerSelection(IEnumerable<object> sel)
        {
            if (sel == null) return;
            foreach (var o in sel)
                Add(o);
        }

        /// <summary>
        /// A Segment's parent is its Poly. Any other object is read as a Unit and its Parent is
        /// returned.
        /// </summary>
        public static Unit OParent(object o)
        {
            Segment seg = o as Segment;
            return seg == null ? (o as Unit).Parent : seg.Poly();
        }

        /// <summary>
        /// The cache is cleared after the handlers run, so a handler that calls GetHandles still
        /// gets the old list.
        /// </summary>
        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
            this.Handles = null;    // clear Handles cache
        }

        public IReadOnlyList<object> Items => list;
        public void Clear()
        {
            list.Clear();
            OnChanged();
        }
        public int Count => list.Count;
        /// <summary>
        /// Walks up through OParent until it reaches null, then reverses the list so the root comes
        /// first. For example, segment s in poly P in a root folder F gives [F, P, s]. An empty
        /// selection returns nothing, even when item is given.
        /// </summary>
        public IEnumerable<object> DescendPath(object item = null)
        {
            if (item == null && list.Count != 0) item = list[0];
            var lstObjs = new List<object>();
            if (list.Count != 0)
            {
                for (object o = item; o != null; o = OParent(o))
                    lstObjs.Add(o);
                lstObjs.Reverse();
                return lstObjs;
            }
            return Enumerable.Empty<object>();
        }
        /// <summary>
        /// True when ancestor is a parent of child at any depth. An object is not its own
        /// descendant.
        /// </summary>
        bool IsDescendant(object child, object ancestor)
        {
            for (; child != null; child = OParent(child))
                if (OParent(child) == ancestor)
                    return true;
            return false;
        }
        /// <summary>
        /// Ignores null, duplicates and anything that is not a Segment or Unit. If an ancestor of g
        /// is already selected, g is dropped. Otherwise every selected descendant of g is removed
        /// and g is appended. For example, with poly P selected, adding one of its segments does
        /// nothing; with that segment selected, adding P replaces it.
        /// </summary>
        public void Add(object g)
        {
            if (g == null) return;
            if (!list.Contains(g))
                if (g is Segment || g is Unit)
                {
                    if (list.Any(o => IsDescendant(g, o))) return;
                    while (true)
                    {
                        var descendant = list.FirstOrDefault(o => IsDescendant(o, g));
                        if (descendant == null) break;
                        list.Remove(descendant);
                    }
                    list.Add(g);
                    OnChanged();
                }
        }
        /// <summary>
        /// Changed is raised only when g was actually in the list.
        /// </summary>
        public void Remove(object g)
        {
            if (g == null) return;
            if (list.Remove(g))
                OnChanged();
        }
        public void Add(LayerSelection sel)
        {
            if (sel == null) return;
            foreach (var o in sel.Items)
                Add(o);
        }
        /// <summary>
        /// Any ISelection that is not a LayerSelection becomes null here, so the call does nothing.
        /// </summary>
        public void Add(ISelection sel) => Add(sel as LayerSelection);        
        /// <summary>
        /// The items are taken in reverse so that inserting each one at index 0 leaves them in
        /// their original order. For example, ls [a,b] added to [x] gives [b,x] and then [a,b,x].
        /// An item that Add refuses, because an ancestor is selected, is not in the list, so Remove
        /// fails and it is not inserted. An item that is already present is moved to the front.
        /// </summary>
        public void AddFirst(ISelection sel)
        {
            if (!(sel is LayerSelection ls)) return;
            foreach (var o in ls.Items.Reverse().ToList())
            {
                Add(o);
                if (list.Remove(o)) list.Insert(0, o);
            }
            OnChanged();
        }
        public void Add(IEnumerable<object> items)
        {
            foreach (var item in items)
                Add(item);
        }
        /// <summary>
        /// The matches are copied first because Remove changes the list while it would be
        /// enumerated.
        /// </summary>
        public void Remove(Predicate<object> selPred)
        {
            foreach (var s in new List<object>(list.Where(s => selPred(s))))
                Remove(s);
        }
        public void Remove(LayerSelection sel)
        {
            if (sel == null) return;
            foreach (var o in sel.Items)
                Remove(o);
        }
        public void Remove(ISelection sel) => Remove(sel as LayerSelection);
        /// <summary>
        /// True when every item of sel is in this list, so an empty sel counts as contained.
        /// </summary>
        public bool Contains(ISelection sel)
        {
            if (sel == null) return false;
            foreach (var o in (sel as LayerSelection).Items)
                if (!list.Contains(o))
                    return false;
            return true;
        }
        public bool Contains(object o) => list.Contains(o);
        public ISelection Clone() => new LayerSelection(this);

        public Rect2 Bounds
        {
            // Joins the bounds of every item. Any item that is not a Segment is cast to Unit.
            get => new Rect2(list.Select(s => s is Segment ? ((Segment)s).Bounds : ((Unit)s).Bounds));
        }

        /// <summary>
        /// Each icon is loaded the first time a handle needs it and then reused for every later
        /// rebuild of this instance.
        /// </summary>
        Image CircleIcon, DiamondIcon, SquareIcon, PlusIcon, ResizeIcon, RotateIcon;
        /// <summary>
        /// A null value means the handles must be rebuilt. OnChanged resets it, and so does a false
        /// ShowHandles.
        /// </summary>
        List<Handle> Handles;
        /// <summary>
        /// A single selected item gets one handle for each control vertex of a Translate, Scale or
        /// Rotate type. Several items share one Translate handle bound to Center, and an empty
        /// selection caches an empty list. The same list instance is returned until the cache is
        /// cleared.
        /// </summary>
        public List<Handle> GetHandles(IGraphicView view)
        {
            if (!ShowHandles)
            {
                this.Handles = null;
                return new List<Handle>();
            }
            if (this.Handles != null) return Handles;
            Handles = new List<Handle>();
            if (this.list.Count == 1)
            {
                object obj = list.First();
                List<ControlVertex> ctrls = obj is Segment ? ((Segment)obj).Controls() : (obj as Unit).Controls();
                if (ctrls == null)
                    return Handles;

                // Declared outside the loop, so a control whose icon matches no case gets the icon
                // of the control before it. The first such control gets null.
                Image icon = null;
                foreach (var ctrl in ctrls)
                {
                    switch (ctrl.ControlIcon)
                    {
                        case ControlIcons.Circle: icon = CircleIcon ?? (CircleIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.CircleHandle.png")); break;
                        case ControlIcons.Diamond: icon = DiamondIcon ?? (DiamondIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.DiamondHandle.png")); break;
                        case ControlIcons.Square: icon = SquareIcon ?? (SquareIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.SquareHandle.png")); break;
                        case ControlIcons.Plus: icon = PlusIcon ?? (PlusIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.PlusHandle.png")); break;
                        case ControlIcons.Resize: icon = ResizeIcon ?? (ResizeIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.ResizeHandle.png")); break;
                        case ControlIcons.Rotate: icon = RotateIcon ?? (RotateIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.RotateHandle.png")); break;
                    }
                    switch (ctrl.ControlType)
                    {
                        case ControlTypes.Translate: Handles.Add(new TransHandle(ctrl, icon)); break;
                        // Scale and Rotate handles are anchored on the first Translate control of
                        // the same item.
                        case ControlTypes.Scale: Handles.Add(new SizeHandle(ctrls.First(c => c.ControlType == ControlTypes.Translate), ctrl, icon)); break;
                        case ControlTypes.Rotate: Handles.Add(new RotateHandle(ctrls.First(c => c.ControlType == ControlTypes.Translate), ctrl, view, icon)); break;
                    }
                }
            }
            else if (list.Count > 0)
            {
                var icon = PlusIcon ?? (PlusIcon = ImageHelper.LoadImageResource(typeof(Handle), ".Images.PlusHandle.png"));
                // Dragging this handle sets Center, which moves the whole selection by the amount
                // dragged.
                Handles.Add(new TransHandle(new ControlVertex(ControlTypes.Translate, ControlIcons.Plus,
                    () => Center, (v) => Center = v), icon));
            }
            return Handles;
        }
        protected Vector2 Center
        {
            get => Bounds.Center;
            // Moves the selection by the gap between the new centre and the current one. For
            // example, a centre at (10,10) set to (15,10) gives Translate((5,0)).
            set => Translate(value - Center);
        }
        /// <summary>
        /// Only the translation part of mat is applied. Rotation and scale are ignored.
        /// </summary>
        public void Transform(Matrix2 mat) => Translate(mat.Translation);

        public void Delete()
        {
            if (Count == 0) return;
            // The loop runs over a copy, and that copy is also the selection FindSelectedRun
            // checks for runs.
            var tmpSel = (LayerSelection)this.Clone();

            foreach (object o in tmpSel.Items)
            {
                // A Folder is emptied but is not detached from its parent.
                if (o is Folder)
                    ((Folder)o).Clear();    // remove all children
                else if (o is Unit)
                {
                    Unit u = (Unit)o;
                    if (u.Parent != null)
                        u.Detach();
                }
                else if (o is Segment)
                {
                    Segment seg = o as Segment;
                    if (seg.Poly() != null)
                    {
                        Segment segEnd, segNext;
                        FindSelectedRun(tmpSel, seg, out segEnd, out segNext);
                        Poly poly = seg.Poly();
                        // The run wraps back to seg only when every segment of a closed poly is
                        // selected.
                        if (segNext == seg || poly.Count == 1)
                        {       // whole poly selected
                            if (seg == seg.Poly().First)        // skip if previously deleted, e.g., single seg path
                            {
                                poly.Clear();   // will detach children too
                                poly.Detach();
                            }
                        }
                        else
                        {       // multiple segments
                            // Only this segment is removed, and the remaining poly is left open.
                            seg.Detach();
                            poly.Closed = false;
                        }
                    }
                }
            }
        }
        public void Translate(Vector2 v)
        {
            // Nothing happens for an empty selection or a zero vector.
            if (Count == 0 || v.IsZero) return;
            foreach (object o in list)
            {
                if (o is Unit)
                    ((Unit)o).Transform(Matrix2.TranslateMatrix(v));
                else if (o is Segment)
                {
                    var seg = o as Segment;
                    FindSelectedRun(this, seg, out var segEnd, out var segNext);        // find run
                    // The whole closed loop is selected, so the poly is moved once, when its First
                    // segment comes up. The other segments of the loop are skipped.
                    if (segNext == seg)
                    {
                        if (seg == seg.Poly().First)
                            seg.Poly().Translate(v);
                        continue;
                    }
                    // check to see if prev is a loop and part of sel run, if so skip everything here because it will be translated later
                    Segment segPrev = seg.PrevLoop();
                    // A run is processed from its first selected segment. A segment whose previous
                    // segment is also selected was already moved as part of that earlier run.
                    if (!(segPrev != null && Items.Contains(segPrev) && seg != segPrev))
                    {
                        var seg2 = seg;
                        while (true)
                        {
                            seg2.Transform(Matrix2.TranslateMatrix(v));
                            if (seg2 == segEnd) break;
                            seg2 = seg2.NextCircular();
                        }
                        // The neighbours on both sides are re-anchored so the poly stays joined.
                        // For example, in open s1..s4 with s2 and s3 selected, s2 and s3 move, s4
                        // starts at s3's new end and s1 ends at s2's new start.
                        if (segNext != null)
                            segNext.StartPoint = segEnd.EndPoint;   // re-anchor next
                        if (segPrev != null)
                            segPrev.EndPoint = seg.StartPoint;  // re-anchor prev
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// Follows NextLoop while the next segment is selected and is not segStart. segEnd is the
        /// last selected segment of the run. segNext is the first segment after it, or null at an
        /// open end, or segStart when the run covers the whole loop. For example, in closed a,b,c
        /// with all three selected, starting at a gives segEnd c and segNext a.
        /// </summary>
        internal static void FindSelectedRun(LayerSelection sel, Segment segStart, out Segment segEnd, out Segment segNext)
        {
            segEnd = segStart;
            while (true)
            {
                segNext = segEnd.NextLoop();
                if (segNext != null && sel.Items.Contains(segNext) && segNext != segStart)
                    segEnd = segNext;
                else
                    break;
            }
        }

        public void SaveXml(XElement element)
        {
            // An empty selection returns before touching element, so any existing selection
            // element is kept.
            if (list.Count == 0)
                return;
            XElement xeSel = element.Element("selection");
            if (xeSel == null)
                xeSel = Xml3.AddElement(element, "selection");
            else
                xeSel.RemoveAll();
            foreach (var selected in list)
            {
                XElement xeItem = Xml3.AddElement(xeSel, "item");
                Unit parent = null;
                foreach (var node in DescendPath(selected))
                {
                    XElement xeLink = Xml3.AddElement(xeItem, "link");
                    // The root link always gets index 0. Every later link stores its position
                    // within the Unit before it on the path.
                    int index = parent == null ? 0 : parent.ChildIndex(node);
                    Xml3.AddAttribute(xeLink, "index", index);
                    Xml3.AddAttribute(xeLink, "type", node.GetType().Name);
                    parent = node as Unit;
                }
            }
        }
        /// <summary>
        /// The first link of each item maps to folder whatever its index, and each later link is
        /// resolved with ChildFromIndex on the previous Unit. The type attribute is not read.
        /// </summary>
        public static LayerSelection LoadXml(XElement element, Folder folder)
        {
            LayerSelection sel = new LayerSelection();
            XElement xeSel = element.Element("selection");
            if (xeSel == null)
                return sel;
            foreach (XElement xeItem in xeSel.Elements("item"))
            {
                Unit p = null; object node = null;
                foreach (XElement xeLink in xeItem.Elements("link"))
                {
                    int index = (int)xeLink.Attribute("index");
                    if (p == null)
                        node = p = folder;
                    else
                        p = (node = p.ChildFromIndex(index)) as Unit;
                }
                // An item with no links gives null, which Add ignores. Add also applies the usual
                // duplicate and ancestor rules.
                sel.Add(node);
            }
            return sel;
        }
    }
}
