/*
 * A chat plugin that holds back messages from auto-added contacts until they answer a challenge.
 * Start subscribes the handler to incoming messages and loads the settings that StartConfig
 * exposes under the same keys. On the first message from a new contact, the handler parks that
 * message in _waitmessages under the contact ID and sends the request text. The next message from
 * that contact decides the outcome: either the parked message is replayed, or the contact is
 * removed. The outcome is kept as AntiSpamBlock and AntiSpamPassed flags in the contact's options,
 * and Stop removes contacts still flagged as blocked.
 */
#region

using System;
using System.Collections;
using mChat.Controls;
using mChat.Core;
using mgsView = mChat.Controls.mgsView;

#endregion

namespace Jaltevo.Plugins.AntiSpam {
    public class AntiSpamPlugin : mChatPlugin, mChatConfigControlPlugin {
        private bool _enable_antispam = false;
        /// <summary>
        /// Maps a contact ID to that contact's first, dropped message. An entry is added on first
        /// contact and removed on the next message from the same ID, whatever that message says.
        /// </summary>
        private Hashtable _waitmessages = new Hashtable();
        private string _authrequest = "Please, type 'antispam' to pass through my anti-spam filter";
        private string _authreply = "antispam";
        private string _authpassed = "Thanks, your messages will be delivered.";
        private string _authfail = "Spamers - must die! :)";

        public AntiSpamPlugin() {
        }

        #region Реализация метода интерфейса IPlugin

        /// <summary>
        /// The handler reads _enable_antispam on every message, so a later ReadConfig call takes
        /// effect without subscribing again.
        /// </summary>
        public void Start() {
            Global.NotifyQueue.OnIncomingMessage += NotifyQueue_OnIncomingMessage;
            ReadConfig();
        }

        public string Name() {
            return "AntiSpam 15.09.2007";
        }

        public object ProcessCommand(object command) {
            return null;
        }

        public void Stop() {
            Global.NotifyQueue.OnIncomingMessage -= NotifyQueue_OnIncomingMessage;
            // remove contacts still blocked by the filter
            Hashtable remove_contacts = new Hashtable();
            // Matches are gathered into a separate table first and removed afterwards, so the
            // contacts collection is not changed while it is being enumerated.
            foreach (ContactItem item in Global.Contacts.Items.Values) {
                if (item.options.AsBool("AntiSpamBlock")) {
                    remove_contacts.Add(item, item);
                }
            }
            foreach (ContactItem item in remove_contacts.Values) {
                Global.Contacts.Remove(item);
            }
        }

        public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl) {
            mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
            section.name = ConfigParser.Instance.GetLangValue("[plug.antispam]antispamtab");
            // Each setting pairs a textbox, whose config key matches the one ReadConfig reads
            // back, with a label carrying its language key. The enable checkbox is the only item
            // without a paired label.
            section.value = new string[] {
                ConfigParser.Instance.ConstructCItem(section.name, "plug_antispam_authfail", "",
                    99, mgsView.mgsViewControlTypes.Textbox, _authfail),
                ConfigParser.Instance.ConstructCItem(section.name, "", "[plug.antispam]authfail",
                    1, mgsView.mgsViewControlTypes.Label, ""),
                ConfigParser.Instance.ConstructCItem(section.name, "plug_antispam_authpassed", "",
                    99, mgsView.mgsViewControlTypes.Textbox, _authpassed),
                ConfigParser.Instance.ConstructCItem(section.name, "", "[plug.antispam]authpassed",
                    1, mgsView.mgsViewControlTypes.Label, ""),
                ConfigParser.Instance.ConstructCItem(section.name, "plug_antispam_authreply", "",
                    99, mgsView.mgsViewControlTypes.Textbox, _authreply),
                ConfigParser.Instance.ConstructCItem(section.name, "", "[plug.antispam]reply",
                    1, mgsView.mgsViewControlTypes.Label, ""),
                ConfigParser.Instance.ConstructCItem(section.name, "plug_antispam_authrequest", "",
                    99, mgsView.mgsViewControlTypes.Textbox, _authrequest),
                ConfigParser.Instance.ConstructCItem(section.name, "", "[plug.antispam]request",
                    1, mgsView.mgsViewControlTypes.Label, ""),
                ConfigParser.Instance.ConstructCItem(section.name, "plug_antispam_enable",
                    "[plug.antispam]enable", 10, mgsView.mgsViewControlTypes.Checkbox,
                    _enable_antispam.ToString()),
            };

            return section;
        }

