/*
 * Connects an ICQ client object to the host chat application. It loads the ICQ settings from
 * ConfigParser into the client, builds the status, privacy, extra-status, privacy-list and new-UIN
 * menus, and answers the host's protocol and configuration plugin calls. Events the client raises
 * are passed unchanged into Global.NotifyQueue. The plugin also listens on that queue, so an ICQ
 * status change or network error returns through NotifyQueue_OnProtocolNotify or
 * NotifyQueue_OnNetworkError and updates the menu check marks on the UI thread. Handlers that the
 * client calls from its own thread reach UI controls through Invoke or BeginInvoke on this
 * control, which is why Start creates its handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls;
using System.IO;
using mgsView = mChat.Controls.mgsView;

namespace Jaltevo.Plugins.Icq {
	/// <summary>
	/// Exposes ICQ to the host through three plugin interfaces. It derives from Control to own a
	/// window handle, so calls from other threads can be marshaled onto the UI thread.
	/// </summary>
	public class IcqPlugin: Control, mChatProtocolPlugin, mChatPlugin, mChatConfigControlPlugin {
		/// <summary>
		/// The ICQ client that does the network work. Settings, menus and handlers read and write
		/// its fields directly, and because it is public it can also be reached from outside the
		/// plugin.
		/// </summary>
		public icqClient ic = new icqClient();
        /// <summary>
        /// Holder of the main status items, which MenuInvoke walks to move the check mark. In the
        /// short menu outside "MSP" it is created but attached to no menu.
        /// </summary>
        private GSMenuItem menuStatus;
		/// <summary>
		/// Submenu of the extra statuses. Only the short menu sets it, so a null value marks the
		/// full menu, and MenuInvoke relies on that.
		/// </summary>
		private GSMenuItem menuDopStatus;
		/// <summary>
		/// Drop-down of the protocol toolbar button outside "MSP". The status, privacy,
		/// extra-status, privacy-list and extras roots are added to it there.
		/// </summary>
		private ContextMenu cm;
		/// <summary>
		/// Status handed from CheckStatus to MenuInvoke. MenuInvoke runs later on the UI thread and
		/// compares each item's SCode with this value.
		/// </summary>
		private mChatProtocolStatus event_status;
		#region Копипаста на Яббер
		/// <summary>
		/// Makes the handle creation, menu building and event subscriptions in Start happen once.
		/// Later calls to Start only reload the settings.
		/// </summary>
		private bool _first_init = true;
		/// <summary>
		/// Root of the privacy submenu. menuPrivacyStatus_Click needs it to uncheck the sibling
		/// items.
		/// </summary>
		private GSMenuItem privacy_parent;
		/// <summary>
		/// State of the new-UIN registration area: its controls, the saved password text and the
		/// stage that selects what the button does next.
		/// </summary>
		private TagData newuin_tag;
		/// <summary>
		/// Payload of the last image/UIN event from the client. It is parked here for
		/// _OnGetUINImage_Invoke, because the Invoke delegate carries no event data.
		/// </summary>
		private object OnGetUINImage_eventdata;
		private GSMenuItem xstatus_parent;
		private TextBox privacy_tb;
		private ComboBox privacy_cb;
		private ListBox privacy_lb;
		private Button privacy_btn;
		private Hashtable controls = new Hashtable();
		/// <summary>
		/// Privacy list chosen in the combo box. While it is None, adding and deleting entries do
		/// nothing.
		/// </summary>
		private icqSSIType selected_list = icqSSIType.None;
		public IcqPlugin() {
		}

		public void Start() {
			// Settings are loaded first on every call, because CreatePrivacyMenu below reads
			// ic.privacy_status to decide which item starts checked.
			ReadSettings();

			if(_first_init) {
				// The plugin is a Control that no form holds: its handle is made here, on the UI
				// thread, so the Invoke calls from the client's thread can reach it.
				this.CreateHandle();

				// The menus are built only when the host provides a connect menu.
				if(Global.ConnectMenu != null) {
					this.CreateIcqMenu();
				}

				// Subscribe to events from NotifyQueue
				Global.NotifyQueue.OnOutgoingMessage += new mChatEvent(NotifyQueue_OnOutgoingMessage);
				Global.NotifyQueue.OnAddContact += new mChatEvent(NotifyQueue_OnAddContact);
				Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(NotifyQueue_OnAfterInitPlugins);
				Global.NotifyQueue.OnNetworkError += new mChatEvent(NotifyQueue_OnNetworkError);
				// OnProtocolNotify and OnNetworkError close the loop. Notices the client raises
				// below are forwarded to the queue and come back here to update the menus.
				Global.NotifyQueue.OnProtocolNotify += new mChatEvent(NotifyQueue_OnProtocolNotify);

				// Регистрируюсь в протоколах
				Global.InstalledProtocols.Add("ICQ", this);

				// Each client event is passed to the matching NotifyQueue method, so the rest of
				// the application sees ICQ traffic only through the queue.
				ic.OnProtocolNotify += new mChatEvent(ic_OnProtocolNotify);
				ic.OnNetworkError += new mChatEvent(ic_OnNetworkError);
				ic.OnContactChangeStatus += new mChatEvent(ic_OnContactChangeStatus);
				ic.OnIncomingMessage += new mChatEvent(ic_OnIncomingMessage);
				// Gives the client a back reference to this plugin.
				ic.parent = this;

				// The icq_xstatus_icqmoodN keys are filled with fixed values on the first start,
				// replacing whatever the configuration held under them. The key numbering jumps
				// from 23 to 32.
				ConfigParser.Instance["icq_xstatus_icqmood0"] = "17";
				ConfigParser.Instance["icq_xstatus_icqmood1"] = "1";
				ConfigParser.Instance["icq_xstatus_icqmood2"] = "2";
				ConfigParser.Instance["icq_xstatus_icqmood3"] = "3";
				ConfigParser.Instance["icq_xstatus_icqmood4"] = "4";
				ConfigParser.Instance["icq_xstatus_icqmood5"] = "5";
				ConfigParser.Instance["icq_xstatus_icqmood6"] = "6";
				ConfigParser.Instance["icq_xstatus_icqmood7"] = "7";
				ConfigParser.Instance["icq_xstatus_icqmood8"] = "8";
				ConfigParser.Instance["icq_xstatus_icqmood9"] = "9";
				ConfigParser.Instance["icq_xstatus_icqmood10"] = "10";
				ConfigParser.Instance["icq_xstatus_icqmood11"] = "11";
				ConfigParser.Instance["icq_xstatus_icqmood12"] = "12";
				ConfigParser.Instance["icq_xstatus_icqmood13"] = "13";
				ConfigParser.Instance["icq_xstatus_icqmood14"] = "14";
				ConfigParser.Instance["icq_xstatus_icqmood15"] = "15";
				ConfigParser.Instance["icq_xstatus_icqmood16"] = "16";
				ConfigParser.Instance["icq_xstatus_icqmood17"] = "18";
				ConfigParser.Instance["icq_xstatus_icqmood18"] = "19";
				ConfigParser.Instance["icq_xstatus_icqmood19"] = "20";
				ConfigParser.Instance["icq_xstatus_icqmood20"] = "21";
				ConfigParser.Instance["icq_xstatus_icqmood21"] = "22";
				ConfigParser.Instance["icq_xstatus_icqmood22"] = "23";
				ConfigParser.Instance["icq_xstatus_icqmood23"] = "0";
				ConfigParser.Instance["icq_xstatus_icqmood32"] = "29";
				ConfigParser.Instance["icq_xstatus_icqmood33"] = "30";
				_first_init = false;
			}
		}
		/// <summary>
		/// Commands sent to this plugin are ignored, and the answer is always null.
		/// </summary>
		public object ProcessCommand(object command) {
			return null;
		}
		/// <summary>
		/// These four handlers run on whatever thread the client raises the event on. The queue
		/// receives the data unchanged.
		/// </summary>
		private void ic_OnIncomingMessage(object eventdata) {
			Global.NotifyQueue.onIncomingMessage(eventdata);
		}

		private void ic_OnContactChangeStatus(object eventdata) {
			Global.NotifyQueue.onContactChangeStatus(eventdata);
		}

		private void ic_OnNetworkError(object eventdata) {
			Global.NotifyQueue.onNetworkError(eventdata);
		}

		private void ic_OnProtocolNotify(object eventdata) {
			Global.NotifyQueue.onProtocolNotify(eventdata);
		}

		/// <summary>
		/// Copies each ICQ setting from ConfigParser into the client, using the defaults given here
		/// for missing keys. It runs from Start, from ReadConfig and after a new UIN is stored.
		/// Convert.ToBoolean and Convert.ToInt32 throw a FormatException on stored values such as
		/// "yes" or "abc".
		/// </summary>
		private void ReadSettings() {
			ic.loginUIN = ConfigParser.Instance.ReadConfigValue("icq_uin", "");
			ic.loginPass = ConfigParser.Instance.ReadConfigValue("icq_password", "");
			ic.loginServer = ConfigParser.Instance.ReadConfigValue("icq_server", "login.icq.com");
			ic.loginPort = ConfigParser.Instance.ReadConfigValue("icq_serverport", "5190");
			// A server written as host:port overrides the separate port setting, so "host:5191"
			// becomes host "host" and port "5191". A value with no colon, or with two or more,
			// stays whole as the server, and icq_serverport stays the port.
			string[] splits = ic.loginServer.Split(new char[] { ':' });
			if(splits.Length == 2) {
				ic.loginServer = splits[0];
				ic.loginPort = splits[1];
			}

			
			ic.settings_autoreconnect = ConfigParser.Instance.ReadBoolValue("icq_autoreconnect", true);
			ic.settings_connectviaproxy = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_connectviaproxy", "False"));
			ic.settings_proxytype = ConfigParser.Instance.ReadConfigValue("icq_proxytype", "socks5");
			ic.settings_proxyaddress = ConfigParser.Instance.ReadConfigValue("icq_proxy_address", "");
			ic.settings_proxyport = ConfigParser.Instance.ReadConfigValue("icq_proxy_port", "");
			ic.settings_proxylogin = ConfigParser.Instance.ReadConfigValue("icq_proxy_login", "");
			ic.settings_proxypass = ConfigParser.Instance.ReadConfigValue("icq_proxy_password", "");

			ic.settings_disablesrvlist = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_disablesrvlist2", "False"));
			ic.settings_serverlist = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_serverlist2", "True"));
			ic.settings_SendKA = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_send_ka", "False"));
			// The keep-alive interval and timeout default to 30 and 180. The client decides how it
			// uses these numbers.
			ic.settings_KA_interval = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_interval", "30"));
			ic.settings_KA_Timeout = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("icq_ka_timeout", "180"));
			ic.settings_use_utf8_if_possible = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_use_utf8_if_possible", "True"));
			ic.settings_public_utf8_property = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_public_utf8_property", "True"));

			ic.use_md5_login = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_md5login", "True"));
			ic.status_showip = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_showip", "True"));
			ic.status_webaware = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_webaware", "false"));
			ic.typing_notify_support = Convert.ToBoolean(ConfigParser.Instance.ReadConfigValue("icq_typingnotify", "False"));

			ic.settings_connect_timeout = ConfigParser.Instance.ReadIntValue("icq_connect_timeout", 7);
			ic.settings_enable_connect_timeout = ConfigParser.Instance.ReadBoolValue("icq_enable_connect_timeout", true);
			
			// Stored integers are cast straight into the client's enums. Privacy defaults to 1,
			// the code of the first privacy menu item, and the extra status defaults to 0.
			ic.privacy_status = (icqPrivacyStatus)ConfigParser.Instance.ReadIntValue("icq_privacy_status", 1);
			ic.xstatus = (icqXStatus)ConfigParser.Instance.ReadIntValue("icq_xstatus_value", 0);

			// The code page comes from the host's global settings, not from an ICQ key.
			ic.settings_codepage = ConfigParser.Instance.settings_codepage;
		}

		/// <summary>
		/// Reacts only to ICQ notices that report a protocol state change. For these, notice.data
		/// carries the new status.
		/// </summary>
		private void NotifyQueue_OnProtocolNotify(object eventdata) {
			mChatProtocolStatusMessage notice = (mChatProtocolStatusMessage)eventdata;
			if (notice.protocol != GetProtocolID()) return;
			if (notice.status != mChatProtocolState.ChangeProtocolState) return;

			this.CheckStatus(notice.data);
		}

		/// <summary>
		/// Any network error reported for ICQ is shown as Offline in the menus.
		/// </summary>
		private void NotifyQueue_OnNetworkError(object eventdata) {
			mChatNetworkErrorMessage error = (mChatNetworkErrorMessage)eventdata;
			if (error.protocol != GetProtocolID()) return;
			this.CheckStatus(mChatProtocolStatus.Offline);
		}
		
		private void CheckStatus(mChatProtocolStatus status) {
			this.event_status = status;
			// not waiting: at exit the window's loop has already ended
			this.BeginInvoke(new EventHandler(MenuInvoke));
		}
		/// <summary>
		/// Only one status is remembered. If two changes are queued before the first MenuInvoke
		/// runs, both passes apply the newer status.
		/// </summary>
		private void MenuInvoke(object sender, EventArgs args) {
			// On "MSP" the main statuses sit under menuStatus; elsewhere the short menu puts them
			// straight into the toolbar context menu. Items with submenus are skipped so only leaf
			// statuses get a check mark.
			if (Global.RunningDevice == "MSP") {
				foreach (GSMenuItem i in this.menuStatus.MenuItems) {
					if (i.MenuItems.Count <= 0) {
						i.Checked = i.SCode == this.event_status;
					}
				}
			} else if (this.menuDopStatus != null) {
				foreach (GSMenuItem i in this.cm.MenuItems) {
					if (i.MenuItems.Count <= 0) {
						i.Checked = i.SCode == this.event_status;
					}
				}
			}

			// the full menu has no extra-status submenu: all its statuses sit under menuStatus
			foreach (GSMenuItem i in (this.menuDopStatus ?? this.menuStatus).MenuItems) {
				if (i.MenuItems.Count <= 0) {
					i.Checked = i.SCode == this.event_status;
				}
			}
		}

		/// <summary>
		/// Auto-connect waits until all plugins are loaded, and happens only when icq_autoconnect
		/// is true; the default is false.
		/// </summary>
		private void NotifyQueue_OnAfterInitPlugins(object eventdata) {
			if (ConfigParser.Instance.ReadBoolValue("icq_autoconnect", false))
				ic.Connect();
		}
		#endregion

		#region mChatProtocolPlugin Members
		public string Name() {
			return "Icq protocol (c) galrevo";
		}

		/// <summary>
		/// Stop disconnects with the normal flag set to true.
		/// </summary>
		public void Stop() {
			ic.SrvDisconnect(true);
		}

		public bool Connected() {
			return ic.isOnline;
		}

		/// <summary>
		/// Asks the client to connect only when isOnline is false.
		/// </summary>
		public void Connect() {
			if (!ic.isOnline) {
				ic.Connect();
			}
		}
		/// <summary>
		/// The reason text is not passed on; only the normal flag reaches the client.
		/// </summary>
		public void SrvDisconnect(bool normal, string reason) {
			ic.SrvDisconnect(normal);
		}
		public void RequestInfo(ContactItem ci) {
			ic.RequestInfo(ci);
		}
		public void RequestAuth(ContactItem ci, string reason) {
			ic.SendAuthRequest(ci, reason);
		}
		public void SendAuthReply(ContactItem ci, string reason, bool val) {
			ic.SendAuthReply(ci, reason, val);
		}
		/// <summary>
		/// The same "ICQ" string is written literally in Start, menuStatus_Click and
		/// NotifyQueue_OnOutgoingMessage. A change here must be repeated there.
		/// </summary>
		public string GetProtocolID() {
			return "ICQ";
		}
		/// <summary>
		/// Saving and removing a contact are passed straight to the client.
		/// </summary>
		public void SaveContact(ContactItem ci) {
			ic.SaveContact(ci);
		}
		public void RemoveContact(ContactItem ci) {
			ic.RemoveContact(ci);
		}
		#endregion

		#region mChatConfigControlPlugin Members

		/// <summary>
		/// The tab control is not used; the full settings section is returned.
		/// </summary>
		public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl) {
			return GetPrefSettings();
		}

		/// <summary>
		/// Reduced settings page that holds only the password and the UIN, showing the client's
		/// current values.
		/// </summary>
		public mgsViewTreeSettings_Section MinimalConfig() {
			mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
			String usersect = ConfigParser.Instance.GetLangValue("[plug.icq]usersect");

			section.name = ConfigParser.Instance.GetLangValue("ICQ");
			section.value = new String[]{ 
				ConfigParser.Instance.ConstructCItem(usersect, "icq_password", "[plug.icq]loginpass", 30, mgsView.mgsViewControlTypes.PasswordText, this.ic.loginPass),
				ConfigParser.Instance.ConstructCItem(usersect, "icq_uin", "[plug.icq]loginuin", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.loginUIN),
			};
			return section;
		}

		/// <summary>
		/// Builds the full settings page as one string item per setting. In each call the arguments
		/// are the translated group, the configuration key, the label key, a number, the control
		/// type and the initial value. The keys are the ones ReadSettings reads, so ReadConfig
		/// picks up values edited on this page.
		/// </summary>
		private mgsViewTreeSettings_Section GetPrefSettings() {
			mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();

			string usersect = ConfigParser.Instance.GetLangValue("[plug.icq]usersect");
			string protsect = ConfigParser.Instance.GetLangValue("[plug.icq]protsect");
			string kasect = ConfigParser.Instance.GetLangValue("[plug.icq]kasect");
			string netsect = ConfigParser.Instance.GetLangValue("[plug.icq]netsect");
			string automsg = ConfigParser.Instance.GetLangValue("[plug.icq]automsg");

			section.name = ConfigParser.Instance.GetLangValue("ICQ");
			string serv_item = ConfigParser.Instance.ConstructCItem(netsect, "icq_server", "[plug.icq]loginserver", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.loginServer);
			
			// If Plugins\icqservers.txt exists in the application folder, the server field becomes
			// a combo box. Its value is the current server followed by each non-empty line of the
			// file, joined with '|'. For example, server "a" and lines "b", "" and "c" give
			// "a|b|c".
			string servfile = ConfigParser.Instance.settings_apppath +  @"Plugins\icqservers.txt";
			if(File.Exists(servfile)) {
				try {
					string val = this.ic.loginServer;
					StreamReader fs = new StreamReader(servfile,System.Text.Encoding.ASCII);
					string ln = fs.ReadLine();
					while(ln != null) {
						if(ln != string.Empty)
							val += "|"+ln;
						ln = fs.ReadLine();
					}
					fs.Close();
					serv_item = ConfigParser.Instance.ConstructCItem(netsect, "icq_server", "[plug.icq]loginserver", 60,mgsView.mgsViewControlTypes.Combobox, val);
				} catch(Exception e) {
					ConfigParser.Instance.LogException("icqPlugin.cs:StartConfig", e);
				}
			}

			// Each automatic-message text box has an empty label key and is followed by a keyless
			// Label item that carries its caption.
			section.value = new String[]{ 
				ConfigParser.Instance.ConstructCItem(usersect, "icq_password", "[plug.icq]loginpass", 30, mgsView.mgsViewControlTypes.PasswordText, this.ic.loginPass),
				ConfigParser.Instance.ConstructCItem(usersect, "icq_uin", "[plug.icq]loginuin", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.loginUIN),
				
				ConfigParser.Instance.ConstructCItem(protsect, "icq_webaware", "[plug.icq]webaware", 10, mgsView.mgsViewControlTypes.Checkbox, "False"),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_showip", "[plug.icq]showip", 10, mgsView.mgsViewControlTypes.Checkbox, "False"),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_disablesrvlist2", "[plug.icq]disablesrvlist", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_disablesrvlist.ToString()),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_md5login", "[plug.icq]md5login", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.use_md5_login.ToString()),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_typingnotify", "[plug.icq]typingnotify", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.typing_notify_support.ToString()),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_use_utf8_if_possible", "[plug.icq]use_utf8", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_use_utf8_if_possible.ToString()),
				ConfigParser.Instance.ConstructCItem(protsect, "icq_public_utf8_property", "[plug.icq]public_utf8", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_public_utf8_property.ToString()), 
				ConfigParser.Instance.ConstructCItem(protsect, "icq_autoconnect", "[plug.icq]autoconnect", 10, mgsView.mgsViewControlTypes.Checkbox, "False"),

				ConfigParser.Instance.ConstructCItem(kasect, "icq_ka_timeout", "[plug.icq]ka_timeout", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_KA_Timeout.ToString()),
				ConfigParser.Instance.ConstructCItem(kasect, "icq_ka_interval", "[plug.icq]ka_interval", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_KA_interval.ToString()),
				ConfigParser.Instance.ConstructCItem(kasect, "icq_send_ka", "[plug.icq]sendka", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_SendKA.ToString()),

				ConfigParser.Instance.ConstructCItem(netsect, "icq_autoreconnect", "[plug.icq]autoreconnect", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_autoreconnect.ToString()),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_connect_timeout", "[plug.icq]icq_connect_timeout", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_connect_timeout.ToString()),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_enable_connect_timeout", "[plug.icq]icq_enable_connect_timeout", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_enable_connect_timeout.ToString()),

				ConfigParser.Instance.ConstructCItem(netsect, "icq_proxy_password", "[plug.icq]settings_proxy_password", 30, mgsView.mgsViewControlTypes.PasswordText, this.ic.settings_proxypass),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_proxy_login", "[plug.icq]settings_proxy_login", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_proxylogin),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_proxy_port", "[plug.icq]settings_proxy_port", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_proxyport),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_proxy_address", "[plug.icq]settings_proxy_address", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.settings_proxyaddress),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_proxytype", "[plug.icq]proxytype", 30, mgsView.mgsViewControlTypes.Combobox, "socks5|socks5|http"),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_connectviaproxy", "[plug.icq]connectviaproxy", 10, mgsView.mgsViewControlTypes.Checkbox, this.ic.settings_connectviaproxy.ToString()),
				ConfigParser.Instance.ConstructCItem(netsect, "icq_serverport", "[plug.icq]loginport", 30, mgsView.mgsViewControlTypes.Textbox, this.ic.loginPort),
				serv_item,
				ConfigParser.Instance.ConstructCItem(automsg, "icq_xstatus_message", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_xstatus_message","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[plug.icq]icq_xstatus_message", 1, mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_xstatus_title", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_xstatus_title","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[plug.icq]icq_xstatus_title",1 , mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_away", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_automessage_away","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]AWAY",1 ,  mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_occupied", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_automessage_occupied","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]OCCUPIED",1 , mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_dnd", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_automessage_dnd","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]DND",1 ,mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_freeforchat", "", 99, mgsView.mgsViewControlTypes.Textbox,  ConfigParser.Instance.ReadConfigValue("icq_automessage_freeforchat","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]FREEFORCHAT",1 , mgsView.mgsViewControlTypes.Label,  ""),
				ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_na", "", 99, mgsView.mgsViewControlTypes.Textbox, ConfigParser.Instance.ReadConfigValue("icq_automessage_na","")),
				ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]NA",1, mgsView.mgsViewControlTypes.Label, "")
			};
			return section;
		}

		/// <summary>
		/// Reloads the client's fields from ConfigParser so edited settings take effect. This
		/// method does not touch a live connection.
		/// </summary>
		public void ReadConfig() {
			ReadSettings();
		}

		public void CloseConfig() {
		}
		#endregion

		#region Стандартные менюшки
		/// <summary>
		/// Builds all the ICQ menus. Each builder receives the next free position and adds one
		/// root, registered on "MSP" under "ICQ" plus that position, then returns the position
		/// after it. With the short menu the roots are ICQ0 and ICQ1 for statuses, ICQ2 privacy,
		/// ICQ3 extra status, ICQ4 privacy lists and ICQ5 extras. The full menu uses ICQ0 for
		/// statuses and ICQ1 to ICQ4 for the rest.
		/// </summary>
		private void CreateIcqMenu() {
			// Only the exact string "True" selects the short menu; "true" gives the full one.
			bool shortmenu = ConfigParser.Instance.ReadConfigValue("icq_short_menu", "True") == "True";
			this.cm = new ContextMenu();

			// Outside "MSP", a toolbar button inserted first in the main toolbar shows the
			// protocol state icon, starting at Offline, and opens cm as its drop-down.
			if (Global.RunningDevice != "MSP") {
				mgsToolbarButton tlb = new mgsToolbarButton();
				tlb.ButtonType = mChatToolBarButtonType.ProtocolState;
				tlb.SectionName = "protocols";
				tlb.FunctionName = GetProtocolID();
				tlb.ImageIndex = Global.GetStatusImageIndex(GetProtocolID(), GetProtocolID(), mChatProtocolStatus.Offline);
				tlb.DropDownMenu = cm;
				Global.MainToolBar.Insert(0, tlb);
			}

			int id = 0;
			if (shortmenu) {
				id = this.CreateShortStatusMenu();
			} else {
				id = this.CreateFullStatusesMenu();
			}
			id = this.CreatePrivacyMenu(id);
			id = this.CreateXStatusMenu(id);
			id = this.CreatePrivacyListsMenu(id);
			id = this.CreateExtrasMenu(id);

			this.Add_Request_XSR_Menu();
		}

		///<summary>
		///Укороченное статусное меню
		///</summary>
		private int CreateShortStatusMenu() {
			int id = 0; //порядковый номер в меню
			GSMenuItem itm;

			GSMenuItem myroot = new GSMenuItem();
			myroot.Text = ConfigParser.Instance.GetLangValue("[plug.icq]status");
			// On "MSP" the status root goes into the connect menu as "ICQ0". Elsewhere the root
			// stays detached, and its items are added straight to cm.
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, myroot);
			}
			this.menuStatus = myroot;
			id++;

			string[] Stext = new string[] { 
				ConfigParser.Instance.GetLangValue("[ST]ONLINE"), 
				ConfigParser.Instance.GetLangValue("[ST]AWAY"), 
				ConfigParser.Instance.GetLangValue("[ST]NA"), 
				ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"),
				ConfigParser.Instance.GetLangValue("[ST]DND"), 
				ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"), 
				ConfigParser.Instance.GetLangValue("[ST]OFFLINE"), 
			};
			// Texts and codes are paired by index, so both arrays must keep the same order and
			// length.
			mChatProtocolStatus[] Scode = new mChatProtocolStatus[] {mChatProtocolStatus.Online, mChatProtocolStatus.Away, mChatProtocolStatus.NA, mChatProtocolStatus.Occupied,
				mChatProtocolStatus.DND, mChatProtocolStatus.Invisible, mChatProtocolStatus.Offline};

			for (int i = 0; i < Stext.Length; i++) {
				itm = new GSMenuItem();
				itm.Text = Stext[i];
				itm.SCode = Scode[i];
				itm.Click += new EventHandler(menuStatus_Click);
				// Offline starts checked until MenuInvoke reports another status.
				if (itm.SCode == mChatProtocolStatus.Offline) itm.Checked = true;
				if (Global.RunningDevice == "MSP") {
					myroot.MenuItems.Add(itm);
				} else {
					cm.MenuItems.Add(itm);
				}
			}
			

			// The extra statuses share one submenu, placed as "ICQ1" on "MSP" or appended to cm.
			// Setting menuDopStatus marks the short layout for MenuInvoke.
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]short_menu_capt");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			}else {
				cm.MenuItems.Add(root);
			}
			this.menuDopStatus = root;
			id++;

			string[] dopStext = new string[] { 
				ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"), 
				ConfigParser.Instance.GetLangValue("[ST]EATING"), 
				ConfigParser.Instance.GetLangValue("[ST]EVIL"), 
				ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"),
				ConfigParser.Instance.GetLangValue("[ST]HOUSE"), 
				ConfigParser.Instance.GetLangValue("[ST]WORKING"), 
			};
			mChatProtocolStatus[] dopScode = new mChatProtocolStatus[] {mChatProtocolStatus.FreeForChat,  
				mChatProtocolStatus.Eating, mChatProtocolStatus.Evil, mChatProtocolStatus.Depression, mChatProtocolStatus.House, mChatProtocolStatus.Working};

			for (int i = 0; i < dopStext.Length; i++) {
				itm = new GSMenuItem();
				itm.Text = dopStext[i];
				itm.SCode = dopScode[i];
				itm.Click += new EventHandler(menuStatus_Click);
				if (itm.SCode == mChatProtocolStatus.Offline) itm.Checked = true;
				root.MenuItems.Add(itm);
			}
			// Returns 2, the next free position.
			return id;
		}

		///<summary>
		///Полное статусное меню
		///</summary>
		private int CreateFullStatusesMenu() {
			int id = 0; //порядковый номер в меню
			GSMenuItem itm;
			// Every status, Offline included, sits under one root. menuDopStatus stays null, which
			// makes MenuInvoke check the items under menuStatus.
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]status");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			} else {
				cm.MenuItems.Add(root);
			}
			this.menuStatus = root;
			id++;

			string[] Stext = new string[] { 
				ConfigParser.Instance.GetLangValue("[ST]ONLINE"), 
				ConfigParser.Instance.GetLangValue("[ST]AWAY"), 
				ConfigParser.Instance.GetLangValue("[ST]NA"), 
				ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"),
				ConfigParser.Instance.GetLangValue("[ST]DND"), 
				ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"), 
				ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"), 
				ConfigParser.Instance.GetLangValue("[ST]EATING"), 
				ConfigParser.Instance.GetLangValue("[ST]EVIL"), 
				ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"),
				ConfigParser.Instance.GetLangValue("[ST]HOUSE"), 
				ConfigParser.Instance.GetLangValue("[ST]WORKING"), 
				ConfigParser.Instance.GetLangValue("[ST]OFFLINE"), };
			// Pairs with Stext by index; both arrays hold 13 entries in the same order.
			mChatProtocolStatus[] Scode = new mChatProtocolStatus[] {mChatProtocolStatus.Online, mChatProtocolStatus.Away, mChatProtocolStatus.NA, mChatProtocolStatus.Occupied,
				mChatProtocolStatus.DND, mChatProtocolStatus.Invisible, mChatProtocolStatus.FreeForChat,  
				mChatProtocolStatus.Eating, mChatProtocolStatus.Evil, mChatProtocolStatus.Depression, mChatProtocolStatus.House, mChatProtocolStatus.Working, mChatProtocolStatus.Offline};

			for (int i = 0; i < Stext.Length; i++) {
				itm = new GSMenuItem();
				itm.Text = Stext[i];
				itm.SCode = Scode[i];
				itm.Click += new EventHandler(menuStatus_Click);
				if (itm.SCode == mChatProtocolStatus.Offline) itm.Checked = true;
				root.MenuItems.Add(itm);
			}
			// Returns 1, the next free position.
			return id;
		}

		///<summary>
		///Меню статусов приватности
		///</summary>
		private int CreatePrivacyMenu(int id) {
			GSMenuItem itm;
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacy");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			} else {
				cm.MenuItems.Add(root);
			}
			id++;

			string[] Stext = new string[] { 
				ConfigParser.Instance.GetLangValue("[plug.icq]privacy1"), 
				ConfigParser.Instance.GetLangValue("[plug.icq]privacy2"), 
				ConfigParser.Instance.GetLangValue("[plug.icq]privacy3"), 
				ConfigParser.Instance.GetLangValue("[plug.icq]privacy4"), 
				ConfigParser.Instance.GetLangValue("[plug.icq]privacy5"), 
			};

			for (int i = 0; i < Stext.Length; i++) {
				itm = new GSMenuItem();
				itm.Text = Stext[i];
				// Item codes run from 1 to 5 in the order of the privacy1 to privacy5 texts. The
				// item whose code equals the loaded privacy status starts checked, and a clicked
				// item's code is cast to icqPrivacyStatus.
				itm.Code = i + 1;
				if (itm.Code == (int)this.ic.privacy_status) itm.Checked = true;
				itm.Click += new EventHandler(menuPrivacyStatus_Click);
				root.MenuItems.Add(itm);
			}

			this.privacy_parent = root;
			return id;
		}

		/// <summary>
		/// The extras submenu holds one item, which opens the new-UIN registration area.
		/// </summary>
		private int CreateExtrasMenu(int id) {
			GSMenuItem itm;
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]extras");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			} else {
				cm.MenuItems.Add(root);
			}
			id++;

			string[] Stext = new string[] { 
				ConfigParser.Instance.GetLangValue("[plug.icq]newuin"), 
			};

			for (int i = 0; i < Stext.Length; i++) {
				itm = new GSMenuItem();
				itm.Text = Stext[i];
				itm.Code = i + 1;
				if (itm.Code == (int)this.ic.privacy_status) itm.Checked = true;
				itm.Click += new EventHandler(menuExtras_Click);
				root.MenuItems.Add(itm);
			}

			return id;
		}

		/// <summary>
		/// Opens a work area for registering a new UIN. If a dialer plugin is found under that
		/// name, it is first told to CONNECT. The label, password box, button and picture box are
		/// stacked from the top, each as wide as the area minus 2, with label and box heights
		/// doubled in VGA mode. The controls go into a fresh newuin_tag, so the button handler and
		/// the client callbacks can update them.
		/// </summary>
		private void menuExtras_Click(object sender, EventArgs e) {
			mChatPlugin dialer = (mChatPlugin)Global.Plugins._plugins["Jaltevo.Plugins.Dialer.DialerPlugin"];
			if(dialer != null) {
				dialer.ProcessCommand("CONNECT");
			}
			Control usr = Global.MainForm.CreateUserArea(ConfigParser.Instance.GetLangValue("[plug.icq]newuin"));
			// If the host returns no area, nothing else happens.
			if(usr == null) return;
			newuin_tag = new TagData();

			// A tab item is replaced by its sheet, which is the container that receives the
			// controls.
			if (usr.GetType() == typeof(mgsTabItem))
				usr = (usr as mgsTabItem).tabsheet;

			int top = 0;
			int zoom = ConfigParser.Instance.settings_vgamode ? 2 : 1;

			Label lbl = new Label();
			lbl.Height = lbl.Height * zoom;
			lbl.Width = usr.ClientRectangle.Width - 2;
			lbl.Location = new System.Drawing.Point(0, top);
			lbl.Text = ConfigParser.Instance.GetLangValue("icq_enter_pass_for_newuin");
			usr.Controls.Add(lbl);
			top += lbl.Height;

			TextBox tb = new TextBox();
			tb.Height = tb.Height * zoom;
			tb.Width = usr.ClientRectangle.Width - 2;
			tb.Location = new System.Drawing.Point(0, top);
			usr.Controls.Add(tb);
			top += tb.Height;

			Button btn = new Button();
			btn.Height = tb.Height;
			btn.Width = usr.ClientRectangle.Width - 2;
			btn.Text = ConfigParser.Instance.GetLangValue("icq_get_image_for_newuin");
			btn.Location = new System.Drawing.Point(0, top);
			btn.Click += new EventHandler(get_image_btn_Click);
			usr.Controls.Add(btn);
			top += btn.Height;

			PictureBox pb = new PictureBox();
			pb.Location = new System.Drawing.Point(0, top);
			pb.Width = usr.ClientRectangle.Width - 2;
			pb.Height = 100;
			usr.Controls.Add(pb);

			this.newuin_tag.top = top;
			this.newuin_tag.textbox = tb;
			this.newuin_tag.label = lbl;
			this.newuin_tag.button = btn;
			this.newuin_tag.ctrl = usr;
			this.newuin_tag.pb = pb;
			btn.Tag = this.newuin_tag;
		}

		/// <summary>
		/// Each click performs the action of the current stage. Stage 0 asks the client for an
		/// image while the typed password is still in the text box. Stage 1 sends the saved
		/// password and the text read from the image, then moves to 2. Stage 3 stores the new UIN
		/// and password and reloads the settings. The callbacks set stages 1 and 3, and because
		/// stage 1 ends at 2, one click never runs two actions.
		/// </summary>
		private void get_image_btn_Click(object sender, EventArgs e) {
			if(this.newuin_tag.stage == 0) {
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_get_image_for_newuin_wait");
				this.ic.OnErrorGetUINImage += _OnErrorGetUINImage;
				this.ic.OnGetUINImage += _OnGetUINImage;
				this.ic.GetUINImage();
			}
			if(this.newuin_tag.stage == 1) {
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_register_newuin_wait");
				this.ic.SendNewUINData(this.newuin_tag.text, this.newuin_tag.textbox.Text);
				this.newuin_tag.stage = 2;
			}
			if(this.newuin_tag.stage == 3) {
				// At stage 3 the text box holds the UIN the server returned, and newuin_tag.text
				// still holds the password typed at stage 0.
				ConfigParser.Instance["icq_uin"] = this.newuin_tag.textbox.Text;
				ConfigParser.Instance["icq_password"] = this.newuin_tag.text;
				this.ReadSettings();
			}
		}

		/// <summary>
		/// The client uses one error event for both requests, so the stage tells which one failed:
		/// 0 is the image request and 2 is the registration.
		/// </summary>
		private void _OnErrorGetUINImage_Invoke(object sender, EventArgs args) {
			if (this.newuin_tag.stage == 0) {
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_get_image_error");
			}
			if (this.newuin_tag.stage == 2) {
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_get_uin_error");
			}
		}
		/// <summary>
		/// Invoke blocks the client's thread until the label has been updated on the UI thread.
		/// </summary>
		private void _OnErrorGetUINImage(object eventdata) {
			this.Invoke(new EventHandler(this._OnErrorGetUINImage_Invoke));
		}

		/// <summary>
		/// At stage 0 the payload is a MemoryStream holding the image. The typed password moves
		/// from the text box into newuin_tag.text, the box is cleared for the image text, and the
		/// bitmap is shown. At stage 2 the payload is the new UIN as a string, which is written
		/// into the text box for the user to store.
		/// </summary>
		private void _OnGetUINImage_Invoke(object sender, EventArgs args) {
			if (this.newuin_tag.stage == 0) {
				MemoryStream ms = (MemoryStream)this.OnGetUINImage_eventdata;
				Bitmap bm = new Bitmap(ms);
				this.newuin_tag.text = this.newuin_tag.textbox.Text;
				this.newuin_tag.textbox.Text = string.Empty;
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_enter_image_text");
				this.newuin_tag.button.Text = ConfigParser.Instance.GetLangValue("icq_send_register_data");
				this.newuin_tag.stage = 1;

				Rectangle destrect = new Rectangle(1, this.newuin_tag.top, this.newuin_tag.ctrl.ClientRectangle.Width - 2,
				this.newuin_tag.ctrl.ClientRectangle.Height - this.newuin_tag.top - 2);
				Rectangle srcrect = new Rectangle(0, 0, bm.Width, bm.Height);
				this.newuin_tag.pb.Image = bm;
				this.newuin_tag.pb.Invalidate();
				return;
			}

			if(this.newuin_tag.stage == 2) {
				this.newuin_tag.textbox.Text = (string)this.OnGetUINImage_eventdata;
				this.newuin_tag.label.Text = ConfigParser.Instance.GetLangValue("icq_your_new_uin");
				this.newuin_tag.stage = 3;
				this.newuin_tag.button.Text = ConfigParser.Instance.GetLangValue("icq_set_new_to_settings");
			}
		}

		/// <summary>
		/// Because Invoke waits for the UI handler, the payload field is read before this thread
		/// can overwrite it with another event.
		/// </summary>
		private void _OnGetUINImage(object eventdata) {
			this.OnGetUINImage_eventdata = eventdata;
			this.Invoke(new EventHandler(this._OnGetUINImage_Invoke));
		}

		/// <summary>
		/// The privacy-lists root has no items; clicking it opens the list editor.
		/// </summary>
		private int CreatePrivacyListsMenu(int id) {
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacylists");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			} else {
				cm.MenuItems.Add(root);
			}
			root.Click += new EventHandler(privacyLists_click);
			id++;
			return id;
		}

		/// <summary>
		/// Builds the list editor: a drop-down of the visible, invisible and ignore lists on top,
		/// the entries of the chosen list below it, and a text box with a "+" button at the bottom.
		/// The controls are kept in fields that the click and selection handlers use.
		/// </summary>
		private void privacyLists_click(object sender, EventArgs e) {
			Control usr = Global.MainForm.CreateUserArea(ConfigParser.Instance.GetLangValue("[plug.icq]privacylists"));
			if (usr == null) return;

			if (usr.GetType() == typeof(mgsTabItem))
				usr = (usr as mgsTabItem).tabsheet;

			int top = 0;
			int zoom = ConfigParser.Instance.settings_vgamode ? 2 : 1;
			ComboBox cb = new ComboBox();
			cb.Location = new System.Drawing.Point(0, top);
			cb.Width = usr.Width;
			cb.Height = cb.Height * zoom;
			top += cb.Height;
			cb.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_visible"));
			cb.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_invisible"));
			cb.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_ignore"));
			cb.DropDownStyle = ComboBoxStyle.DropDownList;
			cb.SelectedValueChanged += new EventHandler(privacy_list_name_changed);
			usr.Controls.Add(cb);
			this.privacy_cb = cb;

			TextBox tb = new TextBox();
			tb.Height = tb.Height * zoom;

			ListBox lb = new ListBox();
			lb.Location = new System.Drawing.Point(0, top);
			lb.Width = usr.Width;
			lb.Height = usr.Height - top - tb.Height;
			top += lb.Height;
			usr.Controls.Add(lb);
			this.privacy_lb = lb;

			tb.Location = new System.Drawing.Point(0, top);

			Button btn = new Button();
			this.privacy_btn = btn;
			btn.Height = tb.Height;
			btn.Text = "+";
			tb.Width = usr.Width - 2 - btn.Width;
			btn.Location = new Point(tb.Width + 1, top);
			btn.Click += new EventHandler(privacy_btn_Click);

			usr.Controls.Add(tb);
			usr.Controls.Add(btn);
			this.privacy_tb = tb;
			// The list box is sized to fill the gap between the combo box and the text box. For
			// example, a combo bottom at 20 and a text box top at 200 give a list box 180 high.
			this.privacy_lb.Height = this.privacy_tb.Top - (this.privacy_cb.Top + this.privacy_cb.Height);
			usr.Resize += new EventHandler(ctrl_privacy_Resize);

			ContextMenu lbmenu = new ContextMenu();
			GSMenuItem itm = new GSMenuItem();
			itm.Text = ConfigParser.Instance.GetLangValue("[plug.icq]list_delete");
			itm.Click += new EventHandler(privacy_lb_delete_Click);
			lbmenu.MenuItems.Add(itm);
			lb.ContextMenu = lbmenu;
		}
		/// <summary>
		/// Deletes the selected entry on the server through SSI_RemoveItem with true, then removes
		/// it from the list box. Nothing happens without a selection or a chosen list.
		/// </summary>
		private void privacy_lb_delete_Click(object sender, EventArgs e) {
			if (this.privacy_lb.SelectedItem == null) return;
			if (this.selected_list == icqSSIType.None) return;
			ListBoxListItem it = (ListBoxListItem)this.privacy_lb.SelectedItem;
			this.ic.SSI_RemoveItem(it.item, true);
			this.privacy_lb.Items.Remove(it);
		}
		/// <summary>
		/// Keeps the button and the text box on the bottom edge and stretches the list box between
		/// them and the combo box.
		/// </summary>
		private void ctrl_privacy_Resize(object sender, EventArgs e) {
			Control c = (Control)sender;
			this.privacy_btn.Top = c.Height - this.privacy_btn.Height;
			this.privacy_tb.Top = this.privacy_btn.Top;
			this.privacy_lb.Height = this.privacy_tb.Top - (this.privacy_cb.Top + this.privacy_cb.Height);
		}
		/// <summary>
		/// Sends the typed name to the server as a new entry of the chosen list; empty text is
		/// ignored.
		/// </summary>
		private void privacy_btn_Click(object sender, EventArgs e) {
			if (this.selected_list == icqSSIType.None) return;
			if (this.privacy_tb.Text != string.Empty) {
				this.ic.SSI_AddItem(this.privacy_tb.Text, this.selected_list);
			}
		}
		/// <summary>
		/// Refills the list box from the client's SSI items that belong to the chosen list. The
		/// index-to-type mapping is written twice here, once for selected_list and once for the
		/// filter, and both must follow the combo order: visible, invisible, ignore.
		/// </summary>
		private void privacy_list_name_changed(object sender, EventArgs e) {
			this.privacy_lb.Items.Clear();
			switch (this.privacy_cb.SelectedIndex) {
				case 0:
					this.selected_list = icqSSIType.VisibleListPermit;
					break;
				case 1:
					this.selected_list = icqSSIType.InvisibleListDeny;
					break;
				case 2:
					this.selected_list = icqSSIType.IgnoreListRecord;
					break;
				default:
					this.selected_list = icqSSIType.None;
					break;
			}
			foreach (SSI_Item it in this.ic.ssi_items.Items) {
				ContactItem cit = Global.Contacts.Find(it.Name, this);
				ListBoxListItem lit = new ListBoxListItem();
				lit.Name = it.Name;
				lit.item = it;
				if (cit != null) {
					// A name with a matching contact shows that contact's display name in
					// parentheses, as in "123456(display name)". The SSI item is kept on the entry
					// so it can be deleted later.
					lit.Name += "(" + cit.DisplayName + ")";
				}
				switch (this.privacy_cb.SelectedIndex) {
					case 0:
						if (it.Type == icqSSIType.VisibleListPermit) this.privacy_lb.Items.Add(lit);
						break;
					case 1:
						if (it.Type == icqSSIType.InvisibleListDeny) this.privacy_lb.Items.Add(lit);
						break;
					case 2:
						if (it.Type == icqSSIType.IgnoreListRecord) this.privacy_lb.Items.Add(lit);
						break;
				}
			}
		}

		/// <summary>
		/// Like the privacy-lists root, the extra-status root has no items. A click opens the
		/// host's image selection dialog.
		/// </summary>
		private int CreateXStatusMenu(int id) {
			GSMenuItem root = new GSMenuItem();
			root.Text = ConfigParser.Instance.GetLangValue("[plug.icq]xstatus");
			if (Global.RunningDevice == "MSP") {
				Global.ConnectMenu.Add(GetProtocolID() + id, root);
			} else {
				cm.MenuItems.Add(root);
			}
			root.Click += new EventHandler(select_xstatus_Click);
			id++;
			return id;
		}
		/// <summary>
		/// Shows the host's selection dialog with the extra-status names, the saved message and an
		/// image list, and preselects the name at the index of the current ic.xstatus. Here and in
		/// MainForm_OnCloseSelectDialog, a name's list position is taken as its icqXStatus value,
		/// so entries must stay in enum order. The two dialog events are subscribed each time the
		/// dialog opens and removed when it closes.
		/// </summary>
		private void select_xstatus_Click(object sender, EventArgs e) {
			string[] names = new string[]  { 
				ConfigParser.Instance.GetLangValue("[plug.icq]xsNone"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsAngry"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsDuck"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsTired"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsParty"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsBeer"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsThinking"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsEating"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsTV"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsFriends"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsvCoffee"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsMusic"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsBusiness"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsCamera"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsFunny"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsPhone"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsGames"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsCollege"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsShopping"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsSick"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsSleeping"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsSurfing"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsInternet"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsEngineering"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsTyping"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsBarbecue"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsPPC"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsMobile"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsMan"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsWC"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsSmoking"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsSex"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsQuest"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsGeometry"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsLove"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsReading"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsGoogle"),
				ConfigParser.Instance.GetLangValue("[plug.icq]xsRuLove")		
			};
			string select_images = "*IMG0,4 *IMG1,4 *IMG2,4 *IMG3,4 *IMG4,4 *IMG5,4 *IMG6,4 *IMG7,4 *IMG8,4 *IMG9,4 " +
			"*IMG10,4 *IMG11,4 *IMG12,4 *IMG13,4 *IMG14,4 *IMG15,4 " +

			"*IMG0,5 *IMG1,5 *IMG2,5 *IMG3,5 *IMG4,5 *IMG5,5 *IMG6,5 *IMG7,5 *IMG8,5 *IMG9,5 " +
			"*IMG10,5 *IMG11,5 *IMG12,5 *IMG13,5 *IMG14,5 *IMG15,5 " +

			"*IMG0,6 *IMG1,6 *IMG2,6 *IMG3,6 *IMG4,6";

			Global.MainForm.SetSelectByImagesMainStatus (names,ConfigParser.Instance.ReadConfigValue("icq_xstatus_message",string.Empty), select_images);
			ComboBox cb = Global.MainForm.GetSelectComboBox();

			cb.Text = names[(int)this.ic.xstatus];

			Global.MainForm.OnSelectImage += new mChatEvent(MainForm_OnSelectImage);
			Global.MainForm.OnCloseSelectDialog += new mChatEvent(MainForm_OnCloseSelectDialog);
		}
		/// <summary>
		/// Unsubscribes both handlers first. Removing a newly created delegate works because
		/// delegates with the same target and method compare equal. When the dialog was confirmed,
		/// the combo index becomes the new extra status, the message is saved, the status is sent
		/// if online, and the value is stored for ReadSettings to load next time.
		/// </summary>
		private void MainForm_OnCloseSelectDialog(object eventdata) {
			Global.MainForm.OnSelectImage -= new mChatEvent(MainForm_OnSelectImage);
			Global.MainForm.OnCloseSelectDialog -= new mChatEvent(MainForm_OnCloseSelectDialog);
			bool ok = (bool)eventdata;
			if (ok) {
				ComboBox cb = Global.MainForm.GetSelectComboBox();
				this.ic.xstatus = (icqXStatus)cb.SelectedIndex;
				TextBox tb = Global.MainForm.GetSelectTextBox();
				ConfigParser.Instance["icq_xstatus_message"] = tb.Text;
				if (this.ic.isOnline) {
					this.ic.Set_xStatus(this.ic.xstatus);
				}
				ConfigParser.Instance["icq_xstatus_value"] = ((int)this.ic.xstatus).ToString();
			}
		}


		/// <summary>
		/// Turns the picked image number into a combo position by subtracting 63, so image 63
		/// selects the first name and 65 the third.
		/// </summary>
		private void MainForm_OnSelectImage(object eventdata) {
			int im = (int)eventdata;
			ComboBox cb = Global.MainForm.GetSelectComboBox();
			cb.SelectedIndex = im - 63;
		}

		/// <summary>
		/// Outside "MSP", every toolbar button named INTF_INFO gets an ICQ submenu with an item
		/// that asks for a contact's extra-status text.
		/// </summary>
		private void Add_Request_XSR_Menu() {
			if (Global.RunningDevice == "MSP") return;
			foreach (mgsToolbarButton tlb in Global.MainToolBar.Items) {
				if (tlb.FunctionName == "INTF_INFO") {
					GSMenuItem mi = new GSMenuItem();
					mi.Text = ConfigParser.Instance.GetLangValue("ICQ");
					mi.Tag = 0;
					tlb.DropDownMenu.MenuItems.Add(mi);

					GSMenuItem smi = new GSMenuItem();
					smi.Text = ConfigParser.Instance.GetLangValue("[plug.icq]request_xtext");
					smi.Tag = 0;
					smi.Click += new EventHandler(request_xtext_Click);
					mi.MenuItems.Add(smi);
				}
			}
		}
		/// <summary>
		/// Sends the request only for the current contact, and only when this plugin owns it.
		/// </summary>
		private void request_xtext_Click(object sender, EventArgs e) {
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;
			if (ci.owner != this) return;
			this.ic.Send_XS_Text_Request(ci.ID);
		}


		private void menuxStatus_Click(object sender, EventArgs e) {
			GSMenuItem itm = (GSMenuItem)sender;
			foreach (MenuItem item in this.xstatus_parent.MenuItems) {
				item.Checked = false;
			}
			itm.Checked = true;

			this.ic.Set_xStatus((icqXStatus)itm.Code);

			ConfigParser.Instance["icq_xstatus_value"] = itm.Code.ToString();
		}
		/// <summary>
		/// Works like a radio group: all privacy items are unchecked and the clicked one is
		/// checked. Its code is then sent to the server and saved, so CreatePrivacyMenu checks it
		/// again on the next start.
		/// </summary>
		private void menuPrivacyStatus_Click(object sender, EventArgs e) {
			GSMenuItem itm = (GSMenuItem)sender;
			foreach (MenuItem item in this.privacy_parent.MenuItems) {
				item.Checked = false;
			}
			itm.Checked = true;
			this.ic.privacy_status = (icqPrivacyStatus)itm.Code;
			this.ic.SendPrivacyStatus();

			ConfigParser.Instance["icq_privacy_status"] = itm.Code.ToString();
		}

		/// <summary>
		/// Offline disconnects and posts an Offline state notice to the queue, which comes back
		/// through NotifyQueue_OnProtocolNotify to move the check mark. When online, any other
		/// status is sent at once. When offline, a connect is started and the chosen status is left
		/// in settings_autostatus_set with settings_changestatus set; choosing Online clears that
		/// flag instead.
		/// </summary>
		private void menuStatus_Click(object sender, EventArgs e) {
			GSMenuItem itm = (GSMenuItem)sender;
			if (itm.SCode == mChatProtocolStatus.Offline) {
				this.ic.SrvDisconnect(true);
				mChatProtocolStatusMessage evdata = new mChatProtocolStatusMessage();
				evdata.status = mChatProtocolState.ChangeProtocolState;
				evdata.data = mChatProtocolStatus.Offline;
				evdata.protocol = "ICQ";
				Global.NotifyQueue.onProtocolNotify(evdata);
			} else {
				if (!this.ic.isOnline) {
					this.ic.Connect();
					if (itm.SCode != mChatProtocolStatus.Online) {
						ic.settings_autostatus_set = itm.SCode;
						ic.settings_changestatus = true;
					} else {
						ic.settings_changestatus = false;
					}
				} else {
					this.ic.SendStatus(itm.SCode);
				}
			}
		}
		
		#endregion

		#region NotifyQueue Handlers
		/// <summary>
		/// Handles messages for contacts whose Proto option is "ICQ", unless sending through the
		/// protocol is denied. The network text is sent when it is not empty; otherwise the message
		/// text is sent. UTF-8 is requested only when the contact's CapsList contains
		/// capabilities_def[11] and the UTF-8 setting is on; the non-short-circuit &amp; gives the
		/// same result as &amp;&amp; here.
		/// </summary>
		private void NotifyQueue_OnOutgoingMessage(object eventdata) {
			mChatMessage msg = (mChatMessage)eventdata;
			if (msg.tomsg.options["Proto"] != "ICQ") return;
			if (msg.DenyProtocolSend) return;
			string text = msg.networktext == string.Empty ? msg.msgtext : msg.networktext;
			bool peer_utf8 = msg.tomsg.nsave["CapsList"].IndexOf(ic.capabilities_def[11]) != -1;
			ic.SendMessage(msg.tomsg.ID, text, peer_utf8 & ic.settings_use_utf8_if_possible);
		}

		/// <summary>
		/// A contact added by the host is passed to the client only when its Proto option names
		/// this protocol.
		/// </summary>
		private void NotifyQueue_OnAddContact(object eventdata) {
			ContactItem ci = (ContactItem)eventdata;
			if (ci.options["Proto"] == this.GetProtocolID()) {
				ic.SendAddedcontact(ci.ID);
			}
		}
		#endregion
	}
}
