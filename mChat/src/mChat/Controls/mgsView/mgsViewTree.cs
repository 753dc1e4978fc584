/*
 * Displays contacts and groups as one flat, ordered list of nodes, where a node's Level alone
 * expresses nesting, and paints them through the base mgsView block machinery. The nodes live in a
 * mgsViewTreeNodesCollection reached through the mgsViewNodeCollection stored in blocks, which
 * flattens the blocks of visible nodes into what the base view draws. Mouse input arrives through
 * BlockClick, and keypad input through OnKeyDown and OnKeyUp. A 200 ms timer replays a held key
 * through OnKeyUp, which gives auto-repeat. The selection is kept as both _SelectedNode and
 * _SelectedIndex, and every path that changes one must update the other. Collapsing or filtering
 * changes node visibility and then makes the view recalculate its items and scroll bar.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

using mChat.Core;
#endregion

namespace mChat.Controls.mgsView
{
    public class mgsViewTree : mgsView
    {
#region Класс для дерева
#region Events
        /// <summary>
        /// Raised by a click on a node other than the current selection, or by a click outside any
        /// block; keypad moves never raise it.
        /// </summary>
        public event EventHandler OnSelectedNodeChanged;
        /// <summary>
        /// Raised on every click that lands on a node block, always after OnSelectedNodeChanged
        /// when both fire.
        /// </summary>
        public event EventHandler OnNodeClick;

        #endregion

#region Properties
        /// <summary>
        /// Stored in the items collection as NodeFirstSpace; GetColumn treats a node whose first
        /// block starts at this left position as first-column. Setting it does not refresh the
        /// view.
        /// </summary>
        public int ChildNodesOffset
        {
            get
            {
                return (items as mgsViewItemNodesCollection).NodeFirstSpace;
            }
            set
            {
                (items as mgsViewItemNodesCollection).NodeFirstSpace = value;
            }
        }
        public bool HideEmptyGroup
        {
            get
            {
                return (items as mgsViewItemNodesCollection).HideEmptyGroup;
            }
            set
            {
                // The full refresh runs only when the value actually changes, so assigning the
                // same value again is free.
                if (value != (items as mgsViewItemNodesCollection).HideEmptyGroup)
                {
                    (items as mgsViewItemNodesCollection).HideEmptyGroup = value;
                    this.ForceRefreshItems();
                }
            }
        }

        /// <summary>
        /// Assigning always reapplies the filter to every node and refreshes, even when the value
        /// is unchanged.
        /// </summary>
        public string NodeFilter
        {
            get
            {
                return this._NodeFilter;
            }
            set
            {
                this._NodeFilter = value;
                this.ApplyNodeFilter();
            }
        }
        /// <summary>
        /// Clears the old highlight, then locates the new node. A node that is not visible
        /// (collapsed, filtered or hidden) is replaced by a later visible node, or by no selection
        /// when none is found.
        /// </summary>
        public mgsViewTreeNode SelectedNode
        {
            get
            {
                return _SelectedNode;
            }
            set
            {
                // The old node's text blocks must be unhighlighted first, otherwise they stay
                // drawn as selected after the switch.
                if (_SelectedNode != null)
                {
                    this.SetBlocksSelectedStatus(false);
                }


                _SelectedNode = value;
                if (_SelectedNode == null)
                {
                    // Null clears the selection and repaints without touching _SelectedIndex.
                    this.Invalidate();
                    return;
                }
                // GetIndex gives -1 when the node is not in the list.
                _SelectedIndex = this.Nodes.GetIndex(_SelectedNode);
                if (!_SelectedNode.Visible)
                {
                    int k = this.NextVisible(_SelectedIndex);
                    if (k != -1)
                    {
                        _SelectedIndex = k;
                        _SelectedNode = this.Nodes[_SelectedIndex];
                    }
                    else
                    {
                        _SelectedIndex = -1;
                        _SelectedNode = null;
                    }

                }

                // Only the text blocks of the final node are highlighted; its image blocks are
                // left as they are.
                this.SetBlocksSelectedStatus(true);
                this.Invalidate();
            }
        }
#endregion
        /// <summary>
        /// Коллекция анимированых смайлов
        /// </summary>
        public mChat.Core.mgsAnimationCollection NodesAnimation = new mChat.Core.mgsAnimationCollection();
        
        

        /// <summary>
        /// Empty means no filtering: ApplyNodeFilter then clears every contact's Filtered flag.
        /// </summary>
        private string _NodeFilter = string.Empty;
        /// <summary>
        /// Position of _SelectedNode in Nodes, or -1 with nothing selected; every selection change
        /// sets it alongside the node.
        /// </summary>
        private int _SelectedIndex = -1;
        protected mgsViewTreeNode _SelectedNode;


        /// <summary>
        /// IconsSize becomes the column template's ImagesHeight. mgsViewTreeNodesCollection.Add
        /// later divides the image strip width by this value to get icons per row, so it must be
        /// non-zero.
        /// </summary>
        public mgsViewTree(Rectangle size,int IconsSize)
        {
            // Drives key auto-repeat; it is enabled only between a key press and its release.
            repeat_timer = new Timer();
            repeat_timer.Interval = 200;
            
            repeat_timer.Tick += new EventHandler(repeat_timer_Tick);

            this.InitComponent(false, false);
            this.items = new mgsViewItemNodesCollection();

            // The owner link is how nodes and the node list reach back to this control for
            // repainting and templates, so it is set before any node can be added.
            mgsViewNodeCollection _blocks=new mgsViewNodeCollection();
            _blocks.owner = this;
            this.blocks =_blocks ;
            this.DefaultFont = this.Font;

            this.templates = new mgsViewTemplateCollection();
            this.fonts = new mgsViewFontCollection();
            (this.items as mgsViewItemNodesCollection).TemplateID = this.AddTemplate(new mgsViewTemplateColumn());
            (this.templates[(this.items as mgsViewItemNodesCollection).TemplateID] as mgsViewTemplateColumn).ImagesHeight = IconsSize;
            // All clicks on blocks are handled in mgsViewTree_BlockClick.
            this.BlockClick += new mgsViewOnClick(mgsViewTree_BlockClick);
            _enable_select = false;
            _onlyfullblockdraw = true;
            this.SetSize(size);
        }



        /// <summary>
        /// Only runs the base constructor: it creates no timer, node collection or template, so
        /// Nodes and Add depend on the other constructor.
        /// </summary>
        public mgsViewTree()
            :base()
        {
            
            
        }

        /// <summary>
        /// Replays the held key by calling OnKeyUp with IsTimerCall set, so the selection moves
        /// again without stopping the timer. Holding Down therefore advances one node every 200 ms.
        /// </summary>
        void repeat_timer_Tick(object sender, EventArgs e)
        {
            if(this._KeyDownE != null)
            {
                IsTimerCall = true;
                this.OnKeyUp(this._KeyDownE);
            }
        }
        Timer repeat_timer;
        /// <summary>
        /// Unhooks the click handler and disposes; any exception is swallowed so the finalizer
        /// never throws.
        /// </summary>
        ~mgsViewTree()
        {
            
            try
            {
                this.BlockClick -= mgsViewTree_BlockClick;
                this.Dispose();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Filters contacts only, using a case-insensitive substring test on Text: filter "an"
        /// keeps "Ivan" and "ANNA" and hides "Petr". Group headers are never marked filtered here,
        /// and one ForceRefreshItems rebuilds the layout after the whole pass.
        /// </summary>
        void ApplyNodeFilter()
        {
            for (int i=0;i<this.Nodes.Count;i++)
            {
                mgsViewTreeNode curr = this.Nodes[i];
                if(curr.IsGroup==false)
                {
                    if (this._NodeFilter == string.Empty)
                    {
                        curr.Filtered = false;

                        continue;
                    }
                    if(curr.Text.ToLower().IndexOf(this._NodeFilter.ToLower())!=-1)
                    {
                        curr.Filtered = false;
                        continue;
                        
                    }
                    curr.Filtered = true;
                    continue;
                }    
            }

            this.ForceRefreshItems();


        }
        /// <summary>
        /// Handles a click on any block. An empty-area click clears the selection, and a node click
        /// selects it, fires the events, highlights text, toggles groups and repaints.
        /// </summary>
        protected void mgsViewTree_BlockClick(object sender, mgsViewClickData eventdata)
        {

            // A click outside every block always raises OnSelectedNodeChanged, even when nothing
            // was selected before.
            if ((eventdata.BlockID == -1)|(eventdata.block==null))
            {

                this.SelectedNode = null;
                if (this.OnSelectedNodeChanged != null)
                    this.OnSelectedNodeChanged(this, new EventArgs());
                return;
            }
            object blockobj = eventdata.block.owner;
            if (blockobj == null) return;

            // Exact type comparison: blocks owned by anything other than mgsViewTreeNode itself
            // are ignored.
            if (blockobj.GetType() != typeof(mgsViewTreeNode)) return;
            bool refresh=false;
            mgsViewTreeNode tn = (mgsViewTreeNode)blockobj;

            bool call_event=false;

            if(this.SelectedNode!=tn)
                call_event = true;

            // Assigns the field directly, bypassing the setter's visibility redirect and
            // unhighlighting; UnSelectBlocks below clears the old highlight instead.
            _SelectedNode = tn;

            // Handlers already see the new SelectedNode, but a group click has not yet toggled its
            // Collapsed state.
            if ((call_event) && (!(this.OnSelectedNodeChanged == null)))
                this.OnSelectedNodeChanged(this, new EventArgs());
            if (this.OnNodeClick != null)
                this.OnNodeClick(this, new EventArgs());
            try
            {
                _SelectedIndex = this.Nodes.GetIndex(tn);
                if (eventdata.block.Type == mgsViewBlockType.Text)
                {
                    // The argument is true when the scroll position changed since the last text
                    // click; vs_value then records the current position for the next comparison.
                    this.UnSelectBlocks(!(this.vs_value == this.vs.Value));
                    this.vs_value = this.vs.Value;
                    eventdata.block.Selected = true;
                    refresh = true;
                }
                else if (call_event)
                {
                    // An icon click moves the highlight to the new node's text.
                    this.UnSelectBlocks(true);
                    this.SetBlocksSelectedStatus(true);
                    refresh = true;
                }
                // Any click on a group with children toggles it. ImageIndex 0 is the collapsed
                // icon tile and 1 the expanded one.
                if (tn.HasChild)
                {
                    tn.Collapsed = !(tn.Collapsed);
                    if (tn.Collapsed)
                    {
                        tn.ImageIndex = 0;
                    }
                    else
                        tn.ImageIndex = 1;
                    
                    

                    // Collapsed sets NeedRecalc only when expanding reveals children that still
                    // need layout; otherwise the cheaper scroll check and repaint suffice.
                    if(tn.NeedRecalc)
                        this.items.RecalcItems(ref this.blocks,ref this.templates,ref this.fonts);
                    // The number of visible rows changed, so the scroll range must be recomputed.
                    this.CheckScrollBar();
                    refresh = true;
                }
                if (refresh)
                {
                    
                    
                    this.Invalidate();
                }
                
                // Keeps keypad input on this control after a tap.
                this.Focus();
            }
            catch
            {
            }
            


        }

        /// <summary>
        /// Highlight lives only on text blocks; does nothing when there is no selection.
        /// </summary>
        void SetBlocksSelectedStatus(bool sel)
        {
            if (this._SelectedNode == null) return;
            for (int i = 0; i < this._SelectedNode.blocks.Count; i++)
            {
                mgsViewBlock blk = this._SelectedNode.blocks[i];
                if (blk.Type == mgsViewBlockType.Text)
                {
                    blk.Selected = sel;
                }

            }

        }
        /// <summary>
        /// Returns true only when it moved the scroll bar, and the caller repaints only on false.
        /// If the new node's first block is already painted it does nothing. Otherwise it scrolls
        /// one step, down when direction is true, within the scroll bar's Minimum and Maximum.
        /// </summary>
        bool CheckScrollAfterChangeSelected(bool direction)
        {
            if (_SelectedNode == null) return false;
            if (_SelectedNode.blocks.Count == 0) return false;
            mgsViewBlock block=_SelectedNode.blocks[0];
            if (this.IsPaintedBlock(block))
                return false;
            int curr=this.vs.Value;
            if (direction)
            {
                curr++;
                if(curr>this.vs.Maximum)
                    return false;
            }
            else
            {
                curr--;
                if(curr<this.vs.Minimum)
                    return false;

                
            }
            this.vs.Value = curr;
            
            return true;
        }
        /// <summary>
        /// Keypad version for the selected node, used by Left, Right and Return; non-group nodes
        /// are ignored.
        /// </summary>
        void SetCollapsedStatus(bool collapsed)
        {
            if (!_SelectedNode.IsGroup) return;
            _SelectedNode.Collapsed =  collapsed;
            
            if (_SelectedNode.Collapsed)
            {
                _SelectedNode.ImageIndex = 0;
            }
            else
                _SelectedNode.ImageIndex = 1;

            // A full item recalculation runs only if the Collapsed setter flagged it; otherwise
            // the layout is kept.
            if(_SelectedNode.NeedRecalc)
                this.items.RecalcItems(ref this.blocks,ref this.templates,ref this.fonts);
            
            this.CheckScrollBar();
            // Reapplies the selected node's highlight after the layout update.
            this.SetBlocksSelectedStatus(true);
            this.Invalidate();

        }


        /// <summary>
        /// Always collapses the given group (the Space or 0 key path), then re-highlights the
        /// current selection; null or non-group input is ignored.
        /// </summary>
        void SetCollapsedStatus(mgsViewTreeNode node)
        {
            if (node == null) return;
            if (!node.IsGroup) return;
            node.Collapsed = true;
            if (node.Collapsed)
            {
                node.ImageIndex = 0;
            }
            else
                node.ImageIndex = 1;

            if (node.NeedRecalc)
                this.items.RecalcItems(ref this.blocks, ref this.templates, ref this.fonts);

            this.CheckScrollBar();
            this.SetBlocksSelectedStatus(true);
            this.Invalidate();

        }

        /// <summary>
        /// Searches strictly before index. With only nodes 0 and 3 visible among 0..5:
        /// PrevVisible(5)=3, PrevVisible(3)=0, PrevVisible(0)=-1.
        /// </summary>
        int PrevVisible(int index)
        {
            for (int i = index - 1; i > -1; i--)
            {
                if (this.Nodes[i].Visible)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Searches strictly after index and returns -1 when no later node is visible.
        /// </summary>
        int NextVisible(int index)
        {
            for (int i = index+1; i < this.Nodes.Count; i++)
            {
                if (this.Nodes[i].Visible)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Places a node in column 1 or 2 of a multi-column layout, which Up and Down use to stay
        /// in their column. Column 2 needs a nonzero HOffset on the last block and a first block
        /// starting neither at 0, at 2 (a top-level contact) nor at NodeFirstSpace. Example:
        /// HOffset 60, left 100, NodeFirstSpace 10 gives 2, and the same node with left 10 gives 1.
        /// A node without blocks is column 1.
        /// </summary>
        int GetColumn(int index)
        {
            mgsViewTreeNode n=this.Nodes[index];
            int widthstring=0;
            int leftpos=0;
            if(n.blocks.Count>0)
            {
                
                widthstring=n.blocks[n.blocks.Count-1].HOffset;
                leftpos=n.blocks[0].ClientRectangle.Left;
            }
            int col = ((widthstring > 0) ? 2 : 1);
            
            if(leftpos==0|leftpos==2|(leftpos==(this.items as mgsViewItemNodesCollection).NodeFirstSpace))
               col = 1;
            return col;
        }
        /// <summary>
        /// Write-only; forwarded to the items collection without refreshing.
        /// </summary>
        public int ColumnsCount
        {
            set
            {
                (this.items as mgsViewItemNodesCollection).ColumnCount = value;
            }
        }

        /// <summary>
        /// The first key pressed while none is held; later KeyDown events do not replace it. Null
        /// when no key is held.
        /// </summary>
        protected KeyEventArgs _KeyDownE = null;
        /// <summary>
        /// Set by the timer so OnKeyUp can tell a replay from a real release.
        /// </summary>
        private bool IsTimerCall= false;
        /// <summary>
        /// Scroll value at the last text-block click, compared on the next click.
        /// </summary>
        private int vs_value;

        /// <summary>
        /// Does no navigation itself: it records the key, marks it handled and starts the repeat
        /// timer. Moves happen in OnKeyUp, once on release and once per tick while held.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if(this._KeyDownE==null)
                this._KeyDownE = e;
            e.Handled = true;
            if(this.repeat_timer!=null)
                this.repeat_timer.Enabled = true;

            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // A real release forgets the held key and stops the timer; a timer replay only resets
            // the flag.
            if(IsTimerCall==false)
            {
                
                this._KeyDownE = null;
                if(this.repeat_timer!=null)
                    this.repeat_timer.Enabled = false;
                
            }
            else
            {
                IsTimerCall = false;
            }
            bool Group_Selected = false;
            bool Group_Collapsed = true;
            if (this._SelectedNode != null)
            {
                Group_Selected = this._SelectedNode.IsGroup;
                Group_Collapsed = this._SelectedNode.Collapsed;
            }
            else
            {
                // With no selection every key is dropped, and the base handler is not called
                // either.
                return;
            }
            
            int toselect = this._SelectedIndex + 1;
            bool select = false;
            // True for downward moves; passed to CheckScrollAfterChangeSelected as the scroll
            // direction.
            bool down=false;
            // Left on an expanded group collapses it and Right on a collapsed group expands it. In
            // every other case they move to the previous or next visible node, ignoring columns.
            if (e.KeyCode == Keys.Left & Group_Selected & !(Group_Collapsed))
            {
                
                this.SetCollapsedStatus(true);
                
                return;
            }

            if (e.KeyCode == Keys.Right & Group_Selected & Group_Collapsed)
            {
                
                this.SetCollapsedStatus(false);
                return;
            }
            

            if (e.KeyCode == Keys.Right)
            {
                toselect = NextVisible(this._SelectedIndex);

                if (toselect != -1)
                {
                    select = true;
                    down = true;
                }
            }
            else if(e.KeyCode == Keys.Left)
            {
                toselect = PrevVisible(this._SelectedIndex);
                if(toselect!=-1)
                    select=true;
                
                
            }
            else if (e.KeyCode == Keys.Return)
            {
                // Return toggles a group; on a contact it falls through to the base handler.
                if (this._SelectedNode.IsGroup)
                {
                    
                    this.SetCollapsedStatus(!this._SelectedNode.Collapsed);
                    
                    return;
                }
            }
            
            else if(e.KeyCode==Keys.Up)
            {
                // Moves to the nearest earlier visible node in the same column, but a group header
                // always stops the search. Example: from a right-column contact, Up skips
                // left-column contacts unless it reaches a group first.
                toselect = PrevVisible(this._SelectedIndex);
                if (toselect != -1)
                {
                    int column = GetColumn(this._SelectedIndex);
                    while (toselect != -1)
                    {
                        if ((GetColumn(toselect) == column) | this.Nodes[toselect].IsGroup)
                        {
                            select = true;
                            break;
                        }
                        toselect = PrevVisible(toselect);
                    }
                }
                
            }
                
            else if(e.KeyCode==Keys.Down)
            {
                // Downward mirror of Up, with down set so the scroll check moves down.
                toselect = NextVisible(this._SelectedIndex);
                if (toselect != -1)
                {
                    int column = GetColumn(this._SelectedIndex);
                    while (toselect != -1)
                    {
                        if ((GetColumn(toselect) == column)|this.Nodes[toselect].IsGroup)
                        {
                            select = true;
                            down = true;
                            break;
                        }
                        toselect = NextVisible(toselect);
                    }
                }
                
            }
            else if (e.KeyCode == Keys.Space | e.KeyCode == Keys.D0)
            {
                if (_SelectedNode == null) return;
                if (_SelectedNode.IsGroup)
                    return;
                mgsViewTreeNode newSelected = _SelectedNode.parent;
                if (newSelected != null)
                    this.SelectedNode = newSelected;
                this.SetCollapsedStatus(newSelected);
                
            }
            // Moves the highlight to the chosen node and scrolls at most one step. Handled moves
            // return without calling the base handler.
            if (select)
            {
                this.SetBlocksSelectedStatus(false);

                this._SelectedNode = this.Nodes[toselect];
                this._SelectedIndex = toselect;
                this.SetBlocksSelectedStatus(true);
                if (!this.CheckScrollAfterChangeSelected(down))
                    this.Invalidate();
                return;
            }
            // Keys not handled above, and moves with no target, go to the base view.
            base.OnKeyUp(e);


        }
        /// <summary>
        /// The node list belongs to the mgsViewNodeCollection in blocks, so this works only after
        /// the parameterised constructor.
        /// </summary>
        public mgsViewTreeNodesCollection Nodes
        {
            get
            {
                return ((this.blocks as mgsViewNodeCollection).Values);
            }


        }
        
        /// <summary>
        /// A child goes through parent.Add, which places it among its siblings after the group. A
        /// top-level node goes through sorted insertion in Nodes. A view item is then built from
        /// the node at the returned index. The first node ever added becomes the selection through
        /// the SelectedNode setter.
        /// </summary>
        public int Add(mgsViewTreeNode parent, mgsViewTreeNode node)
        {
            int index;
            if(parent != null)
                index = parent.Add(node);
            else
                index = this.Nodes.Add(node);
            this.AddItem(new mgsViewItem(this.Nodes[index], (this.items as mgsViewItemNodesCollection).TemplateID));
            if (this._SelectedNode == null)
                this.SelectedNode = node;
            
            return index;  

        }
#endregion
    }
}
