/*
 * Builds a settings tab where the user turns chat plugins on or off, and saves the choice.
 * StartConfig lists the loaded plugins as checked and the plugins named in the disabledplugins
 * setting as unchecked, taking display names from disabledplugins.txt. ReadConfig reads the list
 * that StartConfig builds, so it must run after StartConfig. When any checkbox differs from its
 * starting state, ReadConfig rewrites both the setting and the file. CloseConfig disposes the two
 * controls.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;

using mChat.Core;
using mChat.Controls;

namespace Jaltevo.Plugins.PluginSelector
{
  public class PluginSelectorPlugin : mChatConfigControlPlugin, mChatPlugin
  {
    /// <summary>
    /// Created in StartConfig, read by ReadConfig and the selection handler, disposed by
    /// CloseConfig.
    /// </summary>
    private System.Windows.Forms.ListView _list = null;
    private System.Windows.Forms.Label _label = null;

    /// <summary>
    /// Disabled plugins keyed by module file name, with the display name as value; a name repeated
    /// in the setting just overwrites its entry.
    /// </summary>
    private System.Collections.Hashtable _plugins;

    public PluginSelectorPlugin()
    {
      _plugins = new System.Collections.Hashtable();
    }

    /// <summary>
    /// Linear, case-sensitive search that stops at the first equal entry; an empty array gives
    /// false.
    /// </summary>
    private bool IsContained(string[] dict, string val)
    {
      bool ret = false;

      for(int i=0; i<dict.Length; i++)
      {
        if(val == dict[i])
        {
          ret = true;

          break;
        }
      }

      return ret;
    }

    /// <summary>
    /// Treats dict as alternating module name / display name lines and checks only the even slots.
    /// For {"a.dll","Alpha","b.dll","Beta"} and "b.dll", the match at i=2 returns "Beta". An
    /// unknown name, or a match in the last slot with no partner, returns the module name itself.
    /// </summary>
    private string GetPluginName(System.Collections.ArrayList dict, string assembly)
    {
      string ret = assembly;
      string curr = string.Empty;

      for(int i=0; i<dict.Count; i+=2)
      {
        curr = (string)dict[i];

        if(curr == assembly)
        {
          if(dict.Count == i+1)
          {
            ret = assembly;

            break;
          }

          ret = (string)dict[i+1];

          break;
        }
      }

      return ret;
    }


    /// <summary>
    /// No commands are handled; every call yields null.
    /// </summary>
    public object ProcessCommand(object command)
    {
      return null;
    }

    public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl)
    {
      try
      {
        string fullfilename = ConfigParser.Instance.settings_apppath + "disabledplugins.txt";
        System.Collections.ArrayList plginfo = new System.Collections.ArrayList();

        // A missing file is not an error: display names then fall back to module names.
        if(System.IO.File.Exists(fullfilename))
        {  
          System.IO.StreamReader f = new System.IO.StreamReader(fullfilename, System.Text.Encoding.Default);

          try
          {
            string line = string.Empty;

            while((line = f.ReadLine()) != null)
            {
              // Only non-empty lines are kept, in file order, for GetPluginName's pairing.
              if(line.Length > 0)
                plginfo.Add(line);
            }
          }
          catch(System.Exception exc)
          {
            System.Windows.Forms.MessageBox.Show("Error while reading disabledplugins.txt(" + exc.Message + ")");
          }
          finally
          {
            if(f != null) f.Close();
          }
        }

        string disabledplugins = ConfigParser.Instance.settings_disabledplugins;

        // ReadConfig stores names with a trailing space, so "a.dll b.dll " splits into "a.dll",
        // "b.dll" and an empty token, which the length check skips.
        string[] dllnames = disabledplugins.Split(' ');

        if(dllnames.Length > 0)
        {
          for(int i=0; i<dllnames.Length; i++)
          {
            if(dllnames[i].Length > 0)
            {
              string dllname = dllnames[i].Trim(' ');

              string pname = GetPluginName(plginfo, dllname);

              _plugins[dllname] = pname;
            }
          }
        }

        mgsTabItem tab = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.selector]tabname"), Color.LightGray);
        tab.Tag = this;

        int scrollwidth = 0;

        int top = 2;

        // Doubles the label strip in VGA mode unless the QVGA layout is forced.
        int VGAFontSize = ((ConfigParser.Instance.settings_vgamode == true) && (ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode", false) == false)) ? 2 : 1;

        {
          // The scroll bar is created only to read the system scroll bar width, so the single
          // column fits beside the vertical bar.
          VScrollBar vscrollbar = new VScrollBar();

          scrollwidth = vscrollbar.Width;
        }

        {
          _list = new ListView();
          tab.tabsheet.Controls.Add(_list);
          _list.Left = 2;
          _list.Top = top;
          _list.Width = tab.tabsheet.ClientRectangle.Width - 4;
          // The list fills the tab except for a bottom strip of 50 px, or 100 px in VGA mode,
          // where the label sits.
          _list.Height = tab.tabsheet.ClientRectangle.Height - (50 * VGAFontSize);
          _list.Activation = ItemActivation.TwoClick;
          _list.CheckBoxes = true;
          _list.FullRowSelect = true;
          _list.HeaderStyle = ColumnHeaderStyle.None;
          _list.View = View.Details;
          _list.Columns.Add(ConfigParser.Instance.GetLangValue("[plug.selector]columnname"), _list.Width-scrollwidth-2, HorizontalAlignment.Left);
          _list.SelectedIndexChanged +=new EventHandler(list_SelectedIndexChanged);

          // Loaded plugins start checked, and DefaultChecked records that so ReadConfig can detect
          // a change.
          foreach(mChatPlugin p in Global.Plugins._plugins.Values)
          {
            MyListViewItem item = new MyListViewItem();
            item.Text = p.Name();
            item.PluginDLLName = p.GetType().Module.Name;
            item.DefaultChecked = true;
            item.Checked = true;

            _list.Items.Add(item);
          }

          // Disabled plugins start unchecked and come in Hashtable order, which is not sorted.
          foreach(string dllname in _plugins.Keys)
          {
            MyListViewItem item = new MyListViewItem();
            item.Text = (string)_plugins[dllname];
            item.PluginDLLName = dllname;
            item.DefaultChecked = false;
            item.Checked = false;

            _list.Items.Add(item);
          }
        }

        {
          _label = new Label();
          tab.tabsheet.Controls.Add(_label);
          _label.Left = 2;
          _label.Top = top + _list.Height;
          _label.Width = tab.tabsheet.ClientRectangle.Width - 4;
          _label.Height = 50 * VGAFontSize;
          _label.Text = ConfigParser.Instance.GetLangValue("[plug.selector]labelname");
        }
      }
      catch(System.Exception exc)
      {
        // A failure while building the tab is only logged; an empty section is still returned.
        ConfigParser.Instance.ALog(exc.Message);
      }

      return new mgsViewTreeSettings_Section();
    }

    public mgsViewTreeSettings_Section MinimalConfig()
    {
      return new mgsViewTreeSettings_Section();
    }

    public void ReadConfig()
    {
      // Nothing is saved unless at least one checkbox differs from its starting state.
      bool changed = false;

      foreach(MyListViewItem item in _list.Items)
      {
        if(item.Checked != item.DefaultChecked)
        {
          changed = true;

          break;
        }
      }

      if(changed == true)
      {
        System.Text.StringBuilder disabled = new System.Text.StringBuilder(100);
        System.Collections.ArrayList plginfo = new System.Collections.ArrayList();

        // Every unchecked row is written, including rows that were already disabled, because the
        // setting and the file are replaced in full.
        foreach(MyListViewItem item in _list.Items)
        {
          if(item.Checked == false)
          {
            disabled.Append(item.PluginDLLName + " ");

            // These name/display pairs are the format GetPluginName reads back in the next
            // StartConfig.
            plginfo.Add(item.PluginDLLName);
            plginfo.Add(item.Text);
          }
        }

        ConfigParser.Instance.settings_disabledplugins = disabled.ToString();

        string fullfilename = ConfigParser.Instance.settings_apppath + "disabledplugins.txt";

        // Append is false, so the file is overwritten each time.
        System.IO.StreamWriter f = new System.IO.StreamWriter(fullfilename, false, System.Text.Encoding.Default);

        try
        {
          for(int i=0; i<plginfo.Count; i++)
          {
            f.WriteLine((string)plginfo[i]);
          }
        }
        catch(System.Exception exc)
        {
          ConfigParser.Instance.ALog("Error while reading disabledplugins.txt(" + exc.Message + ")");
        }
        finally
        {
          if(f != null) f.Close();
        }

        MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.selector]exitmess"), "Selector");
      }
    }

    public void CloseConfig()
    {
      // The null checks cover a StartConfig that failed before creating the controls.
      if(_list != null) {_list.Dispose(); }
      if(_label != null) {_label.Dispose(); }
    }

    public void Start()
    {
    }

    public string Name()
    {
      return "Plugin selection";
    }

    public void Stop()
    {
    }

    private void list_SelectedIndexChanged(object sender, EventArgs e)
    {
      if(_label != null)
      {
        if(_list.SelectedIndices.Count > 0)
        {
          // Only the first selected row is used: the label keeps its base text and adds that row's
          // module name on a new line.
          MyListViewItem lvitem = _list.Items[_list.SelectedIndices[0]] as MyListViewItem;

          _label.Text = ConfigParser.Instance.GetLangValue("[plug.selector]labelname") + "\n" + lvitem.PluginDLLName;
        }
      }
    }
  } 
}
