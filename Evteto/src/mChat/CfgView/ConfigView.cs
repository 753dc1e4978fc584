/*
 * Builds the settings tab: a combo box of section names above an mgsViewTreeSettings tree whose
 * node collection is swapped to match the chosen section. AddMainPage describes the built-in
 * options as pipe-separated rows, and each config plugin adds its own node collection as another
 * section. ReadConfig goes through every section's nodes and writes each control's selected value
 * into ConfigParser under that row's key. It then lets plugins save their values and reloads
 * codepage, skin and notifications. CreateConfig must run first. ShowConfig, HideConfig, Resize,
 * ReadConfig and DestroyConfig all rely on the tab, tree and sections it builds.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

using mChat.Core;
using mChat.Controls;
using mChat.Controls.mgsView;

namespace mChat.CfgView
{
    public class ConfigView
    {
        public mgsTab tabControl;
        public mgsViewTreeSettings treeSettings;
        public ComboBox cbSettings;
        private mgsTabItem ti;
        /// <summary>
        /// Maps each section name shown in cbSettings to the node collection holding that section's
        /// rows.
        /// </summary>
        private Hashtable controls = new Hashtable();
        private Hashtable sections = new Hashtable();
        /// <summary>
        /// The top of the tree below the combo box, kept so that Resize can lay out the tree again
        /// at the same offset.
        /// </summary>
        private int top_offset;
        private Evteto.Interface.gsForm parent;

        public ConfigView()
        {
        }

        public void CreateConfig(Evteto.Interface.gsForm par)
        {
            int btop=2;
            int stopsize=1;

            // In VGA mode, unless interface_force_qvgamode is set, stopsize becomes 2. That
            // doubles the combo box height and raises the tree row height from 16 to 32.
            if (ConfigParser.Instance.settings_vgamode & !ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode",false)) {
                stopsize=2;
            }

            this.parent = par;
            this.tabControl = new mgsTab();
            this.tabControl.TabIcons = this.parent.tabControl.TabIcons;
            this.parent.ResizeTabControl(this.tabControl);

            btop = 2;
            ti = this.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[stab]interface"), Color.LightGray);

            cbSettings = new ComboBox();
            cbSettings.Top = btop;
            cbSettings.Width = ti.tabsheet.ClientRectangle.Width;
            cbSettings.Height *= stopsize;
            cbSettings.Left = 0;
            // The combo box is the first control on the tab sheet, so ShowConfig focuses it
            // through Controls[0].
            cbSettings.TextChanged += new EventHandler(cbSettings_TextChanged);

            ti.tabsheet.Controls.Add(cbSettings);

            btop += this.cbSettings.Height;
            top_offset = btop;

            Rectangle tprect = new Rectangle(0, btop, ti.tabsheet.ClientRectangle.Width-2, ti.tabsheet.ClientRectangle.Height-btop-2);
            this.treeSettings = new mgsViewTreeSettings(tprect, 16*stopsize);
            this.treeSettings.Images = this.parent.treeView.Images;
            this.treeSettings.DefaultBackColor=ConfigParser.Instance.SkinData.getColor("interface_settings_backcolor");
            this.treeSettings.Font=ConfigParser.Instance.SkinData.getFont("interface_settings_font");
            ti.tabsheet.Controls.Add(this.treeSettings);
            this.treeSettings.templates[0].ForeColor = ConfigParser.Instance.SkinData.getColor("interface_settings_forecolor");

            // The built-in rows go into the tree's current node collection. The next call
            // registers that collection under the main settings name.
            this.AddMainPage();

            AddNewSection(ConfigParser.Instance.GetLangValue("[s]mainsettings"));

            System.Collections.IDictionaryEnumerator de = Global.Plugins._plugins.GetEnumerator();
            System.Type[] interfaces;
            mgsViewTreeSettings_Section p;
            while (de.MoveNext()) {
                interfaces = de.Value.GetType().GetInterfaces();

                foreach (System.Type i in interfaces) {
                    // Only plugins implementing mChatConfigControlPlugin add a section.
                    // StartConfig returns the section name and its row data.
                    if (i != typeof(mChatConfigControlPlugin)) continue;

                    p = (de.Value as mChatConfigControlPlugin).StartConfig(this.tabControl);
                    // A plugin that returns an empty name adds no section, and the tree's current
                    // collection is left unchanged.
                    if (p.name==string.Empty) continue;
                    // A fresh node collection is started before the plugin's rows are added, so
                    // each section keeps its own collection. A plugin name that repeats an
                    // existing section name makes Hashtable.Add in AddNewSection throw.
                    this.treeSettings.CreateNewNodes();
                    this.treeSettings.AddSettingsNode(p.value);
                    AddNewSection(p.name);
                }
            }
            this.treeSettings.ForceRefreshItems();

            // The combo box text is set back to the main section so it is shown first;
            // AddNewSection left the last plugin section selected.
            this.cbSettings.Text = ConfigParser.Instance.GetLangValue("[s]mainsettings");

            this.ShowConfig();

        }

        public void Resize()
        {
            this.parent.ResizeTabControl(this.tabControl);
            Rectangle tprect = new Rectangle(0, this.top_offset, ti.tabsheet.ClientRectangle.Width-2, ti.tabsheet.ClientRectangle.Height-this.top_offset-2);
            this.treeSettings.SetSize(tprect);
            this.treeSettings.ForceRefreshItems();
        }

        private void cbSettings_TextChanged(object sender, EventArgs e)
        {
            // Text that names no known section, such as a half-typed entry, leaves the tree as it
            // is.
            mgsViewNodeCollection nc = sections[cbSettings.Text] as mgsViewNodeCollection;
            if (nc==null) return;
            this.treeSettings.SetNodes(nc);
            this.treeSettings.ForceRefreshItems();
            this.treeSettings.Invalidate();
        }
        /// <summary>
        /// Registers the tree's current node collection under sect. Setting the text fires
        /// cbSettings_TextChanged, which finds the section just added and shows it.
        /// </summary>
        private void AddNewSection(string sect)
        {
            this.cbSettings.Items.Add(sect);
            mgsViewNodeCollection nc = treeSettings.GetNodes();
            sections.Add(sect, nc);
            this.cbSettings.Text = sect;
        }

        /// <summary>
        /// Joins the matching file names in the app folder with "|" and puts the list into the {0}
        /// slot of dt[index]. This overload keeps only the dot-separated piece of each name at
        /// index part.
        /// </summary>
        private void FillByMask(string[] dt, int index, string mask, int part)
        {
            string s = string.Empty;
            string[] fns = Directory.GetFiles(ConfigParser.Instance.settings_apppath, mask);
            System.IO.FileInfo fi;
            foreach (string fn in fns) {
                fi = new System.IO.FileInfo(fn);
                if (s!=string.Empty) { s += "|"; }
                s += fi.Name.Split('.')[part];
			}

            dt[index] = string.Format(dt[index], s);
		}


        /// <summary>
        /// For a.wav and b.wav, "|{0}" becomes "|a.wav|b.wav". With no matches, {0} becomes empty
        /// and only the default before it stays.
        /// </summary>
        private void FillByMask(string[] dt, int index, string mask)
        {
            string s = string.Empty;
            string[] fns = Directory.GetFiles(ConfigParser.Instance.settings_apppath, mask);
            System.IO.FileInfo fi;
            foreach (string fn in fns) {
                fi = new System.IO.FileInfo(fn);
                if (s!=string.Empty) { s += "|"; }
                s += fi.Name;
			}

            dt[index] = string.Format(dt[index], s);
		}

        private void AddMainPage()
        {
            string main_sect = ConfigParser.Instance.GetLangValue("[s]mainsect");
            string dialog_sect = ConfigParser.Instance.GetLangValue("[s]dialogsect");
            string notify_sect = ConfigParser.Instance.GetLangValue("[s]notifysect");
            string cont_sect = ConfigParser.Instance.GetLangValue("[s]contsect");
            string evteto_sect = ConfigParser.Instance.GetLangValue("[s]evteto");

            // The skin option is the current skin followed by every folder name under Skins. For
            // current "default" with folders default and dark, the result is
            // "default|default|dark".
            string skn_path = ConfigParser.Instance.settings_apppath+"Skins\\";
            string[] skin_names = System.IO.Directory.GetDirectories(skn_path);
            string mycurskin = ConfigParser.Instance.current_skin;
            foreach (string skn in skin_names) {
                mycurskin += "|"+skn.Replace(skn_path, string.Empty);
            }

            // Each row is section|config key|label key|number|control type|value, and the config
            // key is read back from field 1 by ReadConfig. For comboboxes, the first value is the
            // current one and the remaining fields are the choices. The fixed indexes used below
            // (6, 22, 24, 17) point into this array, so adding or removing a row above them means
            // updating those indexes.
            string[] dt = new string[]
            {
                //main settings dialog
                main_sect+"|"+"interface_view_pck_stat"+"|"+"[s]viewstat"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                cont_sect+"|"+"interface_disablegroups"+"|"+"[s]disablegroups"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                main_sect+"|"+"interface_disablewelcomescreen"+"|"+"[s]disablewelcomescreen"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                main_sect+"|"+"interface_logname"+"|"+"[s]logname"+"|"+"30"+"|"+((int)mgsViewControlTypes.Textbox).ToString()+"|"+"You",
                cont_sect+"|"+"interface_hide_empty_groups"+"|"+"[s]hideemptygroups"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                cont_sect+"|"+"interface_columnscount"+"|"+"[s]columncount"+"|"+"10"+"|"+((int)mgsViewControlTypes.Combobox).ToString()+"|"+"2|1|2",
                main_sect+"|"+"interface_langfile"+"|"+"[s]langfile"+"|"+"30"+"|"+((int)mgsViewControlTypes.Combobox).ToString()+"|"+"english.lang|{0}",
                main_sect+"|"+"interface_show_tray_icon"+"|"+"[s]show_tray_icon"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                cont_sect+"|"+"interface_cl_filter"+"|"+"[s]show_cl_filter"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                cont_sect+"|"+"interface_hideoffline"+"|"+"[s]hideoffline"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",

                //dialog settings
                dialog_sect+"|"+"interface_always_show_inputbox"+"|"+"[s]alwaysshowinputbox"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                dialog_sect+"|"+"interface_show_sendbutton"+"|"+"[s]showsendbutton"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                ConfigParser.Instance.ConstructCItem(dialog_sect, "interface_use_shift_combo", "interface_use_shift_combo", 10, mgsViewControlTypes.Checkbox, this.parent.interface_use_shift_combo.ToString()),
                dialog_sect+"|"+"interface_send_by_enter"+"|"+"[s]usedenter"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                dialog_sect+"|"+"interface_send_by_denter"+"|"+"[s]use_double_enter"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                dialog_sect+"|"+"interface_textboxheight"+"|"+"[s]textboxheight"+"|"+"10"+"|"+((int)mgsViewControlTypes.Textbox).ToString()+"|"+"32",
                dialog_sect+"|"+"interface_showtime"+"|"+"[s]showtime"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                dialog_sect+"|"+"interface_viewstyle_current"+"|"+"[s]viewstyle"+"|"+"30"+"|"+((int)mgsViewControlTypes.Combobox).ToString()+"|"+"default|{0}",
                dialog_sect+"|"+"interface_hide_protocols_in_dialog_mode"+"|"+"[s]hideprotbutton"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",

                //notify settings
                notify_sect+"|"+"interface_disableallnotify"+"|"+"[s]disableallnotify"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                notify_sect+"|"+"interface_enablestatusnotify"+"|"+"[s]enablestatusnotify"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                notify_sect+"|"+"interface_onlyactivesnotify"+"|"+"[s]onlyactivesnotify"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",
                notify_sect+"|"+"interface_sounds_incoming"+"|"+"[s]playsound_incoming"+"|"+"30"+"|"+((int)mgsViewControlTypes.Combobox).ToString()+"|"+"|{0}",
                notify_sect+"|"+"interface_playsound"+"|"+"[s]playsound"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                notify_sect+"|"+"interface_sounds_gotonline"+"|"+"[s]playsound_gotonline_file"+"|"+"30"+"|"+((int)mgsViewControlTypes.Combobox).ToString()+"|"+"|{0}",
                notify_sect+"|"+"interface_playsound_gotonline"+"|"+"[s]playsound_gotonline"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"False",

                //cont settings
                cont_sect+"|"+"interface_show_xstatus"+"|"+"[s]show_xstatus_ico"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                cont_sect+"|"+"interface_show_clientico"+"|"+"[s]showclientico"+"|"+"10"+"|"+((int)mgsViewControlTypes.Checkbox).ToString()+"|"+"True",
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_show_xstatus_and_client", "interface_show_xstatus_and_client", 10, mgsViewControlTypes.Checkbox, this.parent.interface_show_xstatus_and_client.ToString()),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_override_status_by_xstatus", "interface_override_status_by_xstatus", 10, mgsViewControlTypes.Checkbox, this.parent.interface_override_status_by_xstatus.ToString()),
                ConfigParser.Instance.ConstructCItem(dialog_sect, "interface_animate_smileys", "interface_animate_smileys", 10, mgsViewControlTypes.Checkbox, ConfigParser.Instance.ReadConfigValue("interface_animate_smileys", "True")),

                //app settings
                ConfigParser.Instance.ConstructCItem(main_sect, "interface_codepage", "interface_codepage", 20, mgsViewControlTypes.Textbox, ConfigParser.Instance.settings_codepage.ToString()),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_save_autoadded", "interface_save_autoadded", 10, mgsViewControlTypes.Checkbox, this.parent.interface_save_autoadded.ToString()),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_showcounters", "interface_showcounters", 10, mgsViewControlTypes.Checkbox, this.parent.interface_showcounters.ToString()),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_collapse_groups", "interface_collapse_groups", 10, mgsViewControlTypes.Checkbox, this.parent.interface_collapse_groups.ToString()),
                ConfigParser.Instance.ConstructCItem(main_sect, "interface_currentskin", "interface_currentskin", 30, mgsViewControlTypes.Combobox, mycurskin),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_sort_by_status", "interface_sort_by_status", 10, mgsViewControlTypes.Checkbox, this.parent.interface_sort_by_status.ToString()),
                ConfigParser.Instance.ConstructCItem(cont_sect, "interface_sort_by_event", "interface_sort_by_event", 10, mgsViewControlTypes.Checkbox, this.parent.interface_sort_by_event.ToString()),

                ConfigParser.Instance.ConstructCItem(evteto_sect, "interface_evteto_pass", "interface_evteto_pass", 30, mgsViewControlTypes.PasswordText, this.parent.interface_evteto_pass),
                ConfigParser.Instance.ConstructCItem(evteto_sect, "interface_evteto_login", "interface_evteto_login", 30, mgsViewControlTypes.Textbox, this.parent.interface_evteto_login),
            };

            // Row 6 is the language file row, and rows 22 and 24 are the two sound file rows.
            FillByMask(dt, 6, "*.lang");
            FillByMask(dt, 22, "*.wav");
            FillByMask(dt, 24, "*.wav");

            //view styles
            System.Collections.IDictionaryEnumerator de = Global.RegisteredDialogs.Values.GetEnumerator();
            string s = string.Empty;
            while (de.MoveNext()) {
                // Only mChatDialogInfo entries that are not Hidden are offered as view styles.
                // Their registration keys fill the {0} of row 17.
                if (de.Value.GetType()!=typeof(mChatDialogInfo)) continue;
                mChatDialogInfo p = (mChatDialogInfo)de.Value;
                if (p.Hidden) continue;
                if (s != string.Empty) { s += "|"; }
                s += (string)de.Key;
            }
            dt[17] = string.Format(dt[17], s);
            s = string.Empty;

            this.treeSettings.AddSettingsNode(dt);
        }

        public void ShowConfig()
        {
            this.parent.Controls.Add(this.tabControl);
            // This is cbSettings on the main tab, because it was added to that tab sheet first.
            this.tabControl.Selected.tabsheet.Controls[0].Focus();
        }

        public void HideConfig()
        {
            this.parent.Controls.Remove(this.tabControl);
        }

        public void ReadConfig()
        {
            // The tree's own read runs before the loop below copies each node's selected_value
            // into the config.
            this.treeSettings.ReadSettings();
            mgsViewTreeNode t;
            mgsViewTreeSettingsData std;
            foreach (mgsViewNodeCollection nc in this.sections.Values) {
                for (int i=0; i < nc.Values.Count; i++) {
                    t = nc.Values[i];
                    if (t.IsGroup) continue;
                    std = t.Tag as mgsViewTreeSettingsData;
                    // Group nodes and rows of type None carry no value to save.
                    if (std.ControlStyle==mgsViewControlTypes.None) continue;
                    ConfigParser.Instance[std.value[1]]=std.selected_value;
                }
            }

            System.Collections.IDictionaryEnumerator de = Global.Plugins._plugins.GetEnumerator();
            System.Type[] interfaces;
            while (de.MoveNext()) {
                interfaces = de.Value.GetType().GetInterfaces();

                foreach (System.Type i in interfaces) {
                    if (i != typeof(mChatConfigControlPlugin)) continue;

                    // A failing plugin is logged with its name and stack trace. The loop goes on,
                    // so the other plugins still save.
                    try {
                        (de.Value as mChatConfigControlPlugin).ReadConfig();
                    }catch (Exception e) {
                        ConfigParser.Instance.Log("exception "+e.Message+" on ReadConfig."+(de.Value as mChatPlugin).Name());
                        ConfigParser.Instance.Log(e.StackTrace);
                    }
                }
            }

            // These two values are cached as fields, so they are read again here after the copy.
            // The defaults are 1251 and "default".
            ConfigParser.Instance.settings_codepage = ConfigParser.Instance.ReadIntValue("interface_codepage", 1251);
            ConfigParser.Instance.current_skin = ConfigParser.Instance.ReadConfigValue("interface_currentskin", "default");
            Global.NotifyQueue.onReloadConfig(null);
        }

        public void DestroyConfig()
        {
            this.parent.Controls.Remove(this.tabControl);
            for (int j = 0; j < this.tabControl.Count; j++) {
                // A tab carrying a Tag is taken to be a plugin page, and its plugin is told
                // through CloseConfig that the page is closing.
                object tag = this.tabControl.GetItem(j).Tag;
                if (tag!=null) {
                    (tag as mChatConfigControlPlugin).CloseConfig();
                }
                // Each control's parent is cleared when it is taken off the sheet, before the tab
                // control is disposed.
                foreach (System.Windows.Forms.Control co in new ArrayList(this.tabControl.GetItem(j).tabsheet.Controls)){
                    this.tabControl.GetItem(j).tabsheet.Controls.Remove(co);
                    co.Parent=null;
                }
            }
            this.tabControl.Dispose();
            System.GC.Collect();
        }

    }
}
