/*
 * Runs the ICQ plugin, with its password-change and search screens, inside the program against an
 * OscarServer started in the same process. The constructor creates three accounts and a buddy
 * entry before starting the server. Start writes a configuration that points the client at the
 * server's login port, and Connected adds autoconnect and waits until both sides report online.
 * Peer signs in a second icqClient so messages, authorization and x-status requests have a live
 * counterpart. Incoming messages are gathered by notify-queue handlers into lists shared with the
 * test thread, and every access to those lists locks them. Dispose disconnects the peer, stops the
 * program and then the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Jaltevo.Plugins.Icq;
using mChat.CfgView;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using OscarStub;
using Tests.Evteto;
using Tests.Support;
using Xunit;

namespace Tests.Icq
{
    /// <summary>
    /// The ICQ, PassChng and SearchEm plugins as the program loads them, against the OSCAR stand-in
    /// started in-process: 100001 (Alice) is the program's account with Bob in "Friends"; 100002
    /// (Bob) is a peer run by a second icqClient; 100003 (Carol) needs authorization.
    /// </summary>
    public class IcqTests : IDisposable
    {
        /// <summary>
        /// A is the program's own UIN, B is a buddy in A's Friends group, and C is an account that
        /// requires authorization.
        /// </summary>
        const string A = "100001", B = "100002", C = "100003";
        readonly OscarServer srv;
        /// <summary>
        /// These lists are filled from notification handlers and read by the test thread, so access
        /// is locked. extInfo gets an entry only for messages that carry info.
        /// </summary>
        readonly List<mChatMessage> incoming = new List<mChatMessage>();
        readonly List<mChatMessage> peerIn = new List<mChatMessage>();
        readonly List<string> extInfo = new List<string>();
        /// <summary>
        /// Set by Peer and disconnected in Dispose. It stays null in facts that never call Peer.
        /// </summary>
        icqClient peer;

        public IcqTests()
        {
            // The real ports are always read back from LoginPort and BosPort, so the tests rely on
            // no fixed port.
            srv = new OscarServer(0, 0);
            Account(A, "pass1", "Alice", "Alice", "alice@example.com", "Oslo", 1, 25);
            Account(B, "pass2", "Bob", "Robert", "bob@example.com", "Bergen", 2, 31);
            Account(C, "pass3", "Carol", "Carol", "carol@example.com", "Oslo", 1, 45).AuthRequired = true;
            // The buddy entry is added before Start so it is in A's server list at the first
            // login.
            srv.AddBuddy(A, B, "Friends");
            srv.Start();
        }

        /// <summary>
        /// Creates the account, fills the profile fields used by info replies and search, and
        /// returns it so callers can set more, such as AuthRequired.
        /// </summary>
        OscarAccount Account(string uin, string pass, string nick, string first, string email, string city, byte gender, ushort age)
        {
            OscarAccount a = srv.AddAccount(uin, pass, nick);
            a.First = first;
            a.Email = email;
            a.City = city;
            a.Gender = gender;
            a.Age = age;
            return a;
        }

        public void Dispose()
        {
            // The peer exists only if the fact called Peer. It is signed off before the program
            // and the server stop.
            if (peer != null)
                peer.SrvDisconnect(true);
            Boot.Stop();
            srv.Stop();
        }

        IcqPlugin Start(string password, params string[] keyValues)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["interface_disablewelcomescreen"] = "True";
            cfg["interface_always_show_inputbox"] = "True";
            cfg["interface_update_url"] = W.Web.BaseUrl + "checkinstall.php";
            cfg["icq_server"] = "127.0.0.1";
            cfg["icq_serverport"] = srv.LoginPort.ToString();
            cfg["icq_uin"] = A;
            cfg["icq_password"] = password;
            // Pairs override the base values. A trailing odd key is ignored because i + 1 must be
            // in range: with 3 entries, only the first pair applies.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                cfg[keyValues[i]] = keyValues[i + 1];
            // The handlers are added inside the start callback, before any connection, so messages
            // delivered at login, such as offline ones, are not missed.
            Boot.Start(cfg, false, () =>
            {
                Global.NotifyQueue.OnIncomingMessage += o => { mChatMessage m = (mChatMessage)o; lock (incoming) { incoming.Add(m); if (m.info != null) extInfo.Add(m.info.ExtendedInfo); } };
                // Of the received notices, only those from contact ID "1" are kept.
                Global.NotifyQueue.OnReceiveMessage += o => { mChatMessage m = (mChatMessage)o; if (m.frommsg.ID == "1") lock (incoming) incoming.Add(m); };
            });
            return (IcqPlugin)Global.InstalledProtocols["ICQ"];
        }

        IcqPlugin Connected(params string[] keyValues)
        {
            // Autoconnect is appended last, so it wins over the same key passed in keyValues.
            IcqPlugin p = Start("pass1", keyValues.Concat(new[] { "icq_autoconnect", "True" }).ToArray());
            // The fact waits until the client's Connected and the server's Online flag for A
            // agree.
            Assert.True(Boot.WaitFor(() => p.Connected() && srv[A].Online));
            return p;
        }

        /// <summary>
        /// The peer gets its own IcqPlugin parent, separate from the program's, connects to the
        /// same login port, and records its incoming messages in peerIn.
        /// </summary>
        void Peer(string uin = B, string pass = "pass2")
        {
            peer = new icqClient();
            peer.parent = new IcqPlugin();
            peer.loginUIN = uin;
            peer.loginPass = pass;
            peer.loginServer = "127.0.0.1";
            peer.loginPort = srv.LoginPort.ToString();
            peer.OnIncomingMessage += o => { lock (peerIn) peerIn.Add((mChatMessage)o); };
            peer.Connect();
            Assert.True(Boot.WaitFor(() => peer.isOnline && srv[uin].Online));
        }

        static int Icon()
        {
            // The ICQ toolbar button's image index, compared in the facts with Global.Images
            // entries for each status.
            return Boot.Ui(() => Boot.Form.toolBar.Items.Find(b => b.FunctionName == "ICQ").ImageIndex);
        }

        /// <summary>Stops the OSCAR stand-in until the client has dropped and ms more have passed, then starts it again on the same ports.</summary>
        void Outage(IcqPlugin p, int ms)
        {
            // The ports are saved before Stop and written back into the private fields by
            // reflection, so Start listens on the same ports the client retries. The sleep counts
            // from the moment the client sees the drop.
            int[] ports = { srv.LoginPort, srv.BosPort };
            srv.Stop();
            Assert.True(Boot.WaitFor(() => !p.Connected()));
            System.Threading.Thread.Sleep(ms);
            typeof(OscarServer).GetField("loginPort", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(srv, ports[0]);
            typeof(OscarServer).GetField("bosPort", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(srv, ports[1]);
            srv.Start();
        }

        /// <summary>Clicks the item with this text in the ICQ toolbar drop-down (searched in depth).</summary>
        static void Click(params string[] path)
        {
            Boot.Ui(() =>
            {
                // Each path element descends one menu level, and only the last item is clicked:
                // ("More statuses", "Working") clicks Working inside More statuses. First throws
                // if a text is missing.
                Menu.MenuItemCollection items = Boot.Form.toolBar.Items.Find(b => b.FunctionName == "ICQ").DropDownMenu.MenuItems;
                MenuItem mi = null;
                foreach (string t in path)
                {
                    mi = items.Cast<MenuItem>().First(x => x.Text == t);
                    items = mi.MenuItems;
                }
                mi.PerformClick();
            });
        }

        /// <summary>The controls of the tab with this Tag (else the last tab), which is selected first.</summary>
        static T[] Controls<T>(string tag = null) where T : Control
        {
            // The search runs backwards from the last tab for a Tag equal to tag. With tag null
            // the loop does not run and the last tab is used.
            return Boot.Ui(() =>
            {
                mgsTab tabs = Boot.Form.tabControl;
                int i = tabs.Count - 1;
                while (tag != null && !tag.Equals(tabs.GetItem(i).Tag))
                    i--;
                tabs.SelectedIndex = i;
                return tabs.GetItem(i).tabsheet.Controls.OfType<T>().ToArray();
            });
        }

        [Fact]
        public void I1_ConnectBothLoginKindsKeepAliveBadPasswordAndDisconnect()
        {
            // A keep-alive interval of 1 lets at least two keep-alives reach the server within the
            // wait.
            IcqPlugin p = Connected("icq_send_ka", "True", "icq_ka_interval", "1");
            OscarAccount a = srv[A];
            Assert.True(Boot.WaitFor(() => Icon() == Global.Images["ST_ICQ_ONLINE"] && a.KeepAlives >= 2));
            // Offline from the ICQ drop-down disconnects both sides and switches the icon to
            // offline.
            Click("Offline");
            Assert.True(Boot.WaitFor(() => !a.Online && !p.Connected() && Icon() == Global.Images["ST_ICQ_OFFLINE"]));

            // the legacy login, started from the status menu with Away
            p = Start("pass1", "icq_md5login", "False");
            // Without autoconnect the plugin stays offline until a status is chosen. Choosing Away
            // logs in, and the server holds 0x0001 in the low word.
            Assert.False(p.Connected());
            Click("Away");
            Assert.True(Boot.WaitFor(() => a.Online && (a.Status & 0xFFFF) == 0x0001 && Icon() == Global.Images["ST_ICQ_AWAY"]));
            // exit while online: the client's thread ends, its Offline notice does not wait for the closed window
            System.Threading.Thread w = (System.Threading.Thread)typeof(icqClient).GetField("worker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p.ic);
            Boot.Stop();
            Assert.True(w.Join(5000));

            // A wrong password with autoconnect must give the wrong-credential box, leave both
            // sides offline and add no errors.
            p = Start("wrong", "icq_autoconnect", "True");
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("ICQ: wrong UIN or password")));
            Assert.False(p.Connected());
            Assert.False(a.Online);
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void I2_ServerListShownSavedAndDeletedFromServer()
        {
            srv[A].Ssi.Add(new OscarSsiItem { Name = "Family", Type = OscarServer.SSI_GROUP, GroupId = 4 });   // above every item id, the privacy item made at login included
            Connected();
            ContactItem bob = null;
            // Polls until B from the server list exists and has an "interface" entry. Its name and
            // group come from the server list.
            Assert.True(Boot.WaitFor(() => (bob = Global.Contacts.Find(B, "ICQ")) != null && bob["interface"] != null));
            Assert.Equal("Bob", bob.DisplayName);
            Assert.Equal("Friends", bob.options["GroupName"]);
            // B's status turns Online only once the peer signs in.
            Peer();
            Assert.True(Boot.WaitFor(() => bob.status == mChatProtocolStatus.Online));

            W.Popup("AddContactMI");
            Boot.Ui(() => Boot.Form.GetSelectComboBox().Text = "ICQ");
            // C is added locally first, then selected and stored on the server through
            // SaveToSrvMI.
            W.Enter(C);
            ContactItem carol = Global.Contacts.Find(C, "ICQ");
            W.Select(carol);
            W.Popup("SaveToSrvMI");
            // Success needs both a server item of type 0 and a non-empty ServerID on the contact.
            Assert.True(Boot.WaitFor(() => srv[A].FindItem(C, 0) != null && carol.options["ServerID"] != ""));
            // C requires authorization, so the fact checks the saved item's TLV, the AuthRequired
            // option and a message from A in C's offline queue.
            Assert.NotNull(srv[A].FindItem(C, 0).GetTlv(0x66));
            Assert.Equal("True", carol.options["AuthRequired"]);
            Assert.Contains(srv[C].Offline, m => m.From == A && m.Type == 0x0C);
            // The new item's GroupId must point at the group named General.
            Assert.Equal("General", srv[A].Ssi.Single(i => i.Type == OscarServer.SSI_GROUP && i.GroupId == srv[A].FindItem(C, 0).GroupId).Name);

            W.Select(bob);
            W.Popup("DelFromServerMI");
            // Deleting from the server removes the item and clears ServerID.
            Assert.True(Boot.WaitFor(() => srv[A].FindItem(B, 0) == null && bob.options["ServerID"] == ""));
        }

        [Fact]
        public void I3_StatusMenuPrivacyModeXStatusPickerAndTextRequest()
        {
            IcqPlugin p = Connected();
            OscarAccount a = srv[A];
            // Working lives in the More statuses submenu. The server then holds 0x6000 in the low
            // word and the icon changes to match.
            Click("More statuses", "Working");
            Assert.True(Boot.WaitFor(() => (a.Status & 0xFFFF) == 0x6000 && Icon() == Global.Images["ST_ICQ_WORKING"]));
            // a server gone for a while: the client retries until it is back and comes back with the status it had
            Outage(p, 7000);   // the retries of the first 7 s fail
            // After the server is back, up to 10 s is allowed for the reconnect to restore the
            // same status.
            Assert.True(Boot.WaitFor(() => a.Online && (a.Status & 0xFFFF) == 0x6000, 10000));
            // The privacy choice reaches the server as mode 2 and is also stored as
            // icq_privacy_status.
            Click("Privacy", "Invisible to all");
            Assert.True(Boot.WaitFor(() => a.PrivacyMode == 2));
            Assert.Equal("2", ConfigParser.Instance["icq_privacy_status"]);

            Click("Extended status");
            Boot.Ui(() =>
            {
                // Picker index 5 gives the Beer x-status, stored as "5". The text box supplies the
                // x-status text.
                Boot.Form.GetSelectComboBox().SelectedIndex = 5;
                Boot.Form.GetSelectTextBox().Text = "Cold one";
            });
            W.Press("INTF_OK");
            Assert.Equal(icqXStatus.Beer, p.ic.xstatus);
            Assert.Equal("5", ConfigParser.Instance["icq_xstatus_value"]);
            // The extended status held by the server must end with the mood string for this
            // choice.
            Assert.True(Boot.WaitFor(() => a.ExtStatus != null && Encoding.ASCII.GetString(a.ExtStatus).EndsWith("icqmood4")));

            // Bob's client answers the x-status text request with its x-status text
            Peer();
            peer.xstatus = icqXStatus.Beer;
            ContactItem bob = Global.Contacts.Find(B, "ICQ");
            Boot.Ui(() => Boot.Form.OpenMsgTab(bob, true));
            // The last INTF_INFO submenu titled ICQ holds the protocol's own actions. Its first
            // item is clicked, and the reply arrives in incoming as a StatusText message.
            Boot.Ui(() => Boot.Form.toolBar.Items.Find(b => b.FunctionName == "INTF_INFO").DropDownMenu.MenuItems.Cast<MenuItem>()
                .Last(x => x.Text == "ICQ").MenuItems[0].PerformClick());
            mChatMessage m = W.Received(incoming, B, "Cold one");
            Assert.Equal(mChatMessageType.StatusText, m.type);
            Assert.Equal("Cold one", m.info.StatusText);
        }

        [Fact]
        public void I3_ARetryTheServerRefusesShowsOneBoxAndEndsTheRetries()
        {
            IcqPlugin p = Connected();
            srv[A].Password = "changed elsewhere";   // meanwhile: the live session doesn't log in again
            Outage(p, 4000);   // the Dialer's reconnect and the first retry find no server
            // The retry after the server returns is refused, which shows the wrong-credential box
            // within 10 s.
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("ICQ: wrong UIN or password"), 10000));
            // The extra 7 s shows the refusal ends the retries: exactly one box, and the client
            // stays disconnected.
            System.Threading.Thread.Sleep(7000);
            Assert.Single(Boot.Boxes(), "ICQ: wrong UIN or password");
            Assert.False(p.Connected());
        }

        [Fact]
        public void I3_FullStatusMenuChecksTheChosenStatus()
        {
            // With the short menu off, statuses sit under a Status submenu.
            Connected("icq_short_menu", "False");
            Click("Status", "Away");
            Assert.True(Boot.WaitFor(() => (srv[A].Status & 0xFFFF) == 0x0001));
            MenuItem[] items = Boot.Ui(() => Boot.Form.toolBar.Items.Find(b => b.FunctionName == "ICQ").DropDownMenu.MenuItems.Cast<MenuItem>().First(x => x.Text == "Status").MenuItems.Cast<MenuItem>().ToArray());
            // Only the chosen item is checked. This is polled because the check mark may follow
            // the status change.
            Assert.True(Boot.WaitFor(() => items.Single(x => x.Checked).Text == "Away"));
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void D1_AfterADropTheDialerBringsIcqBackWithItsStatus()
        {
            // Auto-reconnect is off, so after the socket closes the reconnect must come from
            // elsewhere, bringing back Away within 10 s.
            IcqPlugin p = Connected("icq_autoreconnect", "False");
            Click("Away");
            Assert.True(Boot.WaitFor(() => (srv[A].Status & 0xFFFF) == 0x0001));
            ((TcpClient)typeof(icqClient).GetField("sock", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p.ic)).Close();
            // The non-public socket is closed directly, so the client sees the drop before the
            // server does anything.
            Assert.True(Boot.WaitFor(() => !p.Connected()));
            Assert.True(Boot.WaitFor(() => p.Connected() && srv[A].Online && (srv[A].Status & 0xFFFF) == 0x0001, 10000));
        }

        [Fact]
        public void I4_MessagesBothWaysInUnicodeTypingAndOfflineMessage()
        {
            // The peer sends while A is offline, so the server keeps an offline message.
            // Connecting delivers it as Incoming and empties the server's queue.
            Peer();
            peer.SendMessage(A, "while you were away", false);
            Assert.True(Boot.WaitFor(() => srv[A].Offline.Count == 1));
            IcqPlugin p = Connected();
            Assert.Equal(mChatMessageDirection.Incoming, W.Received(incoming, B, "while you were away").direction);
            Assert.True(Boot.WaitFor(() => srv[A].Offline.Count == 0));

            ContactItem bob = Global.Contacts.Find(B, "ICQ");
            // Sending waits until B's capability list includes entry 11 of the client's defaults.
            Assert.True(Boot.WaitFor(() => bob.nsave["CapsList"].Contains(p.ic.capabilities_def[11])));
            Boot.Ui(() => Boot.Form.OpenMsgTab(bob, true));
            Boot.Ui(() =>
            {
                // Cyrillic text, an umlaut and, next, an emoji check that text survives both
                // directions.
                W.Face(bob).stb.Text = "Привет, Bob ü";
                W.Face(bob).tb.tabsheet.Controls.OfType<Button>().First().PerformClick();
            });
            Assert.NotNull(W.Received(peerIn, A, "Привет, Bob ü"));
            peer.SendMessage(A, "Здравствуй 😀", true);
            Assert.NotNull(W.Received(incoming, B, "Здравствуй 😀"));

            // A raw FLAP on channel 2 is built from fixed header bytes followed by A + "\0\x02".
            // That part is 8 ASCII bytes: the six-digit UIN plus two. The fact passes when B's
            // TypingNotify becomes ON.
            MemoryStream typing = peer.CreateFLAP(2);
            typing.Write(new byte[] { 0, 4, 0, 0x14, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 6 }, 0, 21);
            typing.Write(Encoding.ASCII.GetBytes(A + "\0\x02"), 0, 8);
            peer.PacketSend(typing);
            Assert.True(Boot.WaitFor(() => bob.nsave["TypingNotify"] == "ON"));
        }

        [Fact]
        public void I5_AuthRequestGrantDenyAndUserInfo()
        {
            Connected();
            Peer();
            // A bare ContactItem with only an ID is enough as the target of the peer's request.
            ContactItem alice = new ContactItem();
            alice.ID = A;
            peer.SendAuthRequest(alice, "let me in");
            Assert.Equal(mChatMessageType.AuthRequest, W.Received(incoming, B, "let me in").type);

            ContactItem bob = Global.Contacts.Find(B, "ICQ");
            Boot.Ui(() => Boot.Form.OpenMsgTab(bob, true));
            // Entry 3 denies and entry 2 grants. The server's Authorized set follows each answer,
            // and the peer receives the matching text.
            W.Menu("INTF_INFO", 3);
            Assert.NotNull(W.Received(peerIn, A, "Authorization denied"));
            Assert.DoesNotContain(B, srv[A].Authorized);
            W.Menu("INTF_INFO", 2);
            Assert.NotNull(W.Received(peerIn, A, "Authorization granted"));
            Assert.Contains(B, srv[A].Authorized);

            // Entry 0 requests B's info. The reply's fields come from the profile set in the
            // constructor, and extInfo holds the extended text with age and gender.
            W.Menu("INTF_INFO", 0);
            mChatMessage info = null;
            Assert.True(Boot.WaitFor(() => { lock (incoming) info = incoming.LastOrDefault(x => x.type == mChatMessageType.InfoReply); return info != null; }));
            Assert.Equal(new[] { "Bob", "Robert", "bob@example.com", "Bergen" }, new[] { info.info.nickname, info.info.first, info.info.email, info.info.city });
            Assert.Contains("Age: 31\r\nGender: male", extInfo.Last());
        }

        [Fact]
        public void I6_PrivacyListsScreenAddAndRemove()
        {
            IcqPlugin p = Connected();
            // The first combo picks the list. Index 1 maps to server item type 3 and to
            // InvisibleListDeny in the client's own copy.
            Click("Privacy lists");
            ComboBox list = Controls<ComboBox>()[0];
            Boot.Ui(() => list.SelectedIndex = 1);
            Boot.Ui(() => Controls<TextBox>()[0].Text = C);
            Boot.Ui(() => Controls<Button>()[0].PerformClick());
            Assert.True(Boot.WaitFor(() => srv[A].FindItem(C, 3) != null && p.ic.ssi_items.FindItem(C, icqSSIType.InvisibleListDeny) != null));
            ListBox lb = Controls<ListBox>()[0];
            // Switching away and back reloads the list box from the current list.
            Boot.Ui(() => { list.SelectedIndex = 0; list.SelectedIndex = 1; });
            Assert.Equal(new[] { C }, Boot.Ui(() => lb.Items.Cast<object>().Select(x => x.ToString()).ToArray()));
            // The first context-menu item removes the selected entry from the server and from the
            // box.
            Boot.Ui(() => { lb.SelectedIndex = 0; lb.ContextMenu.MenuItems[0].PerformClick(); });
            Assert.True(Boot.WaitFor(() => srv[A].FindItem(C, 3) == null && lb.Items.Count == 0));
        }

        [Fact]
        public void I7_RegisterNewUinThroughTheCaptcha()
        {
            IcqPlugin p = Start("pass1");
            Click("Extras", "New UIN");
            TextBox tb = Controls<TextBox>()[0];
            Button btn = Controls<Button>()[0];
            PictureBox pb = Controls<PictureBox>()[0];
            // The first click sends the password and receives a captcha image, which empties the
            // box for the answer.
            Boot.Ui(() => { tb.Text = "newpw"; btn.PerformClick(); });
            Assert.True(Boot.WaitFor(() => pb.Image != null && tb.Text == ""));
            // Answering with srv.LastCaptcha registers an account, and its UIN, 100004, is shown
            // in the box.
            Boot.Ui(() => { tb.Text = srv.LastCaptcha; btn.PerformClick(); });
            Assert.True(Boot.WaitFor(() => tb.Text == "100004"));
            Assert.Equal("newpw", srv["100004"].Password);
            // A third click adopts the new UIN and password into the configuration and the client.
            Boot.Ui(() => btn.PerformClick());
            Assert.Equal("100004", ConfigParser.Instance["icq_uin"]);
            Assert.Equal("newpw", p.ic.loginPass);
        }

        [Fact]
        public void I_UnreachableServerWrongCaptchaAndMessageFromAStranger()
        {
            List<mChatNetworkErrorMessage> errors = new List<mChatNetworkErrorMessage>();
            // A free port with no listener makes the connect fail with exactly one NetworkError
            // notice for ICQ.
            IcqPlugin p = Start("pass1", "icq_serverport", W.FreePort().ToString());
            Global.NotifyQueue.OnNetworkError += o => { lock (errors) errors.Add((mChatNetworkErrorMessage)o); };
            p.Connect();
            Assert.True(Boot.WaitFor(() => errors.Count == 1 && errors[0].protocol == "ICQ" && errors[0].status == mChatNetworkStatus.NetworkError));
            Assert.False(p.Connected());
            Assert.True(W.Dialed("ICQ"));

            p = Start("pass1");
            Click("Extras", "New UIN");
            TextBox tb = Controls<TextBox>()[0];
            Button btn = Controls<Button>()[0];
            Boot.Ui(() => { tb.Text = "newpw"; btn.PerformClick(); });
            Assert.True(Boot.WaitFor(() => tb.Text == "" && srv.LastCaptcha != null));
            // The prefix "x" makes the captcha answer wrong, so the label must read Registration
            // failed.
            Boot.Ui(() => { tb.Text = "x" + srv.LastCaptcha; btn.PerformClick(); });
            Assert.True(Boot.WaitFor(() => Controls<Label>()[0].Text == "Registration failed"));

            // Carol is not in Alice's list: her message adds her as an automatically added contact
            p.Connect();
            // The plugin from the second Start connects here, before C's peer sends.
            Assert.True(Boot.WaitFor(() => p.Connected()));
            Peer(C, "pass3");
            peer.SendMessage(A, "hello from Carol", false);
            Assert.NotNull(W.Received(incoming, C, "hello from Carol"));
            Assert.Equal("True", Global.Contacts.Find(C, "ICQ").options["AutoAdded"]);
        }

        [Fact]
        public void I8_SettingsPageWithTheServerList()
        {
            // The file holds one blank line between entries.
            File.WriteAllText(Boot.AppPath + "Plugins/icqservers.txt", "login.example.org:5190\r\n\r\nlocalhost\r\n");
            try
            {
                Start("pass1");
                W.Menu("INTF_SETTINGS", 0);
                ConfigView cv = (ConfigView)W.F("cfview");
                Func<string, string[]> row = k => ((mgsViewTreeSettingsData)W.Row(cv, k).Tag).value;
                // The combo values, from index 5 on, list the configured server first and then the
                // file entries, without the blank line. Index 4 holds the control type.
                Assert.Equal("127.0.0.1|login.example.org:5190|localhost", string.Join("|", row("icq_server").Skip(5)));
                Assert.Equal(((int)mgsViewControlTypes.Combobox).ToString(), row("icq_server")[4]);
                Assert.Equal(((int)mgsViewControlTypes.PasswordText).ToString(), row("icq_password")[4]);
                Assert.Equal(srv.LoginPort.ToString(), row("icq_serverport")[5]);
            }
            finally
            {
                // The file is removed even when an assertion fails, so other facts see no extra
                // servers.
                File.Delete(Boot.AppPath + "Plugins/icqservers.txt");
            }
        }

        [Fact]
        public void P1_PasswordChangeChecksAndStoresTheNewPassword()
        {
            IcqPlugin p = Connected();
            Click("Password", "Change password");
            // Fills the old, new and repeat boxes and presses the first button on the password
            // tab.
            Action<string, string, string> change = (o, n, r) => Boot.Ui(() =>
            {
                TextBox[] t = Controls<TextBox>();
                t[0].Text = o;
                t[1].Text = n;
                t[2].Text = r;
                Controls<Button>()[0].PerformClick();
            });
            // There are three bad attempts, one per rule: a wrong old password, a 3-character new
            // password outside 4 to 8, and a mismatched repeat. Each gives one box, in this order,
            // and the server password stays pass1.
            string[] expect = { "The old password is wrong", "The new password must have 4 to 8 characters", "The new passwords differ" };
            change("pass0", "newpass", "newpass");
            change("pass1", "abc", "abc");
            change("pass1", "newpass", "newpasz");
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Length == 3));
            Assert.Equal(expect, Boot.Boxes());
            Assert.Equal("pass1", srv[A].Password);

            // A valid change updates the server, the running client's loginPass and icq_password
            // in the configuration.
            change("pass1", "newpass", "newpass");
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("The password was changed")));
            Assert.True(Boot.WaitFor(() => p.ic.loginPass == "newpass"));
            Assert.Equal("newpass", srv[A].Password);
            Assert.Equal("newpass", ConfigParser.Instance["icq_password"]);
        }

        [Fact]
        public void E1_SearchFindsStandInAccountsAndCanBeCancelled()
        {
            IcqPlugin p = Connected();
            Peer();
            Click("Search", "Search users");
            // Fills the five text boxes, the gender and age combos and the online check box, then
            // clicks search and waits for a new box. It returns each result's UIN, taken from the
            // first line of msgtext without its label, followed by the last box text.
            Func<string[], int, int, bool, string[]> search = (text, gender, age, online) =>
            {
                int before;
                lock (incoming) before = incoming.Count;
                int boxes = Boot.Boxes().Length;
                Boot.Ui(() =>
                {
                    TextBox[] t = Controls<TextBox>("Search tab");
                    for (int i = 0; i < 5; i++)
                        t[i].Text = text[i];
                    Controls<ComboBox>("Search tab")[1].SelectedIndex = gender;
                    Controls<ComboBox>("Search tab")[0].SelectedIndex = age;
                    Controls<CheckBox>("Search tab")[0].Checked = online;
                    Controls<Button>("Search tab")[0].PerformClick();
                });
                Assert.True(Boot.WaitFor(() => Boot.Boxes().Length > boxes));
                lock (incoming) return incoming.Skip(before).Select(m => m.msgtext.Split('\r')[0].Replace("<b>UIN:</b> ", "")).Concat(new[] { Boot.Boxes().Last() }).ToArray();
            };
            // A city of "oslo" matches A and C, whose city is Oslo. The results are sorted because
            // their order is not fixed.
            Assert.Equal(new[] { A, C, "The search is complete" }, search(new[] { "", "", "", "", "oslo" }, 0, 0, false).OrderBy(x => x));
            // Gender index 2 with online-only set leaves only B, the gender-2 account signed in
            // through Peer.
            Assert.Equal(new[] { B, "The search is complete" }, search(new[] { "", "", "", "", "" }, 2, 0, true));
            // The email with age index 5 finds only C.
            Assert.Equal(new[] { C, "The search is complete" }, search(new[] { "", "", "", "carol@example.com", "" }, 0, 5, false));
            Assert.Equal(new[] { "Nobody was found" }, search(new[] { "Zed", "", "", "", "" }, 0, 0, false));
            // With every field empty, the prompt box comes back and no result.
            Assert.Equal(new[] { "Enter something to search for" }, search(new[] { "", "", "", "", "" }, 0, 0, false));
            // B's result text includes the first name set in the constructor.
            Assert.Contains("Robert", incoming.Last(m => m.msgtext.Contains(B)).msgtext);

            int n = incoming.Count;
            Button[] buttons = Controls<Button>("Search tab");
            Boot.Ui(() => Controls<TextBox>("Search tab")[4].Text = "Oslo");
            // the client's packets wait behind a raw subscriber until the search is cancelled
            System.Threading.ManualResetEvent gate = new System.Threading.ManualResetEvent(false);
            // hold blocks each incoming packet at the gate for up to 5 s, so no search reply is
            // handled before the cancel button, buttons[1], is clicked. The gate then opens.
            mChatEvent hold = o => gate.WaitOne(5000);
            p.ic.OnIncomingPacket += hold;
            Boot.Ui(() => { buttons[0].PerformClick(); buttons[1].PerformClick(); });
            gate.Set();
            p.ic.OnIncomingPacket -= hold;
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Last() == "The search was cancelled"));
            // The short wait confirms no late result replaces the cancel message or adds messages.
            System.Threading.Thread.Sleep(300);
            Assert.Equal("The search was cancelled", Boot.Boxes().Last());
            Assert.Equal(n, incoming.Count);
        }
    }
}
