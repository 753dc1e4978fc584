/*
 * Builds a toolbar along the bottom of a parent control with one block per button plus a trailing
 * filler block. Taps open a button's drop-down menu, raise ButtonClick, or toggle the on-screen
 * keyboard. The constructor sizes the toolbar, attaches it to the parent and resizes it with the
 * parent. Add and Insert keep the button list and the view's item list in the same order.
 */
using System.Windows.Forms;
using mChat.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using OpenNETCF.Windows.Forms;

namespace mChat.Controls.mgsView
{
	public class mgsViewToolbar : Controls.mgsView.mgsView
	{
		List<mgsViewToolbarButton> _buttons = new List<mgsViewToolbarButton>();
		
		/// <summary>
		/// Occures when any button on toolbar was clicked
		/// </summary>
		public event EventHandler ButtonClick;


		Sip sip = new Sip();

		mgsViewToolbarPosition _position;
		Control _parent;

		public mgsViewToolbar(Control parent, mgsViewToolbarPosition position)
			: base()
		{
			_parent = parent;
			_position = position;
			DefaultFont = Font;

			InitComponent(false, true);
			// Called directly so the toolbar has its position and size before any parent resize
			// happens.
			_parent_Resize(this, null);
			_parent.Resize += new EventHandler(_parent_Resize);
			_parent.Controls.Add(this);

			mgsViewTemplateToolbar t = new mgsViewTemplateToolbar();
			t.SetWidth(Width);
			t.DefaultFont = DefaultFont;
			t.BackColor = Color.Silver;
			t.PHeight = Height;
			templates.Add(t);
			DefaultBackColor = Color.Silver;
			TopPaintOffset = 0;

			OnAfterRefreshItems += new EventHandler(mgsViewToolbar_OnAfterRefreshItems);
			BlockClick += new mgsViewOnClick(mgsViewToolbar_BlockClick);
		}

		[DllImport("coredll.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("coredll.dll")]
		public static extern IntPtr MoveWindow(
			IntPtr HWND,
			int x,
			int y,
			int width,
			int height,
			bool repaint);

		void mgsViewToolbar_BlockClick(object sender, mgsViewClickData eventdata)
		{
			// Blocks without an owner button, such as the filler block added after refresh, act as
			// the keyboard toggle.
			if (eventdata.block.owner == null)
			{
				//sip button
				if (sip.Visible)
				{
					sip.Visible = false;
					return;
				}

				IntPtr hwnd = FindWindow("MS_SIPBUTTON", null);

				// force the state to show it since it's misread by GetInputState
				sip.Visible = !sip.Visible;
				if (hwnd != IntPtr.Zero)
				{ 
					// move the system window
					int x = Width - 30;
					int y = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - this.Height;
					int cx = 30;
					int cy = 30;
					// Places the system keyboard button as a 30x30 square at the toolbar's right
					// end: width 240, screen height 320 and toolbar height 29 give x 210, y 291.
					MoveWindow(hwnd, x, y, cx, cy, false);
				}
			}
			else
			{
				mgsViewToolbarButton btn;
				btn = (mgsViewToolbarButton)eventdata.block.owner;
				if (btn.DropDownMenu != null)
				{
					// Menu height is estimated as one menu row per item so the menu opens just
					// above the toolbar: 3 items at row height 26, parent height 268 and toolbar
					// height 29 give y 161.
					int menu_height = OpenNETCF.Windows.Forms.SystemInformationEx.MenuHeight;
					menu_height *= btn.DropDownMenu.MenuItems.Count;
					Point pt = new Point(
						eventdata.block.ClientRectangle.Left,
						_parent.Height - menu_height - this.Height
					);
					btn.DropDownMenu.Show(_parent, pt);
				}
				else if (ButtonClick != null)
				{
					ButtonClick(btn, null);
				}
			}
		}

        void mgsViewToolbar_OnAfterRefreshItems(object sender, EventArgs e)
        {
            int tot_width = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                tot_width += blocks[i].ClientRectangle.Width;
            }

            // A filler is added only when the buttons leave room on the right.
            if (tot_width < this.Width)
            {
                mgsViewBlock spacer = new mgsViewBlock();
                spacer.Type = mgsViewBlockType.Image;
                spacer.ClientRectangle = new Rectangle(tot_width, 0, this.Width - tot_width, this.Height);
                int sz = ConfigParser.Instance.settings_vgamode ? 32 : 16;
                // Takes the icon cell at column 15, row 1 of the image strip, with cells of 32
                // pixels in VGA mode and 16 otherwise.
                spacer.ImageRectangle = new Rectangle(15 * sz, sz, sz, sz);
                // Right-aligns the icon with a gap of an eighth of its size and centres it
                // vertically: a 100-pixel filler at size 16 gives left offset 82, and height 29
                // gives top offset 6.
                spacer.OffsetLeft = spacer.ClientRectangle.Width - sz - (sz / 8);
                spacer.OffsetTop = (this.Height - sz) / 2;
                blocks.Add(spacer);
            }
        }
		

		~mgsViewToolbar()
		{
			_parent.Controls.Remove(this);
			_parent.Resize -= new EventHandler(_parent_Resize);
			Dispose();
		}

		// The parent's Resize handler holds the toolbar, so the finalizer cannot run while the
		// parent lives: Dispose unhooks it, and the base takes the toolbar off the parent.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_parent.Resize -= new EventHandler(_parent_Resize);
			base.Dispose(disposing);
		}

		void _parent_Resize(object sender, EventArgs e)
		{
			// Height is one menu row plus 3 pixels; every position, Bottom or not, gives the same
			// strip across the parent's full width at its bottom edge.
			int height = OpenNETCF.Windows.Forms.SystemInformationEx.MenuHeight + 3;
			Rectangle rect;

			switch (_position)
			{
				case mgsViewToolbarPosition.Bottom:
					rect = new Rectangle(
					   0, _parent.Height - height,
					   _parent.Width, height);
					break;
				default:
					rect = new Rectangle(
					   0,
					   _parent.Height - height,
					   _parent.Width, height);
					break;
			}
			SetSize(rect);
		}

		/// <summary>
		/// Gets items in toolbar
		/// </summary>
		public List<mgsViewToolbarButton> Items
		{
			get
			{
				return _buttons;
			}
		}

		/// <summary>
		/// Gets item by the specified position
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public mgsViewToolbarButton this[int index]
		{
			get
			{
				return _buttons[index];
			}
		}

		/// <summary>
		/// Appends new button
		/// </summary>
		/// <param name="button"></param>
		public void Add(mgsViewToolbarButton button)
		{
			// Setting owner lets the button's Refresh reach this toolbar; item colours come from
			// the single toolbar template.
			button.owner = this;
			_buttons.Add(button);
			mgsViewItem item = new mgsViewItem(button, 0);
			item.BackColor = templates[0].BackColor;
			item.ForeColor = templates[0].ForeColor;
			items.Add(item);
		}

		/// <summary>
		/// Inserts new button to the position
		/// </summary>
		/// <param name="position"></param>
		/// <param name="button"></param>
		public void Insert(int position, mgsViewToolbarButton button)
		{
			button.owner = this;
			_buttons.Insert(position, button);
			mgsViewItem item = new mgsViewItem(button, 0);
			item.BackColor = templates[0].BackColor;
			item.ForeColor = templates[0].ForeColor;
			items.Insert(position, item);
		}
	}
}
