using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Evteto.Interface;
using EvtetoWeb;
using mChat.Controls;
using mChat.Core;
using Tests.Support;

namespace Tests.Evteto
{
    /// <summary>
    /// A protocol plugin for the tests: records what the main window and the plugins ask of it.
    /// </summary>
    public class TestProtocol : mChatProtocolPlugin
    {
        readonly List<string> calls = new List<string>();
        public bool IsConnected;

        public string[] Seen { get { lock (calls) return calls.ToArray(); } }
        void Log(string s) { lock (calls) calls.Add(s); }

        public void Start() { Log("Start"); }
        public void Stop() { Log("Stop"); }
        public string Name() { return "TestProtocol"; }
        public object ProcessCommand(object command) { return null; }
        public bool Connected() { return IsConnected; }
        public void Connect() { Log("Connect"); }
        public void SrvDisconnect(bool normal, string reason) { IsConnected = false; Log("Disconnect:" + reason); }
        public void RequestInfo(ContactItem ci) { Log("RequestInfo:" + ci.ID); }
        public void RequestAuth(ContactItem ci, string reason) { Log("RequestAuth:" + ci.ID + ":" + reason); }
        public void SendAuthReply(ContactItem ci, string reason, bool val) { Log("SendAuthReply:" + ci.ID + ":" + val); }
        public string GetProtocolID() { return "TEST"; }
        public void SaveContact(ContactItem ci) { Log("SaveContact:" + ci.ID); }
        public void RemoveContact(ContactItem ci) { Log("RemoveContact:" + ci.ID); }
    }

    /// <summary>
    /// Starts the program with the test protocol installed and the web stand-in behind its URLs,
    /// and works the main window the way its buttons and menus do.
    /// </summary>
    public static class W
    {
        /// <summary>The Settings row of a config key, in any section of the Settings screen.</summary>
        public static mChat.Controls.mgsView.mgsViewTreeNode Row(mChat.CfgView.ConfigView cv, string key)
        {
            foreach (mChat.Controls.mgsView.mgsViewNodeCollection nc in ((Hashtable)typeof(mChat.CfgView.ConfigView).GetField("sections", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cv)).Values)
                for (int i = 0; i < nc.Values.Count; i++)
                {
                    mChat.Controls.mgsView.mgsViewTreeSettingsData d = nc.Values[i].Tag as mChat.Controls.mgsView.mgsViewTreeSettingsData;
                    if (d != null && d.value[1] == key)
                        return nc.Values[i];
                }
            return null;
        }

        /// <summary>The contact's chat face; null for no contact.</summary>
        public static ContactIFace Face(ContactItem ci)
        {
            return ci == null ? null : (ContactIFace)ci["interface"];
        }

        /// <summary>The last message in list from the contact that holds text, waited for; null when none came.</summary>
        public static mChatMessage Received(List<mChatMessage> list, string from, string text)
        {
            mChatMessage m = null;
            Boot.WaitFor(() => { lock (list) m = list.LastOrDefault(x => x.frommsg.ID == from && x.msgtext.Contains(text)); return m != null; });
            return m;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Opens the row's group, selects the row and presses Return on it, as the user does; then types text, if any.</summary>
        public static void EditRow(mChat.CfgView.ConfigView cv, string key, string text = null)
        {
            MethodInfo keyUp = typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic);
            Boot.Ui(() =>
            {
                foreach (mChat.Controls.mgsView.mgsViewTreeNode n in new[] { Row(cv, key).parent, Row(cv, key) })
                {
                    cv.treeSettings.SelectedNode = n;
                    if (!n.IsGroup || n.Collapsed)
                        keyUp.Invoke(cv.treeSettings, new object[] { new KeyEventArgs(Keys.Return) });
                }
                if (text != null)
                    cv.treeSettings.Controls.OfType<TextBox>().First().Text = text;
            });
        }

        /// <summary>
        /// Waits until the Dialer has dialed for the protocol's network error and handed on its reconnect,
        /// which the Connection Manager reports later and would otherwise reach the next program started.
        /// </summary>
        public static bool Dialed(string protocol)
        {
            object dialer = Global.Plugins._plugins["Jaltevo.Plugins.Dialer.DialerPlugin"];
            return Boot.WaitFor(() => protocol.Equals(dialer.GetType().GetField("prot", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialer))
                && (bool)dialer.GetType().GetField("connected", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialer));
        }

        public static TestProtocol Proto;
        static EvtetoWebServer web;

