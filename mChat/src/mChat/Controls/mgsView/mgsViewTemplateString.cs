/*
 * Lays out one value as word-wrapped lines of blocks within _width, starting each line at x 1 and
 * stacking lines downward in pos_y. The value is a string or a chat message. A message becomes its
 * time, then the sender's name if incoming or the recipient's otherwise, then " > " and the text.
 * TagProcess isolates <b>, <i>, <u> and <s> tags as words, and CheckTag turns them into font
 * indexes that switch DefaultFont; text before a switch becomes its own block on the same line.
 * When a line's height grows, it is copied back to that line's earlier blocks.
 */
namespace mChat.Controls.mgsView	{

	using System;
	using System.Drawing;

	public class mgsViewTemplateString : mgsViewTemplate {

		/// <summary>
		/// Builds a block with the current colours and font index and returns its index. HOffset
		/// starts as the height maxh; callers set it to 0 for a block followed by more on the same
		/// line.
		/// </summary>
		private int AddBlock(ImgsViewBlockCollection coll, string lb, int modleft, int modtop, int maxh, int width) {
			
			mgsViewBlock block = new mgsViewBlock();
			block.BackColor = BackColor;
			block.ForeColor = ForeColor;
			block.ClientRectangle = new Rectangle(modleft, modtop, width, maxh);
			block.Text = lb;
			block.Type = mgsViewBlockType.Text;
			block.HOffset = maxh;
			block.Font = DefaultFontID;
			coll.Add(block);

			return coll.Count - 1;
		}
		
