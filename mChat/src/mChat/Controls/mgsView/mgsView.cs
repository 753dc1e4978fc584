/*
 * The base control of every custom-drawn view: the contact tree, the settings tree, the custom
 * toolbar, the message log and the image picker. Items are laid out through their templates into
 * blocks; a block's vertical position is the running sum of the HOffset of all blocks before it,
 * and a block with HOffset > 0 ends a line. The view scrolls by whole lines with a VScrollBar whose
 * Value is the first line shown, paints the blocks of the shown lines into a back buffer, turns
 * taps into BlockClick with the hit block, and steps animated smileys on a 100 ms timer.
 */
#region Using Directives

using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
#endregion

namespace mChat.Controls.mgsView
{
    /// <summary>
    /// Ids of the templates that mgsView(Rectangle, true) creates, in that order.
    /// </summary>
    public enum eMgsViewTemplates
    {
        TEMPLATE_STRING = 0,
        TEMPLATE_STRING_SMILES = 1,
        TEMPLATE_SKYPE = 2
    }

    public class mgsView : Control
    {
#region Events
        /// <summary>
        /// Raised on every tap, also on empty space: then BlockID is -1 and block is null.
        /// </summary>
        public event mgsViewOnClick BlockClick;
        /// <summary>
        /// Raised on a double tap with the block under it.
        /// </summary>
        public new event mgsViewOnClick OnDoubleClick;
        /// <summary>
        /// Raised after the blocks were rebuilt from the items and before the scroll range is
        /// recomputed, so a handler may still append blocks.
        /// </summary>
        public event EventHandler OnAfterRefreshItems;
#endregion

#region Fields
        public ImgsViewItemCollection items;
        public ImgsViewBlockCollection blocks;
        public mgsViewTemplateCollection templates;
        public mgsViewFontCollection fonts;

        protected VScrollBar vs;
        /// <summary>
        /// A tap on a text block toggles its Selected state (used by SelectedText).
        /// </summary>
        protected bool _enable_select = true;
        /// <summary>
        /// Only lines that fit whole are drawn; a cut last line is left out.
        /// </summary>
        protected bool _onlyfullblockdraw = false;

        private bool _no_scrollbar = false;
        private bool _need_recalc = true;
        /// <summary>
        /// Set while the code itself moves vs, so ValueChanged can tell it from a user scroll.
        /// </summary>
        private bool _internal_scroll = false;
        private bool _change_position = false;

        private Bitmap _images = null;
        private Bitmap _background = null;
        private Font _defaultfont = null;
        private Color _defaultbackcolor = Color.White;
        private int _toppaintoffset = 0;
        private bool _animation_enabled = false;
        private BorderStyle _borderstyle = BorderStyle.None;
        private int _layout_width = -1;

        private Timer anim_timer = null;
        private Bitmap back_buffer = null;
        /// <summary>
        /// Colour-key attributes per bitmap; the key is the bitmap's top-left pixel.
        /// </summary>
        private Hashtable trans_attrs = new Hashtable();

        /// <summary>
        /// The line model, rebuilt by CheckScrollBar: first block index, block count, top and
        /// height of each line, and the line of each block.
        /// </summary>
        private int[] line_first = new int[0];
        private int[] line_count = new int[0];
        private int[] line_top = new int[0];
        private int[] line_height = new int[0];
        private Hashtable block_line = new Hashtable();
        private mgsViewBlock[] line_blocks = new mgsViewBlock[0];
#endregion

#region Constructors
        /// <summary>
        /// Creates nothing: subclasses call InitComponent themselves.
        /// </summary>
        public mgsView()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        }

        /// <summary>
        /// A ready view; with addTemplates the String, StringSmileys and SkypeStyle templates get
        /// ids 0, 1 and 2 (eMgsViewTemplates).
        /// </summary>
        public mgsView(Rectangle rect, bool addTemplates)
            : this()
        {
            this.InitComponent(addTemplates, false);
            this.SetSize(rect);
        }

