/*
 * A bottom-anchored pop-up menu of icon-and-caption rows drawn by one mgsViewTree. CreateMenu
 * turns caption/image pairs into mgsMenuItem objects through mgsMenuItems, which puts each item's
 * node in the tree and its object in a list at the same position. The form then sizes itself to
 * the measured rows and takes focus. A tap or Enter runs the item's OnClick and closes the form,
 * and losing focus also closes it, so each instance shows one menu.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

using mChat.Core;
using mChat.Controls.mgsView;

namespace mChat.Interface
{
	public class mgsPopupMenu : Form
	{
		private mgsViewTree tree;
		public mgsMenuItems MenuItems;
		public mgsPopupMenu()
		{
			InitializeComponent();
			InitControls();
		}

		/// <summary>
		/// Images is cleared before the tree is disposed; that bitmap is assigned from outside
		/// through the Images property.
		/// </summary>
		protected override void Dispose(bool disposing ) {
			if (this.tree != null) {
				this.tree.Images=null;
				this.tree.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.ClientSize = new Size(240, 294);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.Deactivate +=new EventHandler(mgsPopupMenu_Deactivate);

		}

		private void InitControls() {
			int imgHeight;
			// The form first fills the working area so the tree can lay out rows at full width;
			// CreateMenu later shrinks it to the measured size.
			this.Height=Screen.PrimaryScreen.WorkingArea.Height;
			this.Width=Screen.PrimaryScreen.WorkingArea.Width;

			// VGA mode doubles the row image height from 16 to 32.
			imgHeight = mChat.Core.ConfigParser.Instance.settings_vgamode ? 32: 16;
			tree = new mgsViewTree(new Rectangle(0,0,Width,Height), imgHeight);
			(tree.templates[0] as mgsViewTemplateColumn).ImagesHeight = imgHeight;


			(tree.items as mgsViewItemNodesCollection).ColumnCount=1;
			tree.HideEmptyGroup=false;
			tree.BorderStyle = BorderStyle.FixedSingle;

			tree.OnNodeClick += new EventHandler(tree_OnNodeClick);
			tree.KeyDown +=new KeyEventHandler(tree_KeyDown);
			// Sorting is off so node order matches insertion order, which keeps tree positions
			// equal to mgsMenuItems positions.
			tree.Nodes.DisableSorting=true;

			this.Controls.Add(tree);
			this.MenuItems = new mgsMenuItems(this.tree);
		}
		private void tree_KeyDown(object sender, KeyEventArgs e) {
			if (tree.SelectedNode == null) {
				return;
			}

			if (e.KeyCode == Keys.Return) {
				this.OnSelectNode();
			}
		}

		private void tree_OnNodeClick(object sender, EventArgs e)
		{
			OnSelectNode();
		}

		private void OnSelectNode()
		{
			if (tree.SelectedNode==null) return;

			// The tag was set to the owning mgsMenuItem in its constructor. The handler runs
			// before the form closes.
			mgsMenuItem mi = (mgsMenuItem)tree.SelectedNode.Tag;
			mi.Click();
			this.Close();
		}

		public System.Drawing.Bitmap Images
		{
			get {
				return this.tree.Images;
			}
			set {
				this.tree.Images=value;
			}
		}

		/// <summary>
		/// Items come in pairs: even index is the image index as text, odd index is the caption,
		/// e.g. {"3","Open","5","Delete"} gives two items. There must be at least one pair, because
		/// Nodes[0] is selected below.
		/// </summary>
		public void CreateMenu(string[] items, Point coords) {
			mgsMenuItem t;
			mgsViewTreeNode tn;
			for (int j=0; j<items.Length; j+=2) {
				t = new mgsMenuItem(items[j+1], Convert.ToInt32(items[j]));
				this.MenuItems.Add(t);
			}

			this.tree.ForceRefreshItems();

			int realwidth=0, realheight=0;
			int lasttop = Screen.PrimaryScreen.WorkingArea.Height;
			int lastwidth=0;
			int l;
			for (int i = 0; i < this.tree.Nodes.Count; i++) {
				tn = this.tree.Nodes[i];

				// Height adds the first block of each multi-block row, and width is the furthest
				// right edge of the second-to-last block.
				if (tn.blocks.Count > 1) {
					realheight+=tn.blocks[0].ClientRectangle.Height;
					l =  tn.blocks[tn.blocks.Count-2].ClientRectangle.X+
						tn.blocks[tn.blocks.Count-2].ClientRectangle.Width;

					if (realwidth < l) {
						realwidth = l;
					}

				}
			}

			// Adds 2 pixels for the FixedSingle border.
			realheight+=2;

			if (realwidth>Screen.PrimaryScreen.WorkingArea.Width) {
				realwidth=Screen.PrimaryScreen.WorkingArea.Width-2;
			}
			if (realheight>Screen.PrimaryScreen.WorkingArea.Height) {
				realheight=Screen.PrimaryScreen.WorkingArea.Height-2;
			}

			// Only coords.X is used for placement. The bottom edge sits on the bottom of the
			// working area.
			lasttop = Screen.PrimaryScreen.WorkingArea.Height-realheight;
			lastwidth=Screen.PrimaryScreen.WorkingArea.Width;
			this.Height=realheight;
			this.Width=realwidth;
			this.Top=lasttop;
			this.Left=coords.X;
			this.tree.SetSize(new Rectangle(0, 0, realwidth, realheight));

			this.tree.SelectedNode=this.tree.Nodes[0];
			this.tree.ForceRefreshItems();



			// Focus moves to the tree after Show so that keys reach tree_KeyDown. From then on,
			// any loss of activation closes the menu.
			this.Show();
			this.tree.Focus();
		}

		private void mgsPopupMenu_Deactivate(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}



	public class mgsMenuItem
	{
		public mgsViewTreeNode _node;
		public object Tag;
		public mgsViewTree _parent;
		public event EventHandler OnClick;
		public void Click() {
			if (OnClick != null) {
				OnClick(this, new System.EventArgs());
			}
		}

		public mgsMenuItem(string caption, int imageindex) {
			// The node refers back to this item through Tag, which is how OnSelectNode finds the
			// handler to run.
			this._node = new mgsViewTreeNode();
			this._node.Text = caption;
			this._node.ImageIndex = imageindex;
			this._node.IsGroup = false;
			this._node.Tag = this;
		}
	}

	public class mgsMenuItems
	{
		private System.Collections.ArrayList _elems;
		private mgsViewTree _tree;

		public virtual void Clear()
		{
			this._elems.Clear();
		}

		public mgsMenuItems(mgsViewTree tree) {
			this._elems = new System.Collections.ArrayList();
			this._tree = tree;
		}

		public virtual mgsMenuItem this[int key]
		{
			get
			{
				return (mgsMenuItem)this._elems[key];
 			}
			set
			{
				// An index at or past Count is ignored rather than stored.
				if(this._elems.Count> key)
					this._elems[key]=value;
			}
		}

		public virtual int Add(mgsMenuItem item)
		{
			item._parent=this._tree;
			// A null parent makes the node a top-level row. The returned value is the list index,
			// which matches the node's tree position.
			this._tree.Add(null,item._node);
			return this._elems.Add(item);
		}

		public void Remove(int pos) {
			if (pos<this._elems.Count) {
				if (pos >= 0) {
					this._elems.RemoveAt(pos);
				}
				// The tree node at the same position is removed as well, because both lists are
				// kept in the same order.
				this._tree.Nodes.Remove(pos);
			}
		}

		public virtual int Count
		{
			get
			{
				return this._elems.Count;
			}
		}
	}
}
