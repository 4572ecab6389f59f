/*
 * Shows a folder's layers, units and, optionally, segments as a lazily filled tree whose node Tags
 * hold the model objects. A collapsed node whose item has children holds one placeholder child so
 * it can be expanded; expanding swaps that for real nodes, and collapsing swaps them back.
 * RefreshFolder and AdjustTreeSegments reconcile the existing tree with the model in place while a
 * shared flag mutes selection events, and SelectedItems maps between nodes and model objects.
 */
using QuavaFen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DrateVik
{


    public class LayerViewTree : TreeViewMS
    {
        /// <summary>
        /// While interlocked, OnSelectedNodesChanged raises nothing, so tree edits made by
        /// RefreshFolder and AdjustTreeSegments are not reported as selection changes.
        /// </summary>
        private readonly Flag IgnoreTreeSelectionChange = new Flag();

        /// <summary>
        /// Key of the placeholder child; item nodes are added without a key, so IsVirtualNode finds
        /// only the placeholder.
        /// </summary>
        private const string VIRTUALNODE = "VIRT";

        /// <summary>
        /// Builds a node label: a unit first gets a bracketed suffix of fill colour, top, bottom
        /// and name, then each type adds its prefix. For example a poly with 5 segments, no colour,
        /// top or bottom, named Edge gives its DisplayName, then (5 Segments) [ Edge].
        /// </summary>
        static string SelectableText( object item )
        {
            var details = "";
            if (item is Unit unit)
            {
                if (!unit.Style.FillColor.IsEmpty) details += AlphaColorConverter.ColorToString( unit.Style.FillColor );
                if (unit.Style.Top.HasValue) details += $" ↑{Math2.Str( unit.Style.Top.Value, 4 )}";
                if (unit.Style.Bottom.HasValue) details += $"↓{Math2.Str( unit.Style.Bottom.Value, 4 )}";
                // A name of 20 or more characters keeps only the text before its first space; one
                // with no space stays whole.
                if (!string.IsNullOrWhiteSpace( unit.Name) )
                {
                    //truncate the name at 20 characters, since that's just for human labelling
                    if (unit.Name.Length < 20) details += " " + unit.Name;
                    else details += " " + unit.Name.Split( ' ' )[ 0 ]; 
                }
                if (details.Length > 0) details = " [" + details + "]";
            }

            // The specific unit cases must come before the Unit case, which catches every other
            // unit; segments carry no details because only units build them.
            switch (item)
            {
                case Layer layer: return $"{layer.DisplayName} ({layer.Count} Units){details}";
                case Poly poly: return $"{poly.DisplayName} ({poly.Count} Segments){details}";
                case BaseGear gear: return $"{gear.DisplayName} ({gear.NumberOfTeeth} Teeth){details}";
                case Text text: return text.DisplayName + " \"" + text.TextString.Replace("\r\n","·") + "\"" + details;
                case PathText ptext: return ptext.DisplayName + " \"" + ptext.Text + "\"" + details;
                case RegularPolygon rpoly: return $"{rpoly.DisplayName} ({rpoly.Sides} Sides){details}";
                case Unit otherUnit: return otherUnit.DisplayName + details;
                case Segment seg: return $"{seg.DisplayName} ({seg.StartPoint})-({seg.EndPoint})";
            }
            return "*";
        }

        static IEnumerable<object> SelectableSubItems( object item )
        {
            // Segments appear as children only while Folder.HitSegments is set; non-unit items
            // have no children.
            if (item is Unit unit) return Folder.HitSegments ? unit.SubEntities() : unit.SubEntities().Where( e => !( e is Segment ) );
            return Enumerable.Empty<object>();
        }

        static IEnumerable<object> NodeSubItems( TreeNode node )
        {
            // The placeholder has no Tag and is filtered out, so a node showing only the
            // placeholder yields nothing.
            return node.Nodes.Cast<TreeNode>().Select( n => n.Tag ).Where( i => i != null );
        }

        /// <summary>
        /// Brings a node's label and children in line with the model without rebuilding, so
        /// matching nodes keep their expansion; a collapsed node only gains or loses its
        /// placeholder, because its children are built on expansion.
        /// </summary>
        static void FixTreeNode( TreeNode node )
        {
            var nodeText = SelectableText( node.Tag );
            if (node.Text != nodeText)
            {
                node.Text = nodeText;
            }

            var desiredItems = SelectableSubItems( node.Tag ).ToArray();

            if (!node.IsExpanded)
            {
                var isVirtual = IsVirtualNode( node );
                if (!isVirtual && desiredItems.Length > 0)
                {
                    SetVirtualNode( node );
                }
                else if (isVirtual && desiredItems.Length == 0)
                {
                    node.Nodes.Clear();
                }
                return;
            }

            var actualItems = NodeSubItems( node );
            if (!desiredItems.SequenceEqual( actualItems ))
            {
                // Fixes each mismatched position by moving the node that already holds that item,
                // or by inserting a new node. For example, with desired [B] over nodes [A, B], B
                // moves ahead of A at index 0, and the loop below drops the trailing A.
                for (int i = 0; i < desiredItems.Length; i++)
                {
                    if (node.Nodes.Count <= i || !ReferenceEquals( desiredItems[i], node.Nodes[i].Tag ))
                    {
                        var existing = node.Nodes.Cast<TreeNode>().FirstOrDefault( n => ReferenceEquals( n.Tag, desiredItems[i] ) );
                        if (existing != null)
                        {
                            node.Nodes.Remove( existing );
                            node.Nodes.Insert( i, existing );
                        }
                        else
                        {
                            AddItemNode( node, desiredItems[i], i );
                        }
                    }
                }
                while (node.Nodes.Count > desiredItems.Length)
                {
                    node.Nodes.RemoveAt( node.Nodes.Count - 1 );
                }

            }

            // Recurses into every child, including moved and inserted ones, so deeper labels and
            // placeholders are fixed too.
            foreach (var child in node.Nodes.Cast<TreeNode>()) FixTreeNode( child );

        }

        /// <summary>
        /// Adds or removes segment nodes under expanded polys after Folder.HitSegments changes;
        /// collapsed subtrees are skipped because their next expansion reads the current setting.
        /// </summary>
        static void AdjustNodeSegments( TreeNode node )
        {
            if (!node.IsExpanded) return;

            var poly = node.Tag as Poly;
            if (poly != null)
            {
                if (Folder.HitSegments)
                {
                    if (!NodeSubItems( node ).OfType<Segment>().Any())
                    {
                        foreach (var seg in poly.Segments)
                        {
                            AddItemNode( node, seg );
                        }
                    }
                }
                else
                {
                    if (NodeSubItems( node ).OfType<Segment>().Any())
                    {
                        // ToList collects the matches before any removal, so removing them does
                        // not disturb the enumeration over node.Nodes.
                        node.Nodes.Cast<TreeNode>().Where( n => n.Tag is Segment ).ToList().ForEach( n => node.Nodes.Remove( n ) );
                    }
                }
            }

            foreach (var child in node.Nodes.Cast<TreeNode>())
                AdjustNodeSegments( child );
        }

        /// <summary>
        /// One placeholder child gives a collapsed node its expand arrow without building its real
        /// children.
        /// </summary>
        static void SetVirtualNode( TreeNode node )
        {
            node.Nodes.Clear();
            node.Nodes.Add( VIRTUALNODE, "Loading..." );
        }

        static void TryAddVirtualNode( TreeNode node )
        {
            if (SelectableSubItems( node.Tag ).Any())
            {
                SetVirtualNode( node );
            }
        }

        /// <summary>
        /// A negative index appends; otherwise the node is inserted at that position. The new node
        /// gets a placeholder if its item has children.
        /// </summary>
        static TreeNode AddItemNode( TreeNode node, object item, int index = -1 )
        {
            var text = SelectableText( item );
            var subnode = index < 0 ? node.Nodes.Add( text ) : node.Nodes.Insert( index, text );
            subnode.Tag = item;
            TryAddVirtualNode( subnode );
            return subnode;
        }

        /// <summary>
        /// Builds only one level: each new child gets its own placeholder.
        /// </summary>
        static void PopulateNode( TreeNode node )
        {
            node.Nodes.Clear();
            foreach (var item in SelectableSubItems( node.Tag ))
            {
                AddItemNode( node, item );
            }
        }

        static bool IsVirtualNode( TreeNode node )
        {
            return node.Nodes.ContainsKey( VIRTUALNODE );
        }

        static void ExpandVirtualNode( TreeNode node )
        {
            if (IsVirtualNode( node ))
            {
                PopulateNode( node );
            }
        }

        /// <summary>
        /// Follows the item's ancestor chain from the top down, matching Tags by reference and
        /// expanding each ancestor so its children exist. While segments are hidden, a segment
        /// resolves to its poly's node. Returns null when a level has no match.
        /// </summary>
        TreeNode FindTreeNode( object item )
        {
            var nodes = Nodes;

            foreach (var n in Entity.AscendPath( item ).Reverse())
            {
                var node = nodes.Cast<TreeNode>().FirstOrDefault( x => x.Tag == n );
                if (node == null) return null;
                if (n == item || (item is Segment seg && (object)SegExtension.Poly(seg) == n && !Folder.HitSegments)) return node;
                if (!node.IsExpanded) node.Expand();
                nodes = node.Nodes;
            }
            // Reached only for a null item, because otherwise the chain ends with the item itself,
            // which returns above.
            return null;
        }

        protected override void OnBeforeExpand( TreeViewCancelEventArgs e )
        {
            base.OnBeforeExpand( e );
            ExpandVirtualNode( e.Node );
        }

        protected override void OnAfterCollapse( TreeViewEventArgs e )
        {
            base.OnAfterCollapse( e );

            //collapse all children, saves work later
            foreach (var child in e.Node.Nodes.OfType<TreeNode>())
                if (child.IsExpanded) child.Collapse();

            // Replaces the built children with a placeholder when the item has sub-items, so the
            // next expansion rebuilds them from the current model.
            TryAddVirtualNode( e.Node );
        }

        public event EventHandler SelectedItemsChanged;

        protected override void OnSelectedNodesChanged()
        {
            if (IgnoreTreeSelectionChange) return;
            SelectedItemsChanged?.Invoke( this, EventArgs.Empty );
        }


        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public IEnumerable<object> SelectedItems
        {
            // Returns the Tags with the focused SelectedNode first and the rest in SelectedNodes
            // order, copied into a list.
            get
            {
                if (!SelectedNodes.Any()) return Enumerable.Empty<object>();

                var selectedNodes = new List<TreeNode>( SelectedNodes );
                selectedNodes.Remove( SelectedNode );
                selectedNodes.Insert( 0, SelectedNode );

                return selectedNodes.Select( n => n.Tag ).ToList();
            }

            set
            {
                // Null or empty clears the selection; items without a findable node are skipped,
                // and finding nodes can expand their ancestors.
                if (value == null || !value.Any())
                {
                    SelectedNodes = Enumerable.Empty<TreeNode>();
                    return;
                }
                var nodes = new List<TreeNode>();
                foreach (var item in value)
                {
                    var node = FindTreeNode( item );
                    if (node != null) nodes.Add( node );
                }
                SelectedNodes = nodes;
            }
        }

        public void AdjustTreeSegments()
        {
            if ( Nodes.Count > 0 )
            {
                using ( IgnoreTreeSelectionChange.Interlock() )
                {
                    AdjustNodeSegments( Nodes[ 0 ] );
                }
            }
        }

        public void RefreshFolder()
        {
            if (Nodes.Count > 0 )
            {
                BeginUpdate();
                using ( IgnoreTreeSelectionChange.Interlock() )
                {
                    FixTreeNode( Nodes[ 0 ] );
                }
                EndUpdate();
            }
        }

        /// <summary>
        /// Clears the tree; a null folder leaves it empty, and otherwise one collapsed root with a
        /// placeholder is created.
        /// </summary>
        public void SetFolder( Folder folder )
        {
            Nodes.Clear();
            if (folder == null) return;
            var root = Nodes.Add( SelectableText( folder ) );
            root.Tag = folder;
            TryAddVirtualNode( root );

        }

 
    }


}
