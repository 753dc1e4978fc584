/*
 * Stand-in for OpenNETCF.Net.ConnectionManager (the Windows CE Connection Manager that dials a
 * GPRS or other data connection). The destinations are the '|'-separated descriptions of the
 * setting "dialer_stub_destinations" (default "Internet|Work"); each gets a guid made from its
 * description, so it stays the same between runs. Connect starts the dial and returns; like the
 * device's, the manager reports the result later (half a second on) from a thread of its own: it
 * sets Status to Connected and raises OnConnect, or, while "dialer_stub_fail" is True, sets
 * ConnectionFailed and raises OnConnectionFailed. Every dial is logged with its target.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using mChat.Core;

namespace OpenNETCF.Net
{
	public class ConnectionManager
	{
		public event EventHandler OnConnect;
		public event EventHandler OnDisconnect;
		public event EventHandler OnConnectionFailed;

		private ConnectionStatus _status = ConnectionStatus.Disconnected;

		public ConnectionManager()
		{
		}

		public ConnectionStatus Status
		{
			get { return _status; }
		}

		public DestinationInfoCollection EnumDestinations()
		{
			DestinationInfoCollection coll = new DestinationInfoCollection();
			string list = ConfigParser.Instance["dialer_stub_destinations"];
			if (list == null)
				list = "Internet|Work";
			foreach (string name in list.Split('|'))
			{
				if (name == string.Empty) continue;
				coll.Add(new DestinationInfo(GuidOf(name), name));
			}
			return coll;
		}

		public void Connect()
		{
			Dial("default");
		}

		public void Connect(Guid destination, bool exclusive, ConnectionMode mode)
		{
			Dial(destination.ToString());
		}

		private void Dial(string target)
		{
			ConfigParser.Instance.ALog("[dialer] connect " + target);
			bool fail = ConfigParser.Instance["dialer_stub_fail"] == bool.TrueString;
			_status = ConnectionStatus.WaitingConnection;
			new Thread(delegate()
			{
				Thread.Sleep(500);
				if (fail)
				{
					_status = ConnectionStatus.ConnectionFailed;
					if (OnConnectionFailed != null) OnConnectionFailed(this, EventArgs.Empty);
					return;
				}
				_status = ConnectionStatus.Connected;
				if (OnConnect != null) OnConnect(this, EventArgs.Empty);
			}).Start();
		}

		private static Guid GuidOf(string description)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(description));
			return new Guid(hash);
		}
	}
}
