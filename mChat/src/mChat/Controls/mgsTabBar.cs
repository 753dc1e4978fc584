/*
 * A tab item that paints nothing itself; it keeps text, icon index, size and flash state and
 * reports changes to its owner through events. Changes to text, icon index or font recompute the
 * size through PrepareText and CalculateWidth, then raise ItemResized with the width change so the
 * owner can shift the following tabs. Colour, icon list and flash changes raise RefreshItem to ask
 * for a repaint. Text is stored cut to maxTextLength and padded with a space on each side.
 */
using System;
using System.Drawing;
using System.Data; 
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Imaging;
using mChat.Core;

namespace mChat.Controls
{
	#region mgsTabItem
	public class mgsTabItem:Control
	{
		#region " " 
		public delegate void MemoHandler(object sender, System.EventArgs e);
		public delegate void RefreshItemHandler(object sender, System.EventArgs e);
		public delegate void ItemResizedHandler(object sender, ChangedEventArgs e);

		/// <summary>
		/// Text rebuilt word by word by PrepareDrawStrText, with a space after each word.
		/// </summary>
		public string gText;
		
		private object _Tag;
		
		public bool selected;

		public System.Drawing.Point LCoord;
		public System.Windows.Forms.Panel tabsheet;
		public mgsBitmap _TabIcons;

		private Font font;
		private int height;
		private int width;
		private string text = "";
		private object parent;
		private Color foreColor;
		private Color backColor;
		private string[] textArr;
		private bool flash;
		
		public bool isBordered = true;
		/// <summary>
		/// -1 means no icon; any other value is an index into _TabIcons.
		/// </summary>
		public int imageindex = -1;

		public int maxTextLength = 25;

		public object Tag 
		{
			get{return( _Tag ); }
			set{_Tag = value; }
		}
		#endregion

		#region Constructor, Distructor
		public mgsTabItem()
		{   
			font = new Font("Tahoma",8F, FontStyle.Regular);
			this.foreColor = Color.Black;

			this.parent = null;
			this.height = 25;
 
			tabsheet = new Panel();
			tabsheet.BackColor = System.Drawing.Color.White;
			BackColor = System.Drawing.Color.White;
			this.gText = "";

			this.LCoord = new Point(0,0);
		}

		/// <summary>
		/// Longer text is cut and marked, for example maxlen 5 and "Hello world" give " Hello... ".
		/// Size is not computed here; it changes only once Text, ImageIndex or Font triggers
		/// CalculateWidth.
		/// </summary>
		public mgsTabItem(string text, int maxlen):this()
		{
			maxTextLength = maxlen;
			if(text.Length > maxTextLength)
				this.text = " " + text.Substring(0, maxTextLength) +"... ";
			else
				this.text = " " + text + " ";
		}
		
		~mgsTabItem()
		{
		}
		#endregion

	    #region Public Property and methods
		public override string ToString()
		{
			return( text.Trim() );
		}

		//returns or sets the index of the image to be displayed on the tab
		public int ImageIndex
		{
			get
			{
				return imageindex;
			}
			set
			{
				// A negative value clears the icon. A value at or beyond the icon count, or any
				// value when no icon list is set, is ignored without an event. Adding an icon
				// widens the tab by the icon size, which becomes the reported delta.
				int oldwidth = this.width;
				
				if (value < 0)
				{
					//user requested image index of -1 i.e. no image
					imageindex = -1;
					CalculateWidth();
					OnItemResized(new ChangedEventArgs(width - oldwidth));
					return;
				}
				if ((_TabIcons != null) && (value < _TabIcons.Count))
				{
					imageindex = value;
					CalculateWidth();	//recalculate width with icon
					OnItemResized(new ChangedEventArgs(width - oldwidth));
				}
				//otherwise, refuse the specified image index for being out of range
			}
		}
		
		public mgsBitmap TabIcons
		{
			get
			{
				return _TabIcons;
			}
			set
			{
				_TabIcons = value;
				this.OnRefreshItem(System.EventArgs.Empty);
			}
		}

		/// <summary>
		/// Only sets the flag and raises RefreshItem; no timer runs here, so the owner must toggle
		/// this to make the tab blink.
		/// </summary>
		public bool FlashEnable
		{
			set
			{
				if(value == true)
				{
					SetFlash(true);
				}
				else
				{
					this.SetFlash(false);
					flash = false;
				}
			}
		}

		public bool Flashed
		{
			get
			{
				return flash;
			}
		}

		public override string Text
		{
			get
			{
				return( text.Trim() );
			}
			// Reports the new width minus the old one. For example, a tab 60 wide that becomes 75
			// sends a delta of 15, and a shrinking tab sends a negative delta.
			set
			{
				int oldwidth = this.width;
				
				if(value.Length > maxTextLength)
					this.text = " " + value.Substring(0, maxTextLength) + "... " ;
				else
					this.text = " " + value + " ";

				PrepareText();
				CalculateWidth();
				OnItemResized(new ChangedEventArgs(width - oldwidth));
			}
		}

