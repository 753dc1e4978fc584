/*
 * Shows a scrolling list of chat messages, paints the visible ones with per-type backgrounds,
 * current-message frame and text selection, and animates inline smiles on a background thread.
 * AddMessage builds a header and body into a Message. CalculateCoordinates then records every
 * message's top and bottom in coords1/coords2, SetScrollbarValues sizes the scroll bar from the
 * last bottom, and BufferedInvalidate repaints through a shared off-screen bitmap. Painting uses
 * GetItemIndexes to binary-search the messages in view, and the ChatGrData callbacks let messages
 * fetch fonts and brushes and register visible smiles and clickable objects. One static context
 * menu, timer, bitmap and animation thread serve all instances: cont_menu_control and
 * last_shown_control pick the instance they act on, and synchro_object guards the state the
 * animation thread reads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Diagnostics;
using OpenNETCF.Windows.Forms;
using System.Text;
using ExtControls;

namespace ExtControls
{
	public class ChatControl : Control, ChatGrData
	{
		const int sel_light = -32;
		/// <summary>
		/// Sleep interval of the animation thread in milliseconds, and also the amount added to
		/// each smile's elapsed time per tick, so frame periods are measured in steps of this size.
		/// </summary>
		const int smile_type_period = 100;

		/// <summary>
		/// Drag selection: begin is the mouse-down point and end is the current point, so begin may
		/// come after end; GetRealSelection puts them in order. used says whether a selection is
		/// active.
		/// </summary>
		Selection selection = new Selection();
		/// <summary>
		/// Last position seen during a drag, so an unchanged position causes no repaint.
		/// </summary>
		SelectionData last_sel_pos;
		/// <summary>
		/// Mouse-down anchor; OnMouseUp sets its message to -1, which stops ProcessMouseMove from
		/// extending the selection.
		/// </summary>
		SelectionData click_sel_pos = new SelectionData();
		ChatSelectType sel_type = ChatSelectType.Message;

		ChatColors colors = null;
		/// <summary>
		/// Starts true so the first paint builds brushes; OnColorsChanged sets it and
		/// PaintOnGraphics clears it after rebuilding.
		/// </summary>
		bool colors_changed = true;

		/// <summary>
		/// While true, BufferedInvalidate, SetScrollbarValues and SetScrollbarPos return at once;
		/// UnlockPaint catches up.
		/// </summary>
		bool paint_locked = false;
		bool have_to_reformatted = false;
		/// <summary>
		/// While true, ReformatTextInternal only records have_to_reformatted, and
		/// StopChangeProperties does the work once.
		/// </summary>
		bool mass_changes = false;

		Font text_font = null;
		Font header_font = null;
		Font link_font = null;

		List<Message> items = new List<Message>();

		int font_size = 8;

		Brush other_text_brush = null;
		Brush inc_text_brush = null;
		Brush out_text_brush = null;

		Brush inc_header_brush = null;
		Brush out_header_brush = null;

		Brush ctrl_back_brush = null;

		Brush inc_brush = null;
		Brush out_brush = null;
		Brush sys_info_brush = null;
		Brush auth_brush = null;
		Brush hist_inc_brush = null;
		Brush hist_out_brush = null;
		Brush sel_brush = null;

		Pen sel_pen;
		Pen delim_pen;

		VScrollBar scroll_bar;

		/// <summary>
		/// Top (coords1) and bottom (coords2) of each message in data coordinates, before the
		/// scroll offset is applied; parallel to items and ascending, which the binary search
		/// needs. Rebuilt by CalculateCoordinates after any change to items or heights.
		/// </summary>
		int[] coords1;
		int[] coords2;

	    /// <summary>
	    /// Off-screen bitmap shared by every instance and by the animation thread; GetBitmap only
	    /// ever enlarges it.
	    /// </summary>
	    static Bitmap buffer_bitmap = null;

		bool use_delim = true;
		bool last_smiles_enabled = false;
		bool text_changed = false;

		/// <summary>
		/// indent_size pads above and below each message; horiz_indent is the left text offset and
		/// is subtracted twice from the wrap width.
		/// </summary>
		int indent_size;
		int horiz_indent;

		int last_mouse_x = 0;
		int last_mouse_y = 0;

		int border_width = 0;
		/// <summary>
		/// Width at the last paint, -1 before the first one; OnResize rewraps text only when the
		/// width differs from this.
		/// </summary>
		int last_ctrl_width = -1;
		/// <summary>
		/// Index of the framed current message, -1 for none.
		/// </summary>
		int curr_item_index = -1;

		/// <summary>
		/// Rebuilt during each paint through AddVisibleSmile and walked by the animation thread, so
		/// it is changed under synchro_object.
		/// </summary>
		List<VisibleSmile> visible_smiles = new List<VisibleSmile>();
		/// <summary>
		/// Click targets registered by messages while painting; cleared at the start of every paint
		/// and hit-tested in DoMouseClick.
		/// </summary>
		List<ChatControlObj> visible_objects = new List<ChatControlObj>();
		
		ChatSmilesData smiles = null;
		/// <summary>
		/// Null means no hint; cleared whenever scrolling or layout moves the text.
		/// </summary>
		string hint_text = null;
		Point hint_point = new Point();

		//Left properties:
		static bool support_context_menu = true;
		//context menu:
		enum ContextMenuMode { Text, Link }
		static MenuItem mni_clear_all = new MenuItem();
		static MenuItem mni_copy = new MenuItem();
		static MenuItem mni_copy_link = new MenuItem();
		static MenuItem mni_open_link = new MenuItem();
		static MenuItem mni_save_link = new MenuItem();
		public static EventHandler OnSaveLink = null;
		static ContextMenu mn_main = new ContextMenu();
		static System.Windows.Forms.Timer tmr_selection = new System.Windows.Forms.Timer();
		/// <summary>
		/// Instance the static menu handlers act on: the last painted control, or the last one that
		/// reported a link hit.
		/// </summary>
		static ChatControl cont_menu_control = null;
		/// <summary>
		/// Instance the animation thread draws on; when it becomes null the thread loop ends.
		/// </summary>
		static ChatControl last_shown_control = null;
		static string last_link_address = "";
		static Thread anim_smiles_thread = null;
		static object synchro_object = new object();


		static ContextMenuMode curr_cm_mode = ContextMenuMode.Text;

		/// <summary>
		/// Builds the one menu shared by all instances: Copy, Clear all, a "-" separator, then the
		/// three link items. Popup chooses which items are enabled.
		/// </summary>
		static ChatControl()
		{
			//Context menu preparation:			
			mni_copy.Text = "Copy";
			mni_copy.Click += new EventHandler(EvtCopyText);
			mn_main.MenuItems.Add(mni_copy);

			mni_clear_all.Text = "Clear all";
			mni_clear_all.Click += new EventHandler(EvtClear);
			mn_main.MenuItems.Add(mni_clear_all);

			MenuItem mi_sep = new MenuItem();
			mi_sep.Text = "-";
			mn_main.MenuItems.Add(mi_sep);

			mni_copy_link.Text = "Copy Link";
			mni_copy_link.Click += new EventHandler(EvtCopyLink);
			mn_main.MenuItems.Add(mni_copy_link);

			mni_open_link.Text = "Open Link";
			mni_open_link.Click += new EventHandler(EvtOpenLink);
			mn_main.MenuItems.Add(mni_open_link);

			mni_save_link.Text = "Save Link to bookmarks.example";
			mni_save_link.Click += new EventHandler(EvtSaveLink);
			mn_main.MenuItems.Add(mni_save_link);

			mn_main.Popup += new EventHandler(EvtPopup);
		}

		static void EvtCopyText(object sender, EventArgs e)
		{
			cont_menu_control.CopyText();
		}

		/// <summary>
		/// Resets the mode to Text, then replays a click at the cursor with popup_menu set. That
		/// updates CurrentIndex and hit-tests visible objects, and if this leads to OnLinkHit the
		/// mode becomes Link before ConfigureContextMenu enables the matching items.
		/// </summary>
		static void EvtPopup(object sender, EventArgs e)
		{
			curr_cm_mode = ChatControl.ContextMenuMode.Text;
			Point mouse_pos = Control.MousePosition;
			Point client_pos = cont_menu_control.PointToClient(mouse_pos);

			cont_menu_control.DoMouseClick(client_pos.X, client_pos.Y, true);
		
			cont_menu_control.ConfigureContextMenu(curr_cm_mode);
		}
		
		static void EvtClear(object sender, EventArgs e)
		{
			cont_menu_control.Clear();
		}

		static void EvtCopyLink(object sender, EventArgs e)
		{
			Clipboard.SetDataObject(last_link_address);
		}

		static void EvtOpenLink(object sender, EventArgs e)
		{
			string link = last_link_address;
			string lower_link = last_link_address.ToLower();
			if (!lower_link.StartsWith("http://") &&
				!lower_link.StartsWith("https://") &&
				!lower_link.StartsWith("mailto:"))
			{
				if (lower_link.IndexOf('@') != -1)
				{
					link = "mailto:" + last_link_address;
				}
				else
				{
					link = "http://" + last_link_address;
				}
			}
			Process.Start(link, "");
		}

		/// <summary>
		/// Unlike EvtOpenLink, this looks for the schemes anywhere in the text and only ever adds
		/// mailto:. Text without '@' passes through unchanged, and the link string goes to
		/// OnSaveLink as the sender.
		/// </summary>
		static void EvtSaveLink(object sender, EventArgs e)
		{
			string link = last_link_address;
			string lower_link = last_link_address.ToLower();
			if (lower_link.IndexOf("http://") == -1 &&
				lower_link.IndexOf("https://") == -1 &&
				lower_link.IndexOf("mailto:") == -1 &&
				lower_link.IndexOf('@') != -1)
			{
				link = "mailto:" + last_link_address;
			}

			if (OnSaveLink != null)
			{
				OnSaveLink(link, new EventArgs());
			}
		}

		//Smiles animation
		static void AnimSmilesThread()
		{
			try
			{
				while (last_shown_control != null)
				{
					lock (synchro_object)
					{
						SmilesThreadQuant();
					}
					Thread.Sleep(smile_type_period);
				}
			}
			catch (Exception ) { }
			anim_smiles_thread = null;
		}

		/// <summary>
		/// Steps the animation of each visible smile. If graphics for the last painted control
		/// cannot be created, that control is forgotten, which also ends the thread loop.
		/// </summary>
		static void SmilesThreadQuant()
		{
			if (last_shown_control == null)
			{
				return;
			}

			Graphics gr = null;
			try
			{
				gr = last_shown_control.CreateGraphics();
			}
			catch (Exception)
			{
				last_shown_control = null;
				return;
			}

			ChatSmilesData smiles = last_shown_control.smiles;

			foreach (VisibleSmile visi_sm in last_shown_control.visible_smiles)
			{
				ImageElement im_el = visi_sm.image_element;
				SmileCorr sm_cor = smiles[im_el.corr_index];
				// Smiles without frame periods are static and are skipped.
				int num_frames = sm_cor.periods == null ? 0 : sm_cor.periods.Count;
				if (num_frames == 0)
				{
					continue;
				}
				int time_nec = sm_cor.periods[im_el.frame_index];


				// Elapsed time grows by one tick, and the frame advances and wraps once it reaches
				// the frame's period. With periods {200, 100}: ticks 1-2 show frame 0 (time 100,
				// then 200 → frame 1), and tick 3 reaches 100 → back to frame 0.
				im_el.time += smile_type_period;
				if (im_el.time < time_nec)
				{
					continue;
				}

				im_el.time = 0;
				im_el.frame_index++;
				if (im_el.frame_index >= num_frames)
				{
					im_el.frame_index = 0;
				}

				int width = im_el.GetWidth(gr, last_shown_control, visi_sm.mess_type);
				int height = im_el.GetHeight(gr, last_shown_control, visi_sm.mess_type);
				
				// The frame is composed in the shared bitmap. The background is filled first,
				// using the selection brush when the smile is selected, so the old frame is
				// covered. Only the smile's area is then copied to the screen.
				Bitmap smile_bm = GetBitmap(width, height);

				Graphics smile_gr = Graphics.FromImage(smile_bm);

				Brush back_br = visi_sm.selected ?
					last_shown_control.sel_brush :
					last_shown_control.GetBackBrush(visi_sm.mess_type);
				smile_gr.FillRectangle(back_br, 0, 0, width, height);

				im_el.JustPaint(smile_gr, 0, 0, last_shown_control, visi_sm.mess_type);
				
				smile_gr.Dispose();

				gr.DrawImage(smile_bm, visi_sm.x, visi_sm.y, new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
			}

			gr.Dispose();
		}

		//=== public part ===

		public ChatControl()
		{
			// The callback makes every later ColorValues assignment mark brushes stale; the
			// constructor builds them directly at the end instead.
			colors = new ChatColors(new ChatColorChangedD( OnColorsChanged ));

			//controls init:		
			scroll_bar = new VScrollBar();
			scroll_bar.Width = SystemInformationEx.VerticalScrollBarWidth;
			Controls.Add(scroll_bar);
			scroll_bar.ValueChanged += new EventHandler(ScrollBarValueChanged);

			int screen_width = Screen.PrimaryScreen.Bounds.Width;
			int screen_height = Screen.PrimaryScreen.Bounds.Height;
			// One 120th of the shorter screen side; a 240x320 screen gives 2 pixels.
			horiz_indent = ( screen_width < screen_height ? screen_width : screen_height ) / 120;

			border_width = 0;
			use_delim = true;
			indent_size = horiz_indent;

			ColorValues[ChatColorType.DefaultText] = Color.Black;
			ColorValues[ChatColorType.IncomingText] = Color.Black;
			ColorValues[ChatColorType.OutgoingText] = Color.Black;
			ColorValues[ChatColorType.Delim] = Color.Gray;
			ColorValues[ChatColorType.IncomingHeader] = Color.Gray;
			ColorValues[ChatColorType.OutgoingHeader] = Color.Gray;
			ColorValues[ChatColorType.IncomingBack] = Color.FromArgb(15138526);
			ColorValues[ChatColorType.OutgoingBack] = Color.FromArgb(15921906);
			ColorValues[ChatColorType.HistInc] = Color.FromArgb(14737663);
			ColorValues[ChatColorType.HistOutg] = Color.FromArgb(13684975);
			ColorValues[ChatColorType.SysInfoBack] = Color.FromArgb(13684991);
			ColorValues[ChatColorType.AuthReq] = Color.FromArgb(16761024);
			ColorValues[ChatColorType.Selection] = Color.Aqua;

			CreateGraphicsData();
		}

		public ChatColors ColorValues
		{
			get { return colors; }
		}

		/// <summary>
		/// A new size rebuilds fonts and rewraps all messages, or is deferred during a
		/// StartChangeProperties batch.
		/// </summary>
		public int FontSize
		{
			get { return font_size; }
			set
			{
				if (font_size == value )
				{
					return;
				}
				font_size = value;
				ReformatTextInternal(false);
			}
		}

		/// <summary>
		/// Changing the mode drops any drag selection.
		/// </summary>
		public ChatSelectType SelectionType
		{
			get { return sel_type; }
			set
			{
				if (sel_type == value)
				{
					return;
				}
				sel_type = value;
				selection.used = false;
				Invalidate();
			}
		}

		/// <summary>
		/// Only stores the value; coordinates and scroll bar placement use it the next time they
		/// are recomputed.
		/// </summary>
		public int BorderSize
		{
			get { return border_width; }
			set
			{
				border_width = value;
			}
		}

		public int Count
		{
			get { return items.Count; }
		}

		/// <summary>
		/// Data coordinate shown at the top of the view.
		/// </summary>
		public int ScrollPos
		{
			get { return scroll_bar.Value; }
		}

		/// <summary>
		/// Setting the same index is ignored unless a message was added since the last set, so
		/// AddMessage followed by this call still repaints. -1 clears the current message; any
		/// value outside -1..Count-1 throws.
		/// </summary>
		public int CurrentIndex
		{
			set
			{
				if (curr_item_index == value && ! text_changed)
				{
					return;
				}

				if (value < -1 || value >= items.Count)
				{
					throw new IndexOutOfRangeException("ChatControl.CurrentIndex (value=" + value + ")");
				}

				curr_item_index = value;
				BufferedInvalidate();
				text_changed = false;
			}
			get { return curr_item_index; }
		}

		/// <summary>
		/// Set under the lock because the animation thread reads smiles.
		/// </summary>
		public ChatSmilesData Smiles
		{
			set
			{
				lock (synchro_object)
				{
					smiles = value;
				}
			}
		}

		/// <summary>
		/// The delimiter adds one pixel after each message, so coordinates and the scroll range are
		/// recomputed.
		/// </summary>
		public bool UseDelim
		{
			get { return use_delim; }
			set
			{
				if (use_delim == value)
				{
					return;
				}
				use_delim = value;
				CalculateCoordinates();
				SetScrollbarValues();
				Invalidate();
			}
		}

		public void StartChangeProperties()
		{
			have_to_reformatted = false;
			mass_changes = true;
		}

		/// <summary>
		/// Runs a deferred reformat once if one was requested, then rebuilds fonts and brushes in
		/// every case.
		/// </summary>
		public void StopChangeProperties()
		{
			mass_changes = false;
			if (have_to_reformatted)
			{
				ReformatTextInternal(true);
			}

			CreateGraphicsData();
		}

		public void LockPaint()
		{
			paint_locked = true;
		}

		/// <summary>
		/// Catches up on what was skipped while locked: a repaint (buffered and immediate, or
		/// queued), then the scroll range and scroll bar placement.
		/// </summary>
		public void UnlockPaint(bool buffered_inv)
		{
			paint_locked = false;
			if (buffered_inv)
			{
				BufferedInvalidate();
			}
			else
			{
				Invalidate();
			}
			
			SetScrollbarValues();
			SetScrollbarPos();
		}


		/// <summary>
		/// Under the lock because visible smiles may belong to the removed message. The current
		/// index moves down when it is at or after the removed one: current 5, delete 3 → 4;
		/// deleting message 0 while it is current gives -1.
		/// </summary>
		public void DeleteMessage(int index)
		{
			lock (synchro_object)
			{
				visible_smiles.Clear();
				items.RemoveAt(index);
				if (curr_item_index >= index) curr_item_index--;
				selection.used = false;
			}

			CalculateCoordinates();
			SetScrollbarValues();
			BufferedInvalidate();
		}

		/// <summary>
		/// With concat_last_mess, text is appended to the last message when it has the same type;
		/// otherwise a new Message is created.
		/// </summary>
		public void AddMessage(
			ChatMessageType type,
			string time,
			string from,
			string text,
			bool smiles_enabled,
			bool concat_last_mess)
		{
			Graphics gr = CreateGraphics();

			// Wrap width is the drawing width minus the horizontal indent on both sides.
			int cl_width = GetGrWidth() - 2 * horiz_indent;

			hint_text = null;

			bool new_msg = true;
			Message msg = null;

			if (concat_last_mess)
			{
				if (items.Count!=0)
				{
					Message last_msg = items[items.Count - 1];
					if (last_msg.Type==type)
					{
						new_msg = false;
					}
				}
			}

			msg = new_msg ? new Message(type) : items[items.Count-1];

			// Remembered so later rewraps of all messages (resize, ReformatTextInternal) use the
			// same smiles setting.
			last_smiles_enabled = smiles_enabled;

			//start
			StringBuilder sb = new StringBuilder();
			// Header marker: '>' for incoming and '<' for outgoing, live or history; other types
			// get none. Time "t" and sender "f" on an incoming message give ">[t] f: ".
			switch (type)
			{
				case ChatMessageType.Incoming :
				case ChatMessageType.HistIncoming :
					sb.Append( '>' );
					break;
				case ChatMessageType.Outgoing:
				case ChatMessageType.HistOutgoing:
					sb.Append( '<' );
					break;
			}

			if (time != null && time.Length != 0)
			{
				sb.Append( '[' ).Append( time ).Append( ']');
			}

			if (from != null)
			{
				sb.Append( ' ' ).Append( from ).Append( ':');
			}
			sb.Append( ' ' );

			msg.ParseAndAddText(sb.ToString(), gr, cl_width, this,
				Element.ElType.Header, header_font, false);

			msg.ParseAndAddText(text, gr, cl_width, this,
				Element.ElType.Other, text_font, smiles_enabled);

			msg.AddLF(true);

			if (new_msg)
			{
				items.Add(msg);
			}

			CalculateCoordinates();
			SetScrollbarValues();
			BufferedInvalidate();
			// Forces the next CurrentIndex assignment to repaint even when the index is unchanged.
			text_changed = true;

			gr.Dispose();

			//end
		}

		public int GetGrHeight()
		{
			return Height - border_width * 2;
		}

		/// <summary>
		/// Moves by at most one step; offset is clamped to -1..1. If the current message still
		/// extends past the view in that direction, the view scrolls by SmallChange instead of
		/// changing the message. Example: view 400 at value 200, current message 300..900, offset
		/// +1 → bottom 900 &gt; 600, so the value goes to 250.
		/// </summary>
		public void Scroll(int offset)
		{
			if (curr_item_index == -1 || offset == 0)
			{
				return;
			}

			if (curr_item_index >= Count)
			{
				return;
			}

			bool to_reading = false;
			if (offset > 1)
			{ offset = 1; }
			if (offset < -1)
			{ offset = -1; }


			int i_tot_height = GetGrHeight();
			if (scroll_bar.Enabled == true)
			{
				int coord1 = coords1[curr_item_index];
				int coord2 = coords2[curr_item_index];

				int scr_val = scroll_bar.Value;
				int scr_val_end = scr_val + i_tot_height;

				if (offset < 0 && coord1 < scr_val)
				{ to_reading = true; } //go to up

				if (offset > 0 && coord2 > scr_val_end)
				{ to_reading = true; } //go to down
			}

			if (to_reading)
			{ //scroll by scrollbar events

				if (scroll_bar.Enabled == true)
				{
					SetScrollValue(scroll_bar.Value + scroll_bar.SmallChange * offset);
					return;
				}
				else
				{
					return; //no text in window
				}
			}


			//change Current item index
			int i_new_index = CurrentIndex + offset;
			if (i_new_index < 0)
			{
				i_new_index = 0;
			}

			if (i_new_index >= Count)
			{
				i_new_index = Count - 1;
			}

			CurrentIndex = i_new_index;

			// A message shorter than the view is brought fully into view; a taller one is scrolled
			// a tenth of the view height per step.
			int height = coords2[CurrentIndex] - coords1[CurrentIndex];
			if (height < i_tot_height)
			{
				AdjustViewPoint();
			}
			else
			{
				SetScrollValue(scroll_bar.Value + offset * i_tot_height / 10);
			}
		}

		/// <summary>
		/// CalculateCoordinates leaves empty arrays, so GetItemIndexes reports nothing to paint.
		/// The value is zeroed before the range is recomputed.
		/// </summary>
		public void Clear()
		{
			lock (synchro_object)
			{
				visible_smiles.Clear();
			}

			hint_text = null;
			
			items.Clear();

			visible_objects.Clear();

			CalculateCoordinates();
			scroll_bar.Value = 0;
			SetScrollbarValues();
			curr_item_index = -1;
			selection.used = false;
			Invalidate();
		}

		public void CopyText()
		{
			string text = GetSelectedText();
			if (text == null)
			{
				return;
			}
			Clipboard.SetDataObject(text);
		}

		/// <summary>
		/// Without a drag selection, and in Message mode, the whole current message is returned, or
		/// null when there is none. A drag selection collects the selected part of each message
		/// from begin to end, joined by a "----" line.
		/// </summary>
		public string GetSelectedText()
		{
			switch (sel_type)
			{
				case ChatSelectType.Text :
				{
					if (! selection.used)
					{
						if (curr_item_index == -1 || curr_item_index >= Count)
						{ return null; }

						return items[curr_item_index].GetText();
					}
					else
					{
						Selection sel;
						GetRealSelection(out sel);
						
						StringBuilder sb = new StringBuilder();
                        for (int i = sel.begin.message; i <= sel.end.message; i++)
						{
							Message msg = items[i];
							msg.GetText(sel, sb, i);
                            if (i != sel.end.message)
							{
								sb.Append("\r\n----\r\n");
							}
						}
						return sb.ToString();
					}
				}

				case ChatSelectType.Message:
				{
					if (curr_item_index == -1 || curr_item_index >= Count)
					{
						return null;
					}

					return items[curr_item_index].GetText();
				}

				default :
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Static because every instance shares the one menu.
		/// </summary>
		public static void SetLangStrings(string copyStr,
			string clearStr, string copyLinkStr,
			string openLinkStr, string saveLinkStr)
		{
			mni_copy.Text = copyStr;
			mni_clear_all.Text = clearStr;
			mni_copy_link.Text = copyLinkStr;
			mni_open_link.Text = openLinkStr;
			mni_save_link.Text = saveLinkStr;
		}

		public void ReformatText(bool use_smiley)
		{
			last_smiles_enabled = use_smiley;
			ReformatTextInternal(false);
		}

		/// <summary>
		/// While paint is locked, SetScrollbarValues would return at once, so the lock is lifted
		/// briefly to bring the range up to date before scrolling.
		/// </summary>
		public void ScrollToBottom()
		{
			if (paint_locked)
			{
				paint_locked = false;
				SetScrollbarValues();
				paint_locked = true;
			}

			if (! scroll_bar.Enabled)
			{
				return;
			}

			SetScrollValue(scroll_bar.Maximum);
		}

		//------------
		//protected methods
		protected override void OnKeyDown(KeyEventArgs e)
		{
            switch (SelectionType)
			{
				case ChatSelectType.Message:
				{
				    int i_new_index = CurrentIndex;
				
				    switch (e.KeyCode)
				    {
					    case Keys.Up :
					    {   i_new_index--;
						    break;
					    }
					    case Keys.Down :
					    {   
						    i_new_index++;
						    break;
					    }
				    }

				    if (i_new_index < 0 || i_new_index >= Count)
				    {
					    return;
				    }

				    CurrentIndex = i_new_index;

				    AdjustViewPoint();
				    break;
                }

				case ChatSelectType.Text:
				{
					int i_delta = 0;			
				
					switch (e.KeyCode)
					{
						case Keys.Up:
						{
							i_delta = -1;
							break;
						}

						case Keys.Down :
						{
							i_delta = 1;
							break;
						}
					}

					Scroll(i_delta);
					break;
				}
			}
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick (e);
		}

		/// <summary>
		/// x and y are client coordinates; data_y adds the scroll offset, and CalcSelData gets y
		/// relative to the hit message's top. A miss gives -1, which the CurrentIndex assignment
		/// stores.
		/// </summary>
		public void DoMouseClick(int x, int y, bool popup_menu)
		{
			int i_hit_index = GetItemByYCrd(y);
			CurrentIndex = i_hit_index; //if = -1 - no change of CurrentIndex

			int data_y = y + scroll_bar.Value;

			if (i_hit_index != -1 && sel_type == ChatSelectType.Text &&
				! popup_menu)
			{
				Graphics gr = CreateGraphics();
				bool on_text = items[i_hit_index].CalcSelData(
					gr, x, data_y - coords1[i_hit_index], this, ref click_sel_pos);
				gr.Dispose();

				if (on_text)
				{
					click_sel_pos.message = i_hit_index;
					last_sel_pos = click_sel_pos;
					// Clicking inside an existing selection keeps it; clicking outside it, or off
					// text, drops it.
					if (selection.used)
					{
						Selection real_sel;
						GetRealSelection(out real_sel);
						if (click_sel_pos < real_sel.begin || click_sel_pos > real_sel.end)
						{
							selection.used = false;
						}
					}
				}
				else
				{
					selection.used = false;
				}
				BufferedInvalidate();
			}

			// Stops at the first object whose DoHit returns true.
			foreach (ChatControlObj ob in visible_objects)
			{
				if (ob.DoHit(x, y))
				{
					break;
				}
			}

			return;
		}

		/// <summary>
		/// The position is kept for SelTimerTick, which scrolls while a drag is held outside the
		/// control.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			last_mouse_x = e.X;
			last_mouse_y = e.Y;
			DoMouseClick(e.X, e.Y, false);
			Focus();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			last_mouse_x = e.X;
			last_mouse_y = e.Y;

			switch (sel_type)
			{
				case ChatSelectType.Text:
				{
					ProcessMouseMove(e.X, e.Y);
					break;
				}
			}
		}

		/// <summary>
		/// The tick handler was attached once when the timer started, so it is detached once here.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
			click_sel_pos.message = -1;
			if (tmr_selection.Enabled)
			{
				tmr_selection.Tick -= new EventHandler(SelTimerTick);
				tmr_selection.Enabled = false;
			}
		}

		/// <summary>
		/// Painting makes this instance the target of the animation thread and the shared menu, and
		/// starts the low-priority background animation thread if none is running.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pevent)
		{
			lock (synchro_object)
			{
				last_shown_control = this;
			}			

			//context menu support
			if (support_context_menu)
			{
				try
				{
					if (this.ContextMenu == null)
					{
						this.ContextMenu = mn_main;
					}
					cont_menu_control = this;
				}
				catch (Exception )
				{
					support_context_menu = false;
				}
			}

			PaintOnGraphics(pevent.Graphics);
			last_ctrl_width = Width;

			//smile animation tred
			if (anim_smiles_thread == null)
			{
				anim_smiles_thread = new Thread(new ThreadStart(AnimSmilesThread));
				anim_smiles_thread.Priority = ThreadPriority.Lowest;
				anim_smiles_thread.IsBackground = true;
				anim_smiles_thread.Start();		
			}
		}

		/// <summary>
		/// A width change since the last paint clears the selection and rewraps every message,
		/// because line breaks move. A height-only change just refits the scroll bar and view.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);

			bool reset_sel = false;
			if (last_ctrl_width != -1 && last_ctrl_width != Width)
			{
				reset_sel = true;
			}

			lock (synchro_object)
			{
				visible_smiles.Clear();

				hint_text = null;

				if (reset_sel)
				{
					selection.used = false;
					ReFillText();
					CalculateCoordinates();
					last_ctrl_width = Width;
				}

				SetScrollbarValues();
				SetScrollbarPos();
				AdjustViewPoint();
			}

			if (! paint_locked)
			{
				Invalidate();
			}
		}

		/// <summary>
		/// Left empty so the default erase does not flash before PaintOnGraphics draws the
		/// backgrounds itself.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent) { }







		///=========== ChatGrData methods ==============
		Brush ChatGrData.GetSelectionBrush()
		{
			return sel_brush;
		}

		/// <summary>
		/// Called by messages while painting; the stored position is where the animation thread
		/// redraws the smile's frames.
		/// </summary>
		void ChatGrData.AddVisibleSmile(ImageElement image_element, int x, int y, ChatMessageType mess_type, bool selected)
		{
			VisibleSmile visi_sm = new VisibleSmile();
			visi_sm.image_element = image_element;
			visi_sm.x = x;
			visi_sm.y = y;
			visi_sm.selected = selected;
			visi_sm.mess_type = mess_type;

			visible_smiles.Add(visi_sm);
		}

		/// <summary>
		/// Links always use the shared link brush and headers use the header brush; body text is
		/// coloured by direction, and system and auth messages use the default text brush.
		/// </summary>
		Brush ChatGrData.GetTextBrush(ChatMessageType mess_type, Element.ElType ext_type)
		{
			switch (ext_type)
			{
				case Element.ElType.Link :
				{
					return ExtGraphics.link_brush;
				}
				case Element.ElType.Header :
				{
					return GetHeaderBrush(mess_type);
				}
				case Element.ElType.Other:
				default:
				{
					switch (mess_type)
					{
						case ChatMessageType.Incoming :
						case ChatMessageType.HistIncoming :
						{
							return inc_text_brush;
						}
						case ChatMessageType.Outgoing:
						case ChatMessageType.HistOutgoing:
						{
							return out_text_brush;
						}
						default:
						{
							return other_text_brush;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null for any type not listed.
		/// </summary>
		public Brush GetBackBrush(ChatMessageType type)
		{
			switch (type)
			{
				case ChatMessageType.Incoming:
				{
					return inc_brush;
				}
				case ChatMessageType.Outgoing:
				{
					return out_brush;
				}
				case ChatMessageType.SysInfo:
				{
					return sys_info_brush;
				}

				case ChatMessageType.AuthReq:
				{
					return auth_brush;
				}
			
				case ChatMessageType.HistIncoming:
				{
					return hist_inc_brush;
				}
				case ChatMessageType.HistOutgoing:
				{
					return hist_out_brush;
				}

				default:
				{
					return null;
				}
			}
		}

		/// <summary>
		/// The rectangle is hit-tested in DoMouseClick with raw client coordinates.
		/// </summary>
		public void AddVisibleObject(int left, int top, int right, int bottom, string text, ChatControlObj.OnClickD on_click)
		{
			visible_objects.Add(new ChatControlObj(left, top, right, bottom, text, on_click));
		}

		/// <summary>
		/// Draws straight onto the screen, outside the buffer, so the hint stays only until the
		/// next repaint.
		/// </summary>
		public void OnShowText(int left, int top, int x, int y, string text)
		{
			hint_point = new Point(left + x, top + y);
			hint_text = text;
			Graphics gr = CreateGraphics();
			ShowHint(gr);
			gr.Dispose();
		}

		/// <summary>
		/// The box is 4 pixels larger than the measured text and is shifted back inside the drawing
		/// area. With width 200 and a 50-pixel box at x 180, x becomes 149, and the text sits 2
		/// pixels in from the box edge.
		/// </summary>
		void ShowHint(Graphics g)
		{
			if (hint_text == null)
			{
				return;
			}

			SizeF text_size = g.MeasureString(hint_text, text_font);
			int width = (int)(text_size.Width + 1);
			int height = (int)(text_size.Height + 1);

			int box_width = width + 4;
			int box_height = height + 4;

			int gr_width = GetGrWidth();
			int gr_height = GetGrHeight();

			if (hint_point.X + box_width >= gr_width)
			{
				hint_point.X = gr_width - box_width - 1;
			}

			if (hint_point.Y + box_height >= gr_height)
			{
				hint_point.Y = gr_height - box_height - 1;
			}

			g.FillRectangle(ExtGraphics.hint_brush, hint_point.X, hint_point.Y, box_width, box_height);
			g.DrawRectangle(ExtGraphics.blackPen, hint_point.X, hint_point.Y, box_width, box_height);

			g.DrawString(
				hint_text,
				text_font,
				ExtGraphics.blackBrush,
				hint_point.X + (box_width - width) / 2,
				hint_point.Y + (box_height - height) / 2);
		}

		/// <summary>
		/// Records the link and switches the shared menu to link mode on this instance, so the next
		/// popup enables the link items.
		/// </summary>
		public void OnLinkHit(int left, int top, int x, int y, string text)
		{
			if (text == null)
				return;
			
			last_link_address = text;
			

			cont_menu_control = this;
			curr_cm_mode = ContextMenuMode.Link;
			last_mouse_x = last_mouse_y = -1;
		}

		Font ChatGrData.GetElemFont(ChatMessageType mess_type, Element.ElType ext_type)
		{
			switch (ext_type)
			{
				case Element.ElType.Header:
				{
					return header_font;
				}
				case Element.ElType.Other:
				{
					return text_font;
				}
				case Element.ElType.Link:
				{
					return link_font;
				}
				default:
					{
					return null;
				}
			}
		}

		ChatSmilesData ChatGrData.GetSmiles()
		{
			return smiles;
		}

		//--------------
		//private methods

		int GetItemByYCrd(int y)
		{
			int ind1, ind2;
			int data_y = y + scroll_bar.Value;

			if (!GetItemIndexes(data_y, data_y, out ind1, out ind2))
			{
				return -1;
			}

			for (int i = ind1; i <= ind2; i++)
			{
				int c1 = coords1[i];
				int c2 = coords2[i];
				if (c1 <= data_y && data_y < c2)
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// While a drag is active and the pointer is over text at a new position, the selection
		/// runs from the click anchor to that point. The first extension starts a 200 ms timer that
		/// auto-scrolls while the pointer is outside the control.
		/// </summary>
		void ProcessMouseMove(int x, int y)
		{
			int i_hit_index = GetItemByYCrd(y);
			int data_y = y + scroll_bar.Value;

			if (i_hit_index != -1)
			{
				SelectionData sel_point = new SelectionData();

				Graphics gr = CreateGraphics();
				bool on_text = items[i_hit_index].CalcSelData(
					gr, x, data_y - coords1[i_hit_index], this, ref sel_point);
				gr.Dispose();

				if (on_text)
				{
                    sel_point.message = i_hit_index;
					if (last_sel_pos != sel_point && click_sel_pos.message != -1)
					{
						selection.end = sel_point;
						selection.begin = click_sel_pos;
						selection.end.message = i_hit_index;

						selection.used = true;

						if (! tmr_selection.Enabled)
						{
							tmr_selection.Interval = 200;
							tmr_selection.Tick += new EventHandler(SelTimerTick);
							tmr_selection.Enabled = true;
						}

						BufferedInvalidate();
					}
					last_sel_pos = selection.end;
				}
			}
		}

		/// <summary>
		/// Brushes are rebuilt on the next paint rather than here.
		/// </summary>
		void OnColorsChanged()
		{
			colors_changed = true;
			Invalidate();
		}

		void ConfigureContextMenu(ContextMenuMode type)
		{			
			mni_copy.Enabled = (type == ContextMenuMode.Text);
			mni_clear_all.Enabled = (type == ContextMenuMode.Text);

			mni_copy_link.Enabled = (type == ContextMenuMode.Link);
			mni_open_link.Enabled = (type == ContextMenuMode.Link);
			mni_save_link.Enabled = (type == ContextMenuMode.Link);
		}

		/// <summary>
		/// Rebuilds fonts, wraps, coordinates and the scroll range together under the lock. During
		/// a batch it only marks the work as pending, unless force is set.
		/// </summary>
		void ReformatTextInternal(bool force)
		{
			if (! mass_changes || force)
			{
				lock (synchro_object)
				{
					visible_smiles.Clear();
					CreateGraphicsData();
					ReFillText();
					CalculateCoordinates();
					SetScrollbarValues();
					Invalidate();
				}
			}
			else if (mass_changes)
			{
				have_to_reformatted = true;
			}
		}

		void ReFillText()
		{
			Graphics gr = CreateGraphics();
			int max_width = GetGrWidth() - 2 * horiz_indent;
			foreach (Message msg in items)
			{
				msg.RefillText(gr, text_font, header_font, max_width, this, last_smiles_enabled);
			}
			gr.Dispose();
		}

		/// <summary>
		/// Each message takes its height plus two indents, and one more pixel when delimiters are
		/// on. With border 0, indent 2 and heights 30 and 20, message 0 spans 0..34 and message 1
		/// spans 35..59.
		/// </summary>
		void CalculateCoordinates()
		{
			Graphics gr = CreateGraphics();

			int num_items = items.Count;
			coords1 = new int[num_items];
			coords2 = new int[num_items];

			int crd = border_width;

			for(int i = 0; i < num_items; i++)
			{
				coords1[i] = crd;
				crd += items[i].GetHeight(gr, this);
				crd += 2 * indent_size;
				coords2[i] = crd;
				if (use_delim)
				{
					crd++;
				}
			}

			gr.Dispose();
		}

		/// <summary>
		/// Header text is one point smaller than body text. The selection frame uses the default
		/// text colour with a dashed line.
		/// </summary>
		void CreateGraphicsData()
		{
			text_font = ExtGraphics.createFont(text_font, font_size, FontStyle.Regular);
			header_font = ExtGraphics.createFont(header_font, font_size - 1, FontStyle.Regular);
			link_font = ExtGraphics.createFont(link_font, font_size, FontStyle.Underline);

			other_text_brush = ExtGraphics.createBrush(other_text_brush, ColorValues[ChatColorType.DefaultText]);
			ctrl_back_brush = ExtGraphics.createBrush(ctrl_back_brush, this.BackColor);

			inc_text_brush = ExtGraphics.createBrush(inc_text_brush, ColorValues[ChatColorType.IncomingText]);
			out_text_brush = ExtGraphics.createBrush(out_text_brush, ColorValues[ChatColorType.OutgoingText]);

			inc_header_brush = ExtGraphics.createBrush(inc_header_brush, ColorValues[ChatColorType.IncomingHeader]);
			out_header_brush = ExtGraphics.createBrush(out_header_brush, ColorValues[ChatColorType.OutgoingHeader]);

			inc_brush = ExtGraphics.createBrush(inc_brush, ColorValues[ChatColorType.IncomingBack]);
			out_brush = ExtGraphics.createBrush(out_brush, ColorValues[ChatColorType.OutgoingBack]);
			sys_info_brush = ExtGraphics.createBrush(sys_info_brush, ColorValues[ChatColorType.SysInfoBack]);
			auth_brush = ExtGraphics.createBrush(auth_brush, ColorValues[ChatColorType.AuthReq]);
			sel_brush = ExtGraphics.createBrush(sel_brush, ColorValues[ChatColorType.Selection]);
			hist_inc_brush = ExtGraphics.createBrush(hist_inc_brush, ColorValues[ChatColorType.HistInc]);
			hist_out_brush = ExtGraphics.createBrush(hist_out_brush, ColorValues[ChatColorType.HistOutg]);

			delim_pen = ExtGraphics.createPen(delim_pen, ColorValues[ChatColorType.Delim]);
			sel_pen = ExtGraphics.createPen(sel_pen, ColorValues[ChatColorType.DefaultText]);
			sel_pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
		}

		void ScrollBarValueChanged(object sender, EventArgs e)
		{
			hint_text = null;
			BufferedInvalidate();
		}

		//calls on width change or add items
		void BufferedInvalidate()
		{
			if (paint_locked)
			{
				return;
			}

			//this func needed to remove flickering

			lock (synchro_object) //the smiles thread draws on the same bitmap
			{
			Bitmap bitmap = GetBitmap(GetGrWidth(), GetGrHeight());
			Graphics gr_in = Graphics.FromImage(bitmap);

			PaintOnGraphics(gr_in);

			Graphics gr_out = CreateGraphics();
			gr_out.DrawImage(bitmap, 0, 0);

			gr_out.Dispose();
			gr_in.Dispose();
			}
		}

		/// <summary>
		/// Bottom of the last message, which is the full scrollable height; 0 when there are no
		/// messages.
		/// </summary>
		public int GetDataHeight()
		{
			if (coords2 == null || coords2.Length == 0)
			{
				return 0;
			}
			return coords2[coords2.Length - 1];
		}

		/// <summary>
		/// The bar is enabled only when the content is taller than the view. With view 400 and data
		/// 1000: Maximum 1000, LargeChange 400, SmallChange 50.
		/// </summary>
		void SetScrollbarValues()
		{
			if (paint_locked)
			{
				return;
			}

			int t_height = GetGrHeight();
			int data_height = GetDataHeight();
			if (data_height > t_height )
			{
				scroll_bar.Enabled = true;
				scroll_bar.Minimum = 0;
				scroll_bar.Maximum = data_height;
				scroll_bar.LargeChange = t_height;
				scroll_bar.SmallChange = t_height / 8;

			}
			else
			{
				scroll_bar.Value = 0;
				scroll_bar.Enabled = false;
			}
		}

		void SetScrollbarPos()
		{
			if (paint_locked)
			{
				return;
			}

			scroll_bar.Left = ClientRectangle.Right - scroll_bar.Width - border_width;
			scroll_bar.Top = ClientRectangle.Top + border_width;
			scroll_bar.Height = ClientRectangle.Height - 2 * border_width;
		}

		/// <summary>
		/// The returned bitmap may be larger than requested, so callers draw only a sub-region.
		/// When it has to grow, the old one is disposed first.
		/// </summary>
		static Bitmap GetBitmap(int width, int height)
		{
			if (buffer_bitmap == null ||
				buffer_bitmap.Width < width ||
				buffer_bitmap.Height < height		)
			{
				if (buffer_bitmap != null)
				{
					buffer_bitmap.Dispose();
					buffer_bitmap = null;
					GC.Collect();
				}

				buffer_bitmap = new Bitmap(width, height);

			}
			return buffer_bitmap;
		}

		/// <summary>
		/// Holds the lock because it clears the lists the animation thread walks. Messages are
		/// converted to view coordinates: those ending above the view are skipped, and the loop
		/// stops at the first one starting below it.
		/// </summary>
		void PaintOnGraphics(Graphics g)
		{
			lock (synchro_object)
			{
                if (colors_changed)
                {
                    CreateGraphicsData();
                    colors_changed = false;
                }

                Rectangle r = new Rectangle(0, 0, GetGrWidth(), GetGrHeight());

                int scroll_pos = scroll_bar.Value;

                int ind1, ind2;
                int y1 = 0;
                int y2 = 0;

                int gr_width = GetGrWidth();
                int gr_height = GetGrHeight();

                visible_objects.Clear();
                visible_smiles.Clear();

                bool res = GetItemIndexes(scroll_pos, scroll_pos + gr_height, out ind1, out ind2);

                Selection sel;
                GetRealSelection(out sel);

                if (res)
                {
                    for (int i = ind1; i <= ind2; i++)
                    {
                        y1 = coords1[i] - scroll_pos;
                        y2 = coords2[i] - scroll_pos;

                        if (y2 < 0)
                        {
                            continue;
                        }

                        if (y1 > gr_height)
                        {
                            break;
                        }

                        Message msg = items[i];

                        msg.GetHeight(g, this);

                        g.FillRectangle(GetBackBrush(msg.Type), border_width, y1, gr_width, y2 - y1);

                        msg.Paint(g, border_width + horiz_indent, y1 + indent_size, this, ref sel, r, i);

                        if (i == curr_item_index)
                        {
                            g.DrawRectangle(sel_pen, new Rectangle(0, y1, gr_width - 1, y2 - y1 - 1));
                        }

                        if (use_delim)
                        {
                            g.DrawLine(delim_pen, 0, y2, gr_width, y2);
                            y2++;
                        }
                    }
                }
                else
                {
                    y1 = y2 = 0;
                }

                // y2 ends just below the last painted message, so only the space under it gets the
                // control background.
                if (y2 < gr_height)
                {
                    g.FillRectangle(ctrl_back_brush, border_width, y2, gr_width, gr_height - y2);
                }

                //Border
                for (int i = 0; i < border_width; i++)
                {
                    g.DrawRectangle(ExtGraphics.blackPen, i, i, this.Width - i - 1, this.Height - i - 1);
                }
			}
		}

		/// <summary>
		/// Puts begin before end, since a drag may run upward, and then moves begin back one
		/// position unless it is already 0.
		/// </summary>
		void GetRealSelection(out Selection data)
		{
			data = selection;

			if ( ! selection.used )
			{
				return;
			}
				
			if (selection.begin > selection.end)
			{
				data.begin = selection.end;
				data.end = selection.begin;
			}
							
			if ( data.begin.pos != 0)
			{
				data.begin.pos--;
			}
		}

		/// <summary>
		/// When there is no exact match, BinarySearch returns the complement of the insertion
		/// point, and negating that gives the insertion point plus one. The range is then widened
		/// and clamped, so callers re-check real coordinates. Example: coords2 {34,59}, crd1 40 →
		/// -2 → 2 → index1 1.
		/// </summary>
		bool GetItemIndexes(int crd1, int crd2, out int index1, out int index2)
		{
			if (coords1 == null || coords1.Length == 0)
			{
				index1 = index2 = -1;
				return false;
			}

			index1 = Array.BinarySearch(coords2, crd1);
			index2 = Array.BinarySearch(coords1, crd2);

			if (index1 < 0)
			{
				index1 = -index1;
			}
			if (index2 < 0)
			{
				index2 = -index2;
			}

			index1 = index1 - 1;
			index2 = index2 + 1;

			int num_items = items.Count;
			if (index1 < 0)
			{
				index1 = 0;
			}
			if (index2 >= num_items)
			{
				index2 = num_items - 1;
			}

			return true;
		}

		/// <summary>
		/// While a drag is held above or below the control, scrolls by SmallChange and re-runs the
		/// move so the selection extends into the newly shown text. It does nothing once clamping
		/// leaves the value unchanged.
		/// </summary>
		void SelTimerTick(object sender, EventArgs e)
		{
			int new_scroll_pos = scroll_bar.Value;

			if (last_mouse_y < 0)
			{
				new_scroll_pos -= scroll_bar.SmallChange;
			}
			if (last_mouse_y > Height)
			{
				new_scroll_pos += scroll_bar.SmallChange;
			}


            if (scroll_bar.Value != new_scroll_pos)
            {
                SetScrollValue(new_scroll_pos);
                ProcessMouseMove(last_mouse_x, last_mouse_y);
            }            
		}


		/// <summary>
		/// The scroll bar width is subtracted even when the bar is disabled.
		/// </summary>
		int GetGrWidth()
		{
			return Width - scroll_bar.Width - border_width * 2;
		}

		Brush GetHeaderBrush(ChatMessageType item_type)
		{
			switch (item_type)
			{
				case ChatMessageType.Incoming :
				case ChatMessageType.SysInfo :
				case ChatMessageType.AuthReq:
				case ChatMessageType.HistIncoming:
				{
					return inc_header_brush;
				}

				case ChatMessageType.Outgoing:
				case ChatMessageType.HistOutgoing:
				{
					return out_header_brush;
				}

				default:
				{
					return null;
				}
			}
		}

		/// <summary>
		/// A message that already covers the whole view is left alone. Otherwise its bottom is
		/// aligned with the view bottom if it sticks out below, or its top with the view top if it
		/// sticks out above. View 400 at 0 with the message at 350..500 gives 100.
		/// </summary>
		void AdjustViewPoint()
		{			
			if (curr_item_index == -1)
			{
				return;
			}

			// no scroll - no view point adjusting
			if (! scroll_bar.Enabled)
			{
				return;
			}

			int t_height = GetGrHeight();
			int coord1 = coords1[curr_item_index];
			int coord2 = coords2[curr_item_index];
			int scroll_pos = scroll_bar.Value;
			int scroll_end = scroll_pos + t_height;

			if (coord1 <= scroll_pos && coord2 >= scroll_end)
			{
				return;
			}

			int new_val = scroll_bar.Value;

			if (coord2 > scroll_end)
			{
				new_val = coord2 - t_height;
			}
			else if (coord1 < scroll_pos)
			{
				new_val = coord1;
			}

			if (new_val < 0)
			{
				new_val = 0;
			}

			if (new_val > scroll_bar.Maximum)
			{
				new_val = scroll_bar.Maximum;
			}

			scroll_bar.Value = new_val;
		}

		//the desktop scroll bar stops at Maximum - LargeChange + 1
		void SetScrollValue(int value)
		{
			int max = Math.Max(scroll_bar.Minimum, scroll_bar.Maximum - scroll_bar.LargeChange + 1);
			scroll_bar.Value = Math.Max(scroll_bar.Minimum, Math.Min(max, value));
		}
	}
}
