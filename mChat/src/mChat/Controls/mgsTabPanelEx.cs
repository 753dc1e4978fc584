/*
 * The inner strip of mgsTabAutoScrollPanel: paints the tabs side by side at their LCoord, each
 * with its colour, border, icon and caption, and turns a tap on a tab into the owning mgsTab's
 * selection. Tabs whose Flashed flag is set blink on a half-second timer.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls
{
    public class mgsTabPanelEx : Panel
    {
        /// <summary>
        /// How far the strip is scrolled to the left; set by the scroll panel.
        /// </summary>
        public int topX = 0;
        /// <summary>
        /// The tabs (mgsTabItem) in strip order.
        /// </summary>
        public ArrayList collection = new ArrayList();

        /// <summary>
        /// Stays enabled from the first Add until Dispose; ticks are cheap when no tab flashes,
        /// because flash_timer_Tick returns early.
        /// </summary>
        private Timer flash_timer;
        /// <summary>
        /// True while flashing tabs are drawn in the selected colour.
        /// </summary>
        private bool flash_phase = false;

        public mgsTabPanelEx()
        {
            // With the empty OnPaintBackground below, the strip is never erased first; OnPaint
            // covers every pixel from an off-screen bitmap, which avoids flicker.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            flash_timer = new Timer();
            flash_timer.Interval = 500;
            flash_timer.Tick += new EventHandler(flash_timer_Tick);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && flash_timer != null)
            {
                flash_timer.Enabled = false;
                flash_timer.Dispose();
                // Nulling the timer tells Add not to re-enable a disposed timer.
                flash_timer = null;
            }
            base.Dispose(disposing);
        }

        public void Add(mgsTabItem c)
        {
            collection.Add(c);
            if (flash_timer != null)
                flash_timer.Enabled = true;
            Invalidate();
        }

        /// <summary>
        /// The panel sits inside the scroll panel, which sits inside mgsTab, so the tab control is
        /// the grandparent. It is null when placed otherwise: then painting uses white for
        /// selection and taps select nothing.
        /// </summary>
        private mgsTab Owner
        {
            get
            {
                if (this.Parent == null)
                    return null;
                return this.Parent.Parent as mgsTab;
            }
        }

        private void flash_timer_Tick(object sender, EventArgs e)
        {
            bool any = false;
            foreach (mgsTabItem t in collection)
                if (t.Flashed) any = true;
            // When nothing flashes and the phase is already off, there is nothing to redraw.
            if (!any && !flash_phase)
                return;
            // The phase toggles only while some tab flashes: off, on, off, and so on. Once
            // flashing stops with the phase on, one more tick sets it to false and repaints, so no
            // tab is left lit.
            flash_phase = any && !flash_phase;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width <= 0 || Height <= 0)
                return;
            mgsTab owner = this.Owner;
            Color selColor = (owner != null) ? owner.SelectedTabColor : Color.White;
            int vga = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            // The parent's width is the visible window of the strip, which may be narrower than
            // this panel.
            int visible = (this.Parent != null) ? this.Parent.Width : Width;

            Bitmap bit = new Bitmap(Width, Height);
            Graphics gr = Graphics.FromImage(bit);
            gr.Clear(this.BackColor);
            Pen pn = new Pen(Color.Black);
            foreach (mgsTabItem t in collection)
            {
                Rectangle r = new Rectangle(t.LCoord.X, 0, t.Size.Width, t.Size.Height);
                // Skips tabs wholly outside the window that starts at topX.
                if (r.Right < topX || r.Left > topX + visible)
                    continue;
                Color back = t.BackColor;
                // A selected tab always wins; a flashing tab in its on phase looks the same as the
                // selected one.
                if (t.selected)
                    back = selColor;
                else if (t.Flashed && flash_phase)
                    back = selColor;
                SolidBrush br = new SolidBrush(back);
                gr.FillRectangle(br, r);
                br.Dispose();
                if (t.isBordered)
                    gr.DrawRectangle(pn, r.X, r.Y, r.Width - 1, r.Height - 1);

                // 3 px of left padding, 6 px in VGA mode.
                int x = r.X + 3 * vga;
                if (t.imageindex >= 0 && t.TabIcons != null && t.TabIcons.ImageData != null)
                {
                    int sz = t.TabIcons.ImageSize;
                    Rectangle src = t.TabIcons.GetRectByIndex(t.imageindex);
                    // The icon is drawn sz by sz and centred vertically; the caption starts right
                    // after it.
                    gr.DrawImage(t.TabIcons.ImageData, new Rectangle(x, (r.Height - sz) / 2, sz, sz),
                        src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, t.TabIcons.TransparentAttributes);
                    x += sz;
                }
                SizeF ts = gr.MeasureString(t.gText, t.Font);
                SolidBrush fb = new SolidBrush(t.ForeColor);
                gr.DrawString(t.gText, t.Font, fb, x, (r.Height - ts.Height) / 2);
                fb.Dispose();
            }
            e.Graphics.DrawImage(bit, 0, 0);
            pn.Dispose();
            gr.Dispose();
            bit.Dispose();
        }

        /// <summary>
        /// A tap on a tab selects it in the owning mgsTab.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            mgsTab owner = this.Owner;
            if (owner == null)
                return;
            for (int i = 0; i < collection.Count; i++)
            {
                mgsTabItem t = (mgsTabItem)collection[i];
                // Only X is tested because the strip is a single row. A tap between tabs selects
                // nothing. The index i is valid for SelectedIndex because mgsTab reads its tabs
                // from this same collection.
                if (e.X >= t.LCoord.X && e.X < t.LCoord.X + t.Size.Width)
                {
                    owner.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