        public static EvtetoWebServer Web
        {
            get
            {
                if (web == null)
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    l.Stop();
                    web = new EvtetoWebServer(port);
                    web.AddAccount("bob", "secret");
                    web.Start();
                }
                return web;
            }
        }

        /// <summary>
        /// Contacts lines: "id name group" (status offline, protocol TEST).
        /// </summary>
        public static gsForm Start(string[] contacts, params string[] keyValues)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["interface_disablewelcomescreen"] = "True";
            cfg["interface_always_show_inputbox"] = "True";
            cfg["interface_update_url"] = Web.BaseUrl + "checkinstall.php";
            cfg["interface_evteto_url"] = Web.BaseUrl + "jaltevo_con.php";
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                cfg[keyValues[i]] = keyValues[i + 1];
            string db = string.Empty;
            foreach (string c in contacts ?? new string[0])
            {
                string[] p = c.Split(' ');
                db += p[0] + "\t" + p[1] + "\tProto=TEST|GroupName=" + p[2] + "\r\n";
            }
            Boot.Stop();
            File.WriteAllText(Boot.AppPath + "contacts.cdb", db);
            Proto = new TestProtocol();
            return Boot.Start(cfg, true, () =>
            {
                Global.InstalledProtocols["TEST"] = Proto;
                Global.Plugins._plugins["Tests.Evteto.TestProtocol"] = Proto;
            });
        }

        public static object F(string field)
        {
            return Boot.Ui(() => typeof(gsForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Boot.Form));
        }

        public static string Status
        {
            get { return F("FormStatus").ToString(); }
        }

        public static object Call(string method, params object[] args)
        {
            return Boot.Ui(() =>
            {
                foreach (MethodInfo m in typeof(gsForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (m.Name == method && m.GetParameters().Length == args.Length)
                        return m.Invoke(Boot.Form, args);
                throw new MissingMethodException(method);
            });
        }

        static mgsToolbarButton Button(string function)
        {
            return Boot.Form.toolBar.Items.Find(b => b.FunctionName == function);
        }

        /// <summary>A click on a toolbar button, through the toolbar's own click handler.</summary>
        public static void Press(string function)
        {
            Boot.Ui(() =>
            {
                mgsToolbarButton b = Button(function);
                ToolBar tb = (ToolBar)typeof(mgsToolbar).GetField("toolbar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Boot.Form.toolBar);
                typeof(mgsToolbar).GetMethod("mgsToolbar_ButtonClickStandart", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Boot.Form.toolBar, new object[] { tb, new ToolBarButtonClickEventArgs((ToolBarButton)b.owner) });
            });
        }

        /// <summary>Picks item i of a toolbar button's drop-down menu.</summary>
        public static void Menu(string function, int i)
        {
            Boot.Ui(() => Button(function).DropDownMenu.MenuItems[i].PerformClick());
        }

        /// <summary>Picks a contact-list popup menu item (a gsForm MenuItem field).</summary>
        public static void Popup(string field)
        {
            MenuItem mi = (MenuItem)F(field);
            Boot.Ui(() => mi.PerformClick());
        }

        public static void Select(ContactItem ci)
        {
            Boot.Ui(() =>
            {
                ContactIFace face = (ContactIFace)ci["interface"];
                if (face.group != null)
                    face.group.Collapsed = false;
                Boot.Form.treeView.SelectedNode = face.node;
            });
        }

        public static ContactItem Contact(string id)
        {
            return Global.Contacts.Find("TEST\\" + id);
        }

        /// <summary>Types into the edit screen's text box and presses OK.</summary>
        public static void Enter(string text)
        {
            Boot.Ui(() => Boot.Form.GetSelectTextBox().Text = text);
            Press("INTF_OK");
        }

        public static void GoOnline()
        {
            mChatProtocolStatusMessage m = new mChatProtocolStatusMessage();
            m.protocol = "TEST";
            m.status = mChatProtocolState.ChangeProtocolState;
            m.data = mChatProtocolStatus.Online;
            Proto.IsConnected = true;
            Global.NotifyQueue.onProtocolNotify(m);
        }

        public static void Incoming(ContactItem from, string text)
        {
            mChatMessage m = new mChatMessage();
            m.frommsg = from;
            m.tomsg = new ContactItem();
            m.msgtext = text;
            m.msgtime = "12:00";
            m.direction = mChatMessageDirection.Incoming;
            Global.NotifyQueue.onIncomingMessage(m);
        }
    }
}
