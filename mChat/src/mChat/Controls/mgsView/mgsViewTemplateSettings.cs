/*
 * Builds the blocks that draw one settings row, placed left to right in shared column widths. Each
 * value is split into words: font tags switch the current font, image marker words become square
 * image blocks, and plain words become measured text blocks. When a value is a non-group tree
 * node, output goes into that node's own cleared blocks collection, and a share of the column is
 * kept for an edit control. That control (checkbox, combobox, textbox, password box or color
 * swatch) is added after the text, and its block is stored back on the node's settings data. The
 * row height grows to fit the tallest text or image.
 */
using System;
using System.Drawing;
using mChat.Core;

namespace mChat.Controls.mgsView
{
    class mgsViewTemplateSettings : mgsViewTemplateColumn
    {
        /// <summary>
        /// Returns either the passed collection with blocks appended, or the blocks collection of
        /// the last tree node found in values. Values that are not a string or a tree node add no
        /// text of their own.
        /// </summary>
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts)
        {
            // Registers the default font in the shared collection and reads it back, so
            // DefaultFont and DefaultFontID name the same collection entry before any tag switches
            // them.
            DefaultFontID = fonts.Add(
                DefaultFont.Name,
                DefaultFont.Size,
                FontStyle.Regular
            );
            DefaultFont = fonts[DefaultFontID];

            ImgsViewBlockCollection rBlocks = blocks;

            int count = values.Length;
            if (count == 0)
            {
                return rBlocks;
            }

            if (_width < 0)
            {
                return blocks;
            }

            // Columns split _width evenly, less column_space each; e.g. _width 300, three values
            // and column_space 5 give 300/3-5 = 95.
            int text_width = _width / count - column_space;
            int start_from = 0;
            int first_col_width = 0;
            int block_index = 0;
            #region Размеры к бокам
            // An int as the first value is a fixed width for the first column and is not laid out
            // itself; the other count-1 columns share the rest, e.g. _width 300, first value 100,
            // three values, space 5 give 200/2-5 = 95.
            if (values[0].GetType() == typeof(int))
            {
                first_col_width = (int)(values[0]);
                text_width = (_width - first_col_width) / (count - 1) - column_space;
                start_from = 1;
            }
            #endregion

            int offset_w = 0;
            // Room still free for text in the current column, starting two pixels under the column
            // width and shrinking as blocks are placed.
            int max_text_w = text_width - 2;
            // Blocks from this index onward belong to this call, so height changes later on leave
            // earlier blocks alone.
            int first_block = rBlocks.Count;
            SizeF size = new SizeF();
            String text2Measure = string.Empty;
            // Row height starts at the image height and only ever grows.
            int max_text_h = images_height;
            mgsViewTreeSettingsData setting_node = null;
            mgsViewTreeNode conNode = null;

            for (int i = start_from; i < count; i++)
            {
                String text = "";
                if (values[i].GetType() == typeof(String)) text = (String)values[i];
                // A tree node sends all later blocks into its own collection, which is cleared
                // first, so first_block goes back to 0.
                if (values[i].GetType() == typeof(mgsViewTreeNode))
                {
                    mgsViewTreeNode sNode = (mgsViewTreeNode)(values[i]);
                    text += sNode.FullText;
                    rBlocks = sNode.blocks;
                    conNode = sNode;
                    rBlocks.Clear();
                    first_block = 0;
                    #region Установки
                    if (!sNode.IsGroup)
                    {
                        // Дополнительный контрол.
                        setting_node = (mgsViewTreeSettingsData)(sNode.Tag);
                        // Holds back percent of the column for the control; e.g. text_width 200
                        // and percent 10 give 20, leaving 180 for text.
                        float control_width = (text_width / 100f) * setting_node.percent;
                        text_width = text_width - (int)(control_width);
                        max_text_w = text_width;
                    }
                    #endregion
                }


                text = TagProcess(text);

                // Splits on single spaces only; line breaks are removed per word below.
                string[] words = text.Split(new char[] {' '});
                int k = 0;
                offset_w = (i - start_from) * (text_width + column_space);
                text2Measure = "";
                while (k < words.Length)
                {
                    #region Вставка тега
                    string word = words[k].Replace("\r\n", "");
                    int newFont = CheckTag(word, ref fonts);
                    // Any result other than -1 is used as a font index. Pending text is written
                    // out in the old font first, using the size measured when its last word was
                    // added, and the tag word itself makes no block.
                    if (newFont != -1)
                    {
                        if (text2Measure != string.Empty)
                        {
                            #region Collect de Mesure
                            if (size.Height > max_text_h)
                            {
                                max_text_h = (int)size.Height;
                            }
                            int text_index = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                            rBlocks[text_index].HOffset = 0;
                            rBlocks[text_index].owner = conNode;
                            offset_w += (int)size.Width;
                            max_text_w -= (int)size.Width;
                            text2Measure = string.Empty;
                            #endregion
                        }
                        DefaultFontID = newFont;
                        DefaultFont = fonts[newFont];
                        k++;
                        continue;
                        
                    }
                    #endregion
                
                    // CheckImage gives a non-empty rectangle only for marker words. Any pending
                    // text is measured and written out first, so the image sits after it.
                    Rectangle image_rect = CheckImage(word.Trim());
                    if (image_rect.Width > 0)
                    {
                        size = g.MeasureString(text2Measure, _basefont);
                        #region Collect de Mesure
                        if (text2Measure != string.Empty)
                        {
                            if (size.Height > max_text_h)
                            {
                                max_text_h = (int)size.Height;
                            }
                            block_index = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                            rBlocks[block_index].HOffset = 0;
                            rBlocks[block_index].owner = conNode;
                            offset_w += (int)size.Width;
                            text2Measure = string.Empty;
                            max_text_w -= (int)size.Width;
                        }
                        #endregion
                        if(max_text_h < images_height)
                        {
                            max_text_h = images_height;
                            for (int b = first_block; b < rBlocks.Count; b++)
                            {
                                rBlocks[b].ClientRectangle.Height = max_text_h;
                            }
                        }
                        // Image blocks are square, images_height wide and high, and point at the
                        // sprite cell chosen by CheckImage.
                        block_index = AddBlock(rBlocks, word, offset_w, 0, images_height, images_height);
                        rBlocks[block_index].ImageRectangle = image_rect;
                        rBlocks[block_index].Type = mgsViewBlockType.Image;
                        rBlocks[block_index].HOffset = 0;
                        rBlocks[block_index].owner = conNode;
                        // Moves on by the image plus spacing; CheckImage cells are images_height
                        // wide, so both widths agree.
                        offset_w += images_height + after_image_space;
                        max_text_w -= image_rect.Width + after_image_space;
                        k++;
                        continue;
                    }


                    // Words are joined again with a trailing space and the whole string is
                    // measured in _basefont each time.
                    text2Measure += word + " ";

                    size = g.MeasureString(text2Measure, _basefont);
                    // On overflow, characters are cut from the end until the text fits or is
                    // empty. k is then set to the word count, so the rest of this value's words
                    // are dropped.
                    if (size.Width > max_text_w)
                    {
                        while (size.Width > max_text_w)
                        {
                            if (text2Measure == string.Empty) 
                                break;
                            text2Measure = text2Measure.Substring(0, text2Measure.Length - 1);
                            size = g.MeasureString(text2Measure, _basefont);
                        }
                        k = words.Length;
                        
                        
                        
                    }
                    k++;
                }
                // Last flush for this value: the text gets a fixed fore color, and an empty filler
                // block takes the width that is left, padding the column out to its end.
                if (text2Measure != string.Empty)
                {
                    #region Collect de Mesure
                    // If this text is taller than the row so far, every block already added in
                    // this call is made that tall.
                    if (size.Height > max_text_h)
                    {
                        max_text_h = (int)size.Height;
                        for (int b = first_block; b < rBlocks.Count; b++)
                        {
                            rBlocks[b].ClientRectangle.Height = max_text_h;
                        }
                    }
                    block_index = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                    rBlocks[block_index].HOffset = 0;
                    rBlocks[block_index].owner = conNode;
                    rBlocks[block_index].ForeColor = Color.FromArgb(75, 90, 100);
                    offset_w += (int)size.Width;
                    max_text_w -= (int)size.Width;
                    block_index = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);
                    offset_w += max_text_w;
                    rBlocks[block_index].HOffset = 0;
                    rBlocks[block_index].owner = conNode;
                    #endregion
                }
            }
            #region Вставка контрола
            // Вставка контрола...

