/*
 * Extends the WinForms tree view with a multi-node selection set and with node drag-and-drop. The
 * built-in SelectedNode stays the focused, fully highlighted node, while _SelectedNodes holds the
 * whole set. The select, click and collapse overrides change that set according to Ctrl and Shift,
 * recolor nodes through ColorSelectedNodes and DecolorSelectedNodes, and raise
 * SelectedNodesChanged. FirstNode anchors Shift ranges, and selections made by code go through
 * SetSelectedNode, which the select overrides recognise and skip. When SupportNodeDrag is on, the
 * drag overrides pick a drop operation from the cursor position, draw a caret, and leave the
 * decision to ValidateNodeDrop and NodeDrop handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen
{
    /// <summary>
    /// TreeView that supports multiple selection and dragging/dropping of nodes
    /// </summary>
    public class TreeViewMS : TreeView
    {
        public TreeViewMS()
        {
            // Only the label text is owner-drawn, so OnDrawNode paints the selection look while
            // lines, glyphs and icons stay native.
            DrawMode = TreeViewDrawMode.OwnerDrawText;
        }

        #region Multi-selection

        /// <summary>
        /// Anchor of a Shift range; it moves to the target of each handled selection and is cleared
        /// whenever the set is assigned.
        /// </summary>
        protected TreeNode FirstNode;

        /// <summary>
        /// Selection set in the order nodes were added; its first entry becomes SelectedNode when
        /// the set is assigned, and it is the entry kept by a plain click on a selected label.
        /// </summary>
        protected List<TreeNode> _SelectedNodes = new List<TreeNode>();

        public event EventHandler SelectedNodesChanged;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public IEnumerable<TreeNode> SelectedNodes
        {
            get => _SelectedNodes;
            // The input is copied to a list once, so it can be compared and added without
            // enumerating the caller's sequence twice. Assigning the same nodes in the same order
            // does nothing and raises no event. Old nodes are decolored before the clear so they
            // lose their highlight, and the built-in selection moves to the first node, or to none
            // if the list is empty.
            set
            {
                value = value.ToList();
                if (value.SequenceEqual(_SelectedNodes)) return;
                FirstNode = null;
                DecolorSelectedNodes();
                _SelectedNodes.Clear();
                _SelectedNodes.AddRange(value);
                ColorSelectedNodes();
                SetSelectedNode(_SelectedNodes.FirstOrDefault());
                OnSelectedNodesChanged();
            }
        }

        protected virtual void OnSelectedNodesChanged()
        {
            SelectedNodesChanged?.Invoke(this, EventArgs.Empty);
        }

        // set selected node indirectly so that OnBeforeSelect and OnAfterSelect won't do anything
        private readonly Flag PassSelect = new Flag();

        /// <summary>
        /// DoIgnore2ndSelect carries the request given to SetSelectedNode; Ignore2ndSelect is armed
        /// during that passed selection and cancels the next selection attempt after it.
        /// </summary>
        private bool DoIgnore2ndSelect, Ignore2ndSelect;

        /// <summary>
        /// Sets SelectedNode while PassSelect is interlocked, so the select overrides leave the set
        /// alone. With ignore2ndSelect true, the next selection attempt after this one is cancelled
        /// once.
        /// </summary>
        private void SetSelectedNode(TreeNode node, bool ignore2ndSelect = false)
        {
            using (PassSelect.Interlock())
            {
                DoIgnore2ndSelect = ignore2ndSelect;
                Ignore2ndSelect = false;
                SelectedNode = node;
            }
        }

        protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            // Armed by a SetSelectedNode call with ignore2ndSelect; this swallows exactly one
            // selection attempt and then disarms.
            if (Ignore2ndSelect)
            {
                // cancel selection only, but send notification done above
                e.Cancel = true;
                Ignore2ndSelect = false;
                return;
            }

            base.OnBeforeSelect(e);
            if (PassSelect)
            {
                // The one-shot cancel is armed only now, during the passed selection, so it
                // applies to the attempt that follows it.
                Ignore2ndSelect = DoIgnore2ndSelect;
                DoIgnore2ndSelect = false;
                return;
            }

            var ctrl = ModifierKeys == Keys.Control;
            var shift = ModifierKeys == Keys.Shift;

            // Ctrl on a node already in the set toggles it off; the cancel keeps SelectedNode
            // where it is, so OnAfterSelect does not run for this node.
            if (ctrl && _SelectedNodes.Contains(e.Node))
            {
                // the target node is selected and Ctrl modifier is used. do not allow selection since it's easier that way.
                e.Cancel = true;
                DecolorSelectedNodes();
                _SelectedNodes.Remove(e.Node);
                ColorSelectedNodes();
                OnSelectedNodesChanged();
            }
            else if (!shift)
            {
                // A plain or Ctrl selection makes the target the new anchor.
                FirstNode = e.Node;
            }
            else if (FirstNode == null)
            {
                // Shift with no anchor, for example right after the set was assigned, uses the
                // current node as the anchor.
                FirstNode = SelectedNode;
            }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);
            if (PassSelect) return;

            var ctrl = ModifierKeys == Keys.Control;
            var shift = ModifierKeys == Keys.Shift;

            if (ctrl)
            {
                // selection using Ctrl key
                if (!_SelectedNodes.Contains(e.Node))
                    _SelectedNodes.Add(e.Node);
                else
                {
                    // The node leaves the set, so it is decolored here; the remaining nodes get
                    // their colors back at the end of the method.
                    DecolorSelectedNodes();
                    _SelectedNodes.Remove(e.Node);
                }
            }
            else if (shift)
            {
                // find continous selection
                var added = new List<TreeNode>();
                // Three cases: anchor and target on one ancestor chain add only the target;
                // siblings (both top-level or sharing a parent) add the whole run between them;
                // otherwise only the two end nodes are added.
                var node1 = FirstNode;
                var node2 = e.Node;
                if (node1 == node2 || IsAncestor(node1, node2) || IsAncestor(node2, node1))
                {
                    if (!_SelectedNodes.Contains(e.Node))
                        added.Add(e.Node);
                }
                else if ((node1.Parent == null && node2.Parent == null) || (node1.Parent != null && node1.Parent.Nodes.Contains(node2)))
                {
                    var first = node1.Index;
                    var last = node2.Index;
                    // Ranges are walked upward by Index: an anchor at index 4 and a click at index
                    // 1 are swapped, so indices 1, 2, 3 and 4 are visited through NextNode.
                    if (last < first)
                    {
                        var t = node1; node1 = node2; node2 = t;
                        first = node1.Index; last = node2.Index;
                    }
                    TreeNode node = node1;
                    for (; first <= last; first++)
                    {
                        if (!_SelectedNodes.Contains(node))
                            added.Add(node);
                        node = node.NextNode;
                    }
                }
                else
                {
                    if (!_SelectedNodes.Contains(node1))
                        added.Add(node1);
                    if (!_SelectedNodes.Contains(node2))
                        added.Add(node2);
                }
                _SelectedNodes.AddRange(added);
            }
            else
            {
                // A plain selection replaces the whole set with the single target.
                if (_SelectedNodes.Count > 0)
                {
                    DecolorSelectedNodes();
                    _SelectedNodes.Clear();
                }
                _SelectedNodes.Add(e.Node);
            }
            // Every handled selection moves the anchor to the target, so the next Shift range
            // starts here.
            this.FirstNode = e.Node;
            ColorSelectedNodes();
            OnSelectedNodesChanged();
        }

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            base.OnNodeMouseClick(e);

            // Acts when the label of a selected node is clicked while the set holds other than one
            // node. With Ctrl, the clicked node is removed and SelectedNode moves to the first
            // remaining entry, arming a one-shot cancel of the next selection attempt. With no
            // modifier, the set shrinks to its first entry.
            var hit = HitTest(e.X, e.Y);

            // in Windows explorer you can click on a selected item to de-select it. implement that now
            if (e.Node.IsSelected && hit.Location == TreeViewHitTestLocations.Label && _SelectedNodes.Count != 1)
            {
                if (ModifierKeys == Keys.Control)
                {
                    DecolorSelectedNodes();
                    _SelectedNodes.Remove(e.Node);
                    ColorSelectedNodes();
                    SetSelectedNode(_SelectedNodes[0], true);
                    OnSelectedNodesChanged();
                }
                else if (ModifierKeys == Keys.None)
                {
                    DecolorSelectedNodes();
                    _SelectedNodes.RemoveRange(1, _SelectedNodes.Count - 1);
                    ColorSelectedNodes();
                    OnSelectedNodesChanged();
                }
            }
        }

        /// <summary>
        /// Selected descendants of the collapsing node are dropped, except SelectedNode, so hidden
        /// nodes do not stay in the set; the event is raised even when nothing was removed.
        /// </summary>
        protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
        {
            DecolorSelectedNodes();
            _SelectedNodes.RemoveAll(n => n != SelectedNode && IsAncestor(e.Node, n));
            ColorSelectedNodes();
            OnSelectedNodesChanged();
            base.OnBeforeCollapse(e);
        }

        /// <summary>
        /// True only for a strict ancestor: the walk starts at the parent, so a node is not its own
        /// ancestor.
        /// </summary>
        protected bool IsAncestor(TreeNode ancestorNode, TreeNode descendantNode)
        {
            while (descendantNode != null)
            {
                descendantNode = descendantNode.Parent;
                if (descendantNode == ancestorNode)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These node colors are what OnDrawNode paints for set members other than SelectedNode;
        /// SelectedNode itself is always drawn with the system highlight.
        /// </summary>
        protected void ColorSelectedNodes()
        {
            foreach (var x in _SelectedNodes)
            {
                x.BackColor = (Color)((Vector3)SystemColors.Highlight / 2);
                x.ForeColor = SystemColors.HighlightText;
            }
        }

        /// <summary>
        /// Empty colors make OnDrawNode fall back to the control's ForeColor and BackColor.
        /// </summary>
        protected void DecolorSelectedNodes()
        {
            foreach (var x in _SelectedNodes)
                x.BackColor = x.ForeColor = Color.Empty;
        }

        // mainly implements multiple selection rendering
        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            var font = e.Node.NodeFont ?? Font;
            // SelectedNode gets the full highlight, plus a focus rectangle when focused; other
            // nodes use their own colors, with empty values falling back to the control's.
            if (e.Node == SelectedNode)
            {
                e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
                if (e.State.HasFlag(TreeNodeStates.Focused))
                    ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, SystemColors.HighlightText, SystemColors.Highlight);
                TextRenderer.DrawText(e.Graphics, e.Node.Text, font, e.Bounds, SystemColors.HighlightText);
            }
            else
            {
                var fc = e.Node.ForeColor;
                if (fc.IsEmpty)
                    fc = ForeColor;
                var bc = e.Node.BackColor;
                if (bc.IsEmpty)
                    bc = BackColor;
                using (var b = new SolidBrush(bc))
                    e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Node.Text, font, e.Bounds, fc);
            }
        }

        #endregion

        #region Drag and drop

        public enum NodeDropOperation { None, InsertBefore, AddIn, InsertAfter };

        /// <summary>
        /// Handlers of ValidateNodeDrop and NodeDrop receive this as their EventArgs, because both
        /// events are declared as plain EventHandler; setting Cancel in ValidateNodeDrop refuses
        /// the drop position under the cursor.
        /// </summary>
        public class NodeDropEventArgs : EventArgs
        {
            public TreeNode Source { get; protected set; }
            public TreeNode Target { get; protected set; }
            public NodeDropOperation Op { get; protected set; }
            public bool Cancel { get; set; }

            public NodeDropEventArgs(TreeNode source, TreeNode target, NodeDropOperation op)
            {
                Source = source;
                Target = target;
                Op = op;
                Cancel = false;
            }
        }

        public event EventHandler ValidateNodeDrop;
        public event EventHandler NodeDrop;

        /// <summary>
        /// Node and operation of the caret now on screen; None means no caret is drawn.
        /// </summary>
        protected TreeNode DropTarget;
        protected NodeDropOperation DropOp;

        /// <summary>
        /// The caret is drawn straight onto the control with CreateGraphics rather than in
        /// OnDrawNode. It is erased by invalidating the old target's bounds, grown by 4 pixels to
        /// cover the 3-pixel pen and its square caps. Update forces that repaint before the new
        /// caret is drawn, since a later pending paint would wipe it. Calls with an unchanged
        /// target and operation return early, which avoids flicker during drag-over.
        /// </summary>
        protected void DrawDragCaret(TreeNode target, NodeDropOperation op)
        {
            if (DropTarget == target && DropOp == op)
                return;

            if (DropOp != NodeDropOperation.None)
            {
                var r = DropTarget.Bounds;
                r.Inflate(4, 4);
                Invalidate(r);
                Update();
            }

            DropOp = op;
            DropTarget = target;

            if (DropOp == NodeDropOperation.None)
                return;

            using (var g = CreateGraphics())
            {
                switch (op)
                {
                    case NodeDropOperation.InsertBefore:
                    case NodeDropOperation.InsertAfter:
                        {
                            var y = op == NodeDropOperation.InsertBefore ? target.Bounds.Top : target.Bounds.Bottom;
                            using (var p = new Pen(ForeColor, 3))
                            {
                                p.StartCap = LineCap.SquareAnchor;
                                p.EndCap = LineCap.SquareAnchor;
                                g.DrawLine(p, new Point(target.Bounds.Left, y), new Point(target.Bounds.Right, y));
                            }
                            break;
                        }

                    case NodeDropOperation.AddIn:
                        using (var p = new Pen(ForeColor, 2))
                        {
                            g.DrawRectangle(p, target.Bounds);
                        }
                        break;
                }
            }
        }

        public bool SupportNodeDrag { get; set; }

        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            if (!SupportNodeDrag) { base.OnItemDrag(e); return; }
            // Dragging makes the dragged node the only selection; the node itself is the drag
            // data, which OnDragEnter and NodeDragOverDrop look up by the type TreeNode.
            SelectedNode = e.Item as TreeNode;
            SelectedNodes = new[] { SelectedNode };
            DoDragDrop(e.Item, DragDropEffects.Move);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            if (!SupportNodeDrag) { base.OnDragEnter(e); return; }
            if (e.Data.GetDataPresent(typeof(TreeNode)))
                e.Effect = DragDropEffects.Move;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Shared by drag-over and drop. The third of the node height under the cursor picks the
        /// operation: with a height of 18, third is 6, so y 0 to 5 inserts before, 6 to 11 adds
        /// into, and 12 to 17 inserts after. While dragging, ValidateNodeDrop may cancel. On drop,
        /// the caret is cleared and NodeDrop is raised without consulting ValidateNodeDrop or
        /// Cancel.
        /// </summary>
        protected void NodeDragOverDrop(DragEventArgs e, bool drop)
        {
            void ClearDrag()
            {
                e.Effect = DragDropEffects.None;
                DrawDragCaret(null, NodeDropOperation.None);
            }

            var source = (TreeNode)e.Data.GetData(typeof(TreeNode));
            if (source == null) { ClearDrag(); return; }

            // Drag event coordinates are in screen space.
            var pt = PointToClient(new Point(e.X, e.Y));
            var target = GetNodeAt(pt);
            if (target == null) { ClearDrag(); return; }

            var y = pt.Y - target.Bounds.Top;
            var third = target.Bounds.Height / 3;
            NodeDropOperation op;
            if (y < third)
                op = NodeDropOperation.InsertBefore;
            else if (y < third * 2)
                op = NodeDropOperation.AddIn;
            else
                op = NodeDropOperation.InsertAfter;

            var a = new NodeDropEventArgs(source, target, op);
            if (drop)
            {
                DrawDragCaret(null, NodeDropOperation.None);
                NodeDrop?.Invoke(this, a);
                return;
            }

            ValidateNodeDrop?.Invoke(this, a);
            if (a.Cancel) { ClearDrag(); return; }

            e.Effect = DragDropEffects.Move;
            DrawDragCaret(target, op);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            if (!SupportNodeDrag) { base.OnDragOver(e); return; }
            NodeDragOverDrop(e, false);
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            if (!SupportNodeDrag) { base.OnDragDrop(e); return; }
            NodeDragOverDrop(e, true);
        }

        protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
        {
            if (!SupportNodeDrag) { base.OnGiveFeedback(e); return; }
            // When the current effect is not a move, the default no-drop cursor is replaced with
            // the plain arrow.
            if (!e.Effect.HasFlag(DragDropEffects.Move))
            {
                e.UseDefaultCursors = false;
                Cursor.Current = Cursors.Arrow;
            }
        }

        #endregion
    }
}
