/*
 * Plugin tests: each test restarts the program through Start, which writes contacts.cdb, installs
 * a fresh TestProtocol and lets Boot write the given config keys. The test then drives plugins
 * through settings menus, Settings tabs or direct calls on the UI thread via Boot.Ui. Results are
 * read from config keys, files, the protocol's Seen log, the debug log and counters exported by
 * the native libcoredll.so. The static proto and the program's Global state are replaced on every
 * Start, so a test only sees what its own start produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Evteto.Interface;
using mChat.CfgView;
using mChat.Controls;
using mChat.Core;
using Tests.Evteto;
using Tests.Support;
using Xunit;

namespace Tests.Plugins
{
    public class PluginTests
    {
        /// <summary>
        /// Ends with a directory separator, so file names are appended directly, as in App +
        /// "contacts.cdb".
        /// </summary>
        static readonly string App = Boot.AppPath;
        /// <summary>
        /// Replaced by every Start; tests read its Seen record of calls and set IsConnected on it,
        /// so they must use it only after their own Start.
        /// </summary>
        static TestProtocol proto;

        /// <summary>
        /// Builds one tab-separated contacts.cdb line bound to the TEST protocol; opts must begin
        /// with "|". Example: C("555", "Spammer", "|AutoAdded=True") gives
        /// "555\tSpammer\tProto=TEST|GroupName=G|AutoAdded=True\r\n".
        /// </summary>
        static string C(string id, string name, string opts = "")
        {
            return id + "\t" + name + "\tProto=TEST|GroupName=G" + opts + "\r\n";
        }

        static gsForm Start(string db, params string[] kv)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            // Reads kv as key, value pairs; an odd trailing key is dropped because the loop needs
            // i + 1 inside the array (3 items: only i = 0 runs).
            for (int i = 0; i + 1 < kv.Length; i += 2)
                cfg[kv[i]] = kv[i + 1];
            return Start(db, cfg);
        }

        static gsForm Start(string db, Dictionary<string, string> cfg)
        {
            // These two keys overwrite whatever the caller passed, including a dictionary read
            // back from a saved config; the update URL points at port 9 on the loopback address.
            cfg["interface_disablewelcomescreen"] = "True";
            cfg["interface_update_url"] = "http://127.0.0.1:9/";
            // Stopping first lets a running program finish its exit before the new contact list is
            // written; Boot.Start is then told to keep that file.
            Boot.Stop();
            File.WriteAllText(App + "contacts.cdb", db);
            proto = new TestProtocol();
            // The callback runs after Boot has reset Global, so the protocol lands in the fresh
            // tables; the TEST key matches Proto=TEST in the lines C builds.
            return Boot.Start(cfg, true, () =>
            {
                Global.InstalledProtocols["TEST"] = proto;
                Global.Plugins._plugins["Tests.Evteto.TestProtocol"] = proto;
            });
        }

        /// <summary>
        /// Looks a loaded plugin up by the type-name pattern Jaltevo.Plugins.X.XPlugin; the indexer
        /// throws when that plugin was not loaded.
        /// </summary>
        static object Plugin(string x)
        {
            return Global.Plugins._plugins["Jaltevo.Plugins." + x + "." + x + "Plugin"];
        }

        static Menu.MenuItemCollection SettingsMenu()
        {
            // The settings menu is the drop-down of the toolbar button whose function name is
            // INTF_SETTINGS.
            return Boot.Form.toolBar.Items.Find(b => b.FunctionName == "INTF_SETTINGS").DropDownMenu.MenuItems;
        }

        static MenuItem[] Submenu(string text)
        {
            // Runs on the UI thread and returns the children of the first settings entry with
            // exactly this text; First throws if there is none.
            return Boot.Ui(() => SettingsMenu().Cast<MenuItem>().First(m => m.Text == text).MenuItems.Cast<MenuItem>().ToArray());
        }

        static void Click(MenuItem m)
        {
            // Boot.Ui waits for the click to finish and rethrows, wrapped, anything it threw.
            Boot.Ui(() => m.PerformClick());
        }

        /// <summary>Opens the Settings screen and returns the controls of the tab a plugin added.</summary>
        static Control.ControlCollection SettingsTab(string plugin)
        {
            // The first settings menu entry opens the Settings screen; the private cfview field
            // then holds its ConfigView.
            Boot.Ui(() => SettingsMenu()[0].PerformClick());
            ConfigView cv = (ConfigView)typeof(gsForm).GetField("cfview", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Boot.Form);
            // Scans the tabs by index for the first whose Tag is a plugin with this Name();
            // callers pass the full name, version text included.
            return Boot.Ui(() => Enumerable.Range(0, cv.tabControl.Count).Select(i => cv.tabControl.GetItem(i))
                .First(t => t.Tag is mChatPlugin && ((mChatPlugin)t.Tag).Name() == plugin).tabsheet.Controls);
        }

        /// <summary>
        /// Mode 2 passed to dlopen is RTLD_NOW, so symbols are resolved when the library opens.
        /// </summary>
        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlsym(IntPtr handle, string name);
        delegate int Counter();

        /// <summary>A count the stand-in keeps (idle-timer resets, vibrations); the program's imports find it on the library path, as this does.</summary>
        static Counter Counted(string function)
        {
            // Opening libcoredll.so by name returns the library already loaded in the process, so
            // the delegate reads the same count the program's calls raise; each call returns the
            // current value.
            return (Counter)Marshal.GetDelegateForFunctionPointer(dlsym(dlopen("libcoredll.so", 2), function), typeof(Counter));
        }

        [Fact]
        public void K1_KeepAliveResetsIdleTimerAtOnceAndEvery20sUntilTurnedOff()
        {
            // The count lives in the native library for the whole test run, so only the change
            // from this baseline is checked.
            Counter resets = Counted("coredll_idle_resets");
            int n = resets();
            Start("", "plug_keepalive_enable", "True");
            mChatConfigControlPlugin ka = (mChatConfigControlPlugin)Plugin("KeepAlive");
            // One reset is expected right after start and a second within 22 s, the 20 s interval
            // plus margin.
            Assert.True(Boot.WaitFor(() => resets() == n + 1, 2000));
            Assert.True(Boot.WaitFor(() => resets() == n + 2, 22000));

            // The key is switched off and ReadConfig called on the UI thread; a 21 s wait then
            // spans more than one interval with no new reset.
            Boot.Ui(() => { ConfigParser.Instance["plug_keepalive_enable"] = "False"; ka.ReadConfig(); });
            n = resets();
            Thread.Sleep(21000);
            Assert.Equal(n, resets());
        }

        [Fact]
        public void NC1_ThreeTogglesSetTheirKeysAndStopNotificationsSoundsAndVibration()
        {
            // The sound file only needs to exist; the test checks only which file name was played
            // last.
            File.WriteAllBytes(App + "in.wav", new byte[44]);
            gsForm f = Start(C("111", "Alice"), "interface_sounds_incoming", "in.wav", "interface_playsound_gotonline", "True", "interface_sounds_gotonline", "in.wav");
            ContactItem alice = W.Contact("111");
            Counter vibrations = Counted("coredll_vibrations");
            int v = vibrations();
            MenuItem[] t = Submenu("Notifications");
            // Order and initial marks: notifications shown, sounds not disabled, vibration on.
            Assert.Equal(new[] { "Show notifications", "Disable all sounds", "Vibration" }, t.Select(m => m.Text));
            Assert.Equal(new[] { true, false, true }, Boot.Ui(() => t.Select(m => m.Checked).ToArray()));
            // The protocol is reported online and the form is deactivated through the protected
            // OnDeactivate before any message arrives.
            Boot.Ui(() => Global.NotifyQueue.onProtocolNotify(new mChatProtocolStatusMessage { protocol = "TEST", status = mChatProtocolState.ChangeProtocolState, data = mChatProtocolStatus.Online }));
            Boot.Ui(() => typeof(Form).GetMethod("OnDeactivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { EventArgs.Empty }));
            // The private balloon table is read on the UI thread; its Count is the number of
            // notification balloons shown.
            Hashtable balloons = (Hashtable)typeof(gsForm).GetField("baloons", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);

            // First toggle sets interface_disableallnotify to True and message "one" shows no
            // balloon; the second click restores False and "two" adds one.
            Click(t[0]);
            Assert.Equal("True", ConfigParser.Instance["interface_disableallnotify"]);
            Boot.Ui(() => W.Incoming(W.Contact("111"), "one"));
            Assert.Equal(0, Boot.Ui(() => balloons.Count));
            Click(t[0]);
            Assert.Equal("False", ConfigParser.Instance["interface_disableallnotify"]);
            Boot.Ui(() => W.Incoming(W.Contact("111"), "two"));
            Assert.Equal(1, Boot.Ui(() => balloons.Count));
            Assert.True(Boot.WaitFor(() => vibrations() == v + 2));   // "one" came silently but vibrated too
            // Cleared so the next check sees only the sound of Alice's status change.
            OpenNETCF.Win32.Sound.LastPlayed = null;
            Boot.Ui(() => { alice.status = mChatProtocolStatus.Online; Global.NotifyQueue.onContactChangeStatus(alice); });
            Assert.EndsWith("in.wav", OpenNETCF.Win32.Sound.LastPlayed);

            // The second toggle disables all sounds; the third turns vibration off.
            Click(t[1]);
            Click(t[2]);
            Assert.Equal("True", ConfigParser.Instance["interface_disable_all_sound"]);
            Assert.Equal("False", ConfigParser.Instance["vibration_enabled"]);
            OpenNETCF.Win32.Sound.LastPlayed = null;
            Boot.Ui(() =>
            {
                // Going Offline then Online makes a fresh go-online event; neither it nor message
                // "three" may play a sound or vibrate within 500 ms.
                alice.status = mChatProtocolStatus.Offline;
                Global.NotifyQueue.onContactChangeStatus(alice);
                alice.status = mChatProtocolStatus.Online;
                Global.NotifyQueue.onContactChangeStatus(alice);
                W.Incoming(alice, "three");
            });
            Thread.Sleep(500);
            Assert.Null(OpenNETCF.Win32.Sound.LastPlayed);
            Assert.Equal(v + 2, vibrations());
            // Settings closing re-syncs the marks with the keys
            ConfigParser.Instance["interface_disableallnotify"] = "True";
            // The key is changed without a click; onReloadConfig(null) re-syncs the marks, so the
            // first entry is now unchecked.
            Boot.Ui(() => Global.NotifyQueue.onReloadConfig(null));
            Assert.False(Boot.Ui(() => t[0].Checked));
        }

        [Fact]
        public void PR1_SwitchProfileAndSaveCurrentSettingsAsNewProfile()
        {
            // Every file the test writes or the program creates for a profile; all are deleted in
            // finally.
            string[] files = { "profiles.txt", "home.config", "home.cdb", "work.config", "work.cdb", "trip_one.config", "trip_one.cdb" };
            try
            {
                Boot.Stop();   // the running program writes its own profiles.txt when it stops
                // UTF-16 list of three profiles; "ghost" has no config file.
                File.WriteAllText(App + "profiles.txt", "home\r\nwork\r\nghost\r\n", Encoding.Unicode);
                // work carries its own history path, KeepAlive on and ICQ uin 100002, so a switch
                // shows in each.
                File.WriteAllText(App + "work.config", "interface_disablewelcomescreen=True\nsettings_historypath=History_work\nplug_keepalive_enable=True\nicq_uin=100002\n");
                File.WriteAllText(App + "work.cdb", C("444", "Dave"));
                Counter resets = Counted("coredll_idle_resets");
                int n = resets();
                // Starts as profile home with uin 100001; the first reset proves KeepAlive runs
                // before switching.
                Start(C("111", "Alice"), "profiles_current", "home", "plug_keepalive_enable", "True", "icq_uin", "100001");
                Assert.True(Boot.WaitFor(() => resets() == n + 1));
                Click(Submenu("Profiles").First(m => m.Text == "ghost"));   // no ghost.config: the config stays
                Assert.True(File.Exists(Boot.ConfigFile));
                // Switching to work must produce a new reset within 2 s.
                Click(Submenu("Profiles").First(m => m.Text == "work"));
                Assert.True(Boot.WaitFor(() => resets() == n + 2, 2000));   // KeepAlive restarted, not left dead

                Assert.Contains("Disconnect:", proto.Seen);
                // The switch calls Stop then Start on the protocol exactly once each, in that
                // order.
                Assert.Equal(new[] { "Stop", "Start" }, proto.Seen.Where(s => s == "Stop" || s == "Start").ToArray());
                Assert.Equal("work", ConfigParser.Instance["profiles_current"]);
                Assert.Equal("History_work", ConfigParser.Instance.settings_HistoryPath);
                // Alice belonged to home; Dave from work.cdb must load and gain its interface
                // entry.
                Assert.Null(W.Contact("111"));
                Assert.True(Boot.WaitFor(() => W.Contact("444") != null && W.Contact("444")["interface"] != null));
                // Leaving home saved its config and contacts into home.config and home.cdb.
                Assert.Contains("profiles_current=home", File.ReadAllText(App + "home.config"));
                Assert.StartsWith("111\tAlice", File.ReadAllText(App + "home.cdb"));
                Assert.True(Boot.Ui(() => Submenu("Profiles").Single(m => m.Checked).Text == "work"));

                // "Change profile" in Settings, then OK: the switched-to profile stays in force
                Control.ControlCollection tab = SettingsTab("Profiles manager v.0.2");
                Boot.Ui(() =>
                {
                    // Picks home in the combo box and fires the first button through the protected
                    // OnClick; after OK home's uin 100001 is in force and saved.
                    tab.OfType<ComboBox>().Single().Text = "home";
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tab.OfType<Button>().First(), new object[] { EventArgs.Empty });
                });
                W.Press("INTF_OK");
                Assert.Equal("100001", ConfigParser.Instance["icq_uin"]);
                Assert.Contains("icq_uin=100001", File.ReadAllText(Boot.ConfigFile));

                tab = SettingsTab("Profiles manager v.0.2");
                Boot.Ui(() =>
                {
                    // The last button saves the current settings as a new profile: "trip one"
                    // becomes trip_one, with its own history folder, while work.config keeps its
                    // history path.
                    tab.OfType<TextBox>().Single().Text = "trip one";
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tab.OfType<Button>().Last(), new object[] { EventArgs.Empty });
                });
                Assert.Equal("trip_one", ConfigParser.Instance["profiles_current"]);
                Assert.Equal("History_trip_one", ConfigParser.Instance.settings_HistoryPath);
                Assert.True(Directory.Exists(App + "History_trip_one"));
                Assert.Contains("profiles_current=trip_one", File.ReadAllText(App + "trip_one.config"));
                Assert.Contains("settings_historypath=History_work", File.ReadAllText(App + "work.config"));
                Assert.Contains("trip_one", File.ReadAllText(App + "profiles.txt", Encoding.Unicode));
                // The new profile starts with no contacts and no groups.
                Assert.Empty(Global.Contacts.Items);
                Assert.Empty(Global.Contacts.Groups);   // the old profile's groups go with its contacts
                // then, in the same Settings visit, the ICQ user is edited: OK stores it
                ConfigView cv = (ConfigView)W.F("cfview");
                // Same Settings visit: the ICQ page's uin row is edited and OK must keep 100003 in
                // memory and in the file.
                Boot.Ui(() => cv.cbSettings.Text = "ICQ");
                W.EditRow(cv, "icq_uin", "100003");
                W.Press("INTF_OK");
                Assert.Equal("100003", ConfigParser.Instance["icq_uin"]);
                Assert.Contains("icq_uin=100003", File.ReadAllText(Boot.ConfigFile));
            }
            finally
            {
                // Stopping before deleting lets the program's exit write its files first, so none
                // reappear after the delete.
                Boot.Stop();
                foreach (string f in files)
                    File.Delete(App + f);
                if (Directory.Exists(App + "History_trip_one"))
                    Directory.Delete(App + "History_trip_one", true);
            }
        }

        [Fact]
        public void A1_StrangerIsChallengedRightKeywordDeliversWrongOneRemoves()
        {
            // The three AutoAdded contacts are strangers to the filter; Alice is a normal contact.
            Start(C("111", "Alice") + C("555", "Spammer", "|AutoAdded=True") + C("666", "Bot", "|AutoAdded=True") + C("777", "Mute", "|AutoAdded=True"),
                "plug_antispam_enable", "True");
            List<string> sent = new List<string>(), shown = new List<string>();
            // Handlers added after Start record sent replies as "id:text" and shown messages,
            // leaving out those marked DenyWriteToHistory.
            Global.NotifyQueue.OnOutgoingMessage += m => sent.Add(((mChatMessage)m).tomsg.ID + ":" + ((mChatMessage)m).msgtext);
            Global.NotifyQueue.OnReceiveMessage += m => { if (!((mChatMessage)m).DenyWriteToHistory) shown.Add(((mChatMessage)m).msgtext); };   // not the history a new tab preloads

            // A stranger's first message is held and answered with the challenge.
            Boot.Ui(() => W.Incoming(W.Contact("555"), "buy pills"));
            Assert.Equal(new[] { "555:Please, type 'antispam' to pass through my anti-spam filter" }, sent);
            Assert.Empty(shown);
            // The right keyword releases the held message and thanks the sender; later messages
            // from 555 pass straight through.
            Boot.Ui(() => W.Incoming(W.Contact("555"), "ok, antispam"));
            Assert.Equal("555:Thanks, your messages will be delivered.", sent.Last());
            Assert.Equal(new[] { "buy pills" }, shown);
            Boot.Ui(() => W.Incoming(W.Contact("555"), "hi again"));
            Boot.Ui(() => W.Incoming(W.Contact("111"), "hello"));
            Assert.Equal(new[] { "buy pills", "hi again", "hello" }, shown);

            // A wrong answer sends a farewell and removes the contact; nothing new is shown, so
            // three remain.
            Boot.Ui(() => W.Incoming(W.Contact("666"), "spam"));
            Boot.Ui(() => W.Incoming(W.Contact("666"), "no idea"));
            Assert.Equal("666:Spamers - must die! :)", sent.Last());
            Assert.Null(W.Contact("666"));
            Assert.Equal(3, shown.Count);

            // a stranger that never answered is removed when the plugin stops
            Boot.Ui(() => W.Incoming(W.Contact("777"), "psst"));
            Boot.Stop();
            Assert.Null(W.Contact("777"));
            Assert.NotNull(W.Contact("555"));
        }

        static string[] Dials()
        {
            // Returns only the dialer's connect lines, or an empty array when no log exists; tests
            // count lines first and check only those added after.
            string log = App + "debug/mChat.log";
            return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Contains("[dialer] connect ")).ToArray() : new string[0];
        }

        [Fact]
        public void D1_NetworkErrorDialsDestinationAndReconnectsConnectCommandDials()
        {
            Start("", "dialer_connection", "Work", "dialer_stub_destinations", "Internet|Work|MTS GPRS");
            mChatPlugin d = (mChatPlugin)Plugin("Dialer");
            // Splits the first row of the dialer's settings on '|': field 4 holds the control type
            // and fields from 5 the current value, then each configured destination.
            string[] row = ((mChatConfigControlPlugin)d).StartConfig(null).value[0].Split('|');
            Assert.Equal(((int)mChat.Controls.mgsView.mgsViewControlTypes.Combobox).ToString(), row[4]);
            Assert.Equal(new[] { "Work", "Internet", "Work", "MTS GPRS" }, row.Skip(5));

            int n = Dials().Length;
            // A network error dials the Work destination; its Guid is looked up from
            // ConnectionManager and the log prefix before '[' is cut off.
            Boot.Ui(() => Global.NotifyQueue.onNetworkError(new mChatNetworkErrorMessage { status = mChatNetworkStatus.NetworkError, protocol = "TEST" }));
            Guid work = new OpenNETCF.Net.ConnectionManager().EnumDestinations().Cast<OpenNETCF.Net.DestinationInfo>().Single(x => x.description == "Work").guid;
            Assert.Equal(new[] { "[dialer] connect " + work }, Dials().Skip(n).Select(l => l.Substring(l.IndexOf('[')).Trim()));
            Assert.True(Boot.WaitFor(() => proto.Seen.Contains("Connect")));   // once the manager reports the link

            // Restarting without dialer_connection makes CONNECT dial "default".
            Start("");
            d = (mChatPlugin)Plugin("Dialer");
            n = Dials().Length;
            Assert.Equal("OK", Boot.Ui(() => d.ProcessCommand("CONNECT")));
            // Waits for the plugin's private connected flag before sending CONNECT again, which
            // must add no dial.
            Assert.True(Boot.WaitFor(() => (bool)d.GetType().GetField("connected", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(d)));
            Assert.Equal("OK", Boot.Ui(() => d.ProcessCommand("CONNECT")));   // connected already: no second dial
            Assert.Equal(new[] { "[dialer] connect default" }, Dials().Skip(n).Select(l => l.Substring(l.IndexOf('[')).Trim()));
            object man = d.GetType().GetField("man", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(d);
            n = Dials().Length;
            // Setting the manager's private status to Disconnected fires no disconnect event; the
            // dialer's timer must notice the drop and dial again.
            man.GetType().GetField("_status", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(man, OpenNETCF.Net.ConnectionStatus.Disconnected);   // the link drops with no disconnect event
            Assert.True(Boot.WaitFor(() => Dials().Skip(n).Any(l => l.Trim().EndsWith("[dialer] connect default"))));   // the timer redials it
            // DIAL is not a connect command and gets this fixed reply text.
            Assert.Equal("доктор, что это?", Boot.Ui(() => d.ProcessCommand("DIAL")));
        }

        [Fact]
        public void PS1_UncheckedPluginIsSkippedAtNextStartAndCheckingBringsItBack()
        {
            try
            {
                Start("");
                // Two passes: the first unchecks Dialer, checked by default; the second checks it
                // again.
                foreach (bool enable in new[] { false, true })
                {
                    ListView list = SettingsTab("Plugin selection").OfType<ListView>().Single();
                    ListViewItem dialer = Boot.Ui(() => list.Items.Cast<ListViewItem>().Single(i => i.Text == "Dialer"));
                    Assert.Equal(!enable, Boot.Ui(() => dialer.Checked));
                    Boot.Ui(() => dialer.Checked = enable);
                    W.Press("INTF_OK");
                    Assert.Contains("The plugin list takes effect at the next start.", Boot.Boxes());
                    // Unchecking stores the dll name followed by a space in
                    // settings_disabledplugins; checking leaves it empty.
                    Assert.Equal(enable ? "" : "Jaltevo.Plugins.Dialer.dll ", ConfigParser.Instance.settings_disabledplugins);

                    // Parses the saved config as key=value, splitting at the first '=' only, and
                    // restarts with it.
                    Dictionary<string, string> saved = File.ReadAllLines(Boot.ConfigFile).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
                    Start("", saved);
                    // Dialer loads only when checked; AntiSpam is loaded in both passes.
                    Assert.Equal(enable, Global.Plugins._plugins.ContainsKey("Jaltevo.Plugins.Dialer.DialerPlugin"));
                    Assert.True(Global.Plugins._plugins.ContainsKey("Jaltevo.Plugins.AntiSpam.AntiSpamPlugin"));
                }
            }
            finally
            {
                File.Delete(App + "disabledplugins.txt");
            }
        }

        [Fact]
        public void SD1_OnBatteryAtOrBelowThresholdConnectedProtocolsAreDisconnected()
        {
            try
            {
                // The test sets the battery level through COREDLL_BATTERY.
                Environment.SetEnvironmentVariable("COREDLL_BATTERY", "31");
                Start("", "sdisconnect_smartdiscon", "True", "sdisconnect_disconchecktimer", "5", "sdisconnect_disconvalue", "40");
                // After start the configured 5 and 40 are expected to read back as 10 and 30.
                Assert.Equal("10", ConfigParser.Instance["sdisconnect_disconchecktimer"]);
                Assert.Equal("30", ConfigParser.Instance["sdisconnect_disconvalue"]);
                proto.IsConnected = true;
                object sd = Plugin("SmartDisconnector");
                // Runs one check directly: at 31 %, above the 30 % threshold, no disconnect may
                // follow within 1.5 s.
                Boot.Ui(() => sd.GetType().GetMethod("tmr_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sd, new object[] { null, EventArgs.Empty }));
                Thread.Sleep(1500);
                Assert.DoesNotContain(proto.Seen, s => s.StartsWith("Disconnect"));

                // At exactly 30 % the plugin's own timer must disconnect within 12 s and show a
                // low battery box.
                Environment.SetEnvironmentVariable("COREDLL_BATTERY", "30");
                Assert.True(Boot.WaitFor(() => proto.Seen.Contains("Disconnect:SmartDisconnector: Disconnected due to low battery level (30%)"), 12000));
                Assert.True(Boot.WaitFor(() => Boot.Boxes().Any(b => b.Contains("Low Battery Level (30%)"))));
            }
            finally
            {
                // Cleared so later tests get the default battery level.
                Environment.SetEnvironmentVariable("COREDLL_BATTERY", null);
            }
        }
    }
}
