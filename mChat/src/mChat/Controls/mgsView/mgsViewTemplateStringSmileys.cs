/*
 * Lays out one chat line of text, font tags and smiley images as a list of positioned blocks for
 * the mgsView control. CalcModule builds a source string from a plain string or a chat message and
 * lets the resolver rewrite smileys. It then splits the string at spaces and places each word left
 * to right, wrapping when the remaining width runs out. Font tags flush pending text and switch
 * the font, image words become image blocks, and overlong words are split by characters. Blocks on
 * one line share a height that is raised for the whole line when a taller item joins it.
 */
namespace mChat.Controls.mgsView {
	using System;
	using System.Drawing;

	public class mgsViewTemplateStringSmileys : mgsViewTemplateString {

		/// <summary>
		/// Side of one square image cell in pixels; CalcModule overwrites it from the owner's image
		/// strip on every call.
		/// </summary>
		protected int images_height = 16;
        protected int images_space = 4;
        /// <summary>
        /// CalcModule divides the strip height by this, so it must stay non-zero.
        /// </summary>
        public int images_rows = 1;
        ImageResolver resolver = new ImageResolver();
        
        public mgsViewTemplateStringSmileys() {

		}

		public int ImagesHeight {
			get {
				return images_height;
			}
			set
			{
				images_height = value;
			}
		}

