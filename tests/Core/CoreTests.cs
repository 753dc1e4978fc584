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
        /// <summary>
        /// A 240 by 300 settings tree built through the base class constructor, the same way the
        /// program builds its own.
        /// </summary>
        public KeySettingsTree() : base(new Rectangle(0, 0, 240, 300), 16) { }
        /// <summary>
        /// Raises the tree's own OnKeyUp, so a test reaches the same handler that a released key
        /// would.
        /// </summary>
        public void Key(Keys k) { OnKeyUp(new KeyEventArgs(k)); }
    }

    public class CoreTests
    {
        public CoreTests()
        {
            Tests.Support.Boot.Stop();   // these forms run on the test thread: no program window beside them
        }

        /// <summary>
        /// All files these tests write go into the temp folder with a shared prefix. For example,
        /// Temp("x.english.lang") gives &lt;temp&gt;\tests_core_x.english.lang.
        /// </summary>
        static string Temp(string name)
        {
            return Path.Combine(Path.GetTempPath(), "tests_core_" + name);
        }

        [Fact]
        public void SettingsAreSavedToJaltevoConfigAndLoadedBack()
        {
            ConfigParser cp = ConfigParser.Instance;
            // Writes the store as it stands, before any test key is set.
            cp.Save();
            cp["tests_core_text"] = "a=b";
            Assert.True(cp.ReadBoolValue("tests_core_bool", true));          // missing: the default is stored
            cp["tests_core_int"] = "7";
            cp.ReadColorValue("tests_core_color", Color.FromArgb(1, 2, 3));
            cp.Save();
            // Each setting is saved as key=value on its own line. A value that holds its own '='
            // is kept whole after the first one.
            Assert.Contains("tests_core_text=a=b", File.ReadAllLines(cp.settings_apppath + "Jaltevo.config"));

            cp["tests_core_text"] = "changed";
            cp["tests_core_bool"] = null;
            int loaded = 0;
            // The handler is removed right after Load, so loads made by other tests cannot add to
            // the count.
            mChatEvent h = delegate { loaded++; };
            Global.NotifyQueue.OnAfterLoadConfig += h;
            cp.Load();
            Global.NotifyQueue.OnAfterLoadConfig -= h;

            // One Load raises OnAfterLoadConfig exactly once.
            Assert.Equal(1, loaded);
            Assert.Equal("a=b", cp["tests_core_text"]);
            Assert.True(cp.ReadBoolValue("tests_core_bool", false));
            Assert.Equal(7, cp.ReadIntValue("tests_core_int", 0));
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), cp.ReadColorValue("tests_core_color", Color.White).ToArgb());
            // The indexer returns null for a key never stored. Only the Read*Value calls fall back
            // to a default.
            Assert.Null(cp["tests_core_missing"]);

            // Storing null removes a key. The final Save keeps the test keys out of the shared
            // config file.
            foreach (string k in new[] { "tests_core_text", "tests_core_bool", "tests_core_int", "tests_core_color" })
                cp[k] = null;
            cp.Save();
        }

        [Fact]
        public void LanguageFilesMergeAndAnUnknownKeyComesBackAsItself()
        {
            string f = Temp("x.english.lang");
            // Two forms are covered: a section and key on one line, and a section header followed
            // by key=value lines. The file also holds a comment line and a blank line.
            File.WriteAllLines(f, new[] { "; comment", "[tests.core]hello=Hello, world", "", "[tests.ini]", "bye=Good bye" });
            ConfigParser.Instance.LoadLangDataFile(f);
            // Loading a file that does not exist does not throw, and it leaves the entries already
            // loaded in place.
            ConfigParser.Instance.LoadLangDataFile(Temp("absent.lang"));

            Assert.Equal("Hello, world", ConfigParser.Instance.GetLangValue("[tests.core]hello"));
            // A lookup key is the bracketed section followed by the key, so "[tests.ini]" plus
            // "bye" gives "[tests.ini]bye".
            Assert.Equal("Good bye", ConfigParser.Instance.GetLangValue("[tests.ini]bye"));
            // A key with no entry comes back unchanged rather than as null, so the caller always
            // has text to show.
            Assert.Equal("[tests.core]nothere", ConfigParser.Instance.GetLangValue("[tests.core]nothere"));
        }

        [Fact]
        public void SettingsRowsAreReadBackByTheSettingsTree()
        {
            ConfigParser cp = ConfigParser.Instance;
            // The option is cleared so its row must show the default, while the combo has a stored
            // value that must win over its default.
            cp["tests_core_opt"] = null;
            cp["tests_core_combo"] = "b";
            KeySettingsTree st = new KeySettingsTree();
            st.Images = new Bitmap(256, 16);
            // Each row takes a section, a config key, a caption key, a number (read back as
            // percent), a control type and a default. The label row has no config key.
            st.AddSettingsNode(new[] {
                cp.ConstructCItem("[s]mainsect", "tests_core_opt", "[tests]opt", 10, mgsViewControlTypes.Checkbox, "True"),
                cp.ConstructCItem("[s]mainsect", "tests_core_combo", "[tests]combo", 30, mgsViewControlTypes.Combobox, "a|a|b"),
                cp.ConstructCItem("[s]mainsect", "", "[tests]label", 30, mgsViewControlTypes.Label, "") });
            // The combo key is cleared only after the rows are built, so the asserts show what was
            // read when AddSettingsNode ran.
            cp["tests_core_combo"] = null;

            int groups = 0;
            mgsViewTreeSettingsData opt = null, combo = null, label = null;
            // Group nodes are counted and opened. Data rows are told apart by value[1], their
            // config key, which is empty for the label row.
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
            // Return on a caption-only row leaves the tree's Text empty, so no text editor was
            // opened for it.
            st.SelectedNode = label.node;
            st.Key(Keys.Return);                                          // opens no editor
            Assert.Equal(string.Empty, st.Text);
        }

        [Fact]
        public void PluginScanStartsAProtocolPluginOnceWithItsStatusIcons()
        {
            ConfigParser cp = ConfigParser.Instance;
            // A fresh folder name on each run keeps runs apart. The old app path is kept so the
            // finally block can restore it.
            string app = Temp("app" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar, old = cp.settings_apppath;
            mgsSkinControl skin = cp.SkinData;
            Directory.CreateDirectory(app + "Plugins");
            Directory.CreateDirectory(app + "Skins/t/TEST_QVGA");
            // The test assembly is copied into Plugins, so the plugin scan finds TestProtocol
            // there.
            File.Copy(typeof(Tests.Evteto.TestProtocol).Assembly.Location, app + "Plugins/Tests.dll", true);
            File.Copy(old + "Skins/default/ICQ_QVGA/online.ico", app + "Skins/t/TEST_QVGA/online.ico", true);
            // The skin config is written as UTF-16 (Encoding.Unicode). It has a section line and
            // one key line.
            File.WriteAllText(app + "Skins/t/skin.config", "[t]\r\nfont=Tahoma,8,Bold\r\n", System.Text.Encoding.Unicode);
            cp.settings_apppath = app;
            try
            {
                cp.SkinData = new mgsSkinControl("t");                     // a line with no '=' is skipped
                Assert.Equal("Tahoma,8,Bold", cp.SkinData["font"]);
                // A fresh notify queue is set before the loader starts the plugin.
                Global.NotifyQueue = new mChatNotifyQueue();
                mChatPluginLoader pl = new mChatPluginLoader();
                pl.LoadPlugins2();
                // The scan loads exactly one plugin, and the image check below shows it was
                // started with its status icons.
                Assert.Equal(1, pl._plugins.Count);
                Assert.True(Global.Images["ST_TEST_ONLINE"] >= 0);         // the key GetStatusImageIndex builds
            }
            finally
            {
                // Restoring the path and skin, and deleting the folder, runs even when an assert
                // fails, so later tests see the program's own app folder.
                cp.settings_apppath = old;
                cp.SkinData = skin;
                Directory.Delete(app, true);
            }
        }

        [Fact]
        public void TabsDialogsAndPacketFieldsTakePlainInput()
        {
            mgsTabItem tab = new mgsTabItem();
            tab.Text = "Anna";                                             // a fresh tab, still 0 wide
            int w = tab.Width;
            Assert.True(w > 0);
            tab.Parent = this;
            tab.Font = new Font("Tahoma", 16F, FontStyle.Regular);
            Assert.True(tab.Width > w);

            mChatRegisteredDialogCollection dialogs = new mChatRegisteredDialogCollection();
            int made = 0;
            // The registered factory is called once per CreateDialog under that name. Here it
            // returns null, so only the count is checked.
            dialogs.Add("tests", delegate (ContactItem owner) { made++; return null; });
            dialogs.CreateDialog("tests", null);
            Assert.Equal(1, made);

            // Each string is a four-byte little-endian length followed by that many bytes: 1 then
            // 'A', then 2 then 'B', 'C'. The second read starts where the first one stopped.
            MemoryStream ms = new MemoryStream(new byte[] { 1, 0, 0, 0, (byte)'A', 2, 0, 0, 0, (byte)'B', (byte)'C' });
            Assert.Equal("A", mChat.common.bindata.ReadUintRString(ms));
            Assert.Equal("BC", mChat.common.bindata.ReadUintRString(ms));
        }

        /// <summary>
        /// Builds a contact with its protocol in options["Proto"]. GroupName is set only when a
        /// group is given.
        /// </summary>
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
            // A second contact with the same protocol and ID is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => cl.Add(Contact("ICQ", "111", "Again", null, mChatProtocolStatus.Offline)));

            string db = Temp("contacts.cdb");
            cl.Save(db, false);
            ContactList2 back = new ContactList2();
            back.Add(Contact("ICQ", "999", "Stale", null, mChatProtocolStatus.Offline));
            // Load replaces what the list held, so the "Stale" contact is gone afterwards.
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
            // These switches turn groups and counters on and keep groups open for the tree build
            // below.
            cp["interface_disablegroups"] = "False";
            cp["interface_showcounters"] = "True";
            cp["interface_collapse_groups"] = "False";
            ContactList2 cl = new ContactList2();
            ContactItem anna = Contact("ICQ", "111", "Anna", "Friends", mChatProtocolStatus.Online);
            ContactItem bob = Contact("ICQ", "222", "Bob", "Friends", mChatProtocolStatus.Offline);
            ContactItem carl = Contact("ICQ", "333", "Carl", "Work", mChatProtocolStatus.Away);
            cl.Add(anna); cl.Add(bob); cl.Add(carl);
            // A chat face is attached before the build, so the test can check that the build
            // reuses it and keeps its text box.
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
                // The counter is online over total for the group: Anna is online and Bob is
                // offline, giving 1/2.
                Assert.Equal("<b>Friends</b> (1/2)", friends.tn.Text);
                Assert.Same(open, anna["interface"]);
                Assert.NotNull(open.stb);
                Assert.Same(friends.tn, open.group);
                Assert.Same(anna, open.node.Tag);
                // A contact's node image is its status value added to the contact's own
                // ImageIndex.
                Assert.Equal((int)mChatProtocolStatus.Online + anna.ImageIndex, open.node.ImageIndex);
                ContactIFace b = (ContactIFace)bob["interface"];
                // Bob is offline, so both his node and his face are hidden, but the node still
                // sits under the Friends group.
                Assert.False(b.node.Visible);
                Assert.False(b.Visible);
                Assert.Same(friends.tn, b.node.parent);
                // Two groups and three contacts make five nodes, and the second Load added none.
                Assert.Equal(5, tree.Nodes.Count);
            }
        }
    }
}
