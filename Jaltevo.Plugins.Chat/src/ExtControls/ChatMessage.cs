/*
 * Lays out one chat message as a list of text and image elements wrapped to a pixel width, then
 * paints it, hit-tests it and pulls out its text for selection. Text enters through
 * ParseAndAddText, which splits out links. It then goes to AddText, which splits lines, and then
 * to AddTextWithSmiles or AddTextInternal, which word-wrap it into elements; an element with CrLf
 * set ends a visual line. Paint, CalcSelData and GetHeight walk the same list with the same line
 * rule: a line is as tall as its tallest element up to the next CrLf. Layout depends on the width
 * given when text was added, so RefillText rebuilds the list for a new width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace ExtControls
{
	#region Message

	internal class Message
	{
		readonly private ChatMessageType   type;
		private List<Element>              elements;
		/// <summary>
		/// Cached total height from GetHeight; -1 means it must be measured again, and every method
		/// that changes the element list sets it back to -1.
		/// </summary>
		private int                        stored_height;

		public Message(ChatMessageType type)
		{
			this.type      = type;
			this.elements  = new List<Element>();
			stored_height  = -1;
		}

		public ChatMessageType Type
		{
			get { return type; }
		}

		/// <summary>
		/// History messages count as normal too; only these four types get smiles when RefillText
		/// reparses them.
		/// </summary>
		private bool IsNormalMessage()
		{
			switch (type)
			{
				case ChatMessageType.Incoming:
				case ChatMessageType.Outgoing:
				case ChatMessageType.HistIncoming:
				case ChatMessageType.HistOutgoing:					
					return true;
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the elements for a new width. It joins the old elements' text, drops soft
		/// breaks and turns only hard breaks (Pos.ClRf) back into \r\n, then parses the text again.
		/// Header and non-header runs are collected apart so each is reparsed with its own type and
		/// font. Smiles come back because an image element's text is its smile text.
		/// </summary>
		public void RefillText(Graphics g, Font textFont, Font headerFont, int width, ChatGrData gr_data, bool smiles_enabled)
		{
			List<Element> old_elements = new List<Element>(elements);
			bool normal_message = IsNormalMessage();
			elements.Clear();
			StringBuilder sb = new StringBuilder();
			bool crlf = false;
			bool bwasheader = false;
			foreach (Element el in old_elements)
			{
				bool bishdr = el.Type == Element.ElType.Header;
				// Flush the collected run when switching between header and non-header elements;
				// e.g. header, text, text gives two ParseAndAddText calls, one as Header and one
				// as Other.
				if (bwasheader != bishdr && sb.Length != 0)
				{
					Element.ElType etype = bwasheader ? Element.ElType.Header : Element.ElType.Other;
					ParseAndAddText(sb.ToString(),
						g, width, gr_data, etype, gr_data.GetElemFont(type, etype),
						normal_message ? smiles_enabled : false);
					sb.Remove(0, sb.Length);
				}
				sb.Append(el.GetText(-1, -1));
				crlf = el.Position == Element.Pos.ClRf;
				if (crlf)
					sb.Append("\r\n");
				bwasheader = bishdr;
			}
			// Flush the final run, typed by the last element seen.
			if (sb.Length != 0)
			{
				Element.ElType etype = bwasheader ? Element.ElType.Header : Element.ElType.Other;
				ParseAndAddText(sb.ToString(),
					g, width, gr_data, etype, gr_data.GetElemFont(type, etype),
					normal_message ? smiles_enabled : false);
			}
			stored_height = -1;
		}

		/// <summary>
		/// Maps a point relative to the message's top-left to an element index and character
		/// position in selData, with the same layout as Paint, and returns false if the point is
		/// below every line. Within a line's vertical band, a point right of the line's last
		/// element selects that element. ret is true only for a line's first element, so a point
		/// left of x 0 selects it.
		/// </summary>
		public bool CalcSelData(Graphics g, int x, int y, ChatGrData grData, ref SelectionData selData)
		{
			int boundsx, boundsy, newboundx, newboundy;
			int height;
			bool ret = true;
			
			boundsx = 0;
			boundsy = 0;
			height = -1;
			
			int index = 0;
			foreach (Element el in elements)
			{
				// Height -1 marks the start of a line: measure the tallest element from here
				// through the next CrLf element.
				if (height == -1)
				{
					int count = elements.Count;
					height = 0;
					for (int i = index; i < count; i++)
					{
						Element line_el = elements[i];
						int h = line_el.GetHeight(g, grData, type);
						if (h > height) height = h;
						if (line_el.CrLf) break;
					}
				}
				int stringw = el.GetWidth(g, grData, type);
				newboundx = boundsx + stringw;
				newboundy = boundsy + height;
				bool inside = (boundsx <= x && x < newboundx && boundsy <= y && y < newboundy);                
				if (boundsy <= y && y < newboundy)
				{
					if (el.CrLf)
						inside = true;
					if (ret && x < boundsx)
						inside = true;
				}
				if (inside)
				{
					selData.elem = index;
					// Position is measured from the element's left edge; for text, a point past
					// its end gives its full length.
					selData.pos = el.CoordToPos(g, grData, x - boundsx, type);
					return true;
				}
				ret = false;
				// calc bounds for next element
				if (el.CrLf)
				{
					boundsy += height;
					boundsx = 0;
					height = -1;
					ret = true;
				}
				else
					boundsx += stringw;
				index++;
			}
			return false;
		}


		/// <summary>
		/// Draws the elements from (x, y) with the selection highlight. An element is selected when
		/// the selection start is at or before it and the end at or after it, comparing message
		/// index first and then element index. On the start or end element itself, begin or end
		/// holds a character position, so only part of that element is filled.
		/// </summary>
		public void Paint(Graphics g, int x, int y, ChatGrData gr_data, ref Selection selection, Rectangle clip_rect, int mess_index)
		{
			int boundsx, boundsy;
			int height;

			boundsx = x;
			boundsy = y;
			height = -1;

			int index = 0;
			foreach (Element el in elements)
			{
				if (height == -1)
				{
					int count = elements.Count;
					height = 0;
					for (int i = index; i < count; i++)
					{
						Element line_el = elements[i];
						int h = line_el.GetHeight(g, gr_data, type);
						if (h > height) height = h;
						if (line_el.CrLf) break;
					}
				}

				bool selected = false;
				int begin = -1;
				int end = -1;

				if (selection.used)
				{
					bool begin_b = false;

					if (selection.begin.message < mess_index)
						begin_b = true;
					else if (selection.begin.message == mess_index)
					{
						if (selection.begin.elem <= index)
							begin_b = true;

						if (selection.begin.elem == index)
							begin = selection.begin.pos;
					}

					bool end_b = false;

					if (selection.end.message > mess_index)
						end_b = true;
					else if (selection.end.message == mess_index)
					{
						if (selection.end.elem >= index)
							end_b = true;

						if (selection.end.elem == index)
							end   = selection.end.pos;
					}

					// Example: a selection from message 2 element 5 to message 4 element 1 fully
					// selects every element of message 3, and in message 2 only elements 5 onward,
					// element 5 being filled from its begin position.
					selected = begin_b ? end_b : false;
				}

				int el_height = el.GetHeight(g, gr_data, type);
				int el_width = el.GetWidth(g, gr_data, type);

				// Lines wholly above or below clip_rect are not drawn, but the loop still runs so
				// boundsx and boundsy stay correct for later lines.
				bool out_of_rect = boundsy + height < clip_rect.Top || boundsy > clip_rect.Bottom;
				if (!out_of_rect)
				{
					if (selected)
					{
						// Neither boundary falls on this element, so the whole element is filled
						// across the full line height.
						if (begin == -1 && end == -1)
							g.FillRectangle(gr_data.GetSelectionBrush(), boundsx, boundsy, el_width, height);
						else
						{
							int bx, ex;
							if (begin != -1)
								bx = boundsx + el.PosToCoord(g, gr_data, begin, type);
							else
								bx = boundsx;
							if (end != -1)
								ex = boundsx + el.PosToCoord(g, gr_data, end, type);
							else
								ex = boundsx + el_width;

							g.FillRectangle(gr_data.GetSelectionBrush(), bx, boundsy, ex - bx, height);
						}
					}

					// Centres the element vertically in its line; e.g. line height 20 and element
					// height 14 draw it 3 pixels down.
					el.Paint(g, boundsx, boundsy + (height - el_height) / 2, gr_data, type, selected);
				}
				// calc bounds for next element
				if (el.CrLf)
				{
					boundsy += height;
					boundsx = x;
					height = -1;
				}
				else
					boundsx += el.GetWidth(g, gr_data, type);
				index++;
			}
		}

		/// <summary>
		/// Sums the tallest element of each line, counting the last line even without a CrLf. E.g.
		/// lines with tallest elements 16 and 20 plus a trailing element of 14 give 50.
		/// </summary>
		public int GetHeight(Graphics g, ChatGrData gr_data)
		{
			if (stored_height != -1)
				return stored_height;

			int res = 0;

			int height = 0;
			foreach (Element el in elements)
			{
				int h = el.GetHeight(g, gr_data, type);
				if (h > height) height = h;
				if (el.CrLf)
				{
					res += height;
					height = 0;
				}
			}

			stored_height = res + height;
			return stored_height;
		}

		
		/// <summary>
		/// Appends a smile image, first ending the current line with a soft break when the image is
		/// at least as wide as the space left. The image is never split and is always typed
		/// ElType.Other.
		/// </summary>
		private void AddImageInternal(string text, int image_index, int img_width, int img_height,
			Graphics g, int width, ChatGrData gr_data, Element.ElType elem_type, int corr_index)
		{
			int lastlinew = GetLastLineWidth(width, g, gr_data);
			if (img_width >= lastlinew)
				AddLF(false);

			this.elements.Add(new ImageElement(text, false, Element.Pos.Normal, Element.ElType.Other, img_width, img_height, image_index, corr_index));

			stored_height = -1;
		}

		

		/// <summary>
		/// Returns the pixels left on the last line: width minus the widths of elements after the
		/// last CrLf. E.g. width 300 with elements 100, 80 (CrLf), 50 gives 250; an empty list
		/// gives the full width.
		/// </summary>
		private int GetLastLineWidth(int width, Graphics g, ChatGrData gr_data)
		{
			if (elements.Count == 0)
				return width;

			int res = width;
			foreach (Element el in elements)
			{
				res -= el.GetWidth(g, gr_data, type);
				if (el.CrLf) res = width;
			}

			return res;
		}

		/// <summary>
		/// Word-wraps one line of text into TextElements, starting from the space left on the
		/// current line. At each space, and at the last character, it measures text from begin to
		/// there. On overflow it splits at tokenidx, the start of the latest word. If the chunk
		/// holds no word start and the line already has content, it breaks the line and retries at
		/// full width. Otherwise it cuts a single too-long word into a Concat element.
		/// </summary>
		private void AddTextInternal(string text, string alt_text,
					Graphics g, int width, ChatGrData gr_data, Element.ElType elem_type, Font font)
		{
			char lastchar = '\0';

			int lastw = GetLastLineWidth(width, g, gr_data);

			int len = text.Length;
			int tokenidx = -1;

			int begin = 0;
			int i = 0;
			while (i < len)
			{
				bool atend = i == len - 1;
				char curchar = text[i];
				// A word start is a non-space after a space; after each split lastchar is cleared,
				// so the first word on a new line is never used as a split point.
				if (lastchar == ' ' && curchar != ' ')
					tokenidx = i;
				lastchar = curchar;
				if (curchar == ' ' || atend)
				{
					if (atend) i++;
					string chunk = text.Substring(begin, i - begin);
					SizeF sz = g.MeasureString(chunk, font);
					// Widths round to the nearest pixel, the same rounding TextElement uses for
					// its own size.
					int w = (int)(sz.Width + 0.5f);
					if (w > lastw)
					{
						// Example: width 100, text "hello world foo", and "hello world" measures
						// 110; tokenidx is 6, so "hello " with its trailing space becomes a line
						// and scanning resumes at "world" with the full width.
						if (tokenidx != -1)
						{
							string strpart = text.Substring(begin, tokenidx - begin);
							elements.Add(new TextElement(strpart, alt_text, true, Element.Pos.Normal, elem_type));

							begin    = tokenidx;
							i        = tokenidx;
							tokenidx = -1;
							lastw    = width;
							lastchar = '\0';
							continue;
						}
						else if (lastw != width)
						{
							i = begin;
							AddLF(false);
							lastw = width;
							lastchar = '\0';
							continue;
						}
						else
						{
							// A single word wider than a whole line: step back until the prefix
							// fits or only one character is left, so each pass consumes at least
							// one character and the scan moves on.
							while (i >= begin)
							{
								string part = text.Substring(begin, i - begin);
								int part_w = (int)(g.MeasureString(part, font).Width + 0.5f);
								if (part_w <= lastw || i == begin + 1)
								{
									elements.Add(new TextElement(part, alt_text, true, Element.Pos.Concat, elem_type));

									begin    = i;
									lastchar = curchar;
									break;
								}
								i--;
							}
							continue;
						}
					}
				}

				i++;
			}

			// Whatever follows the last split, possibly an empty string, is added without CrLf so
			// later text continues on this line.
			string last = text.Substring(begin, text.Length - begin);
			elements.Add(new TextElement(last, alt_text, false, Element.Pos.Normal, elem_type));

			stored_height = -1;
		}

		/// <summary>
		/// Ends the current line by flagging the last element. A hard break marks it ClRf, which
		/// GetText and RefillText turn back into \r\n; a soft break (Normal) is dropped on refill.
		/// On an empty message nothing happens.
		/// </summary>
		public void AddLF(bool hard_break)
		{
			int count = elements.Count;
			if (count == 0)
				return;

			Element last = elements[count - 1];
			last.Position = hard_break ? Element.Pos.ClRf : Element.Pos.Normal;
			last.CrLf     = true;

			stored_height = -1;
		}

		/// <summary>
		/// Splits text at the smiles that FindSmile reports, adding the plain parts through
		/// AddTextInternal and each smile as an image element, in text order; without smile data
		/// the text is added as plain text.
		/// </summary>
		private void AddTextWithSmiles(string text, string alt_text,
			Graphics g, int width, ChatGrData gr_data, Element.ElType elem_type, Font font)
		{
			ChatSmilesData smiles = gr_data.GetSmiles();
			if (smiles == null)
			{
				AddTextInternal(text, null, g, width, gr_data, elem_type, font);
				return;
			}

			int smile_begin;
			int image_index, img_width, img_height, corr_index;
			string smile;

			int idx = 0;

			smiles.BeforeSearch();

			while (idx < text.Length)
			{
				bool found = smiles.FindSmile(text, idx, out image_index, out smile_begin, out smile, out img_width, out img_height, out corr_index);
				if (!found)
					break;

				if (smile_begin != idx)
				{
					string s = text.Substring(idx, smile_begin - idx);
					AddTextInternal(s, alt_text, g, width, gr_data, elem_type, font);
				}

				AddImageInternal(smile, image_index, img_width, img_height, g, width, gr_data, elem_type, corr_index);

				// Resume scanning right after the matched smile text.
				idx = smile_begin + smile.Length;
			}

			if (idx < text.Length)
			{
				string s = text.Substring(idx, text.Length - idx);
				AddTextInternal(s, alt_text, g, width, gr_data, elem_type, font);
			}
		}

		
		#region Find links
		
		/// <summary>
		/// Accepts characters below U+0100 that are above space, so punctuation counts, while
		/// whitespace, control characters and anything beyond Latin-1 end a link.
		/// </summary>
		private static bool IsURLChar(char test)
		{
			return ((test & 0xff00) == 0) && (test > 0x20);
		}

		/// <summary>
		/// Finds prot at or after start_idx and extends the exclusive end over URL characters;
		/// begin and end are both -1 when prot is absent.
		/// </summary>
		private static void FindLinkWithProt(string text, string prot, int start_idx, out int begin, out int end)
		{
			end = -1;
			begin = text.IndexOf(prot, start_idx);
			if (begin == -1)
				return;

			int len = text.Length;
			end = begin + prot.Length;
			while (end < len)
			{
				if (!IsURLChar(text[end]))
					break;
				end++;
			}
		}

		private static void FindMailLink(string text, int start_idx, out int begin, out int end)
		{
			begin = end = -1;
			int index = text.IndexOf('@', start_idx);
			if (index == -1)
				return;
			
			int len   = text.Length;
			
			int iprev = index - 1;
			int inext = index + 1;

			for (; iprev >= 0; iprev--)
				if (!IsURLChar(text[iprev]))
					break;
			iprev++;

			char prev = '\0';
			bool dom_ok = false;

			for (; inext < len; inext++)
			{
				char ch = text[inext];
				if (!IsURLChar(ch))
					break;
				if (prev == '.')
					dom_ok = true;
				prev = ch;
			}

			if (dom_ok && iprev != index)
			{
				begin = iprev;
				end   = inext;
			}
			else
				FindMailLink(text, index + 1, out begin, out end);
		}

		/// <summary>
		/// Splits Other text into plain runs and links and adds each through AddText; Header and
		/// Link text is added as is. Matching runs on a lower-cased copy while substrings are cut
		/// from the original text, so both must keep the same indices.
		/// </summary>
		public void ParseAndAddText(string text,
			Graphics g, int width, ChatGrData gr_data, Element.ElType elem_type, Font font, bool smiles_enabled)
		{
			// we will not parse source text for links
			if (elem_type != Element.ElType.Other)
			{
				AddText(text, null, g, width, gr_data, elem_type, font, smiles_enabled);
				return;
			}

			string lowtext = text.ToLower();
			int len = text.Length;

			int[] begins = new int[4];
			int[] ends   = new int[4];

			int prev_index = 0;
			while (prev_index < len)
			{
				FindLinkWithProt(lowtext, "http://",      prev_index, out begins[0], out ends[0]);
				FindLinkWithProt(lowtext, "https://",     prev_index, out begins[1], out ends[1]);
				FindLinkWithProt(lowtext, "mailto:",      prev_index, out begins[2], out ends[2]);
				FindMailLink(lowtext, prev_index, out begins[3], out ends[3]);

				bool none_found = true;
				for (int i = 0; i < 4; i++)
					if (begins[i] != -1)
						none_found = false;
				
				if (none_found)
					break;

				// получаем ссылку, которая начинается раньше
				int min = 1000000;
				int min_idx = -1;
				for (int i = 0; i < 4; i++)
				{
					int begin = begins[i];
					if (begin != -1 && begin < min)
					{
						min = begin;
						min_idx = i;
					}
				}
				int cur_begin = begins[min_idx];
				int cur_end = ends[min_idx];
					
					
				if (cur_begin != prev_index)
				{
					string left_text = text.Substring(prev_index, cur_begin - prev_index);
					AddText(left_text, null, g, width, gr_data, elem_type, font, smiles_enabled);
				}

				string href = text.Substring(cur_begin, cur_end - cur_begin);
				// The link's own text becomes its alt_text, which TextElement.Paint registers as
				// the click target; smiles stay off so a smile inside a URL remains text.
				AddText(href, href, g, width, gr_data, ExtControls.Element.ElType.Link, font, false/*не нужно для ссылок*/);

				prev_index = cur_end;
			}


			string last = text.Substring(prev_index, text.Length - prev_index);
			AddText(last, null, g, width, gr_data, elem_type, font, smiles_enabled);
		}

		#endregion

		/// <summary>
		/// Normalises \r\n and \n to \r, then adds each line, ending every line but the last with a
		/// hard break. An empty line becomes an empty TextElement, so blank lines survive. Empty
		/// text adds nothing, and a trailing break ends the last element without starting a new
		/// one.
		/// </summary>
		protected void AddText(string text, string alt_text, Graphics g, int width, ChatGrData gr_data,
								Element.ElType elem_type, Font font, bool smiles_enabled)
		{
			if (text == null)
				return;

			text = text.Replace("\r\n", "\r");
			text = text.Replace('\n', '\r');

			int begin = 0;
			while (true)
			{
				if (begin == text.Length)
					break;

				int index = text.IndexOf('\r', begin);
				int str_len = (index == -1 ? text.Length : index) - begin;

				string line = text.Substring(begin, str_len);

				if (smiles_enabled)
					AddTextWithSmiles(line, alt_text, g, width, gr_data, elem_type, font);
				else
					AddTextInternal(line, alt_text, g, width, gr_data, elem_type, font);

				if (index == -1)
					break;

				AddLF(true);

				begin = index + 1;
			}
		}

		/// <summary>
		/// Rebuilds the text with \r\n only at hard breaks, so soft wraps vanish, and drops the
		/// break after the final element.
		/// </summary>
		public string GetText()
		{
			bool crlf = false;

			StringBuilder sb = new StringBuilder();
			foreach (Element el in elements)
			{
				sb.Append(el.GetText(-1, -1));
				crlf = el.Position == Element.Pos.ClRf;
				if (crlf)
					sb.Append("\r\n");
			}
			if (crlf)
				sb.Remove(sb.Length - 2, 2);

			return sb.ToString();
		}

		/// <summary>
		/// Appends this message's selected part to result, which may already hold earlier messages'
		/// text. Fully selected elements give all their text; the start and end elements give only
		/// the range from begin or up to end. A trailing \r\n is removed only when the last
		/// selected element here ended with a hard break.
		/// </summary>
		public void GetText(Selection selection, StringBuilder result, int mess_idx)
		{
			bool crlf = false;


			int index = 0;
			foreach (Element el in elements)
			{
				int begin = -1;
				int end   = -1;

				bool begin_b = false;

				if (selection.begin.message < mess_idx)
					begin_b = true;
				else if (selection.begin.message == mess_idx)
				{
					if (selection.begin.elem <= index)
						begin_b = true;

					if (selection.begin.elem == index)
						begin = selection.begin.pos;
				}

				bool end_b = false;

				if (selection.end.message > mess_idx)
					end_b = true;
				else if (selection.end.message == mess_idx)
				{
					if (selection.end.elem >= index)
						end_b = true;

					if (selection.end.elem == index)
						end   = selection.end.pos;
				}

				if (begin_b)
				{
					if (end_b)
					{
						result.Append(el.GetText(begin, end));
						crlf = el.Position == Element.Pos.ClRf;
						if (crlf)
							result.Append("\r\n");
					}
				}
				index++;
			}
			if (crlf)
				result.Remove(result.Length - 2, 2);

		}
	}

	#endregion

	#region Element

	/// <summary>
	/// One laid-out piece of a message. CrLf means it ends a visual line, and Position tells why:
	/// ClRf for a hard break in the source, Normal for a soft wrap or no break, Concat for a word
	/// cut to fit.
	/// </summary>
	public abstract class Element
	{
		public enum ElType { None, Header, Other, Link }
		public enum Pos    { Normal, ClRf, Concat }

		/// <summary>
		/// For link text it is the URL, for images the smile text.
		/// </summary>
		protected readonly string alt_text;
		private bool     crlf;
		private Pos      position;
		private readonly ElType   type;

		public abstract int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type);
		public abstract int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type);
		public abstract void Paint(Graphics g, int x, int y, ChatGrData gr_data, ChatMessageType mess_type, bool selected);
		public abstract string GetText(int begin_idx, int end_idx);

		public abstract int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd, ChatMessageType mess_type);
		public abstract int PosToCoord(Graphics g, ChatGrData gr_data, int pos, ChatMessageType mess_type);

		protected Element(bool crLf, Pos position, ElType type, string alt_text)
		{
			this.crlf       = crLf;
			this.position   = position;
			this.type       = type;
			this.alt_text   = alt_text;
		}

		public bool CrLf
		{
			get { return crlf; }
			set { crlf = value; }
		}

		public Pos Position
		{
			get { return position; }
			set { position = value; }
		}

		public string AlternateText
		{
			get { return alt_text; }
		}

		public ElType Type
		{
			get { return type; }
		}
	}

	/// <summary>
	/// Measures itself lazily with the font ChatGrData gives for its type and message type; width
	/// and height stay -1 until first asked, then are kept.
	/// </summary>
	internal class TextElement : Element
	{
		string      text;
		int         width;
		int         height;

		public TextElement(string text, string alt_text, bool clrf, Pos position, ElType type)
			: base(clrf, position, type, alt_text)
		{
			this.text       = text;
			width = height  = -1;
		}

		private void CalcDimensions(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
		{
			SizeF sz = g.MeasureString(text, gr_data.GetElemFont(mess_type, Type));
			width  = (int)(sz.Width + 0.5f);
			height = (int)(sz.Height + 0.5f);
		}

		/// <summary>
		/// -1 for both returns the whole text; a single -1 leaves that side open, e.g. (2, -1) on
		/// "hello" gives "llo".
		/// </summary>
		public override string GetText(int begin_idx, int end_idx)
		{
			if (begin_idx == -1 && end_idx == -1)
				return text;
			if (begin_idx == -1)
				begin_idx = 0;
			if (end_idx == -1)
				end_idx = text.Length;
			return text.Substring(begin_idx, end_idx - begin_idx);
		}

		public override int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
		{
			if (height == -1)
				CalcDimensions(g, gr_data, mess_type);
			return height;
		}

		public override int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
		{
			if (width == -1)
				CalcDimensions(g, gr_data, mess_type);
			return width;
		}

		public override void Paint(Graphics g, int x, int y, ChatGrData gr_data, ChatMessageType mess_type, bool selected)
		{
			// y - centered relative to line height - need to correct only vertical position of text
			g.DrawString(text, gr_data.GetElemFont(mess_type, Type), gr_data.GetTextBrush(mess_type, Type), x, y);
			// Links register their painted rectangle with their URL so a click there calls
			// OnLinkHit.
			if (Type == Element.ElType.Link)
				gr_data.AddVisibleObject(x, y, x + this.GetWidth(g, gr_data, mess_type), y + this.GetHeight(g, gr_data, mess_type),
					alt_text, new ChatControlObj.OnClickD(gr_data.OnLinkHit));
		}

		/// <summary>
		/// Returns the shortest prefix length whose width reaches x_crd, or the full length past
		/// the end. E.g. if each character measured 6 pixels, x 14 gives 3. Non-empty text never
		/// returns 0, even for x 0.
		/// </summary>
		public override int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd, ChatMessageType mess_type)
		{
			int len = text.Length;

			for (int i = 1; i <= len; i++)
			{
				string measure_str = text.Substring(0, i);
				int w = (int)(g.MeasureString(measure_str, gr_data.GetElemFont(mess_type, Type)).Width + 0.5f);
				if (w >= x_crd)
					return i;
			}

			return len;
		}

		/// <summary>
		/// Pixel width of the first pos characters, used by Paint to place selection edges.
		/// </summary>
		public override int PosToCoord(Graphics g, ChatGrData gr_data, int pos, ChatMessageType mess_type)
		{
			string s = text.Substring(0, pos);
			return (int)(g.MeasureString(s, gr_data.GetElemFont(mess_type, Type)).Width + 0.5f);
		}
	}

	/// <summary>
	/// A fixed-size smile image whose text is the smile's characters; frame_index is the frame
	/// JustPaint draws.
	/// </summary>
	public class ImageElement : Element
	{
		readonly private int width;
		readonly private int height;
		readonly private int index;
		public int frame_index;
		public int time;
		public readonly int corr_index;

		public ImageElement(string text, bool clrf, Pos position, ElType type, int width, int height, int index, int corr_index)
			: base(clrf, position, type, text)
		{
			this.width  = width;
			this.height = height;
			this.index  = index;
			this.corr_index = corr_index;
			frame_index = 0;
			time = 0;
		}

		public override int GetHeight(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
		{
			return height;
		}

		public override int GetWidth(Graphics g, ChatGrData gr_data, ChatMessageType mess_type)
		{
			return width;
		}

		/// <summary>
		/// Besides drawing, registers itself with gr_data as a visible smile and, when it has text,
		/// as a clickable area that calls OnShowText.
		/// </summary>
		public override void Paint(Graphics g, int x, int y, ChatGrData gr_data, ChatMessageType mess_type, bool selected)
		{
			JustPaint(g, x, y, gr_data, mess_type);
			gr_data.AddVisibleSmile(this, x, y, mess_type, selected);
			if (alt_text != null)
				gr_data.AddVisibleObject(x, y, x + width, y + height, alt_text, new ChatControlObj.OnClickD(gr_data.OnShowText));
		}

		/// <summary>
		/// Draws through the smile data's OnPaintImage callback when one is set; otherwise draws an
		/// outline with the frame number in it.
		/// </summary>
		public void JustPaint(Graphics g, int x, int y, ChatGrData gr_data, ChatMessageType mess_type)
		{
			if (gr_data.GetSmiles().OnPaintImage != null)
			{
				gr_data.GetSmiles().OnPaintImage(g, index, x, y, width, height, frame_index);
				return;
			}
			g.DrawRectangle(ExtGraphics.blackPen, x, y, width, height);
			string s = Convert.ToString(frame_index);
			g.DrawString(s, gr_data.GetElemFont(mess_type, Type), gr_data.GetTextBrush(mess_type, Type), x, y);
		}

		/// <summary>
		/// Always the whole smile text, whatever range is asked, so a partly selected smile is
		/// copied in full.
		/// </summary>
		public override string GetText(int begin_idx, int end_idx)
		{
			return alt_text;
		}

		/// <summary>
		/// An image has no inner positions: every hit maps to 0 and every position to its right
		/// edge.
		/// </summary>
		public override int CoordToPos(Graphics g, ChatGrData gr_data, int x_crd, ChatMessageType mess_type)
		{
			return 0;
		}

		public override int PosToCoord(Graphics g, ChatGrData gr_data, int pos, ChatMessageType mess_type)
		{
			return width;
		}
	}

	#endregion
}