            if (setting_node != null)
            {
                // The control takes the whole width after the last placed block, less two pixels.
                // setting_node comes from the last non-group node found in values.
                text_width = _width - offset_w - 2;
                max_text_w = text_width;
                String collected2value = setting_node.selected_value;
                switch (setting_node.ControlStyle)
                {
                    #region Чекбокс
                    case mgsViewControlTypes.Checkbox:
                        {
                            block_index = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);
                            // Centres the check image in the block; e.g. max_text_w 60 and
                            // ImagesHeight 16 give an offset of 22.
                            int image_offset = (max_text_w - ImagesHeight) / 2;
                            // Only the exact string "True" selects the checked cell; any other
                            // value, empty included, gives the other cell.
                            String val_sel = (setting_node.selected_value == "True"? "*IMG14,0": "*IMG15,0");
                            Rectangle button_image = CheckImage(val_sel);
                            rBlocks[block_index].OffsetLeft = image_offset;
                            rBlocks[block_index].ImageRectangle = button_image;
                            rBlocks[block_index].Type = mgsViewBlockType.Image;
                            rBlocks[block_index].Text = "CHECKBOX";
                            rBlocks[block_index].owner = setting_node;

                            // The control block is stored on the settings data so code holding
                            // that data can reach the drawn control.
                            setting_node.control_block = rBlocks[block_index];

                        }
                        break;
                    #endregion
                    #region Комбобокс
                    case mgsViewControlTypes.Combobox:
                        {
                            // The combobox splits its width into a bordered white value block and
                            // a square button block at the right edge. The value block is then
                            // second to last, which is where visible_value reads it.
                            max_text_w -= this.ImagesHeight;
                            block_index = AddBlock(rBlocks, collected2value, offset_w, 0, max_text_h, max_text_w);
                            rBlocks[block_index].OffsetLeft = 2;
                            rBlocks[block_index].HOffset = 0;
                            
                            offset_w = offset_w + max_text_w;
                            rBlocks[block_index].owner = conNode;
                            rBlocks[block_index].style = mgsViewBlockStyle.Bordered;
                            rBlocks[block_index].BackColor = Color.White;
                            rBlocks[block_index].FillBlock = true;

                            block_index = AddBlock(rBlocks, "", offset_w, 0, max_text_h, this.ImagesHeight);
                            Rectangle button_image = CheckImage("*IMG15,2");
                            rBlocks[block_index].OffsetLeft = 0;
                            rBlocks[block_index].ImageRectangle = button_image;
                            rBlocks[block_index].Type = mgsViewBlockType.Image;
                            rBlocks[block_index].Text = "COMBOBOX";
                            rBlocks[block_index].owner = setting_node;
                            rBlocks[block_index].style = mgsViewBlockStyle.Bordered;

                            setting_node.control_block = rBlocks[block_index];

                        }
                        break;
                    #endregion
                    #region Textbox
                    case mgsViewControlTypes.Textbox:
                        {
                            block_index = AddBlock(rBlocks, collected2value, offset_w, 0, max_text_h, max_text_w);
                            rBlocks[block_index].style = mgsViewBlockStyle.Bordered;
                            rBlocks[block_index].OffsetLeft = 2;
                            rBlocks[block_index].owner = setting_node;
                            rBlocks[block_index].OffsetLeft = 3;
                            rBlocks[block_index].Type = mgsViewBlockType.Custom;
                            rBlocks[block_index].BackColor = Color.White;
                            rBlocks[block_index].FillBlock = true;
                            setting_node.control_block = rBlocks[block_index];
                        }
                        break;
                    #endregion
                    #region Textbox с паролем
                    case mgsViewControlTypes.PasswordText:
                        {
                            // Draws one asterisk per character of the stored value, so the real
                            // text never reaches the block.
                            block_index = AddBlock(rBlocks, GetPassChar(collected2value), offset_w, 0, max_text_h, max_text_w);
                            rBlocks[block_index].style = mgsViewBlockStyle.Bordered;
                            rBlocks[block_index].OffsetLeft = 2;
                            rBlocks[block_index].owner = setting_node;
                            rBlocks[block_index].OffsetLeft = 3;
                            rBlocks[block_index].Type = mgsViewBlockType.Custom;
                            rBlocks[block_index].BackColor = Color.White;
                            rBlocks[block_index].FillBlock = true;
                            setting_node.control_block = rBlocks[block_index];

                        }
                        break;
                    #endregion
                    #region Colorpicker
                    case mgsViewControlTypes.Color:
                        {
                            block_index = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);

                            // The swatch is an empty block whose background is the color parsed
                            // from the stored value.
                            rBlocks[block_index].BackColor = Utils.ColorFromString(collected2value);
                            rBlocks[block_index].OffsetLeft = 2;
                            rBlocks[block_index].owner = setting_node;
                            setting_node.control_block = rBlocks[block_index];
                        }
                        break;
                        #endregion
                }

            }
            #endregion
            
            // The last block added carries the row height in HOffset, while the other blocks in
            // this call get 0.
            rBlocks[rBlocks.Count - 1].HOffset = max_text_h;
            return rBlocks;
        }

        /// <summary>
        /// Builds a string of asterisks as long as text; empty text gives an empty string.
        /// </summary>
        private string GetPassChar(string text)
        {
            string ret = string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                ret += "*";
            }
            return ret;
        }

        /// <summary>
        /// Maps a marker word to one square cell of an image sheet whose cells are images_height
        /// wide. The three named markers give cells 0, 1 and 2 of row 0, and "*IMGx,y" gives column
        /// x, row y; e.g. "*IMG15,2" with images_height 16 gives (240, 32, 16, 16). Any other word
        /// gives an empty rectangle, which callers test by its width.
        /// </summary>
        protected override Rectangle CheckImage(string word)
        {
            if (word == "*OPEN*")
            {
                return new Rectangle(0, 0, images_height, images_height);
            }
            if (word == "*CLOSE*")
            {
                return new Rectangle(images_height, 0, images_height, images_height);
            }
            if (word == "*SPACE*")
            {
                return new Rectangle(images_height * 2, 0, images_height, images_height);
            }
            if (word.IndexOf("*IMG") == 0)
            {
                string cell = word.Substring(4);
                string[] data = cell.Split(new char[]{','});
                // A missing second number or non-numeric text throws here from the index or from
                // Convert.
                int x = Convert.ToInt32(data[0]);
                int y = Convert.ToInt32(data[1]);
                
                return new Rectangle(images_height * x, images_height * y, images_height, images_height);
            }
            return new Rectangle(0, 0, 0, 0);
        }
    }
}
