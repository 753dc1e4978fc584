/*
 * Lays out one row of values as side-by-side columns within _width, appending text and image
 * blocks. An int first value reserves that many pixels before the first column, and the other
 * values share the rest. Strings are laid out directly; an mgsViewTreeNode contributes its
 * FullText and gets its own blocks collection instead of the one passed in. Each column's text
 * goes through TagProcess and is split on spaces. CheckTag words switch the font, CheckImage words
 * become image blocks, and other words are measured with the shared Graphics and clipped, not
 * wrapped, at the column width.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace mChat.Controls.mgsView {

	public class mgsViewTemplateColumn : mgsViewTemplateStringSmileys {
		protected int column_space = 5;
		protected int after_image_space = 4;

		public mgsViewTemplateColumn() {
		}

		public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts) {
			// Registers the regular style of the default font and makes it current, so each call
			// starts unstyled. _basefont, used for measuring, follows every DefaultFont
			// assignment.
			DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
			DefaultFont = fonts[DefaultFontID];

			ImgsViewBlockCollection coll = blocks;

			int count_to = values.Length;

			int i = 0;
			int col_index = 0;
			int avail_width = 0;

			if(count_to == 0)
				return coll;

			if(this._width < 0)
				return blocks;

			// Example with no int first value: _width 300 and 3 values give avail_width 300 / 3 -
			// 5 = 95. The columns start at 0, 100 and 200, and the last column takes 300 - 200 =
			// 100.
			avail_width = (this._width / count_to) - column_space;
			int start_from = 0;
			int first_col_limit = 0;
			if(values[0].GetType() == typeof(int)) {
				first_col_limit = (int)values[0];
				avail_width = (this._width - first_col_limit) / (count_to - 1) - column_space;
				start_from = 1;
			}

			int start_offset = 0;
			int col_width = avail_width;
			// i marks the first block of this row, so a later height increase can be copied back
			// to every block already placed.
			i = coll.Count;
			SizeF cur_size = new SizeF(0, 0);
			string line = string.Empty;
			int cur_end = 0;
			for(col_index = start_from; col_index < count_to; col_index++) {
				mgsViewTreeNode node = null;
				string cur_txt = "";
				if(values[col_index].GetType() == typeof(string)) {
					cur_txt = (string)values[col_index];
				}
				if(values[col_index].GetType() == typeof(mgsViewTreeNode)) {
					node = (mgsViewTreeNode)values[col_index];
					cur_txt += node.FullText;
					// A tree node's blocks go to node.blocks, which is cleared first, and i
					// restarts at 0 for it. The method returns whichever collection was used last.
					coll = node.blocks;
					coll.Clear();
					i = 0;
				}

				cur_txt = TagProcess(cur_txt);

				string[] arr = cur_txt.Split(' ');
				int j = 0;
				start_offset = ((col_index - start_from) * (avail_width + column_space));
				if(col_index == start_from)
					start_offset += first_col_limit;

				if(col_index == count_to - 1)	col_width = this._width - start_offset;
				else col_width = avail_width;

				line = string.Empty;
				while(j < arr.Length) {
					string elem = arr[j].Replace("\r\n", "");

					int index = CheckTag(elem, ref fonts);
					if(index != -1) {
						// Emits the text collected in the old font as a block, then advances the
						// column start and shrinks the remaining width by its measured width
						// before the font changes.
						if(line != string.Empty) {
							if(cur_size.Height > cur_end)
								cur_end = (int)cur_size.Height;

							int block_index = AddBlock(coll, line, start_offset, 0, cur_end, (int)cur_size.Width);
							coll[block_index].HOffset = 0;
							coll[block_index].owner = node;
							start_offset += (int)cur_size.Width;
							col_width -= (int)cur_size.Width;
							line = string.Empty;
						}
						
						DefaultFontID = index;
						DefaultFont = fonts[index];
						j++;
						continue;
					}

					Rectangle img_client = CheckImage(elem.Trim());
                    if(img_client.Width > 0) {
						cur_size = g.MeasureString(line, _basefont);
						int block_index = 0;

						if(line != string.Empty) {
							if(cur_size.Height > cur_end)
								cur_end = (int)cur_size.Height;

							block_index = AddBlock(coll, line, start_offset, 0, cur_end, (int)cur_size.Width);
							coll[block_index].HOffset = 0;
							coll[block_index].owner = node;
							start_offset += (int)cur_size.Width;
							line = string.Empty;
							col_width -= (int)cur_size.Width;
						}
						// An image taller than the row grows the row: every block placed since i
						// gets the new height.
						if(cur_end < images_height) {
							cur_end = images_height;
							for(int za = i; za < coll.Count; za++) {
								coll[za].ClientRectangle.Height = cur_end;
							}
						}
						block_index = AddBlock(coll, elem, start_offset, 0, images_height, images_height);
						coll[block_index].ImageRectangle = img_client;
						coll[block_index].Type = mgsViewBlockType.Image;
						coll[block_index].HOffset = 0;
						coll[block_index].owner = node;
						// The start advances by images_height, but the remaining width shrinks by
						// the image rectangle's width; both add after_image_space.
						start_offset += images_height + after_image_space;
						col_width -= img_client.Width + after_image_space;

						j++;
						continue;
					}

					line = line + elem + " ";
					cur_size = g.MeasureString(line, _basefont);

					// A word that overflows the column is trimmed one character at a time until
					// the line fits. The column's remaining words are then dropped.
					if(cur_size.Width > col_width) {
						while(cur_size.Width > col_width && line != string.Empty) {
							line = line.Substring(0, line.Length - 1);

							cur_size = g.MeasureString(line, _basefont);
						}
						j = arr.Length;
					}
					else {
						j++;
					}
				}

				if(line != string.Empty) {
					if(cur_size.Height > cur_end) {
						cur_end = (int)(cur_size.Height);
						for(int c = i; c < coll.Count; c++) {
							coll[c].ClientRectangle.Height = cur_end;
						}
					}
					int block_index = AddBlock(coll, line, start_offset, 0, cur_end, (int)cur_size.Width);
					coll[block_index].HOffset = 0;
					coll[block_index].owner = node;
					col_width -= (int)cur_size.Width;

					// After the text, an empty block covers the column's remaining width at the
					// same height.
					block_index = AddBlock(coll, "", start_offset + (int)cur_size.Width, 0, cur_end, col_width);
					coll[block_index].HOffset = 0;
					coll[block_index].owner = node;
				}
				if(node != null)
					node.RestoreAnimation();
			}
			// The last block carries the row height in HOffset; blocks added above are given 0.
			coll[coll.Count - 1].HOffset = cur_end;
			return coll;
		}

		/// <summary>
		/// Maps image words to cells of a grid of images_height squares: *OPEN*, *CLOSE* and
		/// *SPACE* are cells 0, 1 and 2 of the top row. Any other word gives an empty rectangle,
		/// which the caller detects by its zero width.
		/// </summary>
		protected override Rectangle CheckImage(string word) {
			if(word == "*OPEN*")
				return new Rectangle(0, 0, images_height, images_height);
			if(word == "*CLOSE*")
				return new Rectangle(images_height, 0, images_height, images_height);
			if(word == "*SPACE*")
				return new Rectangle(images_height * 2, 0, images_height, images_height);
			
			int x, y;
			if(word.IndexOf("*IMG") == 0 && TryParseImageCell(word, out x, out y)) {
				return new Rectangle(images_height * x, images_height * y, images_height, images_height);
			}


			return new Rectangle(0, 0, 0, 0);
		}

		/// <summary>
		/// Reads the two numbers after the four-character *IMG prefix, e.g. *IMG3,2 gives x 3 and y
		/// 2, hence a cell at (3 * images_height, 2 * images_height). A missing comma, a
		/// non-numeric or overflowing part, or a negative value returns false. Further
		/// comma-separated parts are ignored.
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
	}
}
