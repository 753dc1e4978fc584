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
    private System.Windows.Forms.ListView _list = null;
    private System.Windows.Forms.Label _label = null;

    private System.Collections.Hashtable _plugins;

    public PluginSelectorPlugin()
    {
      _plugins = new System.Collections.Hashtable();
    }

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

        if(System.IO.File.Exists(fullfilename))
        {  
          System.IO.StreamReader f = new System.IO.StreamReader(fullfilename, System.Text.Encoding.Default);

          try
          {
            string ln1 = string.Empty;

            while((ln1 = f.ReadLine()) != null)
            {
              if(ln1.Length > 0)
                plginfo.Add(ln1);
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

        string nplugins = ConfigParser.Instance.settings_disabledplugins;

        string[] curr = nplugins.Split(' ');

        if(curr.Length > 0)
        {
          for(int i=0; i<curr.Length; i++)
          {
            if(curr[i].Length > 0)
            {
              string trim = curr[i];
              string tr = trim.Trim(' ');

              string pname = GetPluginName(plginfo, tr);

              _plugins[tr] = pname;
            }
          }
        }

        mgsTabItem tp1 = tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.selector]tabname"), Color.LightGray);
        tp1.Tag = this;

        int width = 0;

        int top = 2;

        int VGAFontSize = ((ConfigParser.Instance.settings_vgamode == true) && (ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode", false) == false)) ? 2 : 1;

        {
          VScrollBar vscrollbar = new VScrollBar();

          width = vscrollbar.Width;
        }

        {
          _list = new ListView();
          tp1.tabsheet.Controls.Add(_list);
          _list.Left = 2;
          _list.Top = top;
          _list.Width = tp1.tabsheet.ClientRectangle.Width - 4;
          _list.Height = tp1.tabsheet.ClientRectangle.Height - (50 * VGAFontSize);
          _list.Activation = ItemActivation.TwoClick;
          _list.CheckBoxes = true;
          _list.FullRowSelect = true;
          _list.HeaderStyle = ColumnHeaderStyle.None;
          _list.View = View.Details;
          _list.Columns.Add(ConfigParser.Instance.GetLangValue("[plug.selector]columnname"), _list.Width-width-2, HorizontalAlignment.Left);
          _list.SelectedIndexChanged +=new EventHandler(list_SelectedIndexChanged);

          foreach(mChatPlugin p in Global.Plugins._plugins.Values)
          {
            MyListViewItem l1 = new MyListViewItem();
            l1.Text = p.Name();
            l1.PluginDLLName = p.GetType().Module.Name;
            l1.DefaultChecked = true;
            l1.Checked = true;

            _list.Items.Add(l1);
          }

          foreach(string tr in _plugins.Keys)
          {
            MyListViewItem l1 = new MyListViewItem();
            l1.Text = (string)_plugins[tr];
            l1.PluginDLLName = tr;
            l1.DefaultChecked = false;
            l1.Checked = false;

            _list.Items.Add(l1);
          }
        }

        {
          _label = new Label();
          tp1.tabsheet.Controls.Add(_label);
          _label.Left = 2;
          _label.Top = top + _list.Height;
          _label.Width = tp1.tabsheet.ClientRectangle.Width - 4;
          _label.Height = 50 * VGAFontSize;
          _label.Text = ConfigParser.Instance.GetLangValue("[plug.selector]labelname");
        }
      }
      catch(System.Exception exc)
      {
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
      bool bchanged = false;

      foreach(MyListViewItem lvi1 in _list.Items)
      {
        if(lvi1.Checked != lvi1.DefaultChecked)
        {
          bchanged = true;

          break;
        }
      }

      if(bchanged == true)
      {
        System.Text.StringBuilder sb1 = new System.Text.StringBuilder(100);
        System.Collections.ArrayList plginfo = new System.Collections.ArrayList();

        foreach(MyListViewItem lvi1 in _list.Items)
        {
          if(lvi1.Checked == false)
          {
            sb1.Append(lvi1.PluginDLLName + " ");

            plginfo.Add(lvi1.PluginDLLName);
            plginfo.Add(lvi1.Text);
          }
        }

        ConfigParser.Instance.settings_disabledplugins = sb1.ToString();

        string fullfilename = ConfigParser.Instance.settings_apppath + "disabledplugins.txt";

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
          MyListViewItem lvitem = _list.Items[_list.SelectedIndices[0]] as MyListViewItem;

          _label.Text = ConfigParser.Instance.GetLangValue("[plug.selector]labelname") + "\n" + lvitem.PluginDLLName;
        }
      }
    }
  } 
}