		/// <summary>
		/// Surrounds each tag with spaces so Split(' ') yields it as a separate word, then replaces
		/// double spaces in one pass. Longer runs can still leave empty words, which CalcModule
		/// skips.
		/// </summary>
		protected string TagProcess(string param)
		{
			string processed = param.Replace("<b>", " <b> ");
			processed = processed.Replace("</b>", " </b> ");
			processed = processed.Replace("<i>", " <i> ");
			processed = processed.Replace("</i>", " </i> ");
			processed = processed.Replace("<u>", " <u> ");
			processed = processed.Replace("</u>", " </u> ");
			processed = processed.Replace("<s>", " <s> ");
			processed = processed.Replace("</s>", " </s> ");
			processed = processed.Replace("  ", " ");

			return processed;
		}
		/// <summary>
		/// Returns the collection index of _basefont with the tag's style bit toggled, e.g. Regular
		/// with &lt;b&gt; gives Bold and &lt;/b&gt; on Bold gives Regular. Returns -1 when the word
		/// is no tag or the tag would not change the style, and the caller then treats the word as
		/// text.
		/// </summary>
		protected int CheckTag(string word, ref mgsViewFontCollection fonts)
		{
			int index = -1;
			if(word == "<b>")
			{
				if(_basefont.Style != FontStyle.Bold)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Bold);
				}
				return index;
			
			}
			if(word == "</b>")
			{
				if((_basefont.Style & FontStyle.Bold) == FontStyle.Bold)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Bold);
				}
				return index;
			}
			if(word == "<i>")
			{
				if(_basefont.Style != FontStyle.Italic)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Italic);
				}
				return index;
			
			}
			if(word == "</i>")
			{
				if((_basefont.Style & FontStyle.Italic) == FontStyle.Italic)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Italic);
				}
				return index;
			
			}
			if(word == "<u>")
			{
				if(_basefont.Style != FontStyle.Underline)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Underline);
				}
				return index;
			
			}
			if(word == "</u>")
			{
				if((_basefont.Style & FontStyle.Underline) == FontStyle.Underline)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Underline);
				}
				return index;
			}
			if(word == "<s>")
			{
				if(_basefont.Style != FontStyle.Strikeout)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Strikeout);
				}
				return index;
			
			}
			if(word == "</s>")
			{
				if((_basefont.Style & FontStyle.Strikeout) == FontStyle.Strikeout)
				{
					index = fonts.Add(_basefont.Name, _basefont.Size, _basefont.Style ^ FontStyle.Strikeout);
				}
				return index;
			
			}
			return index;
		}

		public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection res, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts) {

			// Each call starts from the regular style of the current font.
			DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
			DefaultFont = fonts[DefaultFontID];
			if(values.Length == 0) {
				return res;
			}

			string s = string.Empty;
			if(values[0].GetType() == typeof(string)) {
				s = TagProcess((string)values[0]);
			}

			if(values[0].GetType() == typeof(mChat.Core.mChatMessage)) {
				mChat.Core.mChatMessage msg = (mChat.Core.mChatMessage)values[0];
				s = msg.msgtime + " ";
				
				if(msg.direction == mChat.Core.mChatMessageDirection.Incoming) {
					s += msg.frommsg.DisplayName + " > " + msg.msgtext;
				}
				else {
					s += msg.tomsg.DisplayName + " > " + msg.msgtext;
				}
				s = TagProcess(s);
			}
			
			// i is the first block of the current line; when the line height cur_end grows, blocks
			// from i on get the new height.
			int i = res.Count;
			string[] arr = s.Split(' ');
			int iter = 0;
			string cur_line = string.Empty, cur_txt = string.Empty;
			int cur_offset = 0;
			SizeF cur_size = new SizeF(0, 0);
			int cur_end = 0;
			// pos_x is every line's left margin. line_start is where the next block on this line
			// begins after font switches, and cur_avail is the width left from there.
			int pos_x = 1, pos_y = 0;
			int line_start = pos_x;
			int cur_avail = _width;
			int index = -1;

			while(iter < arr.Length)
			{
				string elem = arr[iter].Replace("\r\n", "");
				if(elem == string.Empty)
				{
					iter++;
					continue;
				}
				index = CheckTag(elem, ref fonts);
				if(index != -1)
				{
					if(cur_line != string.Empty)
					{
						if(cur_size.Height > cur_end)
						{
							cur_end = (int)cur_size.Height;
						}
						
						// Text before a font switch becomes a block with HOffset 0, and the line
						// continues after its measured width.
						int block_index = AddBlock(res, cur_line, line_start, pos_y, cur_end, _width - line_start);
						res[block_index].HOffset = 0;
						line_start += (int)cur_size.Width;
						cur_avail = _width - line_start;
						cur_offset = line_start;
						cur_line = string.Empty;
						cur_txt = string.Empty;
					}

					DefaultFontID = index;
					DefaultFont = fonts[index];
					iter++;
					continue;
				}

				// A word holding \r\n is cut at the break. The text after it is prefixed to the
				// next word, with an array slot added when this is the last word. This word keeps
				// its text plus \r\n, so the fit branch below ends the line after it.
				int ind_n = arr[iter].IndexOf("\r\n");
				if(ind_n != -1 && ind_n < arr[iter].Length)
				{
					if(iter == arr.Length - 1)
					{
						string[] tarr = new string[arr.Length + 1];
						arr.CopyTo(tarr, 0);
						arr = tarr;
					}
					if(arr[iter + 1] == null)
					{
						arr[iter + 1] = string.Empty;
					}
					arr[iter + 1] = arr[iter].Substring(ind_n + 2) + arr[iter + 1];
					arr[iter] = arr[iter].Substring(0, ind_n) + "\r\n";
					elem = arr[iter].Replace("\r\n", "");
				}

				cur_txt = cur_txt + elem + " ";
				cur_size = g.MeasureString(cur_txt, _basefont);
				if(cur_size.Width > cur_avail) {
					// The line already has words: they are emitted, and a new line starts without
					// advancing iter, so this word is retried on the empty line.
					if(cur_line != string.Empty) {
						if(cur_size.Height > cur_end) {
							cur_end = (int)cur_size.Height;
						}
						AddBlock(res, cur_line, line_start, pos_y, cur_end, _width - line_start);

						line_start = pos_x;
						cur_avail = _width;
						cur_offset = pos_x;
						pos_y += cur_end;

						cur_line = string.Empty;
						cur_txt = string.Empty;
					}
					else {
						// Only font-switch blocks precede on this line: the last of them gets the
						// line height, and the word is retried from the margin.
						if(line_start > pos_x)	{
							pos_y += cur_end;
							line_start = pos_x;
							cur_avail = _width;
							cur_offset = pos_x;
							cur_txt = string.Empty;
							cur_line = string.Empty;
							res[res.Count - 1].HOffset = cur_end;
							i = res.Count;
							cur_end = 0;
						}
						else {
							// The word alone is too wide. A prefix grows one character at a time
							// while it fits and steps back one character on overflow. It is
							// emitted as a line, and the rest stays in arr[iter] for the next
							// line: if only "abc" of "abcdef" fits, "def" is retried. At least one
							// character is always taken, so the loop advances even when a single
							// character is too wide.
							cur_avail = _width - cur_offset;
							cur_txt = cur_line;

							string first_char = elem[0].ToString();
							int j = 1;
							SizeF char_size = g.MeasureString(first_char, _basefont);
							while(char_size.Width < cur_avail & j < elem.Length) {
								first_char = first_char + elem[j];
								j++;
								char_size = g.MeasureString(first_char, _basefont);
							}
							if(char_size.Width > cur_avail & j > 1)
								j--;

							cur_line = cur_line + elem.Substring(0, j);
							arr[iter] = elem.Substring(j);

							if(char_size.Height > cur_end)
							{
								cur_end = (int)char_size.Height;
								for(int za = i; za < res.Count; za++)
								{
									res[za].ClientRectangle.Height = cur_end;
								}
							}
							AddBlock(res, cur_line, line_start, pos_y, cur_end, _width - line_start);

							i = res.Count;
							line_start = pos_x;
							cur_avail = _width;
							pos_y += cur_end;

							cur_line = string.Empty;
							cur_txt = string.Empty;
							cur_end = 0;
						}
					}
				}
				else {
					// The word fits and carries a break. The split above left only its text before
					// \r\n, so elem.Substring(find_n) is empty and iter moves on once the line is
					// emitted.
					int find_n = arr[iter].IndexOf("\r\n");
					if(find_n != -1)
					{
						if(cur_size.Height > cur_end)
						{
							cur_end = (int)cur_size.Height;
							for(int za = i; za < res.Count; za++)
							{
								res[za].ClientRectangle.Height = cur_end;
							}
						}
						
						arr[iter] = elem.Substring(find_n);
						cur_line = cur_line + elem.Substring(0, find_n);

						AddBlock(res, cur_line, line_start, pos_y, cur_end, _width - line_start);
						
						i = res.Count;
						line_start = pos_x;
						cur_avail = _width;
						pos_y += cur_end;

						cur_line = string.Empty;
						cur_txt = string.Empty;
						cur_end = 0;

						if(arr[iter] == string.Empty)	iter++;
					}
					else {
						// The word fits: the measured text becomes the committed line, and
						// cur_offset becomes its width.
						cur_offset = (int)cur_size.Width;
						cur_line = cur_txt;
						iter++;
					}
				}
			} //while(iter < arr.Length)
			
			// Whatever remains after the last word is emitted as the final line.
			if(cur_txt != string.Empty) {
				if(cur_size.Height > cur_end)
				{
					cur_end = (int)cur_size.Height;
					for(int za = i; za < res.Count; za++)
					{
						res[za].ClientRectangle.Height = cur_end;
					}
				}
				AddBlock(res, cur_txt, line_start, pos_y, cur_end, _width - line_start);
			}

			// Gives the last block the final line height.
			if(cur_end > 0) {
				res[res.Count - 1].HOffset = cur_end;
			}
			pos_y += cur_end;
			return res;
		}

		public mgsViewTemplateString() {

		}
	} // public class mgsViewTemplateString : mgsViewTemplate {
}
