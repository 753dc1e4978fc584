/*
 * Plugs the MMP protocol into the host. Start copies the mmp_* settings into mc. On its first call
 * only, Start also builds the status menu, subscribes to the host's outgoing-message, add-contact
 * and after-init events, and registers the plugin under "MMP". Host calls such as Connect,
 * SaveContact and SendAuthReply, outgoing messages for contacts whose Proto option is "MMP", and
 * status menu clicks are forwarded to mc. StartConfig and MinimalConfig offer the settings that
 * ReadSettings reads back.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Jaltevo.Plugins.MMP
{
	/// <summary>
	/// Event signatures for the network classes; args carries a reply string, a socket, an
	/// exception or null, depending on the raiser.
	/// </summary>
	public delegate void MMPEvent(object Sender, object args);
	public delegate void MMPEventPacket(object Sender, MMPPacket packet);

	public class MMPPlugin : mChat.Core.mChatProtocolPlugin, mChat.Core.mChatConfigControlPlugin
	{
		public MMPClient mc=new MMPClient();

		/// <summary>
		/// Lets a repeated Start refresh the settings without adding the menu, the event handlers
		/// or the protocol registration a second time.
		/// </summary>
		private bool _first_init=true;

		private System.Collections.Hashtable controls = new System.Collections.Hashtable();

		public MMPPlugin()
		{
		}

		public void Start()
		{
			this.mc.owner = this;
			this.ReadSettings();

			if (_first_init)
			{
				// Without a ConnectMenu the status menu is skipped, but the events are still
				// hooked.
				if(mChat.Core.Global.ConnectMenu != null)
					this.CreateMmpMenu();

				mChat.Core.Global.NotifyQueue.OnOutgoingMessage += new mChat.Core.mChatEvent(NotifyQueue_OnOutgoingMessage);
				mChat.Core.Global.NotifyQueue.OnAddContact += new mChat.Core.mChatEvent(NotifyQueue_OnAddContact);
				mChat.Core.Global.NotifyQueue.OnAfterInitPlugins += new mChat.Core.mChatEvent(NotifyQueue_OnAfterInitPlugins);

				mChat.Core.Global.InstalledProtocols.Add("MMP", this);
				this._first_init = false;
			}
		}

		public object ProcessCommand(object command)
		{
			return null;
		}

		private void ReadSettings()
		{
			// These keys match those StartConfig offers, so ReadConfig picks up saved edits. A
			// non-numeric mmp_serverport or mmp_ka_offset makes Convert.ToInt32 throw
			// FormatException. Only the exact text "False" leaves DisableMailNotify false;
			// anything else, "false" included, sets it true.
			this.mc._username = mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_uin", "");
			this.mc._userpass = mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_password", "");
			this.mc.ConnectServer = mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_server", "mrim.mail.ru");
			this.mc.ConnectPort = Convert.ToInt32(mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_serverport", "2042"));
			this.mc.DisableMailNotify = (mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_disable_mail_notify", "False") == "False" ? false : true);
			this.mc.ka_offset = Convert.ToInt32(mChat.Core.ConfigParser.Instance.ReadConfigValue("mmp_ka_offset", "0"));
		}

		private void CreateMmpMenu()
		{
			// On device "MSP" each status item goes into ConnectMenu under the keys MMP0 to MMP3.
			// Elsewhere a toolbar button is inserted first in MainToolBar, with the items in its
			// drop-down popupMenu.
			ContextMenu popupMenu = new ContextMenu();

			if (mChat.Core.Global.RunningDevice != "MSP")
			{
				mChat.Controls.mgsToolbarButton tbbutton = new mChat.Controls.mgsToolbarButton();
				tbbutton.ButtonType = mChat.Controls.mChatToolBarButtonType.ProtocolState;
				tbbutton.SectionName = "protocols";
				tbbutton.FunctionName = this.GetProtocolID();
				tbbutton.ImageIndex = mChat.Core.Global.GetStatusImageIndex(this.GetProtocolID(), this.GetProtocolID(), mChat.Core.mChatProtocolStatus.Offline);
				tbbutton.DropDownMenu = popupMenu;
				mChat.Core.Global.MainToolBar.Insert(0, tbbutton);
			}

			// vals and scodes are parallel arrays: the label at each index must match the status
			// at the same index.
			string[] vals = new string[] {mChat.Core.ConfigParser.Instance.GetLangValue("[ST]ONLINE"), 
										  mChat.Core.ConfigParser.Instance.GetLangValue("[ST]AWAY"),
										  mChat.Core.ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"),
										  mChat.Core.ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};

			mChat.Core.mChatProtocolStatus[] scodes = new mChat.Core.mChatProtocolStatus[] { mChat.Core.mChatProtocolStatus.Online,
				mChat.Core.mChatProtocolStatus.Away, mChat.Core.mChatProtocolStatus.Invisible, mChat.Core.mChatProtocolStatus.Offline};

			int smcounter = 0;

			for (int i = 0; i < vals.Length; i++)
			{
				mChat.Controls.GSMenuItem mnuitem = new mChat.Controls.GSMenuItem();
				mnuitem.Text = vals[i];
				mnuitem.SCode = scodes[i];
				
				mnuitem.Click += new System.EventHandler(this.menuStatus_Click);

				if (mChat.Core.Global.RunningDevice == "MSP")
					mChat.Core.Global.ConnectMenu.Add(this.GetProtocolID() + (smcounter).ToString(), mnuitem);
				else
					popupMenu.MenuItems.Add(mnuitem);

				smcounter++;
			}

		}

		private void NotifyQueue_OnAfterInitPlugins(object eventdata)
		{
			// raised by the plug-in loader and again by the window ("interface"): connect once, on the window's
			if ("interface".Equals(eventdata) && mChat.Core.ConfigParser.Instance.ReadBoolValue("mmp_autoconnect", false))
				this.mc.Connect();
		}

		/// <summary>
		/// Stop always passes normal = true.
		/// </summary>
		public void Stop()
		{
			this.mc.SrvDisconnect(true);
		}

		public string Name()
		{
			return "MMP protocol v.0.3";
		}

		public bool Connected()
		{
			return this.mc.Authentificated;
		}

		public void Connect()
		{
			if (!this.mc.Authentificated)
				this.mc.Connect();
		}

		/// <summary>
		/// reason is ignored; only normal is passed on.
		/// </summary>
		public void SrvDisconnect(bool normal, string reason)
		{
			this.mc.SrvDisconnect(normal);
		}

		public void RequestInfo(mChat.Core.ContactItem ci)
		{
		}

		public void RequestAuth(mChat.Core.ContactItem ci, string reason)
		{
		}

		public void SendAuthReply(mChat.Core.ContactItem ci, string reason, bool val)
		{
			// Replies only for contacts whose Proto option is this plugin's ID.
			if(ci.options["Proto"] != this.GetProtocolID() )
				return;

			this.mc.SendAuthMessage(ci.ID, val, reason);
		}

		public string GetProtocolID()
		{
			return "MMP";
		}

		public void SaveContact(mChat.Core.ContactItem ci)
		{
			this.mc.AddContactToList(ci);
		}

		public void RemoveContact(mChat.Core.ContactItem ci)
		{
		}

		public mChat.Controls.mgsViewTreeSettings_Section StartConfig(mChat.Controls.mgsTab tabControl)
		{
			mChat.Controls.mgsViewTreeSettings_Section tsection = new mChat.Controls.mgsViewTreeSettings_Section();
			tsection.name = mChat.Core.ConfigParser.Instance.GetLangValue("MMP");
		
			// Each item's key is the setting name ReadSettings reads. Autoconnect is always shown
			// as "False" rather than its saved value.
			tsection.value = new string[] { mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_ka_offset","[plug.mmp]ka_offset", 30, mChat.Controls.mgsView.mgsViewControlTypes.Textbox, this.mc.ka_offset.ToString()),
											   mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_serverport","[plug.mmp]loginport", 30, mChat.Controls.mgsView.mgsViewControlTypes.Textbox, this.mc.ConnectPort.ToString()),
											   mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_server","[plug.mmp]loginserver", 30, mChat.Controls.mgsView.mgsViewControlTypes.Textbox, this.mc.ConnectServer),
											   mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_disable_mail_notify","[plug.mmp]disable_mail_notify", 10, mChat.Controls.mgsView.mgsViewControlTypes.Checkbox, this.mc.DisableMailNotify.ToString()),
													 mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_autoconnect","[plug.mmp]autoconnect", 10, mChat.Controls.mgsView.mgsViewControlTypes.Checkbox, "False"),
												     mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_password","[plug.icq]loginpass", 30, mChat.Controls.mgsView.mgsViewControlTypes.PasswordText, this.mc._userpass),
												     mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_uin","[plug.mmp]loginuin", 30, mChat.Controls.mgsView.mgsViewControlTypes.Textbox, this.mc._username)
									   
			};

			return tsection;
		}

		public mChat.Controls.mgsViewTreeSettings_Section MinimalConfig()
		{
			mChat.Controls.mgsViewTreeSettings_Section tsection = new mChat.Controls.mgsViewTreeSettings_Section();
			tsection.name = mChat.Core.ConfigParser.Instance.GetLangValue("MMP");
		
			// A reduced form holding only the mmp_password and mmp_uin items.
			tsection.value = new string[] { mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_password","[plug.icq]loginpass", 30, mChat.Controls.mgsView.mgsViewControlTypes.PasswordText, this.mc._userpass),
												     mChat.Core.ConfigParser.Instance.ConstructCItem(tsection.name, "mmp_uin","[plug.mmp]loginuin", 30, mChat.Controls.mgsView.mgsViewControlTypes.Textbox, this.mc._username)};

			return tsection;
		}

		public void ReadConfig()
		{
			this.ReadSettings();
		}

		public void CloseConfig()
		{
		}

		

		/// <summary>
		/// Runs for every outgoing message in the host, whatever its protocol, hence the checks
		/// below.
		/// </summary>
		private void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			mChat.Core.mChatMessage msg=(mChat.Core.mChatMessage) eventdata;

			//Check if message is mine
			if (msg.tomsg.options["Proto"] != this.GetProtocolID())
				return;

			if (msg.DenyProtocolSend)
				return;

			// networktext wins unless it is the empty string, in which case msgtext is sent.
			string text = (msg.networktext == string.Empty ? msg.msgtext : msg.networktext);

			this.mc.SendMessage(msg.tomsg.ID, text);
		}

		private void NotifyQueue_OnAddContact(object eventdata)
		{
		}

		private void menuStatus_Click(object sender, EventArgs e)
		{
			mChat.Controls.GSMenuItem smi=(mChat.Controls.GSMenuItem) sender;

			// Every choice except Online first posts a ConnectingState notice carrying the chosen
			// status.
			if (smi.SCode != mChat.Core.mChatProtocolStatus.Online)
			{
				mChat.Core.mChatProtocolStatusMessage status = new mChat.Core.mChatProtocolStatusMessage();
				status.status  = mChat.Core.mChatProtocolState.ConnectingState;
				status.data  = smi.SCode;
				status.protocol = GetProtocolID();
				mChat.Core.Global.NotifyQueue.onProtocolNotify(status);
			}

			// Offline disconnects. Any other status connects when not authenticated, otherwise it
			// only sends the new status; picking Away while unauthenticated calls Connect without
			// passing Away to mc.
			if (smi.SCode == mChat.Core.mChatProtocolStatus.Offline)
			{
				this.mc.SrvDisconnect(true);
			}
			else
			{
				if (!this.mc.Authentificated)
					this.mc.Connect();
				else
					this.mc.SendStatus(smi.SCode);
			}
		}


	}
}
