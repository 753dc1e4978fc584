/*
 * Runs the MSN plugin inside the program against one MsnServer that every test in the class
 * shares. The server is created lazily through a static property, so its ports and accounts
 * persist between tests, and each test calls Boot.Stop itself. Start boots the program with the
 * server's notification port and nexus and login URLs. Peer logs Bob in through a second MSNClient
 * and collects what he receives. Call, Write, Until and Msg speak raw protocol lines on a
 * switchboard connection, so N2 can open and drive sessions by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Evteto.Interface;
using Jaltevo.Plugins.MSN;
using mChat.CfgView;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using Stubs.Msn;
using Tests.Evteto;
using Tests.Support;
using Xunit;

namespace Tests.Msn
{
    /// <summary>
    /// The MSN plugin as the program loads it, against the MSN stand-in; the peer account is a
    /// second MSNClient of the plugin.
    /// </summary>
    public class MsnTests
    {
        /// <summary>
        /// Carol shares Alice's password, so N3 can change only the passport and still log in with
        /// the saved password.
        /// </summary>
        const string Alice = "alice@msn.test", Bob = "bob@msn.test", Carol = "carol@msn.test";
        static MsnServer server;

        static MsnServer Server
        {
            get
            {
                // The server is built on first use and kept for the rest of the process, since
                // nothing here stops it.
                if (server == null)
                {
                    server = new MsnServer(0, 0, 0);
                    // Alice's account gets Bob and Bob's gets Alice, and N1 and N2 expect Bob in
                    // Alice's contact list.
                    server.AddAccount(Alice, "apass", "Alice", Bob);
                    server.AddAccount(Bob, "bpass", "Bob", Alice);
                    server.AddAccount(Carol, "apass", "Carol");
                    server.Start();
                }
                return server;
            }
        }

        static gsForm Start(string passport, string password)
        {
            return Boot.Start(new Dictionary<string, string> {
                { "interface_disablewelcomescreen", "True" }, { "interface_always_show_inputbox", "True" }, { "msn_passport", passport }, { "msn_password", password },
                { "msn_server", "127.0.0.1" }, { "msn_serverport", Server.NsPort.ToString() },
                { "msn_nexus_url", Server.NexusUrl }, { "msn_login_url", Server.LoginUrl } });
        }

        static MSNClient Peer(List<MSNMessage> inbox)
        {
            MSNClient c = new MSNClient();
            c.passport = Bob;
            c.password = "bpass";
            c.server = "127.0.0.1";
            c.port = Server.NsPort;
            c.nexus_url = Server.NexusUrl;
            c.login_url = Server.LoginUrl;
            // Each received message is appended under lock(inbox), and N2 reads the inbox under
            // the same lock.
            c.OnReceiveMessage += (s, m) => { lock (inbox) inbox.Add((MSNMessage)m); };
            c.Connect();
            // The peer counts as ready only when the server itself reports Bob as NLN, with up to
            // 10000 allowed for the wait.
            Assert.True(Boot.WaitFor(() => Server.StatusOf(Bob) == "NLN", 10000));
            return c;
        }

        /// <summary>A switchboard session that Bob's client opens by hand and calls Alice into; replies are read as lines.</summary>
        static StreamReader Call(MSNClient peer, int tr)
        {
            MSNPacket xfr = null;
            // Only an XFR reply with this call's transaction ID is kept, so concurrent calls such
            // as 90 and 91 do not take each other's reply.
            MSNEventPacket grab = (s, p) => { if (p.command == "XFR" && p.TransactionID == tr) xfr = p; };
            peer.OnReceivePacket += grab;
            // The request goes straight onto the notification socket, bypassing the client's own
            // session handling.
            peer.server_socket.Send(Encoding.ASCII.GetBytes("XFR " + tr + " SB\r\n"));
            Assert.True(Boot.WaitFor(() => xfr != null));
            peer.OnReceivePacket -= grab;
            // parsed[3] holds "host:port", which is split to open the switchboard connection, and
            // parsed[5] is the cookie sent with USR.
            string[] at = xfr.parsed[3].Split(':');
            TcpClient sb = new TcpClient(at[0], int.Parse(at[1]));
            // With a receive timeout, ReadLine throws instead of blocking the test forever when an
            // expected line never comes.
            sb.ReceiveTimeout = 10000;
            StreamReader r = new StreamReader(sb.GetStream());
            // Login (USR, transaction 1) and the invitation to Alice (CAL, transaction 2) go out
            // in one write.
            Write(r, "USR 1 " + Bob + " " + xfr.parsed[5] + "\r\nCAL 2 " + Alice + "\r\n");
            return r;
        }

        static void Write(StreamReader r, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            // Bytes go directly to the underlying stream, because the StreamReader itself only
            // reads.
            r.BaseStream.Write(b, 0, b.Length);
        }

        static void Until(StreamReader r, string command)
        {
            // Lines are read and discarded until one starts with command. If the connection closes
            // first, ReadLine returns null and StartsWith throws, which fails the test.
            while (!r.ReadLine().StartsWith(command)) { }
        }

        static string Msg(string type, string body)
        {
            string m = "MIME-Version: 1.0\r\nContent-Type: " + type + "\r\n\r\n" + body;
            // The length counts the UTF-8 bytes of headers and body. For example, for type
            // "text/plain; charset=UTF-8" and body "first" it is 19 + 14 + 25 + 4 + 5 = 67.
            return "MSG 3 U " + Encoding.UTF8.GetByteCount(m) + "\r\n" + m;
        }

        static bool Shows(string code, string icon)
        {
            // The server's status code and the toolbar icon must both match, so a state that has
            // changed only on the client does not pass.
            return Server.StatusOf(Alice) == code
                && Boot.Form.toolBar.Items.Find(b => b.FunctionName == "MSN").ImageIndex == Global.Images["ST_MSN_" + icon];
        }

        [Fact]
        public void N1_LoginShowsContactsPresenceAndFollowsTheStatusMenu()
        {
            // A wrong password first shows that a failed login reports Offline and leaves the
            // server at FLN.
            Start(Alice, "wrong");
            List<mChatProtocolStatusMessage> notes = new List<mChatProtocolStatusMessage>();
            Global.NotifyQueue.OnProtocolNotify += o => { lock (notes) notes.Add((mChatProtocolStatusMessage)o); };
            W.Menu("MSN", 0);
            Assert.True(Boot.WaitFor(() => { lock (notes) return notes.Exists(m => m.protocol == "MSN" && m.status == mChatProtocolState.ChangeProtocolState && m.data == mChatProtocolStatus.Offline); }, 15000));
            Assert.False(((mChatProtocolPlugin)Global.InstalledProtocols["MSN"]).Connected());
            Assert.Equal("FLN", Server.StatusOf(Alice));

            Start(Alice, "apass");
            // The handler is hooked again after the second Start, feeding the same notes list.
            Global.NotifyQueue.OnProtocolNotify += o => { lock (notes) notes.Add((mChatProtocolStatusMessage)o); };
            W.Menu("MSN", 0);
            Assert.True(Boot.WaitFor(() => Shows("NLN", "ONLINE") && W.Face(Global.Contacts.Find(Bob, "MSN")) != null, 10000));
            ContactItem bob = Global.Contacts.Find(Bob, "MSN");
            // Bob stays Offline until his peer client logs in just below.
            Assert.Equal(mChatProtocolStatus.Offline, bob.status);
            MSNClient peer = Peer(new List<MSNMessage>());
            // NLN carries the name in its fourth field
            Assert.True(Boot.WaitFor(() => bob.status == mChatProtocolStatus.Online && bob.DisplayName == "Bob"));
            peer.SendStatus("LUN");
            // Bob's LUN status maps to Eating in the program.
            Assert.True(Boot.WaitFor(() => bob.status == mChatProtocolStatus.Eating));

            // Menu item 6 sets PHN on the server, which shows as the WORKING icon.
            W.Menu("MSN", 6);
            // the menu and the server's CHG reply each report Working: the reply is in before going offline
            Assert.True(Boot.WaitFor(() => { lock (notes) return Shows("PHN", "WORKING") && notes.Count(m => m.data == mChatProtocolStatus.Working) == 2; }));
            W.Menu("MSN", 7);
            Assert.True(Boot.WaitFor(() => Shows("FLN", "OFFLINE")));
            peer.SrvDisconnect();
            // The class has no Dispose, so each test disconnects its peer and stops the program
            // before returning.
            Boot.Stop();
        }

        [Fact]
        public void N2_MessagesTravelBothWaysThroughSwitchboards()
        {
            gsForm f = Start(Alice, "apass");
            List<MSNMessage> inbox = new List<MSNMessage>();
            MSNClient peer = Peer(inbox);
            W.Menu("MSN", 0);
            ContactItem bob = null;
            Assert.True(Boot.WaitFor(() => (bob = Global.Contacts.Find(Bob, "MSN")) != null && bob.status == mChatProtocolStatus.Online, 10000));

            peer.SendMessage(Alice, "hello alice");
            // Bob's first message opens a tab for him, and the wait ends once its message log has
            // an item.
            Assert.True(Boot.WaitFor(() => W.Face(bob).tb != null && ((mgsView)W.Face(bob).dialog.messagelog.getControl()).items.Count > 0, 10000));
            mgsView view = (mgsView)W.Face(bob).dialog.messagelog.getControl();
            Assert.Equal("hello alice", Boot.Ui(() => ((mChatMessage)view.items[view.items.Count - 1].Value).msgtext));
            // A count of two means the incoming message added exactly one tab.
            Assert.Equal(2, Boot.Ui(() => f.tabControl.Count));

            Boot.Ui(() => f.OpenMsgTab(bob, true));
            Boot.Ui(() => W.Face(bob).stb.Text = "hi bob");
            Boot.Ui(() => W.Face(bob).tb.tabsheet.Controls.OfType<Button>().First().PerformClick());
            Assert.True(Boot.WaitFor(() => { lock (inbox) return inbox.Exists(m => m.from == Alice && m.text == "hi bob"); }, 10000));

            // Bob rings Alice twice at once and types before his first text: each text comes in and ends its own session
            StreamReader one = Call(peer, 90), two = Call(peer, 91);
            // JOI on each connection means Alice has joined that session.
            Until(one, "JOI");
            Until(two, "JOI");
            // The typing notice and the text are sent in one write, and the typing notice must not
            // end the session.
            Write(one, Msg("text/x-msmsgscontrol\r\nTypingUser: " + Bob, "\r\n") + Msg("text/plain; charset=UTF-8", "first"));
            Until(one, "BYE");
            Write(two, Msg("text/plain; charset=UTF-8", "second"));
            Until(two, "BYE");
            // last(k) reads the k-th newest item in Bob's log, so last(1) is the newest.
            Func<int, string> last = k => Boot.Ui(() => ((mChatMessage)view.items[view.items.Count - k].Value).msgtext);
            Assert.True(Boot.WaitFor(() => last(1) == "second" && last(2) == "first"));
            one.Dispose();
            two.Dispose();
            peer.SrvDisconnect();
            Boot.Stop();
        }

        [Fact]
        public void N3_SettingsRowsShowAndSaveTheAccount()
        {
            Start(Alice, "apass");
            W.Menu("INTF_SETTINGS", 0);
            ConfigView cv = (ConfigView)W.F("cfview");
            Boot.Ui(() => cv.cbSettings.Text = "MSN");
            mgsViewTreeSettingsData pass = (mgsViewTreeSettingsData)W.Row(cv, "msn_password").Tag;
            mgsViewTreeSettingsData passport = (mgsViewTreeSettingsData)W.Row(cv, "msn_passport").Tag;
            // The password row must render as a masked field, while the passport row stays a plain
            // text box.
            Assert.Equal(mgsViewControlTypes.PasswordText, pass.ControlStyle);
            Assert.Equal(mgsViewControlTypes.Textbox, passport.ControlStyle);
            Assert.Equal(new[] { "apass", Alice }, new[] { pass.selected_value, passport.selected_value });

            W.EditRow(cv, "msn_passport", Carol);
            W.Press("INTF_OK");
            // The edited passport is written to the config file on OK.
            Assert.Contains("msn_passport=" + Carol, File.ReadAllText(Boot.ConfigFile));
            W.Menu("MSN", 0);
            // Connecting now logs in as Carol, using the unchanged password "apass" that she
            // shares with Alice.
            Assert.True(Boot.WaitFor(() => Server.StatusOf(Carol) == "NLN", 10000));
            Boot.Stop();
        }
    }
}
