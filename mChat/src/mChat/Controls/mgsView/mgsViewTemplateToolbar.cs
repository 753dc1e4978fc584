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
            mgsViewToolbarButton b = (mgsViewToolbarButton)values[0];
            if (!b.Visible) return coll;

            mgsViewBlock bl = new mgsViewBlock();
            bl.Type = mgsViewBlockType.Image;
            bl.owner = b;

            bl.BackColor = backColor;
            bl.ForeColor = foreColor;

            int imgsize = ConfigParser.Instance.settings_vgamode ? 32 : 16;

            int row = b.ImageIndex / column_images;
            int column = b.ImageIndex - row * column_images;


            int offs = 0;
            for (int i = 0; i < coll.Count; i++)
            {
                offs += coll[i].ClientRectangle.Width;
            }
            bl.ClientRectangle = new Rectangle(offs, 0, imgsize + image_space + image_space, PHeight);
            bl.OffsetLeft = image_space;
            bl.OffsetTop = (PHeight - imgsize) / 2;

            bl.ImageRectangle = new Rectangle(column * imgsize, row * imgsize, imgsize, imgsize);

            coll.Add(bl);
			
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
