// The custom-drawn views and the tab control, created on the test thread inside a Form.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Controls.mgsView;
using Xunit;

namespace Tests.Controls
{
    // Taps go through the view's own mouse handlers.
    class TapView : mgsView
    {
        public TapView(Rectangle r) : base(r, true) { }
        /// <summary>
        /// Down then up at the same point with no move between them, so the view sees a tap rather
        /// than a drag.
        /// </summary>
        public void Tap(int x, int y)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }
    }

    class TapTree : mgsViewTree
    {
        public TapTree(Rectangle r) : base(r, 16) { }
        public void Tap(int x, int y)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }
        public void Key(Keys k)
        {
            OnKeyDown(new KeyEventArgs(k));
            OnKeyUp(new KeyEventArgs(k));
        }
    }

    public class ControlsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the program is stopped before every test
        /// in this class.
        /// </summary>
        public ControlsTests()
        {
            Tests.Support.Boot.Stop();   // these forms run on the test thread: no program window beside them
        }

        /// <summary>
        /// Showing the form creates the handles and runs layout. The caller disposes the form
        /// through using.
        /// </summary>
        static Form NewForm(Control c)
        {
            Form f = new Form();
            f.ClientSize = new Size(240, 300);
            f.Controls.Add(c);
            f.Show();
            return f;
        }

        // y of a block: the HOffsets of all blocks before it (one line each).
        static int BlockY(mgsView v, int index)
        {
            int y = 0;
            // Example: if every line's HOffset is 15, BlockY(v, 2) is 30, and a tap at 32 lands in
            // the third line.
            for (int i = 0; i < index; i++) y += v.blocks[i].HOffset;
            return y;
        }

        [Fact]
        public void LogLinesBecomeBlocksAndATapHitsTheBlockUnderIt()
        {
            TapView v = new TapView(new Rectangle(0, 0, 200, 60));
            using (Form f = NewForm(v))
            {
                // Twelve lines in a 60-px view need scrolling, which the ScrollBar.Value > 0 check
                // relies on.
                for (int i = 0; i < 12; i++)
                    v.AddItem("line" + i, (int)eMgsViewTemplates.TEMPLATE_STRING, Color.Black, Color.White);
                v.ForceRefreshItems();
                Assert.Equal(12, v.blocks.Count);
                Assert.True(v.blocks[11].HOffset > 0);
                // All the lines are one-line strings, so the total height is 12 times the first
                // block's HOffset.
                Assert.Equal(12 * v.blocks[0].HOffset, v.blocks.Height);

                List<mgsViewClickData> clicks = new List<mgsViewClickData>();
                v.BlockClick += (s, d) => clicks.Add(d);
                v.Tap(5, BlockY(v, 2) + 2);
                Assert.Equal(2, clicks[0].BlockID);
                Assert.Equal("line2", clicks[0].block.Text.Trim());
                Assert.True(v.blocks[2].Selected);
                Assert.Equal("line2", v.SelectedText);

                // Scrolled to the end, the top of the view shows the line at ScrollBar.Value.
                v.ForceScrollToEnd(true);
                Assert.True(v.ScrollBar.Value > 0);
                Assert.False(v.ChangePositionAfterLastScroll);
                v.Tap(5, 2);
                // The tap at y 2 reports the block whose index equals ScrollBar.Value, so the
                // scroll bar counts blocks rather than pixels.
                Assert.Equal(v.ScrollBar.Value, clicks[1].BlockID);

                // Empty space below the last line still reports, with no block.
                v.SelectedText = string.Empty;
                // Setting an empty SelectedText reads back as null.
                Assert.Null(v.SelectedText);
                v.items.Clear();
                v.ForceRefreshItems();
                // With no items, a tap at y 30 still raises BlockClick, with ID -1 and no block.
                v.Tap(5, 30);
                Assert.Equal(-1, clicks[2].BlockID);
                Assert.Null(clicks[2].block);
            }
        }

        [Fact]
        public void ImagePickerTapGivesTheImageToken()
        {
            TapView v = new TapView(new Rectangle(0, 0, 200, 100));
            using (Form f = NewForm(v))
            {
                v.Images = new Bitmap(64, 16);
                // The three space-separated image tokens each become their own block of type
                // Image. The third one is tapped on the first row, at its own x.
                v.AddItem("*IMG0,0 *IMG1,0 *IMG2,0", (int)eMgsViewTemplates.TEMPLATE_STRING_SMILES, Color.White, Color.White);
                v.ForceRefreshItems();
                mgsViewBlock third = null;
                for (int i = 0; i < v.blocks.Count; i++)
                    if (v.blocks[i].Text == "*IMG2,0") third = v.blocks[i];
                Assert.NotNull(third);
                Assert.Equal(mgsViewBlockType.Image, third.Type);

                mgsViewClickData hit = null;
                v.BlockClick += (s, d) => hit = d;
                v.Tap(third.ClientRectangle.X + 2, 2);
                Assert.Same(third, hit.block);

                // Smileys opening the next line leave the line before them whole.
                v.items.Clear();
                v.AddItem("hello", (int)eMgsViewTemplates.TEMPLATE_STRING_SMILES, Color.White, Color.White);
                v.AddItem("*IMG0,0 *IMG1,0", (int)eMgsViewTemplates.TEMPLATE_STRING_SMILES, Color.White, Color.White);
                v.ForceRefreshItems();
                // The plain line keeps a nonzero HOffset, so it ends its own row even though the
                // next line starts with images.
                Assert.True(v.blocks[0].HOffset > 0);
            }
        }

        [Fact]
        public void TreeGroupTapTogglesAndFilterHidesContacts()
        {
            TapTree t = new TapTree(new Rectangle(0, 0, 200, 200));
            using (Form f = NewForm(t))
            {
                t.Images = new Bitmap(256, 64);
                t.ColumnsCount = 1;
                mgsViewTreeNode g = new mgsViewTreeNode();
                g.IsGroup = true;
                g.Text = "Friends";
                g.ImageIndex = 1;
                t.Add(null, g);
                foreach (string name in new[] { "Ivan", "Anna", "Petr" })
                {
                    mgsViewTreeNode n = new mgsViewTreeNode();
                    n.Text = name;
                    t.Add(g, n);
                }
                t.ForceRefreshItems();
                int all = t.blocks.Count;
                // Nodes[3] is the last child, Petr, which is painted while the group is expanded.
                Assert.True(t.IsPaintedBlock(t.Nodes[3].blocks[0]));

                // A tap at (30, 2) on the group's row toggles it. When collapsed, only the group's
                // own blocks remain in the view.
                t.Tap(30, 2);
                Assert.True(g.Collapsed);
                Assert.Equal(g.blocks.Count, t.blocks.Count);
                Assert.False(t.IsPaintedBlock(t.Nodes[3].blocks[0]));
                t.Tap(30, 2);
                Assert.False(g.Collapsed);
                Assert.Equal(all, t.blocks.Count);

                t.NodeFilter = "an";
                // "Anna" stays visible under the filter "an", so the filter ignores case. Petr is
                // hidden, and his blocks leave the view's block list.
                Assert.True(t.Nodes.FindByCaption("Ivan", false).Visible);
                Assert.True(t.Nodes.FindByCaption("Anna", false).Visible);
                Assert.False(t.Nodes.FindByCaption("Petr", false).Visible);
                Assert.Equal(all - t.Nodes.FindByCaption("Petr", false).blocks.Count, t.blocks.Count);

                // In two columns a contact followed only by filtered ones ends its own line.
                t.ColumnsCount = 2;
                // Only Ivan matches "iv". His last block still carries a nonzero HOffset, so the
                // row ends after him.
                t.NodeFilter = "iv";
                mgsViewTreeNode ivan = t.Nodes.FindByCaption("Ivan", false);
                Assert.True(ivan.blocks[ivan.blocks.Count - 1].HOffset > 0);
            }
        }

        static mgsViewTreeNode Node(string text, bool group)
        {
            mgsViewTreeNode n = new mgsViewTreeNode();
            n.Text = text;
            n.IsGroup = group;
            return n;
        }

        [Fact]
        public void TreeNodeOrderAndSelection()
        {
            TapTree t = new TapTree(new Rectangle(0, 0, 200, 200));
            using (Form f = NewForm(t))
            {
                t.Images = new Bitmap(256, 64);
                t.ColumnsCount = 1;
                mgsViewTreeNode zoe = Node("Zoe", false), g = Node("Friends", true), oleg = Node("Oleg", false), anna = Node("Anna", false);
                t.Add(null, zoe);
                t.Add(null, g);
                oleg.SortLevel = 1;
                t.Add(g, oleg);
                t.Add(g, anna);
                // The group moves ahead of Zoe although it was added after her, and its children
                // follow it. Oleg, with SortLevel 1, comes before Anna.
                Assert.Equal(new[] { g, oleg, anna, zoe }, new[] { t.Nodes[0], t.Nodes[1], t.Nodes[2], t.Nodes[3] });
                t.ForceRefreshItems();

                // Space (or 0) on a contact selects its group, collapsed, and the contact loses its highlight.
                t.SelectedNode = anna;
                t.Key(Keys.Space);
                Assert.Same(g, t.SelectedNode);
                Assert.True(g.Collapsed);
                for (int i = 0; i < anna.blocks.Count; i++)
                    Assert.False(anna.blocks[i].Selected);

                // Down from the group reaches the top-level contact below it.
                t.Key(Keys.Down);
                Assert.Same(zoe, t.SelectedNode);
            }
        }

        [Fact]
        public void TabsAddSelectRemove()
        {
            mgsTab tab = new mgsTab();
            tab.Size = new Size(240, 280);
            using (Form f = NewForm(tab))
            {
                mgsTabItem a = tab.AddItem("Contacts", Color.Silver);
                Assert.Same(a, tab.Selected);
                // The strip takes part of the 280-px height, and the page keeps the full 240-px
                // width.
                Assert.True(a.tabsheet.Height > 0 && a.tabsheet.Height < 280);
                Assert.Equal(240, a.tabsheet.Width);
                mgsTabItem b = tab.AddItem("Anna", Color.Silver);
                mgsTabItem c = tab.AddItem("Ivan", Color.Silver);
                Assert.Equal(3, tab.Count);
                // Tabs are laid out left to right, so c starts at the sum of the earlier tabs'
                // widths.
                Assert.Equal(a.Width + b.Width, c.LCoord.X);

                List<string> events = new List<string>();
                tab.BeforeSelectedIndexChanged += (s, e) => events.Add("before" + tab.SelectedIndex);
                tab.SelectedIndexChanged += (s, e) => events.Add("after" + tab.SelectedIndex);
                tab.Selected = c;
                // BeforeSelectedIndexChanged still sees the old index 0, and SelectedIndexChanged
                // sees the new index 2.
                Assert.Equal(new[] { "before0", "after2" }, events);
                Assert.True(c.selected && !a.selected);
                Assert.True(c.tabsheet.Visible);
                Assert.False(a.tabsheet.Visible);

                // A tap on the strip selects the tab under it.
                mgsTabAutoScrollPanel strip = null;
                foreach (Control ctl in tab.Controls)
                    if (ctl is mgsTabAutoScrollPanel) strip = (mgsTabAutoScrollPanel)ctl;
                // The press goes to the strip's contents panel, 2 px inside b's x, and it selects
                // index 1.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(strip.contents, new object[] { new MouseEventArgs(MouseButtons.Left, 1, b.LCoord.X + 2, 2, 0) });
                Assert.Equal(1, tab.SelectedIndex);

                // Removing the selected tab selects the one before it; the next tab moves left.
                tab.RemoveItem(1);
                Assert.Equal(2, tab.Count);
                Assert.Same(a, tab.Selected);
                Assert.Equal(a.Width, c.LCoord.X);
                // The removed tab's page is also taken out of the control.
                Assert.False(tab.Controls.Contains(b.tabsheet));

                tab.Size = new Size(200, 250);
                Assert.Equal(200, tab[1].Width);
            }
        }

        [Fact]
        public void ToolbarInsertedButtonIsLaidOutAndTheBarSitsBelowThePages()
        {
            using (Form f = new Form())
            {
                f.ClientSize = new Size(240, 300);
                mgsToolbar tb = new mgsToolbar(mgsToolbarType.Standart, f, new ImageList(), null);
                tb.Add(new mgsToolbarButton());
                mgsToolbarButton p = new mgsToolbarButton();
                // The button is inserted at index 0 before the form is shown, after another button
                // was already added.
                tb.Insert(0, p);
                f.Show();
                // a protocol button goes in front; under Mono a bare Buttons.Insert left it unsized
                Assert.Same(p, tb.Items[0]);
                // Its ToolBarButton owner must have a laid-out width once the form is shown.
                Assert.True(((ToolBarButton)p.owner).Rectangle.Width > 0);
                // The bar's bottom equals the form's 300-px client height.
                Assert.Equal(300, tb.Bounds.Bottom);
            }
        }

        [Fact]
        public void CustomToolbarMenuOpensAboveTheBar()
        {
            using (Form f = new Form())
            {
                f.ClientSize = new Size(240, 300);
                mgsToolbar tb = new mgsToolbar(mgsToolbarType.Custom, f, new ImageList(), new Bitmap(256, 64));
                mgsToolbarButton b = new mgsToolbarButton();
                b.DropDownMenu = new ContextMenu(new[] { new MenuItem("a"), new MenuItem("b"), new MenuItem("c") });
                tb.Add(b);
                f.Show();
                mgsViewToolbar bar = null;
                foreach (Control c in f.Controls)
                    if (c is mgsViewToolbar) bar = (mgsViewToolbar)c;
                bar.ForceRefreshItems();

                // The menu loop runs on this thread: a helper thread notes where the menu opened and closes it.
                FieldInfo wnd = typeof(Menu).GetField("Wnd", BindingFlags.Instance | BindingFlags.NonPublic);
                Rectangle menu = Rectangle.Empty;
                b.DropDownMenu.Popup += (s, e) => new System.Threading.Thread(() =>
                {
                    Control w = null;
                    for (int i = 0; i < 250 && (w == null || !w.Visible); i++)
                    {
                        System.Threading.Thread.Sleep(20);
                        w = (Control)wnd.GetValue(b.DropDownMenu);
                    }
                    menu = w.Bounds;
                    w.BeginInvoke((MethodInvoker)w.Hide);
                }).Start();
                // A press and release at (5, 5) on the bar opens the drop-down menu, and the call
                // returns only after the helper hides the menu.
                foreach (string m in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(Control).GetMethod(m, BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                Assert.True(menu.Height > 0);
                // The menu must open above the bar, with its top higher than the bar's top on
                // screen.
                Assert.True(menu.Top < bar.PointToScreen(Point.Empty).Y);
            }
        }
    }
}
