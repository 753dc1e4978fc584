/*
 * Runs the MMP protocol plugin end to end inside the program against an MmpServer that the test
 * itself starts. Each test boots the program through Start with a config aimed at the server's
 * redirect port. It then drives the UI (toolbar icon, menus, message tabs, settings view) and
 * checks the result both in the program and in the server's account records. Incoming messages and
 * network errors are collected into lock-guarded lists by handlers hooked at boot, and tests poll
 * them with Boot.WaitFor. A second MMPClient logged in as Bob acts as a live peer, and Dispose
 * disconnects it, stops the program and then stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jaltevo.Plugins.MMP;
using mChat.CfgView;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using MmpStub;
using Tests.Evteto;
using Tests.Support;
using Xunit;

namespace Tests.Mmp
{
    /// <summary>
    /// The MMP plugin as the program loads it, against the MMP stand-in started in-process:
    /// a@mail.ru (Alice) is the program's account with Bob in "Friends"; b@mail.ru (Bob) is a peer
    /// run by a second MMPClient of the plugin; c@mail.ru (Carol) is a third account.
    /// </summary>
    public class MmpTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets a new server
        /// with fresh accounts, contacts and sessions.
        /// </summary>
        readonly MmpServer srv;
        /// <summary>
        /// Filled by the notify queue handler under lock(incoming), and the direct reads in the
        /// tests take the same lock.
        /// </summary>
        readonly List<mChatMessage> incoming = new List<mChatMessage>();
        /// <summary>
        /// Filled the same way as incoming, but from network-error notifications only.
        /// </summary>
        readonly List<mChatNetworkErrorMessage> errors = new List<mChatNetworkErrorMessage>();
        /// <summary>
        /// Set only by Peer, and a second call would replace it, so Dispose disconnects just the
        /// latest peer.
        /// </summary>
        MMPClient peer;

        public MmpTests()
        {
            srv = new MmpServer(0, 0);
            // A short ping period lets R1 see repeated keep-alives (a.Pings >= 2) within one
            // WaitFor.
            srv.PingPeriod = 1;
            srv.AddAccount("a@mail.ru", "pa", "Alice");
            srv.AddAccount("b@mail.ru", "pb", "Bob");
            srv.AddAccount("c@mail.ru", "pc", "Carol");
            // R2 relies on this entry to find Bob, named "Bob", in the "Friends" group right after
            // login.
            srv.AddContact("a@mail.ru", "b@mail.ru", "Friends", true);
            // The server must be running before any Start, because Start reads srv.RedirectPort
            // into the config.
            srv.Start();
        }

        public void Dispose()
        {
            // The peer is dropped first so that its session ends while the program and server are
            // still up.
            if (peer != null)
                peer.SrvDisconnect(true);
            Boot.Stop();
            // The server stops last, after the program has shut down its own connection.
            srv.Stop();
        }

        /// <summary>
        /// keyValues are read as key/value pairs written after the defaults, so they can override
        /// them. For example, ("mmp_serverport", "5000") replaces the redirect port. An odd
        /// trailing key is ignored: with three items the loop runs only for i = 0, since 2 + 1 &lt;
        /// 3 fails.
        /// </summary>
        MMPPlugin Start(string password, params string[] keyValues)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["interface_disablewelcomescreen"] = "True";
            cfg["interface_update_url"] = W.Web.BaseUrl + "checkinstall.php";
            cfg["mmp_server"] = "127.0.0.1";
            // The plugin dials the redirect port, not a session port, so every login first goes
            // through the server's redirect step.
            cfg["mmp_serverport"] = srv.RedirectPort.ToString();
            cfg["mmp_uin"] = "a@mail.ru";
            cfg["mmp_password"] = password;
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                cfg[keyValues[i]] = keyValues[i + 1];
            // Each handler casts the notification to its concrete type and appends it under the
            // list's lock.
            Boot.Start(cfg, false, () =>
            {
                Global.NotifyQueue.OnIncomingMessage += o => { lock (incoming) incoming.Add((mChatMessage)o); };
                Global.NotifyQueue.OnNetworkError += o => { lock (errors) errors.Add((mChatNetworkErrorMessage)o); };
            });
            // The instance is looked up after each boot, so a second Start in the same test
            // returns the newly loaded plugin.
            return (MMPPlugin)Global.InstalledProtocols["MMP"];
        }

        MMPPlugin Connected()
        {
            MMPPlugin p = Start("pa");
            p.Connect();
            // Both sides must agree: the client reports Connected and the server marks Alice
            // online.
            Assert.True(Boot.WaitFor(() => p.Connected() && srv["a@mail.ru"].Online));
            return p;
        }

        void Peer(MMPPlugin owner, string email, string password)
        {
            peer = new MMPClient();
            // The peer takes Alice's plugin as its owner but logs in under its own credentials
            // through the same redirect port.
            peer.owner = owner;
            peer._username = email;
            peer._userpass = password;
            peer.ConnectServer = "127.0.0.1";
            peer.ConnectPort = srv.RedirectPort;
            peer.DisableMailNotify = true;
            peer.Connect();
            // Waiting for authentication, not just the socket connect, ensures the server accepts
            // anything the peer sends next.
            Assert.True(Boot.WaitFor(() => peer.Authentificated));
        }

        static int Icon()
        {
            // The toolbar is read on the UI thread, and the result is compared with Global.Images
            // entries such as ST_MMP_ONLINE.
            return Boot.Ui(() => Boot.Form.toolBar.Items.Find(b => b.FunctionName == "MMP").ImageIndex);
        }

        [Fact]
        public void R1_ConnectThroughRedirectorStatusMenuKeepAliveAndDisconnect()
        {
            MMPPlugin p = Start("pa");
            MmpAccount a = srv["a@mail.ru"];
            Assert.Equal(Global.Images["ST_MMP_OFFLINE"], Icon());
            W.Menu("MMP", 0);
            // Menu item 0 connects, and the wait covers the client, the server's account and the
            // toolbar icon together.
            Assert.True(Boot.WaitFor(() => p.Connected() && a.Online && Icon() == Global.Images["ST_MMP_ONLINE"]));
            Assert.Equal("mChat MMP v.0.3", a.ClientIdent);
            // Two or more pings show that keep-alives repeat and not just one after login.
            Assert.True(Boot.WaitFor(() => a.Pings >= 2));
            // Reflection reaches the client's private receive object, so its Read_ULONG can be
            // checked against the byte order BitConverter uses on this machine.
            object recv = typeof(MMPClient).GetField("srvrecv", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p.mc);
            Assert.Equal(0xDEADBEEFUL, recv.GetType().GetMethod("Read_ULONG", new[] { typeof(byte[]), typeof(int) }).Invoke(recv, new object[] { BitConverter.GetBytes(0xDEADBEEF), 0 }));   // the header's magic

            string[] st = { "AWAY", "INVISIBLE" };
            // Paired by index with st, for example i = 0 selects menu item 1 and expects server
            // status 2 and the ST_MMP_AWAY icon.
            uint[] code = { 2, 0x80000000 };
            for (int i = 0; i < 2; i++)
            {
                W.Menu("MMP", i + 1);
                // st[i] is passed as the assertion message, so a failure names the status that did
                // not apply.
                Assert.True(Boot.WaitFor(() => a.Status == code[i] && Icon() == Global.Images["ST_MMP_" + st[i]]), st[i]);
            }

            // Menu item 3 disconnects, and the wait then expects the server to see Alice offline
            // and the icon to return to offline.
            W.Menu("MMP", 3);
            Assert.True(Boot.WaitFor(() => !a.Online && Icon() == Global.Images["ST_MMP_OFFLINE"]));
            Assert.False(p.Connected());
            // A deliberate disconnect must produce no network-error notice and no boot error.
            Assert.Empty(errors);
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void R1_AutoconnectLogsInOnce()
        {
            MMPPlugin p = Start("pa", "mmp_autoconnect", "True");
            Assert.True(Boot.WaitFor(() => p.Connected() && srv["a@mail.ru"].Online));
            // The pause gives a duplicate autoconnect login time to appear before the private
            // sessions list is counted.
            Thread.Sleep(1000);
            Assert.Single((System.Collections.IList)typeof(MmpServer).GetField("sessions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(srv));
        }

        [Fact]
        public void R1_FailedConnectAndRefusedLoginReachTheNotifyQueue()
        {
            // A free port has no listener, so Connect fails and the error must come back tagged
            // "MMP" with NetworkError status.
            MMPPlugin p = Start("pa", "mmp_serverport", W.FreePort().ToString());
            p.Connect();
            Assert.True(Boot.WaitFor(() => errors.Count >= 1));
            Assert.Equal("MMP", errors[0].protocol);
            Assert.Equal(mChatNetworkStatus.NetworkError, errors[0].status);
            Assert.True(W.Dialed("MMP"));

            p = Start("wrong");
            // The list is cleared so that the first phase's error cannot satisfy the next wait.
            errors.Clear();
            p.Connect();
            Assert.True(Boot.WaitFor(() => errors.Count >= 1));
            Assert.False(p.Connected());
            // A refused login must leave the client disconnected and the server account offline.
            Assert.False(srv["a@mail.ru"].Online);
            Assert.True(W.Dialed("MMP"));
        }

        [Fact]
        public void R2_ContactListPresenceAddToServerAndAuthReply()
        {
            MMPPlugin p = Connected();
            ContactItem bob = null;
            // bob is assigned inside the lambda, so it holds the contact once the wait passes and
            // its "interface" entry is set.
            Assert.True(Boot.WaitFor(() => (bob = Global.Contacts.Find("b@mail.ru", "MMP")) != null && bob["interface"] != null));
            Assert.Equal("Bob", bob.DisplayName);
            Assert.Equal("Friends", bob.options["GroupName"]);
            Assert.Equal(mChatProtocolStatus.Offline, bob.status);

            Peer(p, "b@mail.ru", "pb");
            // Bob's presence flips to Online only once the peer logs in.
            Assert.True(Boot.WaitFor(() => bob.status == mChatProtocolStatus.Online));

            W.Popup("AddContactMI");
            // The protocol combo is set to MMP before the ID is entered, so the new contact is
            // created for MMP.
            Boot.Ui(() => Boot.Form.GetSelectComboBox().Text = "MMP");
            W.Enter("c@mail.ru");
            W.Select(Global.Contacts.Find("c@mail.ru", "MMP"));
            W.Popup("SaveToSrvMI");
            Assert.True(Boot.WaitFor(() => srv["a@mail.ru"].FindContact("c@mail.ru") != null));
            // Saving the contact to the server also queues an authorization request from Alice to
            // Carol.
            Assert.Contains("a@mail.ru", srv["c@mail.ru"].AuthRequests);

            // Bob adds Alice: she gets his request, denies it, then grants it
            ContactItem alice = new ContactItem();
            alice.ID = "a@mail.ru";
            alice.DisplayName = "Alice";
            peer.AddContactToList(alice);
            Assert.NotNull(W.Received(incoming, "b@mail.ru", "Bob (b@mail.ru) asks for authorization"));
            Boot.Ui(() => Boot.Form.OpenMsgTab(bob, true));
            // With Bob's tab open, INTF_INFO item 3 is the denial, and it leaves nothing
            // observable to wait for.
            W.Menu("INTF_INFO", 3);
            // A fixed pause stands in for a wait, because a denial does not change the server
            // entry.
            Thread.Sleep(500);
            MmpContact entry = srv["b@mail.ru"].FindContact("a@mail.ru");
            Assert.False(entry.Authorized);
            // Item 2 grants the request, which the server records as Authorized on Bob's entry for
            // Alice.
            W.Menu("INTF_INFO", 2);
            Assert.True(Boot.WaitFor(() => entry.Authorized));
            Assert.True(Boot.WaitFor(() => Global.Contacts.Find("a@mail.ru", "MMP") != null && Global.Contacts.Find("a@mail.ru", "MMP").status == mChatProtocolStatus.Online));
        }

        [Fact]
        public void R3_MessagesBothWaysSmsOfflineMessageAndMailNotices()
        {
            // This mail is delivered before login, so the login greeting counts it as one unread
            // message.
            srv.DeliverMail("a@mail.ru", "boss@corp.ru", "Plan");
            // This option keeps the input box on message tabs, which the send helper below fills.
            MMPPlugin p = Start("pa", "interface_always_show_inputbox", "True");
            Peer(p, "b@mail.ru", "pb");
            peer.SendMessage("a@mail.ru", "sent while you were away");
            // Alice is offline, so the server queues the text instead of delivering it.
            Assert.True(Boot.WaitFor(() => srv["a@mail.ru"].Offline.Count == 1));
            p.Connect();
            mChatMessage off = W.Received(incoming, "b@mail.ru", "sent while you were away");
            Assert.NotNull(off);
            Assert.Equal(mChatMessageDirection.Incoming, off.direction);
            // The queue empties only after the login hands the stored message to the client.
            Assert.True(Boot.WaitFor(() => srv["a@mail.ru"].Offline.Count == 0));
            Assert.NotNull(W.Received(incoming, "mail.ru", "Hello Alice, you have 1 unread message. Messages in the mailbox: 1."));
            Assert.True(Boot.WaitFor(() => { lock (incoming) return incoming.Any(x => x.frommsg.ID == "mail.ru" && x.msgtext == "1 unread message."); }));
            srv.DeliverMail("a@mail.ru", "boss@corp.ru", "Budget");
            // The count of 2 is Plan plus Budget, and a mail that arrives while online carries
            // From and Subject lines.
            Assert.NotNull(W.Received(incoming, "mail.ru", "From: boss@corp.ru\r\nSubject: Budget\r\n2 unread messages."));

            ContactItem bob = Global.Contacts.Find("b@mail.ru", "MMP");
            Boot.Ui(() => Boot.Form.OpenMsgTab(bob, true));
            // send fills Bob's input box and clicks the first Button on his tab, all on the UI
            // thread.
            Action<string> send = text => Boot.Ui(() =>
            {
                W.Face(bob).stb.Text = text;
                W.Face(bob).tb.tabsheet.Controls.OfType<Button>().First().PerformClick();
            });
            send("hi Bob");
            // Alice's own sent text also passes through the notify queue, under her own ID.
            Assert.NotNull(W.Received(incoming, "a@mail.ru", "hi Bob"));
            peer.SendMessage("a@mail.ru", "hi Alice");
            Assert.Equal(mChatMessageDirection.Incoming, W.Received(incoming, "b@mail.ru", "hi Alice").direction);

            // The "sms:" prefix turns the text into an SMS request, and the server stores the
            // number and the rest of the text as two fields.
            send("sms:+79001234567 call me");
            Assert.True(Boot.WaitFor(() => srv["a@mail.ru"].Sms.Count == 1));
            Assert.Equal(new[] { "+79001234567", "call me" }, srv["a@mail.ru"].Sms[0]);
            Assert.True(Boot.WaitFor(() => Boot.Boxes().Contains("Сервер получил Ваше SMS-сообщение.")));
        }

        [Fact]
        public void R4_SettingsRowsReadBackAndApplied()
        {
            MMPPlugin p = Start("pa", "mmp_ka_offset", "3");
            W.Menu("INTF_SETTINGS", 0);
            ConfigView cv = (ConfigView)W.F("cfview");
            // Each row's Tag holds a string array, with the current value at index 5 and the
            // control type, as a number string, at index 4.
            string[][] rows = Boot.Ui(() => new[] { "mmp_ka_offset", "mmp_serverport", "mmp_server", "mmp_disable_mail_notify", "mmp_autoconnect", "mmp_password", "mmp_uin" }
                .Select(k => ((mgsViewTreeSettingsData)W.Row(cv, k).Tag).value).ToArray());
            Assert.Equal(new[] { "3", srv.RedirectPort.ToString(), "127.0.0.1", "False", "False", "pa", "a@mail.ru" }, rows.Select(r => r[5]).ToArray());
            // rows[5] is mmp_password and rows[3] is mmp_disable_mail_notify, so they follow the
            // key order above.
            Assert.Equal(((int)mgsViewControlTypes.PasswordText).ToString(), rows[5][4]);
            Assert.Equal(((int)mgsViewControlTypes.Checkbox).ToString(), rows[3][4]);

            // The MMP page is selected before the row is edited.
            Boot.Ui(() => cv.cbSettings.Text = "MMP");
            W.EditRow(cv, "mmp_disable_mail_notify");
            W.Press("INTF_OK");
            Assert.Contains("mmp_disable_mail_notify=True", File.ReadAllText(Boot.ConfigFile));
            // The saved setting also reaches the running client, not just the config file.
            Assert.True(p.mc.DisableMailNotify);

            // applied: the login brings Bob's offline message, and no mail notice before it
            srv.DeliverMail("a@mail.ru", "boss@corp.ru", "Plan");
            Peer(p, "b@mail.ru", "pb");
            peer.SendMessage("a@mail.ru", "while away");
            Assert.True(Boot.WaitFor(() => srv["a@mail.ru"].Offline.Count == 1));
            p.Connect();
            Assert.NotNull(W.Received(incoming, "b@mail.ru", "while away"));
            // The check runs after the offline message has arrived, so a mail notice from the same
            // login would already be in the list.
            lock (incoming)
                Assert.DoesNotContain(incoming, m => m.frommsg.ID == "mail.ru");
        }
    }
}
