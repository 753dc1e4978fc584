/*
 * Holds the collections a view uses for its content. Templates are stored under integer ids, and
 * items are stored in order. Each item hands its value to the template it names, which lays the
 * value out into blocks through CalcModule. mgsViewItemNodesCollection replaces that per-item pass
 * with one walk over the visible tree nodes. It lays them out in one column, or in two columns by
 * pairing neighbouring leaves. It then marks the node collection's cache for rebuilding.
 */
using System.Collections;
using mChat.Controls.mgsView;
using System.Drawing;

namespace mChat.Controls.mgsView {
  /// <summary>
  /// Ids come from Add as 0, 1, 2 and so on, in insertion order. Reading an id that was never added
  /// returns null.
  /// </summary>
  public class mgsViewTemplateCollection {

    private Hashtable _elems;

    public mgsViewTemplateCollection() {
      _elems = new Hashtable();
    }

    public ImgsViewTemplate this[int key] {
      get {
        return (ImgsViewTemplate)(_elems[key]);
      }
      // Removing the key first lets the setter both replace an existing template and add a new key
      // without a duplicate-key exception.
      set {
        _elems.Remove(key);
        _elems.Add(key, value);
      }
    }

    /// <summary>
    /// The id is the count before insertion, so it equals the new template's position among those
    /// added.
    /// </summary>
    public int Add(ImgsViewTemplate block) {
      int pos = _elems.Count;
      _elems.Add(pos, block);
      return pos;
    }

    public int Count {
      get {
        return _elems.Count;
      }
    }

  }

  public class mgsViewItem {

    public object Tag;
    private object _itemvalue;
    public int TemplateID;
    public int ItemNo;
    public Color BackColor = Color.White, ForeColor = Color.Black;

    /// <summary>
    /// A string argument binds to this overload rather than the object one. Both store the value
    /// unchanged.
    /// </summary>
    public mgsViewItem(string text, int template) {
      _itemvalue = text;
      TemplateID = template;
    }

    public mgsViewItem(object val, int template) {
      _itemvalue = val;
      TemplateID = template;
    }

    /// <summary>
    /// Colours are pushed into the shared template before layout, so each item's own ForeColor and
    /// BackColor apply to the blocks it produces.
    /// </summary>
    public void CalcItem(ImgsViewBlockCollection blocks, mgsViewTemplateCollection templates, mgsViewFontCollection fonts) {
      templates[TemplateID].SetColors(ForeColor, BackColor);
      templates[TemplateID].CalcModule(new object[] { _itemvalue }, ref blocks, ref templates, ref fonts);
    }

    public string Text {
      get {
        // Throws a NullReferenceException when the item was created with a null value.
        return _itemvalue.ToString();
      }
      set {
        _itemvalue = value;
      }
    }
    public object Value {
      get {
        return _itemvalue;
      }
      set {
        _itemvalue = value;
      }
    }
  }

  /// <summary>
  /// Keeps items in list order. Indexes shift on Insert, and Add returns the new item's index.
  /// </summary>
  public class mgsViewItemCollection : ImgsViewItemCollection {

    private ArrayList _elems;

    public mgsViewItemCollection() {
      _elems = new ArrayList();
    }

    public void Clear() {
      _elems.Clear();
    }

    public mgsViewItem this[int key] {
      get {
        return (mgsViewItem)(_elems[key]);
      }
      set {
        _elems[key] = value;
      }
    }

    public void Insert(int position, mgsViewItem item) {
      _elems.Insert(position, item);
    }

    public int Add(mgsViewItem block) {
      return _elems.Add(block);
    }

    public int Count {
      get {
        return _elems.Count;
      }
    }

    /// <summary>
    /// Lays out each item in list order through its own template.
    /// </summary>
    public virtual void RecalcItems(ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templates, ref mgsViewFontCollection fonts) {
      for (int i = 0; i < this.Count; i++) {
        this[i].CalcItem(blocks, templates, fonts);
      }
    }
  }

  public class mgsViewItemNodesCollection : mgsViewItemCollection {
    /// <summary>
    /// NodeFirstSpace is the indent passed for nodes below level 0. Level-0 leaves always get an
    /// indent of 2.
    /// </summary>
    public int NodeFirstSpace = 16;
    public int ColumnCount = 2;
    public bool HideEmptyGroup = true;

