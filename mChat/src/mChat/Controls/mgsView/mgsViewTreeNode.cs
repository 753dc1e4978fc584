/*
 * Holds one contact or group entry: text, up to three icon indexes, collapse and visibility flags,
 * depth (Level) and the blocks the view paints for it. All nodes of a tree share one flat
 * mgsViewTreeNodesCollection in Nodes. Children sit directly after their group, so a group's
 * subtree is the run of following nodes with a greater Level. Setters that repaint reach the
 * control through Nodes.parent.owner, so the node must be in a tree before they touch blocks.
 * Icons are tiles of an image strip, and an index is turned into column and row by ImageLineCount.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

using mChat.Core;
#endregion

namespace mChat.Controls.mgsView
{
#region Класс узла дерева
    /// <summary>
    /// Узел дерева
    /// </summary>
    public class mgsViewTreeNode
    {
        /// <summary>
        /// Set only by Add.
        /// </summary>
        public bool HasChild = false;
        public bool IsGroup = false;
        public mgsViewTreeNode parent = null;
        public mgsViewTreeNodesCollection Nodes = null;
        public object Tag = null;
        /// <summary>
        /// Set by a BeforeText change or by expanding over children that need layout; the tree
        /// tests it to decide on a full item recalculation.
        /// </summary>
        public bool NeedRecalc = false;
        /// <summary>
        /// Incremented by Add and decremented by the collection's Remove(node).
        /// </summary>
        public int ChildCount = 0;
        /// <summary>
        /// Depth: 0 at top level, and each child is parent's Level + 1. Subtree scans stop at the
        /// first later node at this level or shallower.
        /// </summary>
        public int Level = 0;
        /// <summary>
        /// Lower values are placed earlier among siblings by Add; 255 puts a node after any sibling
        /// with a lower value.
        /// </summary>
        public int SortLevel = 255;
        public mgsViewBlockCollection blocks = new mgsViewBlockCollection();

        private bool _collapsed = false;
        private bool _disable = false;
        private bool _filtered = false;
        private bool _visible = true;
        /// <summary>
        /// The animated image block and the arguments that produced it; -1 indexes mean no
        /// animation is active.
        /// </summary>
        private mgsViewBlock anim_block = null;
        private int anim_index = -1;
        private int anim_imageindex = -1;

        private string _ret_text = string.Empty;
        private string _before_text_data = string.Empty;
        private string _image = string.Empty;
        private string _image_second = string.Empty;
        private string _image_third = string.Empty;
        private string _text = string.Empty;

        private int _imageindex = -1;
        private int _secondimageindex = -1;
        private int _thirdimageindex = -1;
        /// <summary>
        /// Icon tiles per strip row; the collection's Add overwrites it with strip width divided by
        /// icon height.
        /// </summary>
        private int _image_line_count = 16;

        public mgsViewTreeNode()
        {
        }

        /// <summary>
        /// Текст перед основным текстом
        /// </summary>
        public string BeforeText
        {
            get
            {
                return this._before_text_data;
            }
            set
            {
                // Reflects only the latest assignment: setting the same text again clears the
                // flag.
                this.NeedRecalc = (value != this._before_text_data);
                this._before_text_data = value;
            }
        }

        /// <summary>
        /// Текст узла
        /// </summary>
        public string Text
        {
            get
            {
                return this._text;
            }
            // Updates only the first text block and repaints only when that block is on screen. It
            // does not re-sort the node among its siblings.
            set
            {
                this._text = value;
                for (int i = 0; i < this.blocks.Count; i++)
                {
                    if (this.blocks[i].Type != mgsViewBlockType.Text)
                        continue;
                    this.blocks[i].Text = this._text;
                    if (this.Nodes.parent.owner.IsPaintedBlock(this.blocks[i]))
                        this.Nodes.parent.owner.Invalidate();
                    return;
                }
            }
        }

        /// <summary>
        /// Полный текст узла вместе с картинками
        /// </summary>
        public string FullText
        {
            // Builds a markup string: each non-empty icon token followed by a space, then
            // BeforeText, a space, and Text. ImageIndex 18 with 16 tiles per row and empty
            // BeforeText gives "*IMG2,1  Name" (two spaces).
            get
            {
                this._ret_text = string.Empty;
                if (this._image != string.Empty)
                    this._ret_text += this._image + " ";
                if (this._image_second != string.Empty)
                    this._ret_text += this._image_second + " ";
                if (this._image_third != string.Empty)
                    this._ret_text += this._image_third + " ";
                this._ret_text += this._before_text_data + " ";
                this._ret_text += this._text;
                return this._ret_text;
            }
        }

        /// <summary>
        /// Reapplies the last animation while keeping the block's CurrentWorkCycle, so the cycle
        /// count continues instead of restarting.
        /// </summary>
        public void RestoreAnimation()
        {
            if (this.anim_index == -1) return;
            int cycle = this.anim_block.CurrentWorkCycle;
            this.AnimationIndex(this.anim_index, this.anim_imageindex);
            this.anim_block.CurrentWorkCycle = cycle;
        }

        /// <summary>
        /// index selects from the control's NodesAnimation. imageindex is the ordinal among this
        /// node's image blocks, 0 being the first. It does nothing when either is missing, and
        /// otherwise starts the block at frame 0 with that frame's timing.
        /// </summary>
        public void AnimationIndex(int index, int imageindex)
        {
            mgsAnimatedSmile smile = this.Nodes.parent.owner.NodesAnimation[index];
            if (smile == null) return;

            mgsViewBlock target = null;
            int imageCounter = 0;
            for (int i = 0; i < this.blocks.Count; i++)
            {
                if (this.blocks[i].Type != mgsViewBlockType.Image)
                    continue;
                if (imageCounter == imageindex)
                {
                    target = this.blocks[i];
                    break;
                }
                imageCounter++;
            }
            if (target == null) return;

            target.CurrentFrame = 0;
            target.CurrentFrameTime = (int)smile.FramesTiming[target.CurrentFrame];
            target.FrameWidth = smile.Width;
            target.FrameHeight = smile.Height;
            target.MaxWorkCycles = smile.MaxWorkCycles;
            target.TotalFrames = smile.FramesCount;
            target.FramesTiming = smile.FramesTiming;
            target.CustomSmile = smile.smiley;
            if (this.anim_block != null)
                this.anim_block.OnAnimationEnd -= new EventHandler(blk_OnAnimationEnd);
            target.OnAnimationEnd += new EventHandler(blk_OnAnimationEnd);

            this.anim_block = target;
            this.anim_imageindex = imageindex;
            this.anim_index = index;
        }

        /// <summary>
        /// Once the animation ends the block is forgotten, so RestoreAnimation no longer reapplies
        /// it.
        /// </summary>
        void blk_OnAnimationEnd(object sender, EventArgs e)
        {
            if (this.anim_block != null)
                this.anim_block.OnAnimationEnd -= new EventHandler(blk_OnAnimationEnd);
            this.anim_index = -1;
            this.anim_imageindex = -1;
            this.anim_block = null;
        }

        /// <summary>
        /// Changes only the first image block, choosing tile (x, y) by scaling its current tile
        /// size. With 16 px tiles, x=2 and y=1 give origin (32, 16).
        /// </summary>
        public void SetImage(int x, int y)
        {
            for (int i = 0; i < this.blocks.Count; i++)
            {
                mgsViewBlock blk = this.blocks[i];
                if (blk.Type != mgsViewBlockType.Image)
                    continue;
                Rectangle rect = blk.ImageRectangle;
                blk.ImageRectangle = new Rectangle(x * rect.Width, y * rect.Height, rect.Width, rect.Height);
                if (this.Nodes.parent.owner.IsPaintedBlock(blk))
                    this.Nodes.parent.owner.Invalidate();
                return;
            }
        }

        public int ImageIndex
        {
            get
            {
                return this._imageindex;
            }
            set
            {
                this._image = string.Empty;
                // A negative value clears the text token but keeps the old index and the drawn
                // tile.
                if (value < 0) return;
                this._imageindex = value;
                // Example with 16 per row: 18 gives row 1, column 2.
                int row = value / this._image_line_count;
                int col = value - row * this._image_line_count;
                this._image = "*IMG" + col.ToString() + "," + row.ToString();
                this.SetImage(col, row);
            }
        }

        public int SecondImageIndex
        {
            get
            {
                return this._secondimageindex;
            }
            set
            {
                // Changes only the token used by FullText, not any block. A non-negative value
                // refreshes only if the node's first block is on screen; a negative one always
                // refreshes.
                this._image_second = string.Empty;
                this._secondimageindex = value;
                if (value >= 0)
                {
                    int row = value / this._image_line_count;
                    int col = value - row * this._image_line_count;
                    this._image_second = "*IMG" + col.ToString() + "," + row.ToString();
                    if (this.blocks.Count > 0 && this.Nodes.parent.owner.IsPaintedBlock(this.blocks[0]))
                        this.Nodes.parent.owner.RefreshItems();
                }
                else
                {
                    this.Nodes.parent.owner.RefreshItems();
                }
            }
        }

        public int ThirdImageIndex
        {
            get
            {
                return this._thirdimageindex;
            }
            set
            {
                // Like SecondImageIndex, but the view is refreshed on every assignment.
                this._image_third = string.Empty;
                this._thirdimageindex = value;
                if (value >= 0)
                {
                    int row = value / this._image_line_count;
                    int col = value - row * this._image_line_count;
                    this._image_third = "*IMG" + col.ToString() + "," + row.ToString();
                }
                this.Nodes.parent.owner.RefreshItems();
            }
        }

        /// <summary>
        /// Used as a divisor when converting icon indexes, so it must be non-zero.
        /// </summary>
        public int ImageLineCount
        {
            get
            {
                return this._image_line_count;
            }
            set
            {
                this._image_line_count = value;
            }
        }

        /// <summary>
        /// Свернут ли узел
        /// </summary>
        public bool Collapsed
        {
            get
            {
                return this._collapsed;
            }
            // Walks the following nodes until one is at this node's Level or shallower, setting
            // each one's Disable to the new state. Outside a tree only the flag is stored.
            set
            {
                this.NeedRecalc = false;
                this._collapsed = value;
                if (this.Nodes == null) return;
                for (int i = this.Nodes.GetIndex(this) + 1; i < this.Nodes.Count; i++)
                {
                    mgsViewTreeNode child = this.Nodes[i];
                    if (child.Level <= this.Level)
                        break;
                    // Read before Disable is reset: true when expanding a child that is otherwise
                    // visible but was disabled.
                    bool wasHidden = child.RVisible & child.Disable & !this._collapsed;
                    child.Disable = this._collapsed;
                    // Expanding flags NeedRecalc when a revealed child has no blocks yet or was
                    // hidden only by the collapse.
                    if (!this._collapsed & (child.blocks.Count == 0 | wasHidden))
                        this.NeedRecalc = true;
                    // Marks the block cache stale so the next Count or index rebuilds it without
                    // the hidden children.
                    this.Nodes.parent.cache_bad = true;
                }
            }
        }

        /// <summary>
        /// Set by the group's Collapsed; a disabled node is neither Visible nor in the block cache.
        /// </summary>
        public bool Disable
        {
            get
            {
                return this._disable;
            }
            set
            {
                this._disable = value;
            }
        }

        /// <summary>
        /// Visibility ignoring collapse: whether the node would show if its group were expanded.
        /// Unlike Visible, its setter does not refresh.
        /// </summary>
        public bool RVisible
        {
            get
            {
                return this._visible & !this._filtered;
            }
            set
            {
                this._visible = value;
            }
        }

        public bool Visible
        {
            get
            {
                return this._visible & !this._disable & !this._filtered;
            }
            set
            {
                // Refreshes only when the node already has blocks laid out.
                this._visible = value;
                if (this.blocks.Count > 0)
                    this.Nodes.parent.owner.RefreshItems();
            }
        }

        public bool Filtered
        {
            get
            {
                return this._filtered;
            }
            // Set by the tree's filter pass, which refreshes once afterwards; no refresh here.
            set
            {
                this._filtered = value;
            }
        }

        /// <summary>
        /// Количество видимых дочерних узлов
        /// </summary>
        public int VisibleChildCount
        {
            // Counts following nodes up to the next node at the same Level or shallower, including
            // children hidden by collapse but not filtered or hidden ones. Example: a group with
            // three contacts, one filtered, gives 2. The last node in the list gives 0.
            get
            {
                int i = this.Nodes.GetIndex(this);
                if (i == this.Nodes.Count - 1) return 0;
                int count = 0;
                for (i++; i < this.Nodes.Count; i++)
                {
                    if (this.Nodes[i].Level <= this.Level)
                        return count;
                    if (this.Nodes[i].RVisible)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Добавить дочерний Node
        /// </summary>
        /// <param name="node">Node</param>
        /// <returns>Индекс Node</returns>
        public int Add(mgsViewTreeNode node)
        {
            // Sets the child's Level and parent, disables it if this group is collapsed, and marks
            // the block cache stale.
            this.ChildCount++;
            this.HasChild = true;
            node.Level = this.Level + 1;
            node.parent = this;
            if (this._collapsed)
                node.Disable = true;
            this.Nodes.parent.cache_bad = true;

            int pos = this.Nodes.GetIndex(this);
            // When this group is the last entry, sorting is switched off just for this call so the
            // child is appended right after the group; the previous setting is then restored.
            if (pos == this.Nodes.Count - 1)
            {
                bool oldSorting = this.Nodes.DisableSorting;
                this.Nodes.DisableSorting = true;
                int result = this.Nodes.Add(node);
                this.Nodes.DisableSorting = oldSorting;
                return result;
            }
            pos++;
            // Scans siblings after the group, stopping at the next group or parentless node.
            // Inserts before the first sibling with a higher SortLevel, or with the same SortLevel and
            // text sorting after the new one. Example: siblings "Anna", "Oleg" and new "Ivan" go
            // before "Oleg". With sorting off, a new child goes directly after the group.
            if (!this.Nodes.DisableSorting)
            {
                while (pos < this.Nodes.Count)
                {
                    mgsViewTreeNode next = this.Nodes[pos];
                    if (next.IsGroup || next.parent == null)
                        break;
                    if (next.SortLevel > node.SortLevel)
                        return this.Nodes.InsertAt(pos, node);
                    if (next.SortLevel == node.SortLevel && !this.CompareStringsMax(node.Text, next.Text))
                        return this.Nodes.InsertAt(pos, node);
                    pos++;
                }
            }
            return this.Nodes.InsertAt(pos, node);
        }

        /// <summary>
        /// Сравнивает строки без учета регистра
        /// </summary>
        /// <returns>true, если первая строка не меньше второй</returns>
        public bool CompareStringsMax(string s1, string s2)
        {
            // Compares uppercase characters and lets the first difference decide. When one string
            // is a prefix of the other, the longer counts as not smaller. "ann" against "Anna"
            // gives false; equal strings give true, so an added duplicate goes after the existing
            // one.
            int len = Math.Min(s1.Length, s2.Length);
            string upper1 = s1.ToUpper();
            string upper2 = s2.ToUpper();
            for (int i = 0; i < len; i++)
            {
                if (upper1[i] != upper2[i])
                    return upper1[i] > upper2[i];
            }
            return s1.Length >= s2.Length;
        }

        public void ReSortLevels()
        {
            // An empty list skips the call.
            if (this.Nodes.Count == 0) return;
            this.Nodes.ReSortLevels();
        }
    }
#endregion
}
