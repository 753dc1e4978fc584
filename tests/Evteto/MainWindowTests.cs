/*
 * Drives the main window end to end with xUnit facts. Each fact starts the program with contact
 * lines and configuration pairs, acts through toolbar buttons, drop-down menus, popups and tabs,
 * and then asserts on the window status, configuration values, files written under the application
 * path and the calls recorded by the test protocol. Dispose runs after every fact and resets the
 * shared program state. Reads and writes of controls go through Boot.Ui. Outcomes that arrive
 * later, such as web replies, message boxes or the end of the program, are polled with
 * Boot.WaitFor instead of being read at once.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Evteto.Interface;
using mChat.CfgView;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using Tests.Support;
using Xunit;

namespace Tests.Evteto
{
    /// <summary>
    /// xUnit creates a new instance for each fact and calls Dispose after it, so the teardown below
    /// is the only cleanup between facts.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        public void Dispose()
        {
            // Stopping comes before clearing Chunked. Otherwise a fact that switched the web
            // server to replies without a content length would pass that mode on to the next
            // fact's update check or bookmark calls.
            Boot.Stop();
            W.Web.Chunked = false;
        }

        /// <summary>
        /// Each entry holds an id, a display name and a group, separated by spaces. Two contacts
        /// share one group and the third has its own, which is why M5 expects two group keys and a
        /// (0/2) counter.
        /// </summary>
        static readonly string[] People = { "111 Alice Friends", "222 Bob Friends", "333 Carol Work" };

        /// <summary>
        /// Finds the contact by id and opens its message tab with the second argument true. M8
        /// shows that the tab opened this way becomes the selected second tab. The contact is
        /// returned so facts can reach its chat controls.
        /// </summary>
        static ContactItem OpenChat(string id)
        {
            ContactItem ci = W.Contact(id);
            Boot.Ui(() => Boot.Form.OpenMsgTab(ci, true));
            return ci;
        }

        [Fact]
        public void M1_StartShowsMainWindowWithPluginsAndSkipsDisabledOnes()
        {
            gsForm f = W.Start(People, "settings_disabledplugins", "keepalive");
            // Reads the non-public static splash field by reflection. Null shows the splash screen
            // was released once start-up finished.
            Assert.Null(typeof(Global).GetField("splash", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Assert.True(Boot.Ui(() => f.Visible && f.tabControl.Visible));
            Assert.True(Boot.Ui(() => f.tabControl.Bottom <= f.toolBar.Bounds.Top)); // the toolbar hides no page
            // At start only the contact-list page exists. Chat tabs are added later through
            // OpenMsgTab, and M8 expects the count to rise to 2.
            Assert.Equal(1, Boot.Ui(() => f.tabControl.Count));
            Assert.Equal("Contacts", Boot.Ui(() => f.tabControl.GetItem(0).Text));
            // Keeps only the interface buttons, those with the INTF_ prefix, in toolbar order.
            // Protocol-state buttons are checked separately below, so this array must match the
            // full interface sequence exactly.
            string[] intf = Boot.Ui(() => f.toolBar.Items.Select(b => b.FunctionName).Where(n => n.StartsWith("INTF_")).ToArray());
            Assert.Equal(new[] { "INTF_CONTACTLIST", "INTF_SETTINGS", "INTF_INFO", "INTF_COPY", "INTF_PASTE", "INTF_OK", "INTF_CLOSEWIN" }, intf);
            // A non-negative index shows the settings icon was registered in the shared image
            // list.
            Assert.True(Global.Images["INTF_SETTINGS"] >= 0);
            Assert.Equal(3, Global.Contacts.Items.Count);

            // Every plugin DLL in the Plugins folder is checked. The file-name suffix x gives the
            // expected key prefix.x.xPlugin. Only KeepAlive, which is named in the
            // disabled-plugins setting passed at start, must be absent. The name x is the failure
            // message.
            foreach (string dll in Directory.GetFiles(Boot.AppPath + "Plugins", "Jaltevo.Plugins.*.dll"))
            {
                string x = Path.GetFileNameWithoutExtension(dll).Substring("Jaltevo.Plugins.".Length);
                bool loaded = Global.Plugins._plugins.ContainsKey("Jaltevo.Plugins." + x + "." + x + "Plugin");
                Assert.True(loaded == (x != "KeepAlive"), x);
            }
            // Every installed protocol except the test protocol needs a ProtocolState button whose
            // function name is its protocol id. The id is passed as the message so a failure names
            // the missing one.
            foreach (mChatProtocolPlugin p in Global.InstalledProtocols.Values)
                if (p != W.Proto)
                    Assert.True(Boot.Ui(() => f.toolBar.Items.Exists(b => b.ButtonType == mChatToolBarButtonType.ProtocolState && b.FunctionName == p.GetProtocolID())), p.GetProtocolID());
            // Errors collected during start-up must be empty, so a plugin that threw while loading
            // fails this fact even if the window looks right.
            Assert.Empty(Boot.Errors);
        }

        /// <summary>
        /// Refresh comes first so the form is painted and text_rect holds the current status-text
        /// area. The click lands 2 pixels inside its top-left corner: a rectangle at (10,40) is hit
        /// at (12,42).
        /// </summary>
        static void Tap()
        {
            Boot.Ui(() => Boot.Form.Refresh());
            Rectangle r = (Rectangle)W.F("text_rect");
            W.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + 2, r.Y + 2, 0));
        }

        [Fact]
        public void M4_WelcomeScreenOpensSettingsOnFirstRunThenTapConnects()
        {
            // The protocol is registered inside the start callback, so it is present when the
            // window is built. No configuration is passed, so the welcome screen is not disabled
            // the way it is in starts that set interface_disablewelcomescreen.
            W.Proto = new TestProtocol();
            Boot.Start(null, false, () => Global.InstalledProtocols["TEST"] = W.Proto);
            Assert.Equal("SplashScreen", W.Status);
            Assert.Equal("Tap here to configure", W.F("status_string"));
            Assert.False(Boot.Ui(() => Boot.Form.tabControl.Visible));
            Tap();
            Assert.Equal("Settings", W.Status);
            // Closing Settings returns to the splash screen and clears the first-run flag. Seen
            // stays empty until the second tap, which must record exactly one Connect.
            W.Press("INTF_CLOSEWIN");
            Assert.Equal("SplashScreen", W.Status);
            Assert.False(ConfigParser.Instance.isFirstRun);
            Assert.Empty(W.Proto.Seen);
            Tap();
            Assert.Equal(new[] { "Connect" }, W.Proto.Seen);
        }

        [Fact]
        public void M2_SettingsOkWritesConfigAndClosingCancels()
        {
            // The password is preset so the last block can check that an untouched password row
            // keeps its value through OK.
            W.Start(People, "interface_evteto_pass", "pw");
            W.Menu("INTF_SETTINGS", 0);
            Assert.Equal("Settings", W.Status);
            ConfigView cv = (ConfigView)W.F("cfview");
            Assert.Contains("Main settings", Boot.Ui(() => cv.cbSettings.Items.Cast<string>().ToArray()));
            Assert.True(Boot.Ui(() => cv.cbSettings.Items.Count) > 1);
            foreach (string key in new[] { "interface_hideoffline", "interface_logname", "interface_evteto_pass", "interface_langfile" })
                Assert.NotNull(W.Row(cv, key));
            // The password row must use the PasswordText control style, not plain text.
            Assert.Equal(mgsViewControlTypes.PasswordText, ((mgsViewTreeSettingsData)W.Row(cv, "interface_evteto_pass").Tag).ControlStyle);

            // The first edit passes no value, and the saved file then shows True. The second edit
            // sets a text value.
            W.EditRow(cv, "interface_hideoffline");
            W.EditRow(cv, "interface_logname", "Tester");
            W.Press("INTF_OK");
            Assert.Equal("Normal", W.Status);
            // OK must both write the config file and update the window's own field. The text saved
            // here is the baseline for the cancel check below.
            string saved = File.ReadAllText(Boot.ConfigFile);
            Assert.Contains("interface_hideoffline=True", saved);
            Assert.Contains("interface_logname=Tester", saved);
            Assert.True((bool)W.F("interface_hideoffline"));

            // After another edit, leaving with CLOSEWIN instead of OK must keep both the in-memory
            // value and the file exactly as OK left them.
            W.Menu("INTF_SETTINGS", 0);
            cv = (ConfigView)W.F("cfview");
            W.EditRow(cv, "interface_hideoffline");
            W.Press("INTF_CLOSEWIN");
            Assert.Equal("Normal", W.Status);
            Assert.Equal("True", ConfigParser.Instance["interface_hideoffline"]);
            Assert.Equal(saved, File.ReadAllText(Boot.ConfigFile));

            W.Menu("INTF_SETTINGS", 0);
            W.EditRow((ConfigView)W.F("cfview"), "interface_evteto_pass");   // tapped and left as it is
            W.Press("INTF_OK");
            // The masked row must not replace the stored password when OK is pressed without an
            // edit.
            Assert.Equal("pw", ConfigParser.Instance["interface_evteto_pass"]);
        }

        [Fact]
        public void M3_AboutScreenShowsVersionAndCloses()
        {
            gsForm f = W.Start(People);
            // Index 2 of the settings drop-down opens About. Index 0 opens Settings (M2) and index
            // 1 toggles hide-offline (M5).
            W.Menu("INTF_SETTINGS", 2);
            Assert.Equal("About", W.Status);
            // The label is found by the version text it shows. Keeping the reference lets the fact
            // check after OK that the screen was disposed rather than only hidden.
            Label l = Boot.Ui(() => f.Controls.OfType<Label>().First(x => x.Text.Contains("1.06w")));
            Assert.False(Boot.Ui(() => f.tabControl.Visible));
            W.Press("INTF_OK");
            Assert.Equal("Normal", W.Status);
            Assert.True(l.IsDisposed);
            Assert.True(Boot.Ui(() => f.tabControl.Visible));
        }

        [Fact]
        public void M5_ContactListGroupsCountersHideOfflineFilterAndSort()
        {
            // Sort by status is on, so SortLevel follows status: the online contact gets 2 and an
            // offline one gets 3.
            gsForm f = W.Start(People, "interface_sort_by_status", "True");
            Assert.Equal(new[] { "Friends", "Work" }, Global.Contacts.Groups.Keys.Cast<string>().OrderBy(x => x).ToArray());
            ContactItem alice = W.Contact("111");
            Assert.Equal(16, W.Face(alice).node.ImageIndex);
            // The group counter is online/total. With neither member online it reads (0/2), and
            // one status change below makes it (1/2).
            Assert.Equal("<b>Friends</b> (0/2)", W.Face(alice).group.Text);

            alice.status = mChatProtocolStatus.Online;
            // Setting the status field alone is followed by the notify-queue call. That call makes
            // the list recount the group and change the node image.
            Global.NotifyQueue.onContactChangeStatus(alice);
            Assert.Equal("<b>Friends</b> (1/2)", W.Face(alice).group.Text);
            // The node image is the status value offset by the contact's own ImageIndex.
            Assert.Equal((int)mChatProtocolStatus.Online + alice.ImageIndex, W.Face(alice).node.ImageIndex);
            Assert.Equal(2, W.Face(alice).node.SortLevel);
            Assert.Equal(3, W.Face(W.Contact("222")).node.SortLevel);

            // Settings index 1 flips hide-offline. The first press stores True and clears RVisible
            // on offline nodes, and the second press makes them visible again.
            W.Menu("INTF_SETTINGS", 1);
            Assert.Equal("True", ConfigParser.Instance["interface_hideoffline"]);
            Assert.True(W.Face(alice).node.RVisible);
            Assert.False(W.Face(W.Contact("222")).node.RVisible);
            W.Menu("INTF_SETTINGS", 1);
            Assert.True(W.Face(W.Contact("222")).Visible);

            TextBox filter = (TextBox)W.F("FilterTextBox");
            // The filter is applied on KeyUp, so the fact sets the text and then raises the
            // handler directly with Enter.
            Boot.Ui(() => filter.Text = "car");
            W.Call("FilterTB_KeyUp", filter, new KeyEventArgs(Keys.Enter));
            Assert.Equal("car", Boot.Ui(() => f.treeView.NodeFilter));
        }

        [Fact]
        public void M6_AddRenameSaveAndDeleteContact()
        {
            gsForm f = W.Start(new[] { "111 Alice Friends" });
            ContactItem added = null;
            // The handler is subscribed before the add so the contact raised by the event can be
            // compared by reference with the one found afterwards.
            Global.NotifyQueue.OnAddContact += o => added = (ContactItem)o;
            W.Popup("AddContactMI");
            Assert.Equal("AddContact", W.Status);
            Assert.Contains("TEST", Boot.Ui(() => f.GetSelectComboBox().Items.Cast<string>().ToArray()));
            Boot.Ui(() => f.GetSelectComboBox().Text = "TEST");
            // With protocol TEST selected, entering 999 adds the contact. It is written to
            // contacts.cdb as id and name separated by tabs, with the name defaulting to the id.
            W.Enter("999");
            ContactItem ci = W.Contact("999");
            Assert.Same(ci, added);
            Assert.Same(W.Proto, ci.owner);
            Assert.Contains("999\t999\t", File.ReadAllText(Boot.AppPath + "contacts.cdb"));

            // A duplicate id and a non-digit ICQ number each give a message box and add nothing,
            // so the count stays at 2 after closing.
            W.Popup("AddContactMI");
            Boot.Ui(() => f.GetSelectComboBox().Text = "TEST");
            W.Enter("111");
            Assert.Contains("exist", Boot.Boxes());
            Boot.Ui(() => f.GetSelectComboBox().Text = "ICQ");
            W.Enter("abc");
            Assert.Contains("An ICQ number has digits only", Boot.Boxes());
            W.Press("INTF_CLOSEWIN");
            Assert.Equal(2, Global.Contacts.Items.Count);

            W.Select(ci);
            W.Popup("RenameMI");
            W.Enter("Zed");
            Assert.Equal("Zed", ci.DisplayName);
            Assert.Equal("Zed", W.Face(ci).node.Text);

            // Saving to and removing from the server reach the protocol in that order, each tagged
            // with the contact id.
            W.Popup("SaveToSrvMI");
            W.Popup("DelFromServerMI");
            Assert.Equal(new[] { "SaveContact:999", "RemoveContact:999" }, W.Proto.Seen);

            // The Yes answer is queued before DeleteMI so the confirmation box is answered. The
            // contact then leaves the list and its node leaves the tree (index -1).
            Boot.Answer(DialogResult.Yes);
            W.Popup("DeleteMI");
            Assert.Null(W.Contact("999"));
            Assert.Equal(-1, Boot.Ui(() => f.treeView.Nodes.GetIndex(W.Face(ci).node)));
        }

        [Fact]
        public void M7_CreateGroupAndMoveContactIntoIt()
        {
            W.Start(new[] { "111 Alice Friends" });
            // The new group is stored in Contacts.Groups as a GroupNode with a tag and a tree
            // node.
            W.Popup("CreateGroupMI");
            W.Enter("Work");
            GroupNode g = (GroupNode)Global.Contacts.Groups["Work"];
            Assert.NotNull(g);
            MenuItem move = (MenuItem)W.F("MoveToGroupMI");
            ContactItem alice = W.Contact("111");
            W.Select(alice);
            // MoveToGroupMI holds one sub-item per group. Clicking Work sets GroupName, sets
            // ServerGrpID from the group's tag and moves the contact under that group's node.
            MenuItem target = Boot.Ui(() => move.MenuItems.Cast<MenuItem>().First(m => m.Text == "Work"));
            Boot.Ui(() => target.PerformClick());
            Assert.Equal("Work", alice.options["GroupName"]);
            Assert.Equal(g.gtag.ToString(), alice.options["ServerGrpID"]);
            Assert.Same(g.tn, W.Face(alice).group);

            W.Popup("CreateGroupMI");
            W.Enter("Work");
            Assert.Contains("exist", Boot.Boxes());

            W.Popup("CreateGroupMI");
            W.Enter("Home");
            // Each new group gets its own tag.
            Assert.NotEqual(g.gtag, ((GroupNode)Global.Contacts.Groups["Home"]).gtag);
            // Rename acts on the selected node. Selecting the group node makes RenameMI rename the
            // group, and its text keeps the bold markup.
            Boot.Ui(() => Boot.Form.treeView.SelectedNode = g.tn);
            W.Popup("RenameMI");
            W.Enter("Team");
            Assert.Equal("<b>Team</b>", g.tn.Text);
        }

        [Fact]
        public void M8_ChatTabSendsShowsIncomingAndCloses()
        {
            gsForm f = W.Start(People);
            mChatMessage sent = null;
            Global.NotifyQueue.OnOutgoingMessage += o => sent = (mChatMessage)o;
            ContactItem alice = OpenChat("111");
            Assert.Equal(2, Boot.Ui(() => f.tabControl.Count));
            // The new tab is at index 1 and is selected at once.
            Assert.Equal(1, Boot.Ui(() => f.tabControl.SelectedIndex));
            Assert.IsType<mgsDefaultDialog>(W.Face(alice).dialog.messagelog);
            mgsView view = (mgsView)W.Face(alice).dialog.messagelog.getControl();
            // The item count is read before sending so the later check is relative: the sent and
            // the incoming message add one item each, giving before + 2.
            int before = Boot.Ui(() => view.items.Count);

            Boot.Ui(() => W.Face(alice).stb.Text = "hello");
            // The first Button on the tab sheet sends the input text. The outgoing event carries
            // the text and the target contact, and the input box is emptied.
            Boot.Ui(() => W.Face(alice).tb.tabsheet.Controls.OfType<Button>().First().PerformClick());
            Assert.Equal("hello", sent.msgtext);
            Assert.Same(alice, sent.tomsg);
            Assert.Equal("", Boot.Ui(() => W.Face(alice).stb.Text));
            W.Incoming(alice, "hi there");
            Assert.Equal(before + 2, Boot.Ui(() => view.items.Count));

            // CLOSEWIN does not close a tab whose input box still holds text. Once the text is
            // empty the tab closes and the contact's tab reference becomes null.
            Boot.Ui(() => W.Face(alice).stb.Text = "draft");
            W.Press("INTF_CLOSEWIN");
            Assert.Equal(2, Boot.Ui(() => f.tabControl.Count));
            Boot.Ui(() => W.Face(alice).stb.Text = "");
            W.Press("INTF_CLOSEWIN");
            Assert.Equal(1, Boot.Ui(() => f.tabControl.Count));
            Assert.Null(W.Face(alice).tb);
        }

        [Fact]
        public void M9_ContactServicesMenuReachesTheProtocol()
        {
            W.Start(People);
            ContactItem alice = OpenChat("111");
            Boot.Ui(() => W.Face(alice).stb.Text = "please");
            // Info entries 0 to 3 map in order to an info request, an authorization request with
            // the input text as its reason, a grant and a denial. Seen records each call with its
            // arguments.
            for (int i = 0; i < 4; i++)
                W.Menu("INTF_INFO", i);
            Assert.Equal(new[] { "RequestInfo:111", "RequestAuth:111:please", "SendAuthReply:111:True", "SendAuthReply:111:False" }, W.Proto.Seen);
            // Entry 4 must clear the AutoAdded marker.
            alice.options["AutoAdded"] = "True";
            W.Menu("INTF_INFO", 4);
            Assert.NotEqual("True", alice.options["AutoAdded"]);
        }

        [Fact]
        public void M10_BalloonWhenHiddenReplyOpensTabAndSoundPlays()
        {
            // The sound file is written before start so the configured incoming sound points at an
            // existing file. Only its path is checked, through LastPlayed.
            File.WriteAllBytes(Boot.AppPath + "in.wav", new byte[44]);
            gsForm f = W.Start(People, "interface_sounds_incoming", "in.wav", "interface_show_tray_icon", "True");
            Assert.NotNull(W.F("notifyIcon"));
            ContactItem alice = W.Contact("111");
            W.GoOnline();
            // Deactivating the window makes the incoming message raise a balloon.
            W.Call("OnDeactivate", EventArgs.Empty);
            W.Incoming(alice, "ping");
            Assert.EndsWith("in.wav", OpenNETCF.Win32.Sound.LastPlayed);
            // Exactly one notification must be waiting in the baloons table.
            Microsoft.WindowsCE.Forms.Notification n = Boot.Ui(() => ((Hashtable)W.F("baloons")).Values.Cast<Microsoft.WindowsCE.Forms.Notification>().Single());
            LinkLabel reply = Boot.Ui(() => n.Window.Controls.OfType<LinkLabel>().First(l => l.Text == "Reply"));
            // OnLinkClicked is not public, so it is invoked by reflection to act as a Reply click.
            // The chat tab must then be selected and the balloon removed from the table.
            Boot.Ui(() => reply.GetType().GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(reply, new object[] { new LinkLabelLinkClickedEventArgs(reply.Links[0]) }));
            Assert.Same(W.Face(alice).tb, Boot.Ui(() => f.tabControl.Selected));
            Assert.Empty((Hashtable)W.F("baloons"));

            Boot.Ui(() => f.Hide());
            object tray = W.F("notifyIcon");
            // The tray icon's click handler is invoked by reflection on the hidden form and must
            // show it again.
            Boot.Ui(() => tray.GetType().GetMethod("icon_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray, new object[] { null, EventArgs.Empty }));
            Assert.True(Boot.Ui(() => f.Visible));
        }

        [Fact]
        public void M11_CopyAndPasteThroughTheToolbar()
        {
            W.Start(People);
            ContactItem alice = OpenChat("111");
            Boot.Ui(() => { W.Face(alice).stb.Text = "abc"; W.Face(alice).stb.SelectAll(); });
            W.Press("INTF_COPY");
            Assert.Equal("abc", Boot.Ui(() => mgsClipboard.Text));
            Boot.Ui(() => W.Face(alice).stb.Text = "x");
            W.Press("INTF_COPY");   // nothing selected: the clipboard keeps its text
            Assert.Equal("abc", Boot.Ui(() => mgsClipboard.Text));
            // Contains is used because the paste inserts the clipboard text into a box that still
            // holds "x".
            W.Press("INTF_PASTE");
            Assert.Contains("abc", Boot.Ui(() => W.Face(alice).stb.Text));
        }

        [Fact]
        public void M12_UpdateCheckOnFirstOnlineReportsNewerVersion()
        {
            // The web server reports a version newer than the program's own.
            W.Web.LatestVersion = "1.07w";
            W.Start(People);
            W.GoOnline();
            // The check runs after going online without blocking, so the stored version and the
            // message box are both polled.
            Assert.True(Boot.WaitFor(() => ConfigParser.Instance["update_vers"] == "1.07w"));
            // The install id saved in the configuration must be one the server handed out.
            Assert.Contains(ConfigParser.Instance["update_id"], W.Web.Installs);
            Assert.Equal("Jaltevo v1.06w", W.Web.VersionQueries.Last());
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("Есть новая версия: 1.07w")));
        }

        [Fact]
        public void M12_UpdateCheckKeepsInstallIdAndIsQuietWhenCurrent()
        {
            W.Web.LatestVersion = "1.06w";
            W.Web.Chunked = true;   // replies with no content length
            // An install id is fetched first with a plain WebClient, taking the text before the
            // first '|', and preset in the configuration. The check must reuse it rather than
            // register again, so the install count stays the same.
            string id = new System.Net.WebClient().DownloadString(W.Web.BaseUrl + "checkinstall.php?os=wm&version=x").Split('|')[0];
            int installs = W.Web.Installs.Length;
            W.Start(People, "update_id", id);
            W.GoOnline();
            Assert.True(Boot.WaitFor(() => ConfigParser.Instance["update_vers"] == "1.06w"));
            Assert.Equal(id, ConfigParser.Instance["update_id"]);
            Assert.Equal(installs, W.Web.Installs.Length);
            // The short sleep gives a late box time to appear. With equal versions, no box may
            // start with the new-version text.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain(Boot.Boxes(), b => b.StartsWith("Есть"));
        }

        [Fact]
        public void M13_ExitAsksThenStopsPluginsAndSavesContacts()
        {
            W.Start(People);
            W.Contact("111").DisplayName = "Alicia";
            ConfigParser.Instance["update_id"] = "77";
            // No answer is queued for the first close, so the program keeps running and the
            // protocol is not stopped.
            W.Press("INTF_CLOSEWIN");
            Assert.True(Boot.Running);
            Assert.Empty(W.Proto.Seen);
            Boot.Answer(DialogResult.Yes);
            W.Press("INTF_CLOSEWIN");
            // Exit completes on its own. Up to 20 s is allowed before checking that the protocol
            // got Stop and that the renamed contact and the update id were written out.
            Assert.True(Boot.WaitFor(() => !Boot.Running, 20000));
            Assert.Equal(new[] { "Stop" }, W.Proto.Seen);
            Assert.Contains("111\tAlicia\t", File.ReadAllText(Boot.AppPath + "contacts.cdb"));
            Assert.Contains("update_id=77", File.ReadAllText(Boot.AppPath + "Jaltevo.config"));
        }

        [Fact]
        public void M14_SelectByImagesReportsTheClickedCell()
        {
            gsForm f = W.Start(People);
            object picked = null, closed = null;
            f.OnSelectImage += o => picked = o;
            f.OnCloseSelectDialog += o => closed = o;
            // The image spec holds two cells written as *name,index. The click data below carries
            // only the block text of the second cell.
            Boot.Ui(() => f.SetSelectByImagesMainStatus(new[] { "one", "two" }, "pre", "*IMG1,0 *IMG2,1"));
            Assert.Equal("SelectByImages", W.Status);
            Assert.Equal("pre", Boot.Ui(() => f.GetSelectTextBox().Text));
            Assert.Equal(2, Boot.Ui(() => f.GetSelectComboBox().Items.Count));
            mgsViewClickData click = new mgsViewClickData();
            click.block = new mgsViewBlock();
            click.block.Text = "*IMG2,1";
            W.Call("view_BlockClick", null, click);
            // The handler reports a value through OnSelectImage, and OK later raises
            // OnCloseSelectDialog with true and returns to Normal.
            Assert.Equal(18, picked);
            W.Press("INTF_OK");
            Assert.Equal(true, closed);
            Assert.Equal("Normal", W.Status);
        }

        [Fact]
        public void B1_AddUrlStoresTheLinkWithTheBookmarkService()
        {
            // With a login and a password set, Info entry 5 sends the input text as a link to the
            // bookmark service. Both the stored link and the confirmation box are polled.
            W.Start(People, "interface_evteto_login", "bob", "interface_evteto_pass", "secret");
            ContactItem alice = OpenChat("111");
            Boot.Ui(() => W.Face(alice).stb.Text = "http://example.org/a?b=1");
            W.Menu("INTF_INFO", 5);
            Assert.True(Boot.WaitFor(() => W.Web.Urls("bob").Contains("http://example.org/a?b=1")));
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("The link was saved")));

            // A StoreURL protocol notice follows the same path, with ParamString as the link.
            EvtetoEvent e = new EvtetoEvent();
            e.Command = "StoreURL";
            e.ParamString = "http://example.org/chat";
            Global.NotifyQueue.onProtocolNotify(e);
            Assert.True(Boot.WaitFor(() => W.Web.Urls("bob").Contains("http://example.org/chat")));

            // Replies without a content length must also be accepted.
            W.Web.Chunked = true;   // replies with no content length
            e.ParamString = "http://example.org/chunked";
            Global.NotifyQueue.onProtocolNotify(e);
            Assert.True(Boot.WaitFor(() => W.Web.Urls("bob").Contains("http://example.org/chunked")));
        }

        [Fact]
        public void B1_AddUrlNeedsAccountAndAValidLogin()
        {
            W.Start(People);
            ContactItem alice = OpenChat("111");
            Boot.Ui(() => W.Face(alice).stb.Text = "http://example.org/none");
            W.Menu("INTF_INFO", 5);
            // Without credentials a box asks for them and nothing is sent.
            Assert.Contains("Fill in the bookmark login and password in Settings first", Boot.Boxes());

            // A second start replaces the first. With a wrong password the link must still be
            // absent after a 1 s wait.
            W.Start(People, "interface_evteto_login", "bob", "interface_evteto_pass", "wrong");
            alice = OpenChat("111");
            Boot.Ui(() => W.Face(alice).stb.Text = "http://example.org/wrong");
            W.Menu("INTF_INFO", 5);
            System.Threading.Thread.Sleep(1000);
            Assert.DoesNotContain("http://example.org/wrong", W.Web.Urls("bob"));
        }
    }
}
