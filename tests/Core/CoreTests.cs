// The core's settings store, language table, settings rows and contact list, through the core's
// own classes (ConfigParser.Instance works on the test output folder, the program's app folder).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using Xunit;

namespace Tests.Core
{
    // Keys go through the tree's own key handlers.
    class KeySettingsTree : mgsViewTreeSettings
    {
        public KeySettingsTree() : base(new Rectangle(0, 0, 240, 300), 16) { }
        public void Key(Keys k) { OnKeyUp(new KeyEventArgs(k)); }
    }

    public class CoreTests
    {
        public CoreTests()
        {
            Tests.Support.Boot.Stop();   // these forms run on the test thread: no program window beside them
        }

        static string Temp(string name)
        {
            return Path.Combine(Path.GetTempPath(), "tests_core_" + name);
        }

        [Fact]
        public void SettingsAreSavedToJaltevoConfigAndLoadedBack()
        {
            ConfigParser cp = ConfigParser.Instance;
            cp.Save();
            cp["tests_core_text"] = "a=b";
            Assert.True(cp.ReadBoolValue("tests_core_bool", true));          // missing: the default is stored
            cp["tests_core_int"] = "7";
            cp.ReadColorValue("tests_core_color", Color.FromArgb(1, 2, 3));
            cp.Save();
            Assert.Contains("tests_core_text=a=b", File.ReadAllLines(cp.settings_apppath + "Jaltevo.config"));

            cp["tests_core_text"] = "changed";
            cp["tests_core_bool"] = null;
            int loaded = 0;
            mChatEvent h = delegate { loaded++; };
            Global.NotifyQueue.OnAfterLoadConfig += h;
            cp.Load();
            Global.NotifyQueue.OnAfterLoadConfig -= h;

            Assert.Equal(1, loaded);
            Assert.Equal("a=b", cp["tests_core_text"]);
            Assert.True(cp.ReadBoolValue("tests_core_bool", false));
            Assert.Equal(7, cp.ReadIntValue("tests_core_int", 0));
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), cp.ReadColorValue("tests_core_color", Color.White).ToArgb());
            Assert.Null(cp["tests_core_missing"]);

