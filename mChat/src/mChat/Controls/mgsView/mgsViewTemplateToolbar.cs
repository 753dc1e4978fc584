/*
 * Lays out toolbar buttons as image blocks placed left to right in a view's block collection, each
 * showing one square cell cut from an image sheet with sixteen cells per row. CalcModule runs once
 * per button and reads the widths of blocks already in the collection, so the order of calls sets
 * the order on screen; the colors set beforehand are copied into each new block.
 */
using System;
using System.Drawing;
using mChat.Core;

namespace mChat.Controls.mgsView
{
    public class mgsViewTemplateToolbar : ImgsViewTemplate
    {
        protected object _owner;
        public object owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Cells per row of the source image, used to turn ImageIndex into a row and a column.
        /// </summary>
        private int column_images = 16;
        public int PHeight = 25;
        private int image_space = 2;
        int MaxWidth = 0;
        private Color foreColor=Color.Black;
        private Color backColor=Color.White;

        private Font _DefaultFont;

        public mgsViewTemplateToolbar()
		{
        }


        public ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts)
        {
            mgsViewToolbarButton button = (mgsViewToolbarButton)values[0];
            // Hidden buttons add no block and take no horizontal space.
            if (!button.Visible) return coll;

            mgsViewBlock block = new mgsViewBlock();
            block.Type = mgsViewBlockType.Image;
            block.owner = button;

            block.BackColor = backColor;
            block.ForeColor = foreColor;

            int imgsize = ConfigParser.Instance.settings_vgamode ? 32 : 16;

            // Example at 16 pixels: ImageIndex 35 gives row 2 and column 3, so the source
            // rectangle is (48, 32, 16, 16).
            int row = button.ImageIndex / column_images;
            int column = button.ImageIndex - row * column_images;


            int left = 0;
            // Summing existing widths places this block right after the earlier ones; each button
            // block is imgsize plus image_space on both sides, 20 pixels wide at 16.
            for (int i = 0; i < coll.Count; i++)
            {
                left += coll[i].ClientRectangle.Width;
            }
            block.ClientRectangle = new Rectangle(left, 0, imgsize + image_space + image_space, PHeight);
            block.OffsetLeft = image_space;
            // Centers the image vertically: (25 - 16) / 2 = 4 with the default PHeight.
            block.OffsetTop = (PHeight - imgsize) / 2;

            block.ImageRectangle = new Rectangle(column * imgsize, row * imgsize, imgsize, imgsize);

            coll.Add(block);
			
            return coll;
        }

        #region ImgsViewTemplate Members


        public int GetWidth()
        {
            return MaxWidth;
        }

        public void SetWidth(int value)
        {
            MaxWidth = value;
        }

        #endregion

        #region ImgsViewTemplate Members


        public void SetColors(Color ForeColor, Color BackColor)
        {
            this.foreColor = ForeColor;
            this.backColor = BackColor;
        }

        public System.Drawing.Font DefaultFont
        {
            get
            {
                return this._DefaultFont;
            }
            set
            {
                this._DefaultFont = value;
            }
        }

        public Color BackColor
        {
            get
            {
                return this.backColor;
            }
            set
            {
                this.backColor = value;
            }
        }

        public Color ForeColor
        {
            get
            {
                return this.foreColor;
            }
            set
            {
                this.foreColor = value;
            }
        }

        #endregion
    }
}
