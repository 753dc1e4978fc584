/*
 * Base for the message-view templates: it holds the colours, the target width and a base font. It
 * also keeps a 1x1 bitmap whose Graphics subclasses use only to measure text. Subclasses override
 * CalcModule to turn values into blocks; the base version throws. Width and GetWidth/SetWidth
 * share the _width field, as ForeColor/BackColor and SetColors share the colour fields.
 */
namespace mChat.Controls.mgsView	{

	using System;
	using System.Drawing;
    using mChat.Core;

	public class mgsViewTemplate : IDisposable, ImgsViewTemplate {
		protected object _owner = null;
        /// <summary>
        /// Font collection index; stays -1 until a subclass's CalcModule registers its font.
        /// </summary>
        protected int DefaultFontID = -1;
		protected Font _basefont = null;
		private Font _ownfont = null;
		protected Color _forecolor = Color.Black;
		protected Color _backcolor = Color.White;
		protected Bitmap bmp = null;
		protected Graphics g = null;
		protected int _width = 0;

		public object owner {
			get {
				return _owner;
			}
			set {
				_owner = value;
			}
		}
        
		public mgsViewTemplate() {
			// _ownfont keeps the constructor's font so Dispose can release it even after
			// DefaultFont has replaced _basefont with a font from a collection.
			_basefont = _ownfont = new Font("Verdana", 8, FontStyle.Regular);
			// The bitmap only supplies a Graphics for MeasureString, so its size does not matter.
			bmp = new Bitmap(1, 1);
			g = Graphics.FromImage(bmp);
		}
        
		public Color ForeColor {
			get {
				return _forecolor;
			}
			set {
				_forecolor = value;
			}
		}
        
		public Color BackColor {
			get {
				return _backcolor;
			}
			set {
				_backcolor = value;
			}
		}
        
		public int Width {
			get {
				return _width;
			}
			set {
				_width = value;
			}
		}
        
        /// <summary>
        /// Disposes only what the constructor created; a font assigned through DefaultFont is not
        /// disposed here.
        /// </summary>
        public void Dispose()
		{
			_ownfont.Dispose();
            bmp.Dispose();
            g.Dispose();
		}
        
		public virtual ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts) {
			
			throw new System.Exception("The method or operation is not implemented.");
		}
        
		public virtual void SetColors(Color ForeColor, Color BackColor) {
			
			_backcolor = BackColor;
			_forecolor = ForeColor;
		}
        
		public int GetWidth() {
			
			return _width;
		}
        
		public void SetWidth(int value) {
			
			_width = value;
		}
        
		public Font DefaultFont {
			get {
				return _basefont;
			}
			set {
				_basefont = value;
			}
		}
	}
}