            foreach (string k in new[] { "tests_core_text", "tests_core_bool", "tests_core_int", "tests_core_color" })
                cp[k] = null;
            cp.Save();
        }

        [Fact]
        public void LanguageFilesMergeAndAnUnknownKeyComesBackAsItself()
        {
            string f = Temp("x.english.lang");
            File.WriteAllLines(f, new[] { "; comment", "[tests.core]hello=Hello, world", "", "[tests.ini]", "bye=Good bye" });
            ConfigParser.Instance.LoadLangDataFile(f);
            ConfigParser.Instance.LoadLangDataFile(Temp("absent.lang"));

            Assert.Equal("Hello, world", ConfigParser.Instance.GetLangValue("[tests.core]hello"));
            Assert.Equal("Good bye", ConfigParser.Instance.GetLangValue("[tests.ini]bye"));
            Assert.Equal("[tests.core]nothere", ConfigParser.Instance.GetLangValue("[tests.core]nothere"));
        }

        [Fact]
        public void SettingsRowsAreReadBackByTheSettingsTree()
        {
            ConfigParser cp = ConfigParser.Instance;
            cp["tests_core_opt"] = null;
            cp["tests_core_combo"] = "b";
            KeySettingsTree st = new KeySettingsTree();
            st.Images = new Bitmap(256, 16);
            st.AddSettingsNode(new[] {
                cp.ConstructCItem("Tests section", "tests_core_opt", "[tests]opt", 10, mgsViewControlTypes.Checkbox, "True"),
                cp.ConstructCItem("Tests section", "tests_core_combo", "[tests]combo", 30, mgsViewControlTypes.Combobox, "a|a|b"),
                cp.ConstructCItem("Tests section", "", "[tests]label", 30, mgsViewControlTypes.Label, "") });
            cp["tests_core_combo"] = null;

            int groups = 0;
            mgsViewTreeSettingsData opt = null, combo = null, label = null;
            for (int i = 0; i < st.Nodes.Count; i++)
            {
                mgsViewTreeNode n = st.Nodes[i];
                if (n.IsGroup) { groups++; n.Collapsed = false; continue; }
                mgsViewTreeSettingsData d = (mgsViewTreeSettingsData)n.Tag;
                if (d.value[1] == "tests_core_opt") opt = d;
                if (d.value[1] == "tests_core_combo") combo = d;
                if (d.value[1] == "") label = d;
            }
            Assert.Equal(1, groups);                                      // one section, not one per row
            Assert.Equal(mgsViewControlTypes.Checkbox, opt.ControlStyle);
            Assert.Equal("True", opt.selected_value);                     // not in the config: the default
            Assert.Equal(10, opt.percent);
            Assert.Equal(mgsViewControlTypes.Combobox, combo.ControlStyle);
            Assert.Equal("b", combo.selected_value);                      // the stored value wins
            Assert.Equal("b", combo.value[7]);
            Assert.Equal(mgsViewControlTypes.None, label.ControlStyle);   // a caption-only row
            st.SelectedNode = label.node;
            st.Key(Keys.Return);                                          // opens no editor
            Assert.Equal(string.Empty, st.Text);
        }

        static ContactItem Contact(string proto, string id, string name, string group, mChatProtocolStatus st)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            ci.DisplayName = name;
            ci.options["Proto"] = proto;
            if (group != null) ci.options["GroupName"] = group;
            ci.status = st;
            return ci;
        }

        [Fact]
        public void ContactDbIsSavedAndLoadedBackAndContactsAreFound()
        {
            ContactList2 cl = new ContactList2();
            cl.Add(Contact("ICQ", "111", "Anna", "Friends|Work=1", mChatProtocolStatus.Online));
            ContactItem auto = Contact("MMP", "b@mail.ru", "Bob", null, mChatProtocolStatus.Offline);
            auto.options["AutoAdded"] = "True";
            cl.Add(auto);
            Assert.Throws<ArgumentException>(() => cl.Add(Contact("ICQ", "111", "Again", null, mChatProtocolStatus.Offline)));

            string db = Temp("contacts.cdb");
            cl.Save(db, false);
            ContactList2 back = new ContactList2();
            back.Add(Contact("ICQ", "999", "Stale", null, mChatProtocolStatus.Offline));
            back.Load(db);
            Assert.Single(back.Items);                                   // replaced; the auto-added one not saved
            ContactItem a = back.Find("ICQ\\111");
            Assert.Equal("Anna", a.DisplayName);
            Assert.Equal("Friends|Work=1", a.options["GroupName"]);
            Assert.Same(a, back.Find("111", "ICQ"));
            Assert.Null(back.Find("111", "MMP"));

            cl.Save(db, true);
            back.Load(db);
            Assert.Equal("Bob", back.Find("b@mail.ru", "MMP").DisplayName);
            back.Remove(a);
            Assert.Null(back.Find("ICQ\\111"));
        }

        [Fact]
        public void TreeIsBuiltWithGroupsCountersAndHiddenOfflineContactsKeepingOpenChats()
        {
            ConfigParser cp = ConfigParser.Instance;
            cp["interface_disablegroups"] = "False";
            cp["interface_showcounters"] = "True";
            cp["interface_collapse_groups"] = "False";
            ContactList2 cl = new ContactList2();
            ContactItem anna = Contact("ICQ", "111", "Anna", "Friends", mChatProtocolStatus.Online);
            ContactItem bob = Contact("ICQ", "222", "Bob", "Friends", mChatProtocolStatus.Offline);
            ContactItem carl = Contact("ICQ", "333", "Carl", "Work", mChatProtocolStatus.Away);
            cl.Add(anna); cl.Add(bob); cl.Add(carl);
            ContactIFace open = new ContactIFace();
            open.stb = new GSTextBox();
            anna["interface"] = open;

            mgsViewTree tree = new mgsViewTree(new Rectangle(0, 0, 240, 300), 16);
            tree.Images = new Bitmap(256, 128);
            using (Form f = new Form())
            {
                f.Controls.Add(tree);
                cl.Load(tree, true, true);
                cl.Load(tree, true, true);                               // a reload keeps everything

                GroupNode friends = (GroupNode)cl.Groups["Friends"];
                Assert.Equal(2, cl.Groups.Count);
                Assert.Equal("<b>Friends</b> (1/2)", friends.tn.Text);
                Assert.Same(open, anna["interface"]);
                Assert.NotNull(open.stb);
                Assert.Same(friends.tn, open.group);
                Assert.Same(anna, open.node.Tag);
                Assert.Equal((int)mChatProtocolStatus.Online + anna.ImageIndex, open.node.ImageIndex);
                ContactIFace b = (ContactIFace)bob["interface"];
                Assert.False(b.node.Visible);
                Assert.False(b.Visible);
                Assert.Same(friends.tn, b.node.parent);
                Assert.Equal(5, tree.Nodes.Count);
            }
        }
    }
}
