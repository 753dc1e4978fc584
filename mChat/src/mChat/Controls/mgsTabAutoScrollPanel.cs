/*
 * Hosts a row of tabs in a panel pinned to the bottom of its parent and scrolls them sideways. Add
 * appends each tab at the strip's current right edge and widens the contents panel.
 * CheckScrollBars then decides whether the horizontal scrollbar is shown and places it at the
 * right edge. Moving the scrollbar shifts the contents left by its value, and UpdateSize puts that
 * offset back to zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mChat.Controls
{
    public class mgsTabAutoScrollPanel : Panel
    {
        /// <summary>
        /// The inner strip that holds the tabs. Its width is the sum of all tab widths added so
        /// far, and it is scrolled by moving its Left edge.
        /// </summary>
        public mgsTabPanelEx contents;
        /// <summary>
        /// The horizontal scrollbar. Its Value is the number of pixels the strip is shifted left.
        /// </summary>
        public HScrollBar hs;
        private int inset = 0;
        private bool enableHScrolling = true;

        public mgsTabAutoScrollPanel()
        {
            hs = new HScrollBar();
            hs.Parent = this;
            hs.Width = 10;
            hs.Visible = false;
            hs.ValueChanged += new System.EventHandler(this.scrollbar_ValueChanged);
            hs.Minimum = 0;
            hs.Maximum = 0;

            contents = new mgsTabPanelEx();
            contents.Parent = this;
            contents.Bounds = new Rectangle(0, 0, 0, 200);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                hs.Dispose();
                contents.Dispose();
                base.Dispose( disposing );
            }
            catch { }
            
        }

        public bool EnableHScrolling
        {
            get{
                return this.enableHScrolling;
            }
            set
            {
                this.enableHScrolling = value;
            }
        }

        public int Inset
        {
            get { return inset; }
            set
            {
                this.inset = value;
            }
        }


        /// <summary>
        /// When the parent is visible, the bar is shown only when it changes from hidden, and that
        /// change adds 50 to Maximum. It is hidden only when the contents are strictly narrower, so
        /// equal widths leave it as it is. When the parent is hidden, visibility is set directly
        /// and Maximum is not changed.
        /// </summary>
        public void CheckScrollBars()
        {
            if (this.Parent != null && this.Parent.Visible)
            {
                if (enableHScrolling)
                {
                    if ( contents.Size.Width > this.ClientSize.Width)
                    {
                        if (!hs.Visible)
                        {
                            hs.Visible = true;
                            hs.Maximum = hs.Maximum + 50;
                            UpdateSize();
                            UpdateItems();
                        }
                    }
                    else
                    {
                        if (contents.Size.Width < this.ClientSize.Width )
                        {
                            hs.Visible = false;
                            contents.Left = 0;
                            contents.topX = 0;
                            UpdateSize();
                            UpdateItems();
                        }
                    }
                }

            }
            else
                if (this.Parent != null && !this.Parent.Visible)
                {
                    if (enableHScrolling)
                    {
                        if (contents.Size.Width > this.ClientSize.Width)
                        {
                            hs.Visible = true;
                            UpdateSize();
                            UpdateItems();
                        }
                        else
                        {
                            hs.Visible = false;
                            UpdateSize();
                            UpdateItems();
                        }

                    }

                }
            // The bar is as tall as two thirds of the first tab's height. For example, a 30 px tab
            // gives 20, placed 10 px below the contents' top. With no tabs the height is 10.
            int sbSize;
            if ((contents.collection.Count > 0))
            {
                sbSize = (int)(((mChat.Controls.mgsTabItem)contents.collection[0]).Height / 1.50);
            }
            else
            {
                sbSize = 10;
            }
            // In VGA mode the bar's width is doubled, from 43 to 86 pixels, and it stays anchored
            // to the right edge.
            int vga = 1;
            if (mChat.Core.ConfigParser.Instance.settings_vgamode)
                vga = 2;
            hs.Bounds = new Rectangle(ClientSize.Width - 43*vga, contents.Top + sbSize / 2, 43*vga, sbSize);
        }

        /// <summary>
        /// Requires Parent to be set first, because the panel takes its width and bottom position
        /// from it. For example, adding tabs 60 and 60 wide gives LCoords 0 and 60, a contents
        /// width of 120, and a Maximum of 119.
        /// </summary>
        public void Add(mChat.Controls.mgsTabItem c)
        {
            c.LCoord = new Point(contents.Size.Width, 0);
            contents.Size = new System.Drawing.Size(contents.Size.Width + c.Size.Width, contents.Size.Height);
            this.Height = c.Height;
            this.Width = Parent.Width;
            contents.Height = c.Height;
            
            // Places the panel at the parent's bottom edge, with the height of the last tab added.
            this.Location = new System.Drawing.Point(0, Parent.Height - c.Height);
            contents.Location = new Point(0, 0);
            hs.Maximum = contents.Size.Width - 1;
            if (hs.Visible)
            {
                // When the bar is already visible, extra scroll range is added beyond the last
                // pixel.
                hs.Maximum += 65;
            }
            this.contents.Add(c);
            Invalidate();
            CheckScrollBars();
        }


        protected void UpdateSize()
        {
            // Setting Value to 0 raises ValueChanged when the value changes, which moves the
            // contents back to Left 0.
            hs.Value = 0;
            if (!EnableHScrolling)
                contents.Width = ClientSize.Width;
        }

        public void UpdateItems()
        {
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (ClientSize.Width >= 0)
            {
                // One page click scrolls by one visible width. An arrow click scrolls by 50
                // pixels.
                hs.LargeChange = ClientSize.Width;
                hs.SmallChange = 50;
            }
            CheckScrollBars();
            
        }

        private void scrollbar_ValueChanged(object o, EventArgs e)
        {
            if (o == hs)
            {
                // For example, a Value of 40 puts the strip at Left -40, hiding its first 40
                // pixels.
                contents.Left = -hs.Value;
                contents.topX = hs.Value;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (contents.collection.Count > 0)
            {
                Bitmap bit = new Bitmap(this.Width, this.Height);
                Graphics gr = Graphics.FromImage(bit);
                gr.Clear(this.BackColor);
                Pen pn = new Pen(Color.Black);
                // Add gives the panel and the contents the same height, so lineY is usually 0 and the
                // line is drawn along the top edge.
                int lineY = this.Height - contents.Height;
                gr.DrawLine(pn, 0, lineY,Width,lineY);

                e.Graphics.DrawImage(bit, 0, 0);
                bit.Dispose();
                gr.Dispose();
                pn.Dispose();
            }
            base.OnPaint(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }
    }
}
