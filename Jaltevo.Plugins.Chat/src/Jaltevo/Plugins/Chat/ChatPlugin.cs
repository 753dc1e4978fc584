/*
 * Supplies a chat dialog type to the host, keeps its display options in static flags, builds
 * smiley metadata and paints smileys, and adds a settings tab with a property tree and a preset
 * picker. Start registers the dialog creator and two event handlers, and the after-init handler
 * seeds default config keys, reads the flags, builds the smiley table and sets the menu strings.
 * In the settings flow, StartConfig snapshots a few values and fills the tree, a preset choice
 * copies stored values into the tree, and ReadConfig saves the tree to config and reconfigures
 * every open NewChatDialog through ForeachDialog. The tree, combo box and preset table exist only
 * between StartConfig and CloseConfig, so ReadConfig and preset handling must run inside that
 * window.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;



namespace Jaltevo.Plugins.Chat
{
    /// <summary>
    /// Action run on each open NewChatDialog by ForeachDialog; InitSmiles uses it to push a new
    /// smiley table and ApplyOptions uses it to reconfigure dialogs.
    /// </summary>
    public delegate void ApplyToCIDelegate(NewChatDialog dialog);

    public class ChatPlugin : mChat.Core.mChatPlugin, mChat.Core.mChatConfigControlPlugin
    {
        /// <summary>
        /// Set only by ReadOption in this class; optSmilesAnimated picks the smiley source both in
        /// InitSmiles and in OnPaintSmile, so the two must agree on its value.
        /// </summary>
        public static bool optShowNick, optUseSmiles, optConcatMess, optSmilesAnimated, optShowTime;
        /// <summary>
        /// One ImageAttributes is reused for every smiley draw, and OnPaintSmile resets its color
        /// key before each draw.
        /// </summary>
        ImageAttributes smileys_attr = new ImageAttributes();
        /// <summary>
        /// Latest table built by InitSmiles, handed to each new dialog; it stays null until the
        /// after-init event has run.
        /// </summary>
        ExtControls.ChatSmilesData curr_smiles = null;
        /// <summary>
        /// Snapshot taken in StartConfig; ReadConfig compares it with the saved font size to decide
        /// whether text must be reformatted.
        /// </summary>
        int last_font_size;
        bool last_use_smiles;
        /// <summary>
        /// Snapshot of optSmilesAnimated from StartConfig; a difference in ReadConfig triggers a
        /// rebuild of the smiley table.
        /// </summary>
        bool last_anim_smiles;
        ExtControls.PropertyTree opt_tree = null;
        Hashtable preset_values;
        ComboBox cbx_preset = null;
        /// <summary>
        /// Reading copies tree values into config, Writing builds tree rows from config, and Preset
        /// copies preset_values into the tree.
        /// </summary>
        enum OptionsStage { Reading, Writing, Preset }
        enum OptType { Sector, Integer, Boolean, Color }
        /// <summary>
        /// Lets Start tell the first call, which registers the dialog and subscribes handlers, from
        /// later calls, so handlers are never attached twice by one instance.
        /// </summary>
        bool _isFirstStart = true;

        #region mChatPlugin Members

        /// <summary>
        /// Later calls only reapply options to open dialogs, passing false so existing text is not
        /// reformatted.
        /// </summary>
        public void Start()
        {
            if(_isFirstStart )
            {
                mChat.Core.mChatDialogInfo newchat_inf = new mChat.Core.mChatDialogInfo();
                newchat_inf.DialogCreator = new mChat.Core.mgsDialogCreate(OnNewDialogCreate);
                mChat.Core.Global.RegisteredDialogs.Add("New Chat", newchat_inf);

                mChat.Core.Global.NotifyQueue.OnAfterInitPlugins += new mChat.Core.mChatEvent(NotifyQueue_OnAfterInitPlugins);
                mChat.Core.Global.NotifyQueue.OnAfterCreateContactDialog += new mChat.Core.mChatEvent(NotifyQueue_OnAfterCreateContactDialog);
            }
            else
                ApplyOptions(false);
            _isFirstStart = false;
        }


        /// <summary>
        /// No commands are handled; every command yields null.
        /// </summary>
        public object ProcessCommand(object command)
        {
            return null;
        }

        /// <summary>
        /// Missing keys fall back to the defaults given here. Every newchat_ key read is seeded
        /// earlier by SetDefaultConfigValues, but interface_animate_smileys is not seeded, so its
        /// true default is the one that counts.
        /// </summary>
        public void ReadOption()
        {
            optShowNick = mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_show_nick", false);
            optShowTime = mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_show_time", true);
            optUseSmiles = mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_use_smiles", true);
            optConcatMess = mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_concat_mess", true);
            optSmilesAnimated = mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_animate_smileys", true);
        }
        #endregion
        #region mChatDialog Members

        /// <summary>
        /// The owner contact is not used; every dialog gets the current smiley table, which is null
        /// if created before InitSmiles ran.
        /// </summary>
        mChat.Core.ImgsChatDialogControl OnNewDialogCreate(mChat.Core.ContactItem owner)
        {
            NewChatDialog dialog = new NewChatDialog();
            dialog.SetSmiles(curr_smiles);
            return dialog;
        }

        #endregion

        #region ChatPlugin Members

        public void Stop()
        {

        }

        public string Name()
        {
            return "New Chat";
        }

        /// <summary>
        /// Replaces the context menu of the new contact's stb with the shared TextContextMenu menu.
        /// If the contact has no ContactIFace under "interface", iface is null and the resulting
        /// exception is swallowed, so the dialog keeps its own menu.
        /// </summary>
        void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
        {

            mChat.Core.ContactItem cont = eventdata as mChat.Core.ContactItem;
            if (cont == null) return;
            try
            {
                mChat.Core.ContactIFace iface = (cont["interface"] as mChat.Core.ContactIFace);
                iface.stb.ContextMenu = mChat.Core.TextContextMenu.Menu;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds a fresh smiley table from settings_smileys, a space-separated list of text/index
        /// pairs. The list must hold an even number of tokens with numeric indexes, since a lone
        /// last token makes smile_tokens[i + 1] throw and Convert.ToInt32 throws on non-numbers.
        /// For example, "x_y 2 z 5" gives text "x y" at index 2 and "z" at index 5.
        /// </summary>
        private void InitSmiles()
        {
            ExtControls.ChatSmilesData smiles_data = new ExtControls.ChatSmilesData();
            smiles_data.Clear();

            String smilesList = mChat.Core.ConfigParser.Instance.settings_smileys;
            string[] smile_tokens = smilesList.Split(new char[] { ' ' });
            int utSmileHeight = mChat.Core.ConfigParser.Instance.smileys.Height;

            for (int i = 0; i < smile_tokens.Length; i += 2)
            {
                int index = Convert.ToInt32(smile_tokens[i + 1]);
                // Underscores stand for spaces, because a space already separates tokens in the
                // list.
                string smile_text = smile_tokens[i].Replace("_", " ");

                // Animated smileys take their own size and add one period per frame, each timing
                // scaled by 100; static smileys use square cells as wide as the shared strip is
                // high.
                if (optSmilesAnimated)
                {
                    mChat.Core.mgsAnimatedSmile anim_smile = mChat.Core.ConfigParser.Instance.animated_smileys[index];
                    smiles_data.AddCorr(smile_text, index, anim_smile.Width, anim_smile.Height);
                    foreach (int timing in anim_smile.FramesTiming)
                        smiles_data.AddPeriod(100 * timing);
                }
                else
                    smiles_data.AddCorr(smile_text, index, utSmileHeight, utSmileHeight);
            }

            // Drawing is deferred to OnPaintSmile, which reads the same optSmilesAnimated flag to
            // pick the bitmap.
            smiles_data.OnPaintImage = new ExtControls.ChatSmilesData.OnPaintImageD(OnPaintSmile);

            // Any exception while walking contacts is swallowed, so curr_smiles is still updated
            // below and later dialogs get the new table.
            try
            {
                ApplyToCIDelegate set_smiles = new ApplyToCIDelegate(
                    delegate(NewChatDialog dialog)
                    {
                        dialog.SetSmiles(smiles_data);
                    }
                );
                ForeachDialog(set_smiles);
            }
            catch { }
            curr_smiles = smiles_data;
        }

        /// <summary>
        /// Order matters: defaults are seeded before ReadOption reads them, and ReadOption sets
        /// optSmilesAnimated before InitSmiles branches on it.
        /// </summary>
        void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            SetDefaultConfigValues();
            ReadOption();
            InitSmiles();
            ExtControls.ChatControl.SetLangStrings(mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]copy"),
                                         mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]clear_all"),
                                         mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]copy_link"),
                                         mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]open_link"),
                                         mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]save_link"));

        }

        /// <summary>
        /// Copies one cell from a horizontal strip: the source x is cell_index * width at row 0. In
        /// animated mode the strip is that smiley's frames and the cell is the frame, otherwise it
        /// is the shared strip and the cell is the smiley index. For example, static index 3 with
        /// width 16 reads from x = 48.
        /// </summary>
        void OnPaintSmile(Graphics g, int index, int x, int y, int width, int height, int frame_index)
        {
            int cell_index = 0;
            Bitmap used_bitmap = null;
            if (optSmilesAnimated)
            {
                used_bitmap = mChat.Core.ConfigParser.Instance.animated_smileys[index].smiley;
                cell_index = frame_index;
            }
            else
            {
                used_bitmap = mChat.Core.ConfigParser.Instance.smileys;
                cell_index = index;
            }

            // The top-left pixel is taken as the background color; with equal low and high keys
            // only that exact color is left undrawn.
            Color transparent = used_bitmap.GetPixel(0, 0);
            smileys_attr.SetColorKey(transparent, transparent);

            g.DrawImage(used_bitmap, new Rectangle(x, y, width, height), cell_index * width, 0, width, height, GraphicsUnit.Pixel, smileys_attr);

        }

        /// <summary>
        /// Flat array of key/value pairs; a key is written only when its value is null, so values
        /// the user already saved are kept.
        /// </summary>
        void SetDefaultConfigValues()
        {
            string[] defaults = new string[] {
                "newchat_font_size", "9",
                "newchat_concat_mess", "True",
                "newchat_use_smiles", "True",
                "newchat_use_delim", "True",
                "newchat_show_nick", "False",
                "newchat_show_time", "True",
                "newchat_sel_message", "False",
                "newchat_sel_color2", mChat.Core.Utils.ColorToString(Color.Aqua),
                "newchat_text_color2", mChat.Core.Utils.ColorToString(Color.Black),
                "newchat_inc_time_color2", mChat.Core.Utils.ColorToString(Color.Gray),
                "newchat_inc_text_color2", mChat.Core.Utils.ColorToString(Color.Black),
                "newchat_inc_back_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(15138526)),
                "newchat_out_time_color2", mChat.Core.Utils.ColorToString(Color.Gray),
                "newchat_out_text_color2", mChat.Core.Utils.ColorToString(Color.Black),
                "newchat_out_back_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(15921906)),
                "newchat_info_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(13684991)),
                "newchat_sys_req_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(16761024)),
                "newchat_delim_color2", mChat.Core.Utils.ColorToString(Color.Gray),

                "newchat_inc_hback_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(14737663)),
                "newchat_out_hback_color2", mChat.Core.Utils.ColorToString(Color.FromArgb(13684975))
            };

            // Number of pairs, for example 40 entries give 20 keys; entry i*2 is the key and i*2+1
            // its value.
            int len = defaults.Length / 2;

            for (int i = 0; i < len; i++)
                if (mChat.Core.ConfigParser.Instance[defaults[i * 2]] == null)
                    mChat.Core.ConfigParser.Instance[defaults[i * 2]] = defaults[i * 2 + 1];
        }

        #endregion

        #region mChatConfigControlPlugin Members

        /// <summary>
        /// Drops the settings UI objects; ReadConfig and preset handling dereference opt_tree and
        /// preset_values, so they must run before this.
        /// </summary>
        public void CloseConfig()
        {
            opt_tree = null;
            preset_values = null;
            cbx_preset = null;
        }

        /// <summary>
        /// Saves the tree into config first, then rereads the static flags so they match the saved
        /// values.
        /// </summary>
        public void ReadConfig()
        {
            
            ProcessOptions(OptionsStage.Reading);
            ReadOption();
            // Reformat is needed when smileys were toggled or the font size changed since
            // StartConfig, for example a snapshot of 9 against a saved 11. A missing font size key
            // defaults to the snapshot and counts as unchanged.
            bool reformat = last_use_smiles != mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_use_smiles", true) ||
                            last_font_size != mChat.Core.ConfigParser.Instance.ReadIntValue("newchat_font_size", last_font_size);
            // interface_animate_smileys is not among the tree options, so this differs only if
            // something else changed that key while the settings were open.
            bool reinit_smiles = last_anim_smiles != optSmilesAnimated;

            if (reinit_smiles)
                InitSmiles();

            ApplyOptions(reformat||reinit_smiles);
        }

        /// <summary>
        /// Calls ConfigureChat on every open NewChatDialog with the given reformat flag; exceptions
        /// from ForeachDialog reach the caller.
        /// </summary>
        void ApplyOptions(bool reformat_text)
        {
            ApplyToCIDelegate configure_chat = new ApplyToCIDelegate(
                delegate(NewChatDialog dialog)
                {
                    dialog.ConfigureChat(reformat_text);
                }
            );
            ForeachDialog(configure_chat);
        }

        /// <summary>
        /// Walks every contact and calls func on each message log whose exact type is
        /// NewChatDialog; subclasses are skipped by the type equality check. Contacts lacking an
        /// interface, a dialog or a message log are skipped, but a null entry or a non-ContactIFace
        /// "interface" value throws out of the loop.
        /// </summary>
        public void ForeachDialog(ApplyToCIDelegate func)
        {
            NewChatDialog curr_dialog;

            foreach (string key in mChat.Core.Global.Contacts.Items.Keys)
            {
                mChat.Core.ContactItem ci = mChat.Core.Global.Contacts.Items[key] as mChat.Core.ContactItem;
                mChat.Core.ContactIFace iface = (mChat.Core.ContactIFace)ci["interface"];
                if (iface != null && iface.dialog != null && iface.dialog.messagelog != null)
                    if(iface.dialog.messagelog.GetType()==typeof(NewChatDialog))
                        if ((curr_dialog = iface.dialog.messagelog as NewChatDialog) != null)
                            func(curr_dialog);
            }
        }

        /// <summary>
        /// Handles one option row for any stage, so ProcessOptions alone decides what the tree
        /// shows, what gets saved and what presets can change. Sector rows carry a null name and
        /// act only in Writing, as headers.
        /// </summary>
        void OptionElem(OptionsStage stage, OptType type, string name, string caption)
        {
            if (stage == OptionsStage.Writing) //создание конфигурации
            {
                // Captions come from the language table under the "[plug.newchat]" prefix, for
                // example "[plug.newchat]font_size".
                string title = mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]" + caption);
                switch (type)
                {
                    case OptType.Sector:
                        opt_tree.addHeader(title);
                        break;
                    case OptType.Integer:
                        // Missing keys show as 0, false or White in the tree, though
                        // SetDefaultConfigValues normally seeds them first.
                        opt_tree.addInt(name, title, mChat.Core.ConfigParser.Instance.ReadIntValue(name, 0));
                        break;
                    case OptType.Boolean:
                        opt_tree.addBool(name, title, mChat.Core.ConfigParser.Instance.ReadBoolValue(name, false));
                        break;
                    case OptType.Color:
                        opt_tree.addColor(name, title, mChat.Core.ConfigParser.Instance.ReadColorValue(name, Color.White));
                        break;
                }
            }
            else if (stage == OptionsStage.Reading) //сохранение настроек
            {
                switch (type)
                {
                    case OptType.Color: mChat.Core.ConfigParser.Instance[name] = mChat.Core.Utils.ColorToString(opt_tree.getColor(name)); break;
                    case OptType.Integer: mChat.Core.ConfigParser.Instance[name] = opt_tree.getInt(name).ToString(); break;
                    case OptType.Boolean: mChat.Core.ConfigParser.Instance[name] = opt_tree.getBool(name).ToString(); break;
                }
            }
            else if (stage == OptionsStage.Preset)
            {
                // Sector rows and keys the chosen preset does not set are left as they are in the
                // tree.
                if (name == null) return;
                if (preset_values[name] == null) return;
                switch (type)
                {
                    case OptType.Integer: opt_tree.setInt(name, Convert.ToInt32(preset_values[name])); break;
                    case OptType.Boolean: opt_tree.setBool(name, Convert.ToBoolean(preset_values[name])); break;
                    // Preset colors are stored as strings from ColorToString, so the cast and
                    // ColorFromString reverse that.
                    case OptType.Color: opt_tree.setColor(name, mChat.Core.Utils.ColorFromString((string)preset_values[name])); break;
                }
            }
        }

        /// <summary>
        /// Snapshots the values ReadConfig compares against, then builds the tab: a preset label
        /// and combo box on top and the property tree filling the rest. Controls are added before
        /// the tree is filled and built, and the preset handler is attached only after the tree
        /// exists, since it writes into it.
        /// </summary>
        public mChat.Controls.mgsViewTreeSettings_Section StartConfig(mChat.Controls.mgsTab tab_control)
        {
            preset_values = new Hashtable();
            last_font_size = mChat.Core.ConfigParser.Instance.ReadIntValue("newchat_font_size", 0);
            last_use_smiles = mChat.Core.ConfigParser.Instance.ReadBoolValue("newchat_use_smiles", false);
            last_anim_smiles = optSmilesAnimated;

            Graphics tab_gr = tab_control.CreateGraphics();
            SizeF height_sizeF = tab_gr.MeasureString("#", tab_control.Font);
            tab_gr.Dispose();
            // Indent derives from the font's line height; the cast comes before the division, so a
            // height of 13.6 gives (int)14.6 = 14 and 14 / 3 = 4.
            int left_indent = (int) (height_sizeF.Height + 1)/3;
            mChat.Controls.mgsTabItem tabitem = tab_control.AddItem(mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]config"), Color.LightGray);
            tabitem.Tag = this;
            
            opt_tree = new ExtControls.PropertyTree();
            
            Label preset_label = new Label();
            preset_label.Text = mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]preset") + ": ";
            Graphics item_gr = tabitem.CreateGraphics();
            // Label width is the measured caption width plus 4 pixels of slack.
            preset_label.Width = (int)(item_gr.MeasureString(preset_label.Text, preset_label.Font).Width + 4);
            item_gr.Dispose();
            preset_label.Top = left_indent;
            preset_label.Left = left_indent;

            cbx_preset = new ComboBox();
            cbx_preset.Items.Add("ala nConvers");
            cbx_preset.Items.Add("ala Miranda");
            cbx_preset.Items.Add("Hacker :-)");
            cbx_preset.Items.Add("High contrast");
            cbx_preset.Items.Add("Borland");
            cbx_preset.Items.Add("Sands");
            cbx_preset.Left = preset_label.Width + left_indent;
            cbx_preset.Top = left_indent;
            // Combo fills the tab to the right of the label, leaving two indents: a 300-pixel tab,
            // 60-pixel label and indent 4 give Left 64 and width 300 - 64 - 8 = 228.
            cbx_preset.Width = tabitem.tabsheet.ClientRectangle.Width - cbx_preset.Left - 2 * left_indent;
            cbx_preset.TabStop = false;
       
            preset_label.Height = cbx_preset.Height;
            
            
            opt_tree.Left = 0;
            // The tree starts below the combo box with an indent of space above and below the
            // combo.
            opt_tree.Top = cbx_preset.Height + 2 * left_indent;
            opt_tree.Width = tabitem.tabsheet.ClientRectangle.Width;
            opt_tree.Height = tabitem.tabsheet.ClientRectangle.Height - opt_tree.Top;
          

            tabitem.tabsheet.Controls.Add(cbx_preset);
            tabitem.tabsheet.Controls.Add(preset_label);
            tabitem.tabsheet.Controls.Add(opt_tree);


            ProcessOptions(OptionsStage.Writing);
            opt_tree.confColWidths(3, 4);
            opt_tree.buildTree();
            cbx_preset.SelectedIndexChanged += new EventHandler(cbxPreset_SelectedIndexChanged);
            tabitem.ItemResized += new mChat.Controls.mgsTabItem.ItemResizedHandler(TabItemResized);
            // The returned section is empty; the tab item built above carries the UI.
            return new mChat.Controls.mgsViewTreeSettings_Section();

        }

        /// <summary>
        /// Only the tree height follows a resize; widths of the tree and combo stay as set in
        /// StartConfig.
        /// </summary>
        void TabItemResized(object sender, EventArgs e)
        {
            mChat.Controls.mgsTabItem tabitem = sender as mChat.Controls.mgsTabItem;
            opt_tree.Height = tabitem.tabsheet.ClientRectangle.Height - opt_tree.Top;
        }

        /// <summary>
        /// Returns an empty section.
        /// </summary>
        public mChat.Controls.mgsViewTreeSettings_Section MinimalConfig()
        {
            return new mChat.Controls.mgsViewTreeSettings_Section();
        }

        /// <summary>
        /// The table is cleared first so keys from a previously chosen preset do not carry over. A
        /// selection index of -1 leaves it empty, and the Preset stage then changes nothing. Only
        /// the tree is updated here; config is written when ReadConfig runs.
        /// </summary>
        void cbxPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            preset_values.Clear();
            switch (cbx_preset.SelectedIndex)
            {
                case 0: Preset1(); break;
                case 1: Preset2(); break;
                case 2: Preset3(); break;
                case 3: Preset4(); break;
                case 4: Preset5(); break;
                case 5: Preset6(); break;
            }
            ProcessOptions(OptionsStage.Preset);
        }

        /// <summary>
        /// The order of calls is the order of rows in the tree, and the same list drives saving and
        /// preset application. newchat_sel_message is not set by any preset, so choosing a preset
        /// leaves that row unchanged.
        /// </summary>
        void ProcessOptions(OptionsStage stage)
        {
            OptionElem(stage, OptType.Sector, null, "total");
            OptionElem(stage, OptType.Integer, "newchat_font_size", "font_size");
            OptionElem(stage, OptType.Boolean, "newchat_use_smiles", "use_smiley");
            OptionElem(stage, OptType.Boolean, "newchat_concat_mess", "concat_mess");
            OptionElem(stage, OptType.Boolean, "newchat_show_nick", "show_nick");
            OptionElem(stage, OptType.Boolean, "newchat_show_time", "show_time");

            OptionElem(stage, OptType.Color, "newchat_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_info_color2", "info_color");
            OptionElem(stage, OptType.Color, "newchat_sys_req_color2", "sys_req_color");
            OptionElem(stage, OptType.Color, "newchat_sel_color2", "sel_color");

            OptionElem(stage, OptType.Boolean, "newchat_use_delim", "use_delim");
            OptionElem(stage, OptType.Color, "newchat_delim_color2", "delim_color");

            OptionElem(stage, OptType.Boolean, "newchat_sel_message", "sel_message");

            OptionElem(stage, OptType.Sector, null, "incoming_opt");
            OptionElem(stage, OptType.Color, "newchat_inc_time_color2", "time_color");
            OptionElem(stage, OptType.Color, "newchat_inc_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_inc_back_color2", "back_color");
            OptionElem(stage, OptType.Color, "newchat_inc_hback_color2", "history_back");

            OptionElem(stage, OptType.Sector, null, "outgoing_opt");
            OptionElem(stage, OptType.Color, "newchat_out_time_color2", "time_color");
            OptionElem(stage, OptType.Color, "newchat_out_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_out_back_color2", "back_color");
            OptionElem(stage, OptType.Color, "newchat_out_hback_color2", "history_back");
        }

        /// <summary>
        /// Same values that SetDefaultConfigValues seeds, so picking this preset restores the
        /// default look for these keys.
        /// </summary>
        void Preset1()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "False";
            preset_values["newchat_show_time"] = "True";
            
            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.Aqua);

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(15138526));
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(14737663));

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(15921906));
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(13684975));
            
            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(13684991));
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(16761024));
            
            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);
        }

        /// <summary>
        /// Turns off smileys, message concatenation and the delimiter, and shows nicknames.
        /// </summary>
        void Preset2()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "False";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "False";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.Aqua);

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.Blue);
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(15790320));

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.Blue);
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(15790320));

            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.White);

            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);
        }

        /// <summary>
        /// Light green text on black backgrounds with smileys off.
        /// </summary>
        void Preset3()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.DarkGreen);

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.Green);
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(2105376));

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.Green);
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(2105376));

            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.Black);

            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.LightGreen);
        }
        /// <summary>
        /// Black text on white backgrounds with smileys kept on.
        /// </summary>
        void Preset4()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.White);

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.White);

            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.White);

            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
        }
        /// <summary>
        /// Yellow text on dark blue backgrounds with smileys off.
        /// </summary>
        void Preset5()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.Yellow);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.Blue);

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.Yellow);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.Yellow);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);

            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.DarkBlue);

            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.Gray);
        }
        /// <summary>
        /// Colors are given as packed ARGB ints passed to Color.FromArgb; smileys stay on and
        /// nicknames are hidden.
        /// </summary>
        void Preset6()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "False";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-2500352));

            preset_values["newchat_inc_time_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-8355840));
            preset_values["newchat_inc_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-1118034));
            preset_values["newchat_inc_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-527141));

            preset_values["newchat_out_time_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-8355840));
            preset_values["newchat_out_text_color2"] = mChat.Core.Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-1315438));
            preset_values["newchat_out_hback_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-329510));

            preset_values["newchat_info_color2"] = mChat.Core.Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = mChat.Core.Utils.ColorToString(Color.White);

            preset_values["newchat_delim_color2"] = mChat.Core.Utils.ColorToString(Color.FromArgb(-4015587));
        }

        #endregion
    }
}
