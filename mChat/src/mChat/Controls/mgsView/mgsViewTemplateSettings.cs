using System;
using System.Drawing;
using mChat.Core;

namespace mChat.Controls.mgsView
{
    class mgsViewTemplateSettings : mgsViewTemplateColumn
    {
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts)
        {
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

            int text_width = _width / count - column_space;
            int j = 0;
            int tmp_col_w = 0;
            int tmp_idx = 0;
            #region Размеры к бокам
            if (values[0].GetType() == typeof(int))
            {
                tmp_col_w = (int)(values[0]);
                text_width = (_width - tmp_col_w) / (count - 1) - column_space;
                j = 1;
            }
            #endregion

            int offset_w = 0;
            int max_text_w = text_width - 2;
            int m = rBlocks.Count;
            SizeF size = new SizeF();
            String text2Measure = string.Empty;
            int max_text_h = images_height;
            mgsViewTreeSettingsData setting_node = null;
            mgsViewTreeNode conNode = null;

            for (int i = j; i < count; i++)
            {
                String tmp = "";
                if (values[i].GetType() == typeof(String)) tmp = (String)values[i];
                if (values[i].GetType() == typeof(mgsViewTreeNode))
                {
                    mgsViewTreeNode sNode = (mgsViewTreeNode)(values[i]);
                    tmp += sNode.FullText;
                    rBlocks = sNode.blocks;
                    conNode = sNode;
                    rBlocks.Clear();
                    m = 0;
                    #region Установки
                    if (!sNode.IsGroup)
                    {
                        // Дополнительный контрол.
                        setting_node = (mgsViewTreeSettingsData)(sNode.Tag);
                        float tmp_col_d = (text_width / 100f) * setting_node.percent;
                        text_width = text_width - (int)(tmp_col_d);
                        max_text_w = text_width;
                    }
                    #endregion
                }


                tmp = TagProcess(tmp);

                string[] words = tmp.Split(new char[] {' '});
                int k = 0;
                offset_w = (i - j) * (text_width + column_space);
                text2Measure = "";
                while (k < words.Length)
                {
                    #region Вставка тега
                    string word = words[k].Replace("\r\n", "");
                    int newFont = CheckTag(word, ref fonts);
                    if (newFont != -1)
                    {
                        if (text2Measure != string.Empty)
                        {
                            #region Collect de Mesure
                            if (size.Height > max_text_h)
                            {
                                max_text_h = (int)size.Height;
                            }
                            int tmp_idx1 = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                            rBlocks[tmp_idx1].HOffset = 0;
                            rBlocks[tmp_idx1].owner = conNode;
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
                
                    Rectangle tmp_rt = CheckImage(word.Trim());
                    if (tmp_rt.Width > 0)
                    {
                        size = g.MeasureString(text2Measure, _basefont);
                        #region Collect de Mesure
                        if (text2Measure != string.Empty)
                        {
                            if (size.Height > max_text_h)
                            {
                                max_text_h = (int)size.Height;
                            }
                            tmp_idx = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                            rBlocks[tmp_idx].HOffset = 0;
                            rBlocks[tmp_idx].owner = conNode;
                            offset_w += (int)size.Width;
                            text2Measure = string.Empty;
                            max_text_w -= (int)size.Width;
                        }
                        #endregion
                        if(max_text_h < images_height)
                        {
                            max_text_h = images_height;
                            for (int l = m; l < rBlocks.Count; l++)
                            {
                                rBlocks[l].ClientRectangle.Height = max_text_h;
                            }
                        }
                        tmp_idx = AddBlock(rBlocks, word, offset_w, 0, images_height, images_height);
                        rBlocks[tmp_idx].ImageRectangle = tmp_rt;
                        rBlocks[tmp_idx].Type = mgsViewBlockType.Image;
                        rBlocks[tmp_idx].HOffset = 0;
                        rBlocks[tmp_idx].owner = conNode;
                        offset_w += images_height + after_image_space;
                        max_text_w -= tmp_rt.Width + after_image_space;
                        k++;
                        continue;
                    }


                    text2Measure += word + " ";

                    size = g.MeasureString(text2Measure, _basefont);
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
                if (text2Measure != string.Empty)
                {
                    #region Collect de Mesure
                    if (size.Height > max_text_h)
                    {
                        max_text_h = (int)size.Height;
                        for (int l = m; l < rBlocks.Count; l++)
                        {
                            rBlocks[l].ClientRectangle.Height = max_text_h;
                        }
                    }
                    tmp_idx = AddBlock(rBlocks, text2Measure, offset_w, 0, max_text_h, (int)size.Width);
                    rBlocks[tmp_idx].HOffset = 0;
                    rBlocks[tmp_idx].owner = conNode;
                    rBlocks[tmp_idx].ForeColor = Color.FromArgb(75, 90, 100);
                    offset_w += (int)size.Width;
                    max_text_w -= (int)size.Width;
                    tmp_idx = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);
                    offset_w += max_text_w;
                    rBlocks[tmp_idx].HOffset = 0;
                    rBlocks[tmp_idx].owner = conNode;
                    #endregion
                }
            }
            #region Вставка контрола
            // Вставка контрола...

            if (setting_node != null)
            {
                text_width = _width - offset_w - 2;
                max_text_w = text_width;
                String collected2value = setting_node.selected_value;
                switch (setting_node.ControlStyle)
                {
                    #region Чекбокс
                    case mgsViewControlTypes.Checkbox:
                        {
                            tmp_idx = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);
                            int tmp_hoff = (max_text_w - ImagesHeight) / 2;
                            String val_sel = (setting_node.selected_value == "True"? "*IMG14,0": "*IMG15,0");
                            Rectangle tmp_img2bttn = CheckImage(val_sel);
                            rBlocks[tmp_idx].OffsetLeft = tmp_hoff;
                            rBlocks[tmp_idx].ImageRectangle = tmp_img2bttn;
                            rBlocks[tmp_idx].Type = mgsViewBlockType.Image;
                            rBlocks[tmp_idx].Text = "CHECKBOX";
                            rBlocks[tmp_idx].owner = setting_node;

                            setting_node.control_block = rBlocks[tmp_idx];

                        }
                        break;
                    #endregion
                    #region Комбобокс
                    case mgsViewControlTypes.Combobox:
                        {
                            max_text_w -= this.ImagesHeight;
                            tmp_idx = AddBlock(rBlocks, collected2value, offset_w, 0, max_text_h, max_text_w);
                            rBlocks[tmp_idx].OffsetLeft = 2;
                            rBlocks[tmp_idx].HOffset = 0;
                            
                            offset_w = offset_w + max_text_w;
                            rBlocks[tmp_idx].owner = conNode;
                            rBlocks[tmp_idx].style = mgsViewBlockStyle.Bordered;
                            rBlocks[tmp_idx].BackColor = Color.White;
                            rBlocks[tmp_idx].FillBlock = true;

                            tmp_idx = AddBlock(rBlocks, "", offset_w, 0, max_text_h, this.ImagesHeight);
                            Rectangle tmp_img2bttn = CheckImage("*IMG15,2");
                            rBlocks[tmp_idx].OffsetLeft = 0;
                            rBlocks[tmp_idx].ImageRectangle = tmp_img2bttn;
                            rBlocks[tmp_idx].Type = mgsViewBlockType.Image;
                            rBlocks[tmp_idx].Text = "COMBOBOX";
                            rBlocks[tmp_idx].owner = setting_node;
                            rBlocks[tmp_idx].style = mgsViewBlockStyle.Bordered;

                            setting_node.control_block = rBlocks[tmp_idx];

                        }
                        break;
                    #endregion
                    #region Textbox
                    case mgsViewControlTypes.Textbox:
                        {
                            tmp_idx = AddBlock(rBlocks, collected2value, offset_w, 0, max_text_h, max_text_w);
                            rBlocks[tmp_idx].style = mgsViewBlockStyle.Bordered;
                            rBlocks[tmp_idx].OffsetLeft = 2;
                            rBlocks[tmp_idx].owner = setting_node;
                            rBlocks[tmp_idx].OffsetLeft = 3;
                            rBlocks[tmp_idx].Type = mgsViewBlockType.Custom;
                            rBlocks[tmp_idx].BackColor = Color.White;
                            rBlocks[tmp_idx].FillBlock = true;
                            setting_node.control_block = rBlocks[tmp_idx];
                        }
                        break;
                    #endregion
                    #region Textbox с паролем
                    case mgsViewControlTypes.PasswordText:
                        {
                            tmp_idx = AddBlock(rBlocks, GetPassChar(collected2value), offset_w, 0, max_text_h, max_text_w);
                            rBlocks[tmp_idx].style = mgsViewBlockStyle.Bordered;
                            rBlocks[tmp_idx].OffsetLeft = 2;
                            rBlocks[tmp_idx].owner = setting_node;
                            rBlocks[tmp_idx].OffsetLeft = 3;
                            rBlocks[tmp_idx].Type = mgsViewBlockType.Custom;
                            rBlocks[tmp_idx].BackColor = Color.White;
                            rBlocks[tmp_idx].FillBlock = true;
                            setting_node.control_block = rBlocks[tmp_idx];

                        }
                        break;
                    #endregion
                    #region Colorpicker
                    case mgsViewControlTypes.Color:
                        {
                            tmp_idx = AddBlock(rBlocks, "", offset_w, 0, max_text_h, max_text_w);

                            rBlocks[tmp_idx].BackColor = Utils.ColorFromString(collected2value);
                            rBlocks[tmp_idx].OffsetLeft = 2;
                            rBlocks[tmp_idx].owner = setting_node;
                            setting_node.control_block = rBlocks[tmp_idx];
                        }
                        break;
                        #endregion
                }

            }
            #endregion
            
            rBlocks[rBlocks.Count - 1].HOffset = max_text_h;
            return rBlocks;
        }

        private string GetPassChar(string dt)
        {
            string ret = string.Empty;
            for (int i = 0; i < dt.Length; i++)
            {
                ret += "*";
            }
            return ret;
        }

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
                string tmp = word.Substring(4);
                string[] data = tmp.Split(new char[]{','});
                int x = Convert.ToInt32(data[0]);
                int y = Convert.ToInt32(data[1]);
                
                return new Rectangle(images_height * x, images_height * y, images_height, images_height);
            }
            return new Rectangle(0, 0, 0, 0);
        }
    }
}
