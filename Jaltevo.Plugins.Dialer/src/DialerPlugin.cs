/*
 * Restores a mobile data connection through the OpenNETCF ConnectionManager and then reconnects a
 * chat protocol. A network-down notification or a CONNECT command starts Network_Connect, which
 * dials the configured destination, or the default connection when none is set. Manager events
 * keep the connected flag current, and a one-second timer redials the chosen destination while
 * that flag is set. The settings screen offers the device's destinations, stored under the
 * dialer_connection key that ReadConfig loads.
 */
using System;
using OpenNETCF.Net;
using System.Threading;
using Microsoft.Win32;
using mChat.Core;
using mChat.Controls;
using mgsView = mChat.Controls.mgsView;

namespace Jaltevo.Plugins.Dialer
{
	public class DialerPlugin: mChatPlugin, mChatConfigControlPlugin
	{
		private bool connected = false;
		private System.Windows.Forms.Timer tmr;
		private DestinationInfo selected_dest;
		private string prot = "";
		private string _connection = string.Empty;
		private ConnectionManager man = new ConnectionManager();
		private bool _firstrun = true;

		public DialerPlugin()
		{
			// _firstrun is true on every new instance, so this setup runs once per constructed
			// plugin.
			if(_firstrun)
			{
				man.OnConnectionFailed += new EventHandler(man_OnConnectionFailed);
				man.OnDisconnect += new EventHandler(man_OnDisconnect);
				man.OnConnect += new EventHandler(man_OnConnect);
				tmr = new System.Windows.Forms.Timer();
				tmr.Interval = 1000;
				tmr.Tick += new EventHandler(tmr_Tick);
				tmr.Enabled = true;
				_firstrun = false;
			}
		}

		private void tmr_Tick(object sender, EventArgs e)
		{
			// Redials the destination picked in Network_Connect, or the default connection, when the
			// flag says connected while the manager reports DISCONNECTED.
			if(connected & man.Status == ConnectionStatus.Disconnected)
			{
				if(selected_dest==null) man.Connect();
				else man.Connect(selected_dest.guid,false, ConnectionMode.DESTINATION);
			}
		}
		#region mChatPlugin methods
		public void Start()
		{
			Global.NotifyQueue.OnNetworkError+=new mChatEvent(NotifyQueue_OnNetworkError);
			ReadConfig();
		}
		public object ProcessCommand(object command)
		{
			// Only string commands are handled, and only CONNECT dials; any other string gets the
			// fixed reply below.
			if(command.GetType()!=typeof(string)) return null;
			string cmd = (string)command;
			if(cmd == "CONNECT")
			{
				Network_Connect();
				return "OK";
			}
			return "доктор, что это?";
		}
		public string Name()
		{
			return "Dialer";
		}
		public void Stop()
		{
			Global.NotifyQueue.OnNetworkError-=new mChatEvent(NotifyQueue_OnNetworkError);
		}
		#endregion


		private void NotifyQueue_OnNetworkError(object eventdata)
		{
			mChatNetworkErrorMessage e = (mChatNetworkErrorMessage)eventdata;
			if(e.status!=mChatNetworkStatus.NetworkError) return;
			// Remembered so that man_OnConnect can reconnect this protocol once the link is up.
			prot = e.protocol;
			Network_Connect();
		}

		private void Network_Connect()
		{
			if(!connected)
			{
				if(_connection==string.Empty)
				{
					man.Connect();
					return;
				}
				DestinationInfoCollection coll = man.EnumDestinations();
				DestinationInfo d = new DestinationInfo();
				foreach(DestinationInfo di in coll)
				{
					// Matching is exact on the description, and every match is dialed; if nothing
					// matches, no connection is attempted.
					if(di.description==_connection)
					{
						d=di;
						selected_dest = d;
						man.Connect(d.guid,false,ConnectionMode.DESTINATION);
					}
				}
			}
		}

		private void man_OnDisconnect(object sender, EventArgs e)
		{
			connected = false;
		}

		private void man_OnConnect(object sender, EventArgs e)
		{
			connected = true;
			// The protocol is only reconnected when the lookup by prot yields an object.
			mChatProtocolPlugin pl = (mChatProtocolPlugin)Global.InstalledProtocols[prot];
			if(pl!=null)
			{
				pl.Connect();
			}
		}

		private void man_OnConnectionFailed(object sender, EventArgs e)
		{
			connected = false;
		}

		public mChat.Controls.mgsViewTreeSettings_Section StartConfig(mgsTab tabControl)
		{
			DestinationInfoCollection coll = man.EnumDestinations();
			string descriptions = string.Empty;
			foreach(DestinationInfo di in coll)
			{
				// Joins the descriptions with "|", so A, B and C become "A|B|C", and an empty list
				// gives an empty string.
				if(descriptions!=string.Empty) descriptions+="|";
				descriptions+=di.description;
			}
			mgsViewTreeSettings_Section ret = new mgsViewTreeSettings_Section();
			ret.name = ConfigParser.Instance.GetLangValue("[plug.dialer]sectname");
			ret.value = new string[]{ConfigParser.Instance.ConstructCItem(ret.name,"dialer_connection","[plug.dialer]connection",30,mgsView.mgsViewControlTypes.Combobox,_connection+"|"+descriptions)};

			return ret;
		}

		public mgsViewTreeSettings_Section MinimalConfig()
		{
			return new mgsViewTreeSettings_Section();
		}

		public void ReadConfig()
		{
			// The current value is passed as the default for when the key is absent.
			_connection = ConfigParser.Instance.ReadConfigValue("dialer_connection", _connection);
		}

		public void CloseConfig()
		{
		}
	}
}
