/*
 * Builds a settings tree from pipe-separated descriptor strings and lets the user edit each option
 * in place. AddSettingsNode parses a descriptor, finds or creates its group node, and attaches a
 * mgsViewTreeSettingsData that holds the option's current value. A click on the option's control
 * block, or Return on a selected option, goes to OpenControl. OpenControl flips check boxes
 * directly; for other types it creates a mgsViewTreeSettings_TextBox, which lays a TextBox or
 * ComboBox over the node's block. The tree keeps that helper in _current_control, and closing it
 * writes the entered text back into the option's data.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using mChat.Controls.mgsView;
using OpenNETCF.Win32;
using mChat.Core;

namespace mChat.Controls {

  /// <summary>
  /// A single-column tree with selection turned off, whose leaf nodes carry their option data in
  /// Tag.
  /// </summary>
  public class mgsViewTreeSettings : mgsViewTree {

    /// <summary>
    /// Holds the editor that is open, or null. Only one editor is tracked at a time, and it is
    /// cleared when vs changes value.
    /// </summary>
    private mgsViewTreeSettings_TextBox _current_control = null;
    private int IconsSize = 16;

    /// <summary>
    /// IconsSize is both the image height of the settings template and the cell width used to cut
    /// check box images from the image strip in OpenControl.
    /// </summary>
    public mgsViewTreeSettings(Rectangle size, int IconsSize) {
      this.InitComponent(false, false);
      this.items = new mgsViewItemNodesCollection();
      mgsViewNodeCollection nc = new mgsViewNodeCollection();
      nc.owner = this;
      nc.Values.DisableSorting = true;
      this.blocks = nc;
      this.templates = new mgsViewTemplateCollection();
      this.fonts = new mgsViewFontCollection();
      (items as mgsViewItemNodesCollection).TemplateID = this.AddTemplate(new mgsViewTemplateSettings());
      (templates[(items as mgsViewItemNodesCollection).TemplateID] as mgsViewTemplateSettings).ImagesHeight = IconsSize;
      this.IconsSize = IconsSize;
      this.ColumnsCount = 1;
      // The base tree handler is added first, so it runs before this class's handler on every
      // block click.
      this.BlockClick += new mgsViewOnClick(this.mgsViewTree_BlockClick);
      this.BlockClick += new mgsViewOnClick(this.mgsViewTreeSettings_BlockClick);
      this.KeyUp += new KeyEventHandler(this.mgsViewTreeSettings_KeyUp);
      // Any value change on vs closes the open editor and commits its text, since the editor was
      // placed using the block's coordinates at the time it opened.
      this.vs.ValueChanged += new EventHandler(this.vs_ValueChanged);
      this._enable_select = false;
      this._onlyfullblockdraw = true;
      this.SetSize(size);
    }

    /// <summary>
    /// StopEdit commits the text before the reference is dropped, so edits are not lost when the
    /// view moves.
    /// </summary>
    private void vs_ValueChanged(object sender, EventArgs e) {
      if (this._current_control != null) {
        this._current_control.StopEdit();
        this._current_control = null;
      }
    }

    /// <summary>
    /// Only Return on a selected leaf whose Tag is exactly mgsViewTreeSettingsData opens an editor.
    /// Groups, untagged nodes and subclasses of that type are ignored.
    /// </summary>
    private void mgsViewTreeSettings_KeyUp(object sender, KeyEventArgs e) {
      if (e.KeyCode != Keys.Return)
        return;
      bool is_group = false;
      if (this._SelectedNode != null) {
        is_group = this._SelectedNode.IsGroup;
      }
      else
        return;
      if (is_group)
        return;
      if (this._SelectedNode.Tag == null)
        return;
      if (this._SelectedNode.Tag.GetType() != typeof(mgsViewTreeSettingsData))
        return;
      mgsViewTreeSettingsData dt = (mgsViewTreeSettingsData)this._SelectedNode.Tag;
      this.OpenControl(dt);
      // Marks the key handled only when an editor was actually opened.
      e.Handled = true;
    }

    /// <summary>
    /// Reacts only when the clicked block is the option's own control_block. Clicks on a node's
    /// caption or on other blocks do nothing here.
    /// </summary>
    private void mgsViewTreeSettings_BlockClick(object sender, mgsViewClickData eventdata) {
      if (eventdata.BlockID == -1 | eventdata.block == null)
        return;
      object owner = eventdata.block.owner;
      if (owner == null)
        return;
      if (owner.GetType() != typeof(mgsViewTreeSettingsData))
        return;
      mgsViewTreeSettingsData dt = (mgsViewTreeSettingsData)owner;
      if (dt.control_block != eventdata.block)
        return;
      this.OpenControl(dt);
    }

    /// <summary>
    /// Check boxes toggle selected_value between "True" and "False" and swap the image cell. With
    /// IconsSize 16, "True" shows the cell at x = 224 and "False" the cell at x = 240. Colour and
    /// caption-only options do nothing. Every other style opens a floating editor.
    /// </summary>
    private void OpenControl(mgsViewTreeSettingsData dt) {
      switch (dt.ControlStyle) {
        case mgsViewControlTypes.Checkbox:
          if (dt.selected_value == "True") {
            dt.selected_value = "False";
            dt.control_block.ImageRectangle = new Rectangle(this.IconsSize * 15, 0, this.IconsSize, this.IconsSize);
          }
          else {
            dt.selected_value = "True";
            dt.control_block.ImageRectangle = new Rectangle(this.IconsSize * 14, 0, this.IconsSize, this.IconsSize);
          }
          // Focus returns to the tree so arrow keys keep moving through the options after a
          // toggle.
          this.Focus();
          this.Invalidate();
          break;
        case mgsViewControlTypes.None:
        case mgsViewControlTypes.Color:
          break;
        default:
          mgsViewTreeSettings_TextBox editor = new mgsViewTreeSettings_TextBox();
          if (dt.ControlStyle == mgsViewControlTypes.Combobox) {
            // For combo boxes the editor covers the block before the last one, and StartEdit later
            // widens it by the control block's width. Text and password editors cover only the
            // last block.
            editor.block = dt.node.blocks[dt.node.blocks.Count - 2];
          }
          else {
            editor.block = dt.node.blocks[dt.node.blocks.Count - 1];
          }
          editor.dt = dt;
          editor.parent = this;
          editor.StartEdit(dt.ControlStyle);
          this._current_control = editor;
          break;
      }
    }

    /// <summary>
    /// Reads and writes go to the open editor. With no editor open, the getter returns String.Empty
    /// and the setter does nothing.
    /// </summary>
    public override string Text {
      get {
        if (this._current_control != null)
          return this._current_control.Text;
        return String.Empty;
      }
      set {
        if (this._current_control != null)
          this._current_control.Text = value;
      }
    }

    /// <summary>
    /// Replaces the tree's nodes with a new, unsorted collection and returns it so the caller can
    /// fill it.
    /// </summary>
    public mgsViewNodeCollection CreateNewNodes() {
      mgsViewNodeCollection nc = new mgsViewNodeCollection();
      nc.Values.DisableSorting = true;
      this.SetNodes(nc);
      return nc;
    }

    public mgsViewNodeCollection GetNodes() {
      return (mgsViewNodeCollection)this.blocks;
    }

    /// <summary>
    /// owner is set before the collection is installed, so the nodes can reach this tree.
    /// </summary>
    public void SetNodes(mgsViewNodeCollection nd) {
      nd.owner = this;
      this.blocks = nd;
    }

    /// <summary>
    /// Descriptor fields split on '|': [0] group caption key, [1] config key, [2] caption key, [3]
    /// integer percent, [4] control code, [5] default value, [6...] combo entries. For example,
    /// "G|k|c|50|3|x|x|y" gives a combo box with entries x and y. With fewer than five fields, or a
    /// non-numeric [3], an exception is thrown.
    /// </summary>
    public void AddSettingsNode(string descriptor) {
      char[] separat = { '|' };
      string[] fields = descriptor.Split(separat);
      // Descriptors that name the same group caption share one group node, found by its translated
      // caption. A new group starts collapsed.
      mgsViewTreeNode group_node = this.Nodes.FindByCaption(ConfigParser.Instance.GetLangValue(fields[0]), true);
      mgsViewTreeNode node;
      mgsViewTreeSettingsData data;
      if (group_node == null) {
        group_node = new mgsViewTreeNode();
        group_node.IsGroup = true;
        group_node.Text = ConfigParser.Instance.GetLangValue(fields[0]);
        group_node.Collapsed = true;
        group_node.ImageIndex = 0;
        this.Nodes.Add(group_node);
      }
      node = new mgsViewTreeNode();
      node.Text = ConfigParser.Instance.GetLangValue(fields[2]);
      data = new mgsViewTreeSettingsData();
      data.value = fields;
      data.node = node;
      // A code other than "1" to "5" leaves ControlStyle at the value mgsViewTreeSettingsData
      // starts with.
      switch (fields[4]) {
        case "1":
          data.ControlStyle = mgsViewControlTypes.Checkbox;
          break;
        case "2":
          data.ControlStyle = mgsViewControlTypes.Textbox;
          break;
        case "3":
          data.ControlStyle = mgsViewControlTypes.Combobox;
          break;
        case "4":
          data.ControlStyle = mgsViewControlTypes.Color;
          break;
        case "5":
          data.ControlStyle = mgsViewControlTypes.PasswordText;
          break;
      }
      data.percent = int.Parse(fields[3]);
      // The stored configuration value wins. The default in [5] is read only when the config has
      // no value for the key.
      data.selected_value = ConfigParser.Instance[fields[1]];
      if (data.selected_value == null)
        data.selected_value = fields[5];
      node.Tag = data;
      this.Add(group_node, node);
    }

    public void AddSettingsNode(string[] descriptors) {
      foreach (string descriptor in descriptors) {
        this.AddSettingsNode(descriptor);
      }
    }

    /// <summary>
    /// Copies the open editor's text into its data without closing the editor. Otherwise
    /// selected_value changes only when the editor closes.
    /// </summary>
    public void ReadSettings() {
      if (_current_control != null) {
        this._current_control.dt.selected_value = this._current_control.Text;
      }
    }
  }

  /// <summary>
  /// Owns one floating edit control for one option. It is created and removed on every edit.
  /// </summary>
  internal class mgsViewTreeSettings_TextBox {

    public mgsViewBlock block = null;
    public mgsViewTreeSettingsData dt = null;
    public mgsViewTreeSettings parent = null;

    private Control tb = null;

    /// <summary>
    /// Set while tb_LostFocus runs, so a LostFocus raised during the control's removal does not
    /// commit a second time.
    /// </summary>
    private bool committing = false;

    /// <summary>
    /// Creates the control for the option type and places it over block. Its height comes from the
    /// option's control_block, and its initial text comes from block.Text (for a password, from the
    /// stored selected_value, as block.Text holds the asterisks). Combo entries come from
    /// descriptor fields 6 onward and cannot be edited freely.
    /// </summary>
    public void StartEdit(mgsViewControlTypes type) {
      if (type == mgsViewControlTypes.Textbox) {
        tb = new TextBox();
        (tb as TextBox).KeyDown += new KeyEventHandler(tb_KeyDown);
        // On the "MSP" device text boxes never commit on focus loss. Editing ends through Up, Down
        // or StopEdit, and the tree's TabStop is turned off meanwhile.
        if (Global.RunningDevice != "MSP")
          tb.LostFocus += new EventHandler(this.tb_LostFocus);
        else
          this.parent.TabStop = false;
      }
      if (type == mgsViewControlTypes.PasswordText) {
        tb = new TextBox();
        (tb as TextBox).PasswordChar = '*';
        (tb as TextBox).KeyDown += new KeyEventHandler(tb_KeyDown);
        if (Global.RunningDevice != "MSP")
          tb.LostFocus += new EventHandler(this.tb_LostFocus);
        else
          this.parent.TabStop = false;
      }
      if (type == mgsViewControlTypes.Combobox) {
        tb = new ComboBox();
        for (int i = 6; i < this.dt.value.Length; i++) {
          (tb as ComboBox).Items.Add(this.dt.value[i]);
        }
        (tb as ComboBox).DropDownStyle = ComboBoxStyle.DropDownList;
        tb.LostFocus += new EventHandler(this.tb_LostFocus);
      }
      tb.Top = this.parent.Top + this.block.AbsTop - this.parent.Top;
      tb.Left = this.parent.Left + this.block.ClientRectangle.X;
      tb.Width = this.block.ClientRectangle.Width;
      tb.Height = this.dt.control_block.ClientRectangle.Height;
      tb.Text = (type == mgsViewControlTypes.PasswordText) ? this.dt.selected_value : this.block.Text;
      this.parent.Controls.Add(tb);
      if (type == mgsViewControlTypes.Combobox) {
        tb.Width += this.dt.control_block.ClientRectangle.Width;
        (tb as ComboBox).Show();
      }
      tb.Focus();
    }

    /// <summary>
    /// The LostFocus handler is detached before the commit, so disposing the control cannot commit
    /// a second time. Calling with no open control does nothing.
    /// </summary>
    public void StopEdit() {
      if (this.tb == null)
        return;
      this.tb.LostFocus -= new EventHandler(this.tb_LostFocus);
      this.tb_LostFocus(this, null);
    }

    /// <summary>
    /// Up and Down end the edit so that the arrow keys can move through the tree again.
    /// </summary>
    private void tb_KeyDown(object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.Down | e.KeyCode == Keys.Up) {
        this.tb_LostFocus(sender, null);
        e.Handled = true;
        this.parent.TabStop = true;
      }
    }

    /// <summary>
    /// Commits the text and tears the control down. The control is removed, its text is saved, and
    /// then it is disposed and nulled. The parent is repainted to show the new value.
    /// </summary>
    private void tb_LostFocus(object sender, EventArgs e) {
      if (this.committing)
        return;
      this.committing = true;
      this.parent.Controls.Remove(this.tb);
      // Passwords are shown as the same number of asterisks, so "abc" is shown as "***", while
      // selected_value keeps the real text.
      if (this.dt.ControlStyle == mgsViewControlTypes.PasswordText)
        this.dt.visible_value = GetPassChar(this.tb.Text);
      else
        this.dt.visible_value = this.tb.Text;
      this.dt.selected_value = this.tb.Text;
      this.tb.Dispose();
      this.tb = null;
      this.parent.Invalidate();
      this.parent.TabStop = true;
      this.committing = false;
    }

    private string GetPassChar(string text) {
      string st = String.Empty;
      for (int i = 0; i < text.Length; i++) {
        st += "*";
      }
      return st;
    }

    /// <summary>
    /// While a control is open this is its live text. After closing it falls back to the committed
    /// selected_value.
    /// </summary>
    public string Text {
      get {
        if (this.tb != null)
          return this.tb.Text;
        return this.dt.selected_value;
      }
      set {
        if (this.tb != null)
          this.tb.Text = value;
      }
    }
  }

  /// <summary>
  /// Pairs a section name with its descriptor strings.
  /// </summary>
  public class mgsViewTreeSettings_Section {

    public string name = String.Empty;
    public string[] value;
  }
}
