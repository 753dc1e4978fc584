/*
 * Connects the host chat application to MSNClient. Start, which acts only once, registers the
 * protocol, builds the status menu and subscribes to both the host's NotifyQueue and the client's
 * events. Client events then become contact-list changes, status notices and incoming messages on
 * Global.NotifyQueue, while outgoing host messages and menu choices call SendMessage, SendStatus,
 * Connect or SrvDisconnect. Server status codes and the host's mChatProtocolStatus values are
 * linked only by position in msn_status.
 */
using System;
using System.Collections;


using mChat.Core;
using mChat.Controls;

namespace Jaltevo.Plugins.MSN
{
	public class MSNPlugin:mChatProtocolPlugin,mChatConfigControlPlugin
	{
		MSNClient msn = new MSNClient ();
		Hashtable controls = new Hashtable ();
		bool _first_init = true;

		/// <summary>
		/// A position here is the mChatProtocolStatus value: lookups cast the matching index to the
		/// enum and menuStatus_Click indexes with (int)SCode, so entries must keep the enum's
		/// order; empty strings fill positions that have no code.
		/// </summary>
		string[] msn_status = new string[] {"FLN", "NLN", "AWY", "BSY", "BRB", "", "IDL", "", "LUN","","","","PHN"};

		public bool Connected ()
		{
			return msn.Authentificated;
		}

		/// <summary>
		/// Reads credentials, server and URLs from config with the defaults shown, and connects
		/// only when passport and password are both non-empty; a non-numeric msn_serverport makes
		/// Convert.ToInt32 throw before any connection.
		/// </summary>
		public void Connect ()
		{
			msn.passport = ConfigParser.Instance.ReadConfigValue ("msn_passport", "");
			msn.password = ConfigParser.Instance.ReadConfigValue ("msn_password", "");
			msn.server = ConfigParser.Instance.ReadConfigValue ("msn_server", "messenger.hotmail.com");
			msn.port = Convert.ToInt32 (ConfigParser.Instance.ReadConfigValue ("msn_serverport", "1863"));
			msn.nexus_url = ConfigParser.Instance.ReadConfigValue ("msn_nexus_url", "https://nexus.passport.com:443/rdr/pprdr.asp");
			msn.login_url = ConfigParser.Instance.ReadConfigValue ("msn_login_url", "https://login.passport.com/login2.srf");
			if (msn.passport != "" & msn.password != "")
				msn.Connect ();
		}

		public void SrvDisconnect (bool normal, string reason)
		{
			msn.SrvDisconnect ();
		}

		public void RequestInfo (ContactItem ci)
		{
		}

		public void RequestAuth(ContactItem ci, string reason)
		{
		}

		public void SendAuthReply(ContactItem ci, string reason, bool val)
		{
		}

		public string GetProtocolID ()
		{
			return "MSN";
		}

		#region Contacts
		public void SaveContact (ContactItem ci)
		{
		}

		public void RemoveContact (ContactItem ci)
		{
		}
		#endregion

		#region Plugin routines
		public void Start ()
		{
			// _first_init keeps a second Start call from subscribing every handler again and
			// registering the protocol twice.
			if (_first_init)
			{
				if (Global.ConnectMenu != null)
					CreateMSNMenu ();

				Global.NotifyQueue.OnOutgoingMessage +=
					new mChatEvent (NotifyQueue_OnOutgoingMessage);
				Global.NotifyQueue.OnAddContact +=
					new mChatEvent (NotifyQueue_OnAddContact);

				Global.InstalledProtocols.Add (GetProtocolID (), this);
				_first_init = false;

				msn.OnNetworkError +=
					new MSNEvent (msn_OnNetworkError);
				msn.OnReceiveMessage +=
					new MSNEvent (msn_OnReceiveMessage);
				msn.OnChangeContactStatus +=
					new MSNEvent (msn_OnChangeContactStatus);
				msn.OnChangeProtocolStatus +=
					new MSNEvent (msn_OnChangeProtocolStatus);
				msn.OnGetContactListElem +=
					new MSNEvent (msn_OnGetContactListElem);
			}
		}

		public object ProcessCommand (object command)
		{
			return null;
		}

		void msn_OnGetContactListElem (object Sender, object args)
		{
			MSNContact contact = (MSNContact) args;
			// Only entries not yet known are added, with the passport as both ID and DisplayName;
			// that equality later lets msn_OnChangeContactStatus replace the name. Known contacts
			// are left as they are.
			ContactItem con = Global.Contacts.Find (contact.passport, GetProtocolID ());
			if (con == null)
			{
				con = new ContactItem ();
				con.options["Proto"] = GetProtocolID ();
				con.owner = this;
				con.ID = contact.passport;
				con.DisplayName = contact.passport;
				con.options["AutoAdded"] = bool.TrueString;
				Global.Contacts.Add (con);

				mChatProtocolStatusMessage smsg = new mChatProtocolStatusMessage ();
				smsg.status = mChatProtocolState.ContactsChanged;
				Global.NotifyQueue.onProtocolNotify (smsg);
			}
		}

