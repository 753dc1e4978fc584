/*
 * The tab control: a page area on top and the sideways-scrolling tab strip at the bottom. Each
 * mgsTabItem brings its page (tabsheet), which the control keeps sized to the page area; only the
 * selected page is shown. The items live in the strip's collection, in tab order. Changing the
 * selection raises BeforeSelectedIndexChanged while the old tab is still selected, then
 * SelectedIndexChanged once the new page is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls
{
	public class mgsTab : Control
	{
		#region Events
		public event SelectedHandler BeforeSelectedIndexChanged;
		public event SelectedHandler SelectedIndexChanged;
		#endregion

		#region Fields
		/// <summary>
		/// Captions longer than this are cut (see mgsTabItem).
		/// </summary>
		public int maxTabCaptionLength = 25;

		private mgsTabAutoScrollPanel strip;
		private mgsBitmap _TabIcons;
		private Color selectedTabColor = Color.White;
		private int selectedIndex = -1;
		#endregion

		#region Constructor
		public mgsTab()
		{
			strip = new mgsTabAutoScrollPanel();
			strip.Parent = this;
			strip.Bounds = new Rectangle(0, Height - StripHeight, Width, StripHeight);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				for (int i = 0; i < Count; i++)
				{
					mgsTabItem item = GetItem(i);
					item.RefreshItem -= new mgsTabItem.RefreshItemHandler(item_RefreshItem);
					item.ItemResized -= new mgsTabItem.ItemResizedHandler(item_ItemResized);
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Properties
		public mgsBitmap TabIcons
		{
			get
			{
				return _TabIcons;
			}
			set
			{
				_TabIcons = value;
				for (int i = 0; i < Count; i++)
					GetItem(i).TabIcons = value;
			}
		}

		public Color SelectedTabColor
		{
			get
			{
				return selectedTabColor;
			}
			set
			{
				selectedTabColor = value;
				strip.contents.Invalidate();
			}
		}

		public int Count
		{
			get
			{
				return strip.contents.collection.Count;
			}
		}

		public int ItemsCount()
		{
			return Count;
		}

		public mgsTabItem GetItem(int index)
		{
			return (mgsTabItem)strip.contents.collection[index];
		}

		/// <summary>
		/// The page of the tab at index.
		/// </summary>
		public Panel this[int index]
		{
			get
			{
				return GetItem(index).tabsheet;
			}
		}

		/// <summary>
		/// -1 only while there is no tab. An index out of range or the current one changes nothing.
		/// </summary>
		public int SelectedIndex
		{
			get
			{
				return selectedIndex;
			}
			set
			{
				if (value < 0 || value >= Count || value == selectedIndex)
					return;
				if (selectedIndex != -1 && BeforeSelectedIndexChanged != null)
					BeforeSelectedIndexChanged(this, EventArgs.Empty);

				if (selectedIndex != -1)
				{
					mgsTabItem old = GetItem(selectedIndex);
					old.selected = false;
					old.tabsheet.Visible = false;
				}
				selectedIndex = value;
				mgsTabItem item = GetItem(value);
				item.selected = true;
				item.tabsheet.Visible = true;
				item.tabsheet.BringToFront();
				ScrollToItem(item);
				strip.contents.Invalidate();

				if (SelectedIndexChanged != null)
					SelectedIndexChanged(this, EventArgs.Empty);
			}
		}

		public mgsTabItem Selected
		{
			get
			{
				if (selectedIndex < 0 || selectedIndex >= Count)
					return null;
				return GetItem(selectedIndex);
			}
			set
			{
				SelectedIndex = strip.contents.collection.IndexOf(value);
			}
		}

		/// <summary>
		/// Height of the strip: the first tab's, or what a tab in this font would get.
		/// </summary>
		private int StripHeight
		{
			get
			{
				if (strip != null && strip.contents.collection.Count > 0)
					return GetItem(0).Height;
				int vga = ConfigParser.Instance.settings_vgamode ? 2 : 1;
				using (Bitmap bmp = new Bitmap(1, 1))
				using (Graphics g = Graphics.FromImage(bmp))
					return (int)g.MeasureString(" X ", Font).Height + 11 * vga;
			}
		}

		private Rectangle PageRectangle
		{
			get
			{
				return new Rectangle(0, 0, Width, Math.Max(0, Height - StripHeight));
			}
		}
		#endregion

		#region Items
		/// <summary>
		/// Appends a tab with its page already sized to the page area; the first tab becomes the
		/// selected one.
		/// </summary>
		public mgsTabItem AddItem(string caption, Color unselectedBack)
		{
			mgsTabItem item = new mgsTabItem(caption, maxTabCaptionLength);
			item.Parent = this;
			item.TabIcons = _TabIcons;
			item.Font = Font;
			item.BackColor = unselectedBack;
			item.Text = caption;
			item.RefreshItem += new mgsTabItem.RefreshItemHandler(item_RefreshItem);
			item.ItemResized += new mgsTabItem.ItemResizedHandler(item_ItemResized);

			item.tabsheet.Bounds = new Rectangle(0, 0, Width, Math.Max(0, Height - item.Height));
			item.tabsheet.Visible = false;
			Controls.Add(item.tabsheet);
			strip.Add(item);
			// Mono keeps an empty strip 1 px wide, which would start the first tab at 1.
			if (Count == 1 && item.LCoord.X != 0)
			{
				item.LCoord = new Point(0, 0);
				strip.contents.Width = item.Width;
			}

			if (selectedIndex == -1)
				SelectedIndex = 0;
			return item;
		}

		public void RemoveItem(mgsTabItem item)
		{
			RemoveItem(strip.contents.collection.IndexOf(item));
		}

		/// <summary>
		/// Takes the tab and its page off and closes the gap in the strip. When the selected tab
		/// goes, the one before it is selected.
		/// </summary>
		public void RemoveItem(int index)
		{
			if (index < 0 || index >= Count)
				return;
			mgsTabItem item = GetItem(index);
			item.RefreshItem -= new mgsTabItem.RefreshItemHandler(item_RefreshItem);
			item.ItemResized -= new mgsTabItem.ItemResizedHandler(item_ItemResized);
			strip.contents.collection.RemoveAt(index);
			Controls.Remove(item.tabsheet);
			item.selected = false;
			ShiftItems(index, -item.Width);

			if (index == selectedIndex)
			{
				selectedIndex = -1;
				SelectedIndex = Math.Max(0, index - 1);
			}
			else if (index < selectedIndex)
				selectedIndex--;
			strip.contents.Invalidate();
		}

		/// <summary>
		/// Moves the tabs from index on by delta and resizes the strip by as much.
		/// </summary>
		private void ShiftItems(int index, int delta)
		{
			for (int i = index; i < Count; i++)
			{
				mgsTabItem t = GetItem(i);
				t.LCoord = new Point(t.LCoord.X + delta, t.LCoord.Y);
			}
			strip.contents.Width = Math.Max(0, strip.contents.Width + delta);
			strip.hs.Maximum = Math.Max(0, strip.hs.Maximum + delta);
			strip.CheckScrollBars();
		}

		/// <summary>
		/// Scrolls the strip so the whole tab is in sight.
		/// </summary>
		private void ScrollToItem(mgsTabItem item)
		{
			if (!strip.hs.Visible)
				return;
			int visw = strip.ClientSize.Width - strip.hs.Width;
			int v = strip.hs.Value;
			if (item.LCoord.X < v)
				v = item.LCoord.X;
			else if (item.LCoord.X + item.Width > v + visw)
				v = item.LCoord.X + item.Width - visw;
			int maxv = Math.Max(0, strip.hs.Maximum - strip.hs.LargeChange + 1);
			strip.hs.Value = Math.Max(0, Math.Min(v, maxv));
		}

		private void item_RefreshItem(object sender, EventArgs e)
		{
			strip.contents.Invalidate();
		}

		private void item_ItemResized(object sender, ChangedEventArgs e)
		{
			if (e.delta == 0)
				return;
			int index = strip.contents.collection.IndexOf(sender);
			if (index == -1)
				return;
			ShiftItems(index + 1, e.delta);
			strip.contents.Invalidate();
		}
		#endregion

		#region Layout
		/// <summary>
		/// Puts the strip at the bottom and sizes every page at once, so callers can read the page
		/// sizes right after setting Size.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (strip == null)
				return;
			int sh = StripHeight;
			strip.Bounds = new Rectangle(0, Height - sh, Width, sh);
			Rectangle page = PageRectangle;
			for (int i = 0; i < Count; i++)
				GetItem(i).tabsheet.Bounds = page;
			strip.CheckScrollBars();
		}
		#endregion
	}
}