        /// <summary>
        /// Creates the collections, the scroll bar and the animation timer. Templates are added
        /// only with addTemplates, so a subclass's own first template gets id 0.
        /// </summary>
        protected void InitComponent(bool addTemplates, bool noScrollBar)
        {
            this.items = new mgsViewItemCollection();
            this.blocks = new mgsViewBlockCollection();
            this.templates = new mgsViewTemplateCollection();
            this.fonts = new mgsViewFontCollection();
            if (this._defaultfont == null)
                this._defaultfont = this.Font;

            this._no_scrollbar = noScrollBar;
            if (this.vs != null)
                this.Controls.Remove(this.vs);
            this.vs = new VScrollBar();
            this.vs.Minimum = 0;
            this.vs.Maximum = 0;
            this.vs.SmallChange = 1;
            this.vs.LargeChange = 1;
            this.vs.Visible = false;
            this.vs.TabStop = false;
            this.vs.ValueChanged += new EventHandler(vs_ValueChanged);
            if (!noScrollBar)
                this.Controls.Add(this.vs);

            if (this.anim_timer == null)
            {
                this.anim_timer = new Timer();
                this.anim_timer.Interval = 100;
                this.anim_timer.Tick += new EventHandler(anim_timer_Tick);
            }

            if (addTemplates)
            {
                this.AddTemplate(new mgsViewTemplateString());
                this.AddTemplate(new mgsViewTemplateStringSmileys());
                this.AddTemplate(new mgsViewTemplateSkypeStyle());
            }
            this._need_recalc = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.anim_timer != null)
                {
                    this.anim_timer.Enabled = false;
                    this.anim_timer.Dispose();
                    this.anim_timer = null;
                }
                if (this.back_buffer != null)
                {
                    this.back_buffer.Dispose();
                    this.back_buffer = null;
                }
            }
            base.Dispose(disposing);
        }
#endregion