		void msn_OnChangeProtocolStatus (object Sender, object args)
		{
			string stat = (string) args;
			mChatProtocolStatus smStat = mChatProtocolStatus.Offline;
			// An unknown code leaves Offline; otherwise the index becomes the enum value, e.g.
			// "BSY" at index 3 becomes (mChatProtocolStatus)3.
			for (int i = 0; i < msn_status.Length; i++)
			{
				if (msn_status[i] == stat)
				{
					smStat = (mChatProtocolStatus) i;
					break;
				}
			}

			mChatProtocolStatusMessage smsg = new mChatProtocolStatusMessage ();
			smsg.status = mChatProtocolState.ChangeProtocolState;
			smsg.data = smStat;
			smsg.protocol = GetProtocolID ();
			Global.NotifyQueue.onProtocolNotify (smsg);
		}

		void msn_OnChangeContactStatus (object Sender, object args)
		{
			MSNContact contact = (MSNContact) args;
			ContactItem con = Global.Contacts.Find (contact.passport, GetProtocolID ());
			// Status updates for contacts not in the list are dropped.
			if (con == null)
			{
				return;
			}

			mChatProtocolStatus smStat = mChatProtocolStatus.Offline;
			for (int i = 0; i < msn_status.Length; i++)
			{
				if (msn_status[i] == contact.status)
				{
					smStat = (mChatProtocolStatus) i;
					break;
				}
			}
			// DisplayName equal to ID marks a name not yet set, so the first status update fills
			// it from contact.name and tells the host the contact list changed.
			if (con.DisplayName == con.ID)
			{
				con.DisplayName = contact.name;
				mChatProtocolStatusMessage smsg = new mChatProtocolStatusMessage ();
				smsg.status = mChatProtocolState.ContactsChanged;
				Global.NotifyQueue.onProtocolNotify (smsg);
			}
			con.status = smStat;
			Global.NotifyQueue.onContactChangeStatus (con);
		}

		void msn_OnReceiveMessage (object Sender, object args)
		{
			MSNMessage pm = (MSNMessage) args;
			// find from contact
			ContactItem con = Global.Contacts.Find (pm.from, GetProtocolID ());
			// Unknown senders are added on their first message. %20 becomes a space only in
			// DisplayName, so "a%20b" is shown as "a b" but keeps ID "a%20b"; since name and ID
			// then differ, a later status update does not rename it.
			if (con == null)
			{
				con = new ContactItem ();
				con.DisplayName = pm.from.Replace ("%20", " ");
				con.options["Proto"] = GetProtocolID ();
				con.owner = this;
				con.ID = pm.from;
				con.options["AutoAdded"] = bool.TrueString;
				Global.Contacts.Add (con);
			}

			mChatMessage msg = new mChatMessage ();
			msg.frommsg = con;
			msg.msgtext = pm.text;
			msg.msgtime = DateTime.Now.ToShortTimeString ();
			msg.direction = mChatMessageDirection.Incoming;
			Global.NotifyQueue.onIncomingMessage (msg);
		}

		/// <summary>
		/// Every network error from the client is shown to the host as Offline; args is not read.
		/// </summary>
		void msn_OnNetworkError (object Sender, object args)
		{
			mChatProtocolStatusMessage smsg = new mChatProtocolStatusMessage ();
			smsg.status = mChatProtocolState.ChangeProtocolState;
			smsg.data = mChatProtocolStatus.Offline;
			smsg.protocol = GetProtocolID ();
			Global.NotifyQueue.onProtocolNotify (smsg);
		}

		public void Stop ()
		{
			msn.SrvDisconnect ();
		}

		public string Name ()
		{
			return "MSN protocol";
		}

		#endregion

		#region Config

		/// <summary>
		/// Each value entry pairs the section name with a config key, msn_password or msn_passport,
		/// which Connect reads back; tabControl is not read, so MinimalConfig can pass null.
		/// </summary>
		public mgsViewTreeSettings_Section StartConfig (mgsTab tabControl)
		{
			mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section ();
			section.name = ConfigParser.Instance.GetLangValue ("MSN");
			section.value = new string[]
				{
				section.name + "|msn_password|[plug.msn]password|30|5|",
					section.name + "|msn_passport|[plug.msn]passport|30|2|"
				};
			return section;
		}