        public mgsViewTreeSettings_Section MinimalConfig() {
            return new mgsViewTreeSettings_Section();
        }

        public void ReadConfig() {
            _authrequest = ConfigParser.Instance.ReadConfigValue("plug_antispam_authrequest", _authrequest);
            _authreply = ConfigParser.Instance.ReadConfigValue("plug_antispam_authreply", _authreply);
            _authpassed = ConfigParser.Instance.ReadConfigValue("plug_antispam_authpassed", _authpassed);
            _authfail = ConfigParser.Instance.ReadConfigValue("plug_antispam_authfail", _authfail);
            // The text settings fall back to their current values, but the enable flag falls back
            // to false.
            _enable_antispam = ConfigParser.Instance.ReadBoolValue("plug_antispam_enable", false);
        }

        public void CloseConfig() {
        }

        #endregion

        /// <summary>
        /// The message is marked Internal and kept out of both history and the interface, so the
        /// challenge exchange is not logged. It goes out through the outgoing queue.
        /// </summary>
        private void SendMessage(ContactItem to, string text) {
            mChatMessage msg = new mChatMessage();
            msg.DenyWriteToHistory = true;
            msg.DenyInterfaceShow = true;
            msg.direction = mChatMessageDirection.Internal;
            msg.tomsg = to;
            msg.msgtext = text;
            Global.NotifyQueue.onOutgoingMessage(msg);
        }

        private void NotifyQueue_OnIncomingMessage(object eventdata) {
            if (_enable_antispam == false) {
                return;
            }

            var msg = (mChatMessage) eventdata;

            // do not filter MRA auth messages and other internal messages
            if (msg.type == mChatMessageType.Internal) {
                return;
            }

            // first step - check new users and restore options
            bool isnew = msg.frommsg.options.AsBool("AutoAdded");
            bool isblock = msg.frommsg.options.AsBool("AntiSpamBlock");
            bool ispassed = msg.frommsg.options.AsBool("AntiSpamPassed");

            // exit if user is passed
            if (ispassed) {
                return;
            }

            // is new and block start checking via request
            if (isnew & (isblock == false)) {
                msg.frommsg.options["AntiSpamBlock"] = bool.TrueString;
                _waitmessages.Add(msg.frommsg.ID, msg);
                msg.DropMessage = true;
                SendMessage(msg.frommsg, _authrequest);
                return;
            }

            // second step - check new users via answer
            // restore message
            var waitmessage = (mChatMessage) _waitmessages[msg.frommsg.ID];
            if (waitmessage == null) {
                return;
            }
            _waitmessages.Remove(msg.frommsg.ID);

            // check user answer
            if (msg.msgtext.IndexOf(_authreply) != -1) {
                SendMessage(msg.frommsg, _authpassed);
                msg.frommsg.options["AntiSpamBlock"] = bool.FalseString;
                msg.frommsg.options["AntiSpamPassed"] = bool.TrueString;
                msg.DropMessage = true;
                // The reply itself is dropped and the parked first message is delivered instead.
                // If that message reaches this handler again, the passed flag makes it return
                // early.
                Global.NotifyQueue.onReceiveMessage(waitmessage);
                return;
            }

            // On a wrong answer the parked message has already been taken out of _waitmessages, so
            // removing the contact discards it for good.
            SendMessage(msg.frommsg, _authfail);
            msg.DropMessage = true;
            Global.Contacts.Remove(msg.frommsg);
        }
    }
}