#region Properties
        /// <summary>
        /// Icon or smiley strip the image blocks cut their ImageRectangle from.
        /// </summary>
        public Bitmap Images
        {
            get
            {
                return this._images;
            }
            set
            {
                this._images = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Drawn from TopPaintOffset down, over DefaultBackColor.
        /// </summary>
        public Bitmap Background
        {
            get
            {
                return this._background;
            }
            set
            {
                this._background = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Only stored: the toolbar sets it before the collections exist. Font changes push the
        /// font into the templates.
        /// </summary>
        public new Font DefaultFont
        {
            get
            {
                return this._defaultfont;
            }
            set
            {
                this._defaultfont = value;
            }
        }

        /// <summary>
        /// Background colour; a block whose BackColor differs from it gets its own fill.
        /// </summary>
        public new Color DefaultBackColor
        {
            get
            {
                return this._defaultbackcolor;
            }
            set
            {
                this._defaultbackcolor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Pixels left free above the first line.
        /// </summary>
        public int TopPaintOffset
        {
            get
            {
                return this._toppaintoffset;
            }
            set
            {
                this._toppaintoffset = value;
                this.CheckScrollBar();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Runs the frame timer of animated blocks.
        /// </summary>
        public bool AnimationEnabled
        {
            get
            {
                return this._animation_enabled;
            }
            set
            {
                this._animation_enabled = value;
                if (this.anim_timer != null)
                    this.anim_timer.Enabled = value;
            }
        }

        public int ScrollBarWidth
        {
            get
            {
                if (this._no_scrollbar || this.vs == null)
                    return 0;
                return this.vs.Width;
            }
        }

        public BorderStyle BorderStyle
        {
            get
            {
                return this._borderstyle;
            }
            set
            {
                this._borderstyle = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// True when the user scrolled since the last ForceScrollToEnd.
        /// </summary>
        public bool ChangePositionAfterLastScroll
        {
            get
            {
                return this._change_position;
            }
        }

        public ScrollBar ScrollBar
        {
            get
            {
                return this.vs;
            }
        }

        /// <summary>
        /// Text of the selected blocks in view order, a new line where the selection goes on in a
        /// later line; null when no text is selected. Assigning clears the selection.
        /// </summary>
        public string SelectedText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                int last_line = -1;
                for (int i = 0; i < this.blocks.Count; i++)
                {
                    mgsViewBlock b = this.blocks[i];
                    if (!b.Selected || b.Type != mgsViewBlockType.Text)
                        continue;
                    object l = this.block_line[b];
                    int line = (l == null) ? last_line : (int)l;
                    if (last_line != -1 && line != last_line)
                        sb.Append("\r\n");
                    sb.Append(b.Text);
                    last_line = line;
                }
                return (sb.Length == 0) ? null : sb.ToString().Trim();
            }
            set
            {
                this.UnSelectBlocks(true);
                this.Invalidate();
            }
        }

        /// <summary>
        /// Width the templates lay out into: the client width less the scroll bar.
        /// </summary>
        protected int LayoutWidth
        {
            get
            {
                return this.ClientSize.Width - this.ScrollBarWidth;
            }
        }
#endregion

#region Items and layout
        /// <summary>
        /// Sets the owner and the width, and gives the template the view's font.
        /// </summary>
        public int AddTemplate(ImgsViewTemplate t)
        {
            t.owner = this;
            t.SetWidth(this.LayoutWidth);
            if (this._defaultfont != null)
                t.DefaultFont = this._defaultfont;
            this._need_recalc = true;
            return this.templates.Add(t);
        }

        /// <summary>
        /// A plain item list lays the new item out at once, after the blocks already there. The
        /// tree's node list lays all nodes out in one walk, so there the item waits for the next
        /// refresh.
        /// </summary>
        public int AddItem(mgsViewItem item)
        {
            int i = this.items.Add(item);
            if (this.items is mgsViewItemNodesCollection || this._need_recalc)
            {
                this._need_recalc = true;
            }
            else
            {
                item.CalcItem(this.blocks, this.templates, this.fonts);
                this.CheckScrollBar();
            }
            this.Invalidate();
            return i;
        }

        public mgsViewItem AddItem(string text, int templateId, Color fore, Color back)
        {
            mgsViewItem item = new mgsViewItem(text, templateId);
            item.ForeColor = fore;
            item.BackColor = back;
            this.AddItem(item);
            return item;
        }

        /// <summary>
        /// Lays every item out again now and repaints.
        /// </summary>
        public void ForceRefreshItems()
        {
            if (this.items == null) return;
            this.RecalcBlocks();
            this.Invalidate();
        }

        /// <summary>
        /// Lays the items out again before the next paint or tap.
        /// </summary>
        public void RefreshItems()
        {
            if (this.items == null) return;
            this._need_recalc = true;
            this.Invalidate();
        }

        /// <summary>
        /// Runs a pending layout.
        /// </summary>
        protected void CheckRecalc()
        {
            if (this._need_recalc && this.items != null)
                this.RecalcBlocks();
        }

        private void RecalcBlocks()
        {
            this.SetTemplatesWidth();
            this._need_recalc = false;
            this.blocks.Clear();
            this.items.RecalcItems(ref this.blocks, ref this.templates, ref this.fonts);
            if (this.OnAfterRefreshItems != null)
                this.OnAfterRefreshItems(this, EventArgs.Empty);
            this.CheckScrollBar();
        }

        private void SetTemplatesWidth()
        {
            int w = this.LayoutWidth;
            if (w < 0) w = 0;
            if (w != this._layout_width)
                this._need_recalc = true;
            this._layout_width = w;
            for (int i = 0; i < this.templates.Count; i++)
            {
                if (this.templates[i] != null)
                    this.templates[i].SetWidth(w);
            }
        }

        /// <summary>
        /// Places the control, the scroll bar on its right and sets the template widths.
        /// </summary>
        public void SetSize(Rectangle rect)
        {
            this.Bounds = rect;
            this.ApplySize();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.ApplySize();
        }

        private void ApplySize()
        {
            if (this.templates == null || this.vs == null) return;
            if (!this._no_scrollbar)
                this.vs.Bounds = new Rectangle(this.ClientSize.Width - this.vs.Width, 0, this.vs.Width, this.ClientSize.Height);
            this.SetTemplatesWidth();
            this.CheckScrollBar();
            this.Invalidate();
        }

        /// <summary>
        /// Rebuilds the line model from the blocks, sets blocks.Height, and the scroll range:
        /// Maximum is the number of lines less those that fit at the end.
        /// </summary>
        public void CheckScrollBar()
        {
            if (this.blocks == null || this.vs == null) return;
            int count = this.blocks.Count;
            ArrayList first = new ArrayList(), cnt = new ArrayList(), top = new ArrayList(), height = new ArrayList();
            mgsViewBlock[] bl = new mgsViewBlock[count];
            Hashtable bline = new Hashtable();
            int y = 0, start = 0, maxh = 0;
            for (int i = 0; i < count; i++)
            {
                mgsViewBlock b = this.blocks[i];
                bl[i] = b;
                bline[b] = first.Count;
                if (b.ClientRectangle.Height > maxh)
                    maxh = b.ClientRectangle.Height;
                if (b.HOffset > 0 || i == count - 1)
                {
                    int h = (b.HOffset > 0) ? b.HOffset : maxh;
                    first.Add(start);
                    cnt.Add(i - start + 1);
                    top.Add(y);
                    height.Add(h);
                    y += h;
                    start = i + 1;
                    maxh = 0;
                }
            }
            this.line_first = (int[])first.ToArray(typeof(int));
            this.line_count = (int[])cnt.ToArray(typeof(int));
            this.line_top = (int[])top.ToArray(typeof(int));
            this.line_height = (int[])height.ToArray(typeof(int));
            this.line_blocks = bl;
            this.block_line = bline;
            this.blocks.Height = y;

            // Lines that fit at the end of the view decide how far one can scroll.
            int avail = this.ClientSize.Height - this._toppaintoffset;
            int fit = 0, sum = 0;
            for (int l = this.line_top.Length - 1; l >= 0; l--)
            {
                sum += this.line_height[l];
                if (sum > avail) break;
                fit++;
            }
            int max = this.line_top.Length - fit;
            if (max < 0) max = 0;

            this._internal_scroll = true;
            try
            {
                if (this.vs.Value > max)
                    this.vs.Value = max;
                this.vs.Maximum = max;
                this.vs.LargeChange = 1;
                this.vs.SmallChange = 1;
            }
            finally
            {
                this._internal_scroll = false;
            }
            if (!this._no_scrollbar)
                this.vs.Visible = max > 0;
        }

        /// <summary>
        /// Scrolls so the last line is shown; with refresh the view repaints at once.
        /// </summary>
        public void ForceScrollToEnd(bool refresh)
        {
            this.CheckRecalc();
            this.CheckScrollBar();
            this._internal_scroll = true;
            try
            {
                this.vs.Value = this.vs.Maximum;
            }
            finally
            {
                this._internal_scroll = false;
            }
            this._change_position = false;
            if (refresh)
                this.Invalidate();
        }

        /// <summary>
        /// Unselects the selected blocks: all of them, or only those on screen.
        /// </summary>
        public void UnSelectBlocks(bool all)
        {
            if (this.blocks == null) return;
            if (all)
            {
                for (int i = 0; i < this.blocks.Count; i++)
                    if (this.blocks[i].Selected)
                        this.blocks[i].Selected = false;
                return;
            }
            int firstl, lastl;
            this.GetPaintedLines(out firstl, out lastl);
            for (int l = firstl; l <= lastl; l++)
                for (int i = this.line_first[l]; i < this.line_first[l] + this.line_count[l]; i++)
                    if (this.line_blocks[i].Selected)
                        this.line_blocks[i].Selected = false;
        }

        /// <summary>
        /// True when the block lies in a line that is on screen now.
        /// </summary>
        public bool IsPaintedBlock(mgsViewBlock block)
        {
            if (block == null) return false;
            object l = this.block_line[block];
            if (l == null) return false;
            int firstl, lastl;
            this.GetPaintedLines(out firstl, out lastl);
            return (int)l >= firstl && (int)l <= lastl;
        }

        /// <summary>
        /// First and last line drawn at the current scroll position; last is first-1 when none.
        /// </summary>
        private void GetPaintedLines(out int firstl, out int lastl)
        {
            firstl = (this.vs == null) ? 0 : this.vs.Value;
            lastl = firstl - 1;
            if (firstl >= this.line_top.Length) return;
            int h = this.ClientSize.Height;
            for (int l = firstl; l < this.line_top.Length; l++)
            {
                int y = this.LineY(l, firstl);
                if (y >= h) break;
                if (this._onlyfullblockdraw && l != firstl && y + this.line_height[l] > h) break;
                lastl = l;
            }
        }

        private int LineY(int line, int firstl)
        {
            return this._toppaintoffset + this.line_top[line] - this.line_top[firstl];
        }

        private Rectangle BlockRect(mgsViewBlock b, int y)
        {
            return new Rectangle(b.ClientRectangle.X, y, b.ClientRectangle.Width, b.ClientRectangle.Height);
        }
#endregion

#region Scrolling
        void vs_ValueChanged(object sender, EventArgs e)
        {
            if (!this._internal_scroll)
                this._change_position = true;
            this.Invalidate();
        }

        /// <summary>
        /// Moves the first shown line by delta within the scroll range.
        /// </summary>
        protected void ScrollLines(int delta)
        {
            int v = this.vs.Value + delta;
            if (v < this.vs.Minimum) v = this.vs.Minimum;
            if (v > this.vs.Maximum) v = this.vs.Maximum;
            if (v != this.vs.Value)
                this.vs.Value = v;
        }
#endregion

#region Painting
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.blocks == null)
            {
                base.OnPaint(e);
                return;
            }
            this.CheckRecalc();
            int w = this.ClientSize.Width, h = this.ClientSize.Height;
            if (w <= 0 || h <= 0) return;
            if (this.back_buffer == null || this.back_buffer.Width != w || this.back_buffer.Height != h)
            {
                if (this.back_buffer != null)
                    this.back_buffer.Dispose();
                this.back_buffer = new Bitmap(w, h);
            }
            using (Graphics g = Graphics.FromImage(this.back_buffer))
            {
                g.Clear(this._defaultbackcolor);
                if (this._background != null)
                    g.DrawImage(this._background, 0, this._toppaintoffset, new Rectangle(0, 0, this._background.Width, this._background.Height), GraphicsUnit.Pixel);

                int firstl, lastl;
                this.GetPaintedLines(out firstl, out lastl);
                for (int l = firstl; l <= lastl; l++)
                {
                    int y = this.LineY(l, firstl);
                    for (int i = this.line_first[l]; i < this.line_first[l] + this.line_count[l]; i++)
                    {
                        mgsViewBlock b = this.line_blocks[i];
                        b.AbsTop = y;
                        this.PaintBlock(g, b, this.BlockRect(b, y));
                    }
                }

                if (this._borderstyle != BorderStyle.None)
                {
                    using (Pen p = new Pen(Color.Black))
                        g.DrawRectangle(p, 0, 0, w - 1, h - 1);
                }
            }
            e.Graphics.DrawImage(this.back_buffer, 0, 0);
            base.OnPaint(e);
        }

        private void PaintBlock(Graphics g, mgsViewBlock b, Rectangle r)
        {
            if ((b.FillBlock || b.BackColor != this._defaultbackcolor) && b.BackColor.A != 0)
            {
                using (SolidBrush br = new SolidBrush(b.BackColor))
                    g.FillRectangle(br, r);
            }

            switch (b.Type)
            {
                case mgsViewBlockType.Text:
                case mgsViewBlockType.Custom:
                    if (b.Text != null && b.Text.Length > 0)
                    {
                        Font f = (b.Font >= 0) ? this.fonts[b.Font] : null;
                        if (f == null) f = (this._defaultfont != null) ? this._defaultfont : this.Font;
                        using (SolidBrush br = new SolidBrush(b.ForeColor))
                        {
                            if (b.Type == mgsViewBlockType.Custom)
                            {
                                StringFormat sf = new StringFormat(StringFormatFlags.NoWrap);
                                g.DrawString(b.Text, f, br, new RectangleF(r.X + b.OffsetLeft, r.Y + b.OffsetTop, r.Width - b.OffsetLeft, r.Height - b.OffsetTop), sf);
                                sf.Dispose();
                            }
                            else
                                g.DrawString(b.Text, f, br, r.X + b.OffsetLeft, r.Y + b.OffsetTop);
                        }
                    }
                    break;
                case mgsViewBlockType.Image:
                    if (b.CustomSmile != null)
                    {
                        Rectangle src = new Rectangle(b.CurrentFrame * b.FrameWidth, 0, b.FrameWidth, b.FrameHeight);
                        g.DrawImage(b.CustomSmile, new Rectangle(r.X + b.OffsetLeft, r.Y + b.OffsetTop, src.Width, src.Height),
                            src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, this.GetTransparent(b.CustomSmile));
                    }
                    else if (this._images != null && b.ImageRectangle.Width > 0)
                    {
                        Rectangle src = b.ImageRectangle;
                        g.DrawImage(this._images, new Rectangle(r.X + b.OffsetLeft, r.Y + b.OffsetTop, src.Width, src.Height),
                            src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, this.GetTransparent(this._images));
                    }
                    break;
            }

            if (b.style == mgsViewBlockStyle.Bordered || b.Type == mgsViewBlockType.Custom)
            {
                using (Pen p = new Pen(SystemColors.WindowFrame))
                    g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
        }

        /// <summary>
        /// The top-left pixel of a strip is its transparent colour.
        /// </summary>
        private ImageAttributes GetTransparent(Bitmap bmp)
        {
            ImageAttributes attr = (ImageAttributes)this.trans_attrs[bmp];
            if (attr == null)
            {
                attr = new ImageAttributes();
                Color key = bmp.GetPixel(0, 0);
                attr.SetColorKey(key, key);
                this.trans_attrs[bmp] = attr;
            }
            return attr;
        }
#endregion

#region Animation
        /// <summary>
        /// Steps the animated blocks on screen: each tick takes one 100 ms unit off the frame
        /// time; at zero the next frame starts, and a wrap counts one work cycle. A block that
        /// reached MaxWorkCycles (when > 0) stops, shows its own image again and reports AnimEnded.
        /// </summary>
        void anim_timer_Tick(object sender, EventArgs e)
        {
            if (this.blocks == null || !this.Visible) return;
            bool changed = false;
            int firstl, lastl;
            this.GetPaintedLines(out firstl, out lastl);
            for (int l = firstl; l <= lastl; l++)
            {
                for (int i = this.line_first[l]; i < this.line_first[l] + this.line_count[l]; i++)
                {
                    mgsViewBlock b = this.line_blocks[i];
                    if (b.CustomSmile == null || b.TotalFrames < 2)
                        continue;
                    b.CurrentFrameTime--;
                    if (b.CurrentFrameTime > 0)
                        continue;
                    b.CurrentFrame++;
                    if (b.CurrentFrame >= b.TotalFrames)
                    {
                        b.CurrentFrame = 0;
                        b.CurrentWorkCycle++;
                        if (b.MaxWorkCycles > 0 && b.CurrentWorkCycle >= b.MaxWorkCycles)
                        {
                            b.CustomSmile = null;
                            b.AnimEnded = true;
                            changed = true;
                            continue;
                        }
                    }
                    if (b.FramesTiming != null && b.CurrentFrame < b.FramesTiming.Count)
                        b.CurrentFrameTime = (int)b.FramesTiming[b.CurrentFrame];
                    else
                        b.CurrentFrameTime = 1;
                    changed = true;
                }
            }
            if (changed)
                this.Invalidate();
        }
#endregion

#region Mouse and keys
        /// <summary>
        /// The block under a client point, searched backwards in its line because a text block
        /// may reach under the blocks that follow it.
        /// </summary>
        protected mgsViewClickData HitTest(int x, int y)
        {
            this.CheckRecalc();
            mgsViewClickData data = new mgsViewClickData();
            data.X = x;
            data.Y = y;
            data.BlockID = -1;
            data.block = null;
            int firstl, lastl;
            this.GetPaintedLines(out firstl, out lastl);
            for (int l = firstl; l <= lastl; l++)
            {
                int ly = this.LineY(l, firstl);
                if (y < ly || y >= ly + this.line_height[l])
                    continue;
                for (int i = this.line_first[l] + this.line_count[l] - 1; i >= this.line_first[l]; i--)
                {
                    mgsViewBlock b = this.line_blocks[i];
                    Rectangle r = this.BlockRect(b, ly);
                    r.Height = Math.Max(r.Height, this.line_height[l]);
                    if (r.Contains(x, y))
                    {
                        data.BlockID = i;
                        data.block = b;
                        return data;
                    }
                }
            }
            return data;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (this.CanFocus && !this.Focused)
                this.Focus();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (this.blocks == null) return;
            mgsViewClickData data = this.HitTest(e.X, e.Y);
            if (this._enable_select && data.block != null && data.block.Type == mgsViewBlockType.Text)
            {
                data.block.Selected = !data.block.Selected;
                this.Invalidate();
            }
            if (this.BlockClick != null)
                this.BlockClick(this, data);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (this.blocks == null) return;
            if (this.OnDoubleClick != null)
                this.OnDoubleClick(this, this.HitTest(e.X, e.Y));
        }

        /// <summary>
        /// Arrows and Return belong to the view, not to focus moves.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Return:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Up and Down scroll one line unless a subclass has handled the key already.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!e.Handled && this.vs != null)
            {
                if (e.KeyCode == Keys.Up)
                    this.ScrollLines(-1);
                else if (e.KeyCode == Keys.Down)
                    this.ScrollLines(1);
            }
            base.OnKeyDown(e);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            this._defaultfont = this.Font;
            if (this.templates == null) return;
            for (int i = 0; i < this.templates.Count; i++)
            {
                if (this.templates[i] != null)
                    this.templates[i].DefaultFont = this.Font;
            }
            this.RefreshItems();
        }
#endregion
    }
}