    public int TemplateID;

    public override void RecalcItems(ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templates, ref mgsViewFontCollection fonts) {
      // Only ColumnCount 1 or 2 produces a layout. Any other value leaves the blocks untouched.
      if (ColumnCount == 2)
        RecalcItems_2(ref blocks, ref templates, ref fonts);
      if (ColumnCount == 1)
        RecalcItems_1(ref blocks, ref templates, ref fonts);
    }

    /// <summary>
    /// Skips hidden nodes. A leaf goes to the template as {indent, node} and a group as {node}.
    /// With HideEmptyGroup set, a group with no visible children has its blocks cleared instead of
    /// laid out.
    /// </summary>
    public void RecalcItems_1(ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templates, ref mgsViewFontCollection fonts) {
      mgsViewTreeNodesCollection nodes = (blocks as mgsViewNodeCollection).Values;

      for (int i = 0; i < nodes.Count; i++) {
        mgsViewTreeNode node = nodes[i];
        if (!node.Visible) continue;
        if (!node.IsGroup) {
          if (node.Level == 0)
            templates[TemplateID].CalcModule(new object[] { 2, node }, ref blocks, ref templates, ref fonts);
          else
            templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, node }, ref blocks, ref templates, ref fonts);
        }
        else {
          if (this.HideEmptyGroup) {
            if (node.VisibleChildCount > 0)
              templates[TemplateID].CalcModule(new object[] { node }, ref blocks, ref templates, ref fonts);
            else
              node.blocks.Clear();
          }
          else
            templates[TemplateID].CalcModule(new object[] { node }, ref blocks, ref templates, ref fonts);
        }
      }
      (blocks as mgsViewNodeCollection).cache_bad = true;
    }

    /// <summary>
    /// Lays leaves out two per row where possible. Unpaired leaves and groups use the same
    /// single-node modules as RecalcItems_1.
    /// </summary>
    public void RecalcItems_2(ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templates, ref mgsViewFontCollection fonts) {
      mgsViewTreeNodesCollection nodes = (blocks as mgsViewNodeCollection).Values;

      for (int i = 0; i < nodes.Count; i++) {
        mgsViewTreeNode node = nodes[i];
        if (!node.Visible) continue;
        if (!node.IsGroup) {
          mgsViewTreeNode partner = null;
          int j = i + 1;
          // The scan stops at the first visible node after i; j reaches the end when there is none.
          for (; j < nodes.Count; j++) {
            partner = nodes[j];
            if (partner.Visible) break;
          }
          // A leaf pairs only with a following leaf at the same or a deeper level. For example,
          // leaves at indexes 3 and 5 at level 1, with index 4 hidden, give {16, nodes[3], nodes[5]}.
          if (j < nodes.Count && !partner.IsGroup && partner.Level >= node.Level) {
            if (node.Level == 0)
              templates[TemplateID].CalcModule(new object[] { 2, node, partner }, ref blocks, ref templates, ref fonts);
            else
              templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, node, partner }, ref blocks, ref templates, ref fonts);
            // Moving i to the partner's index, followed by the loop's i++, keeps the partner from
            // being laid out again.
            i = j;
            continue;
          }
        }
        if (node.IsGroup) {
          if (this.HideEmptyGroup) {
            if (node.VisibleChildCount > 0)
              templates[TemplateID].CalcModule(new object[] { node }, ref blocks, ref templates, ref fonts);
            else
              node.blocks.Clear();
          }
          else
            templates[TemplateID].CalcModule(new object[] { node }, ref blocks, ref templates, ref fonts);
        }
        else {
          if (node.Level == 0)
            templates[TemplateID].CalcModule(new object[] { 2, node }, ref blocks, ref templates, ref fonts);
          else
            templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, node }, ref blocks, ref templates, ref fonts);
        }
      }
      (blocks as mgsViewNodeCollection).cache_bad = true;
    }
  }

  /// <summary>
  /// Holds a request id together with a flag telling whether the request is an authorization
  /// request.
  /// </summary>
  public class mgsViewItemTag {

    public bool IsAuthorizationRequest;
    public uint RequestID;
  }
}