		public int Height
		{
			get
			{
				return (height); 
			}
			set
			{
				height = value;
			}
		}

		public int Width
		{
			get
			{
				return(width); 
			}
			set {width = value;}
		}

		public Font Font
		{
			get
			{
				return( font ); 
			}
			set 
			{
				int oldwidth = this.width;
				font = value;
				if(font != null && this.Parent!=null )
				{
					PrepareText();
					CalculateWidth();
					OnItemResized(new ChangedEventArgs(width - oldwidth));
				}
			}
		}

		public object Parent
		{
			get
			{
				return( parent ); 
			}
			set 
			{
				parent = value;
			}
		}

		public Color ForeColor
		{
			get
			{
				return( foreColor ); 
			}
			set
			{
				foreColor = value;
			}
		}

		public new Color BackColor
		{
			get
			{
				return( backColor ); 
			}
			set 
			{
				backColor = value;
				this.OnRefreshItem(System.EventArgs.Empty);
			}
		}

		public System.Drawing.Size Size
		{
			get
			{
				return(new Size(width, height)); 
			}
			set
			{
				width = value.Width;
				height = value.Height;
			}
		}

		/// <summary>
		/// Newlines become spaces before splitting, and consecutive spaces produce empty words.
		/// CalculateWidth depends on textArr being set here first.
		/// </summary>
		public void PrepareText()
		{
			//deal with \n
			string newText = text.Replace("\n", " ");
			textArr = newText.Split(' ');

			if(textArr.Length == 0)
				textArr.SetValue(newText, 0);
		}

		/// <summary>
		/// Measures the padded text on a 1x1 scratch bitmap. Height is the text
		/// height plus 11, and width is the text width plus 6, both doubled in VGA mode, with the
		/// icon size added when an icon is set. The return value is the bare text width, without
		/// margins or icon.
		/// </summary>
		public int CalculateWidth()
		{
			int VGAMeasureMode=1;
			if (ConfigParser.Instance.settings_vgamode) VGAMeasureMode=2;
			Bitmap bitmap = new Bitmap(1, 1);
			Graphics g = Graphics.FromImage(bitmap);
			SizeF sizef = g.MeasureString(text, Font);
			g.Dispose();
			bitmap.Dispose();

			height = (int)sizef.Height+(11*VGAMeasureMode);
			width = (int)sizef.Width+(6*VGAMeasureMode);
			if (imageindex>=0) width=width+_TabIcons.ImageSize;
			
			PrepareDrawStrText();
			return (int)sizef.Width;
		}
		#endregion

		#region Private methodes
		
		/// <summary>
		/// Words ending in a newline are appended without an added space; every other word gets a
		/// trailing space, so gText ends with one.
		/// </summary>
		private void PrepareDrawStrText() 
		{
		    gText = "";

			for(int i = 0; i < textArr.Length; i++)
			{
				int ArrLen = textArr.GetValue(i).ToString().Length - 1;
				if(ArrLen >= 0 && textArr.GetValue(i).ToString()[ArrLen] == '\n')
					gText += textArr.GetValue(i).ToString();
				else
				    gText = gText + textArr.GetValue(i).ToString() + " ";
			}
        }
		#endregion

		#region Event Handlers
		public event MemoHandler EventAsMemo;
		public void OnEventAsMemo(System.EventArgs e)
		{ 
			if(EventAsMemo!= null)
				EventAsMemo(this, e); 
		}
		public void AsMemo()
		{
			OnEventAsMemo(System.EventArgs.Empty);
		}
		
		public event RefreshItemHandler RefreshItem;
		public void OnRefreshItem(System.EventArgs e)
		{ 
			if(RefreshItem != null)
				RefreshItem(this, e); 
		}

		public event ItemResizedHandler ItemResized;
		public void OnItemResized(ChangedEventArgs e)
		{ 
			if(ItemResized != null)
				ItemResized(this, e); 
		}
		
		/// <summary>
		/// No timer drives this; it stores the flag and requests a repaint.
		/// </summary>
		private void SetFlash(bool enable)
		{
			if(enable == false) flash = false;
			else flash = true;
			this.OnRefreshItem(System.EventArgs.Empty);
		}
		#endregion
	}
	#endregion

	#region changedEventArgs
	public class ChangedEventArgs : System.EventArgs 
	{
		/// <summary>
		/// Width change in pixels reported by ItemResized, negative when the tab shrinks.
		/// </summary>
		public int delta;

		public ChangedEventArgs(int delta)
		{
			this.delta = delta;
		}
	}
	#endregion
}