		public mgsViewTreeSettings_Section MinimalConfig ()
		{
			return StartConfig (null);
		}
		#region Events
		public void ReadConfig ()
		{
		}

		public void CloseConfig ()
		{
		}
		#endregion

		#endregion

		#region Events

		void NotifyQueue_OnOutgoingMessage (object eventdata)
		{
			mChatMessage message = (mChatMessage) eventdata;
			// Messages for other protocols, and ones the host marks DenyProtocolSend, are ignored.
			if (message.tomsg.options["Proto"] != GetProtocolID ())
				return;

			if (message.DenyProtocolSend)
				return;

			// networktext, when non-empty, takes precedence over msgtext, and the recipient's ID
			// is the address.
			string sText = (message.networktext == string.Empty) ? message.msgtext : message.networktext;
			msn.SendMessage (message.tomsg.ID, sText);
		}

		void NotifyQueue_OnAddContact (object eventdata)
		{
		}

		#endregion

		#region Menu

		private void menuStatus_Click (object sender, EventArgs e)
		{
			GSMenuItem mns = (GSMenuItem) sender;
			// Every choice but Online is announced to the host at once; Online is not announced
			// here.
			if (mns.SCode != mChatProtocolStatus.Online)
			{
				mChatProtocolStatusMessage smsg = new mChatProtocolStatusMessage ();
				smsg.status = mChatProtocolState.ChangeProtocolState;
				smsg.data = mns.SCode;
				smsg.protocol = GetProtocolID ();
				Global.NotifyQueue.onProtocolNotify (smsg);
			}

			if (mns.SCode == mChatProtocolStatus.Offline)
			{
				msn.SrvDisconnect ();
				return;
			}

			// When not signed in, any choice other than Offline starts Connect, and the chosen
			// status is not sent.
			if (!msn.Authentificated)
			{
				Connect ();
				return;
			}

			// (int)SCode picks the code at the same position that incoming status lookups use.
			msn.SendStatus (msn_status[(int) mns.SCode]);
		}

		private void CreateMSNMenu ()
		{
			System.Windows.Forms.ContextMenu popupMenu = new System.Windows.Forms.ContextMenu ();

			mgsToolbarButton tb;
			// On devices other than "MSP" the status items hang off a toolbar button's drop-down;
			// on "MSP" each item goes into Global.ConnectMenu instead.
			if (Global.RunningDevice != "MSP")
			{
				tb = new mgsToolbarButton ();
				tb.ButtonType = mChatToolBarButtonType.ProtocolState;
				tb.SectionName = "protocols";
				tb.FunctionName = GetProtocolID ();
				tb.ImageIndex = Global.GetStatusImageIndex (GetProtocolID (), GetProtocolID (), mChatProtocolStatus.Offline);
				tb.DropDownMenu = popupMenu;
				Global.MainToolBar.Insert (0, tb);
			}

			string[] sts = new string[]
				{ ConfigParser.Instance.GetLangValue ("[ST]ONLINE"),
					ConfigParser.Instance.GetLangValue ("[ST]AWAY"),
					ConfigParser.Instance.GetLangValue ("[ST]DND"),
					ConfigParser.Instance.GetLangValue ("[ST]NA"),
					ConfigParser.Instance.GetLangValue ("[ST]FREEFORCHAT"),
					ConfigParser.Instance.GetLangValue ("[ST]EATING"),
					ConfigParser.Instance.GetLangValue ("[ST]WORKING"),
					ConfigParser.Instance.GetLangValue ("[ST]OFFLINE")
				};

			// mst must stay parallel to sts: item i shows sts[i] and carries mst[i] as its SCode.
			mChatProtocolStatus[] mst = new mChatProtocolStatus[]
				{
					mChatProtocolStatus.Online,
					mChatProtocolStatus.Away,
					mChatProtocolStatus.DND,
					mChatProtocolStatus.NA,
					mChatProtocolStatus.FreeForChat,
					mChatProtocolStatus.Eating,
					mChatProtocolStatus.Working,
					mChatProtocolStatus.Offline
				};

			int _sid = 0;
			for (int i = 0; i < sts.Length; i++)
			{
				GSMenuItem stmenu = new GSMenuItem ();
				stmenu.Text = sts[i];
				stmenu.SCode = mst[i];
				stmenu.Click += new EventHandler (menuStatus_Click);

				if (Global.RunningDevice == "MSP")
				{
					// Keys are the protocol ID plus a running index, "MSN0" to "MSN7" for the
					// eight items.
					Global.ConnectMenu.Add (GetProtocolID () + _sid.ToString (), stmenu);
				}
				else
				{
					popupMenu.MenuItems.Add (stmenu);
				}

				_sid++;
			}
		}

		#endregion

	}
}