		/// <summary>
		/// Appends a text block at (modleft, modtop) in the current colors and font, using maxh as
		/// both height and HOffset, and returns its index so callers can adjust it afterwards.
		/// </summary>
		protected int AddBlock(ImgsViewBlockCollection coll, string lb, int modleft, int modtop, int maxh, int width) {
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

		private void SetHeight(mgsViewBlockCollection coll, int mincount, int modtop, int maxh) {
		}

        private string ProcessSpaceSmileys(string txt) {
            return resolver.ReplaceSmileys(txt);
		}

		/// <summary>
		/// Layout state: pos_y is the top of the current line, line_start is the x where the next
		/// block goes, cur_end is the line height so far, cur_line is text already placed on the
		/// line, and cur_txt is that text plus the word being measured.
		/// </summary>
		public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection res, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts) { 
			DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
			DefaultFont = fonts[DefaultFontID];
			// With a strip 32 pixels high and one row, each cell is 32 by 32.
			images_height = (owner as mgsView).Images.Height / images_rows;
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

			s = ProcessSpaceSmileys(s);

			// i is the index of the first block on the current line; it is moved forward whenever
			// a line ends, so later height increases reach only that line's blocks.
			int i = res.Count;
			string[] arr = s.Split(' ');
			int iter = 0;
			string cur_line = string.Empty, cur_txt = string.Empty;
			int cur_offset = 0;
			SizeF cur_size = new SizeF(0, 0);
			int cur_end = 0;
			int pos_x = 1, pos_y = 0;
			int line_start = pos_x;
			int cur_avail = _width;
			int index = -1;

			while(iter < arr.Length) {				
				// Only elem is trimmed; arr[iter] keeps its raw form so the line-break check
				// further down can still find "\r\n".
				string elem = arr[iter].Replace("\r\n", "");
				elem = elem.Trim();

				if(elem == string.Empty) {
					iter++;
					continue;
				}

				// A tag switches the font: the pending text is emitted as its own block first, so
				// it keeps the old font and the tagged text starts right after it.
				index = CheckTag(elem, ref fonts);
				if(index != -1) {
					
					if(cur_line != string.Empty) {
						if(cur_size.Height > cur_end) {
							cur_end = (int)(cur_size.Height);
						}
						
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

				int img_pos = -1;
				Rectangle img_client = CheckImage(elem, ref img_pos);
                mChat.Core.mgsAnimatedSmile animated_smile = null;
				// A smiley known to the resolver takes its size from the animated smiley at the
				// same index, replacing the strip cell size.
				if(img_pos != -1) {
                    animated_smile = mChat.Core.ConfigParser.Instance.animated_smileys[img_pos];
                    if(animated_smile != null)
                        img_client = new Rectangle(0, 0, animated_smile.Width, animated_smile.Height);
				}
				// A non-zero width means the word is an image.
				if(img_client.Width > 0) {
					cur_size = g.MeasureString(cur_txt, _basefont);
					int block_index = -1;
					if(cur_line != string.Empty) {
						
						if(cur_size.Height > cur_end) {
							cur_end = (int)(cur_size.Height);
						}

						block_index = AddBlock(res, cur_line, line_start, pos_y, cur_end, (int)cur_size.Width + 1);
						
						line_start += (int)cur_size.Width;
						cur_line = string.Empty;
						cur_txt = string.Empty;
					}

					iter++;

					cur_avail = _width - line_start;
					// Not enough room left: the last block gets the line height in HOffset, which
					// marks it as the end of its line, and the image starts a new line whose
					// height begins at the image height.
					if(cur_avail < img_client.Width) {
						res[res.Count - 1].HOffset = cur_end;
						line_start = pos_x;
						pos_y += cur_end;
						cur_end = img_client.Height;
						i = res.Count;

					}
					else {
						if(block_index != -1)
							res[block_index].HOffset = 0;
					}
					
					// A taller image raises the height of every block already on this line, from
					// index i onward.
					if(cur_end < img_client.Height) {
						cur_end = img_client.Height;
						for(int h = i; h < res.Count; h++) {
							res[h].ClientRectangle.Height = cur_end;
						}
					}

					block_index = AddBlock(res, "", line_start, pos_y, cur_end, img_client.Width);
					res[block_index].ImageRectangle = img_client;
					res[block_index].Type = mgsViewBlockType.Image;
					res[block_index].HOffset = 0;
					res[block_index].Text = elem;
					line_start += img_client.Width;

                    if(img_pos != -1) {
                        if(animated_smile != null) {
                            SetAnimateProperties(res[block_index], animated_smile);
                        }
                    }

					cur_avail = _width - line_start;
					
					// elem is trimmed, so this leading space only reaches output through the raw
					// arr[iter] taken when text is cut at a line break.
					if(iter < arr.Length)
						arr[iter] = " " + arr[iter];

                    continue;
				}

				// The trailing space is part of the measured width, so words stay separated inside
				// one block.
				cur_txt = cur_txt + elem + " ";
				cur_size = g.MeasureString(cur_txt, _basefont);
				if(cur_size.Width > cur_avail) {
					// The word overflows. If text is pending, that text closes the line, and iter
					// stays put so the same word is measured again on the new line.
					if(cur_line != string.Empty) {
						if(cur_size.Height > cur_end) {
							cur_end = (int)(cur_size.Height);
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
						// Nothing is pending, but images or earlier blocks already sit on this
						// line, so the word just moves to a fresh line.
						if(line_start > pos_x)	{
							pos_y += cur_end;
							line_start = pos_x;
							cur_avail = _width;
							cur_offset = pos_x;
							cur_line = string.Empty;
							cur_txt = string.Empty;
							res[res.Count - 1].HOffset = cur_end;
							i = res.Count;
							cur_end = 0;						
						}
						else {
							// The word is wider than a whole empty line, so it is cut by
							// characters.
							cur_avail = _width - cur_offset;
							cur_txt = cur_line;

							string first_char = elem[0].ToString();
							int j = 1;
							SizeF char_size = g.MeasureString(first_char, _basefont);
							while(char_size.Width < cur_avail && j < elem.Length) {
								first_char = first_char + elem[j];
								j++;
								char_size = g.MeasureString(first_char, _basefont);
							}
							// The loop stops on the first prefix that does not fit, so one
							// character is dropped. For "abcdef" where "abcd" is too wide, j ends
							// at 4 and becomes 3, "abc" is placed and "def" is measured next.
							j--;
							cur_line = cur_line + elem.Substring(0, j);
							arr[iter] = elem.Substring(j);
							if(char_size.Height > cur_end) {
								cur_end = (int)(char_size.Height);
								for(int c = i; c < res.Count; c++) {
									res[c].ClientRectangle.Height = cur_end;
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
					// The word fits. A "\r\n" inside it closes the line after the text before the
					// break, and the rest is processed again from a new line.
					int find_n = arr[iter].IndexOf("\r\n");
					if(find_n != -1) {
						if(cur_size.Height > cur_end) {
							cur_end = (int)(cur_size.Height);
							for(int c = i; c < res.Count; c++) {
								res[c].ClientRectangle.Height = cur_end;
							}
						}
						cur_line += arr[iter].Substring(0, find_n);
						arr[iter] = arr[iter].Substring(find_n + 2);
						AddBlock(res, cur_line, line_start, pos_y, cur_end, _width - line_start);
						
						i = res.Count;
						line_start = pos_x;
						cur_avail = _width;
						pos_y += cur_end;

						cur_line = string.Empty;
						cur_txt = string.Empty;
						cur_end = 0;
					}
					else {
						cur_offset = (int)cur_size.Width;
						cur_line = cur_txt;
						iter++;
					}
				}
			} //while
			
			// Text still pending after the last word becomes the final block.
			if(cur_txt != string.Empty) {
				if(cur_size.Height > cur_end) {
					cur_end = (int)(cur_size.Height);
					for(int c = i; c < res.Count; c++) {
						res[c].ClientRectangle.Height = cur_end;
					}
				}
				AddBlock(res, cur_txt, line_start, 
					pos_y, cur_end, _width - line_start);
			}

			// Marks the last block as ending a line with the final line height.
			if(cur_end > 0) {
				res[res.Count - 1].HOffset = cur_end;
			}
			pos_y += cur_end;

			return res;
		}

		/// <summary>
		/// "*IMG" words address a cell by column and row in the strip. Other words go to the
		/// resolver, whose index picks a column in the first row and is passed back through sindex.
		/// An unknown word yields an empty rectangle.
		/// </summary>
		protected virtual Rectangle CheckImage(string word, ref int sindex) {

			int x, y;
			// With 16-pixel cells, "*IMG2,1" gives the rectangle (32, 16, 16, 16).
			if(word.IndexOf("*IMG") == 0 && TryParseImageCell(word, out x, out y)) {
				return new Rectangle(images_height * x, images_height * y, images_height, images_height);
			}
            sindex = resolver.CheckWord(word.Trim());

			if(sindex == -1)
				return new Rectangle(0, 0, 0, 0);

			return new Rectangle(sindex * images_height, 0, images_height, images_height);
		}

		protected virtual Rectangle CheckImage(string word) {
            int x, y;
            if(word.IndexOf("*IMG") == 0 && TryParseImageCell(word, out x, out y)) {
				return new Rectangle(images_height * x, images_height * y, images_height, images_height);
			}
            int sindex = resolver.CheckWord(word.Trim());
            if(sindex == -1)
                return new Rectangle(0, 0, 0, 0);

            return new Rectangle(sindex * images_height, 0, images_height, images_height);
		}
        /// <summary>
        /// Reads "x,y" after the four-character "*IMG" prefix and accepts only two parseable,
        /// non-negative integers. Missing parts, bad numbers or overflow return false, so the word
        /// falls back to the resolver.
        /// </summary>
        private bool TryParseImageCell(string word, out int x, out int y) {
            x = 0;
            y = 0;
            string[] vals = word.Substring(4).Split(',');
            if(vals.Length < 2)
                return false;
            try {
                x = Convert.ToInt32(vals[0]);
                y = Convert.ToInt32(vals[1]);
            }
            catch(FormatException) {
                return false;
            }
            catch(OverflowException) {
                return false;
            }
            return x >= 0 && y >= 0;
        }

        /// <summary>
        /// Copies the smiley's frame data to the block and starts playback at frame 0 with that
        /// frame's timing.
        /// </summary>
        private void SetAnimateProperties(mgsViewBlock block, mChat.Core.mgsAnimatedSmile smile) {

            block.CustomSmile = smile.smiley;
            block.TotalFrames = smile.FramesCount;
            block.CurrentFrame = 0;
            block.CurrentFrameTime = (int)smile.FramesTiming[block.CurrentFrame];
            block.FrameHeight = smile.Height;
            block.FrameWidth = smile.Width;
            block.FramesTiming = smile.FramesTiming;
        }
	}
}
