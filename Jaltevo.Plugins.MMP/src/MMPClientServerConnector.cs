using System;
using System.Net;
using System.Net.Sockets;

namespace Jaltevo.Plugins.MMP
{
	internal class MMPClientServerConnector
	{
		public string RealAddr = string.Empty;

		public event MMPEvent OnServerConnect;

		public event MMPEvent OnNetworkError;

		public void ConnectToServer()
		{
			Socket s = null;
			try
			{
				string[] addrParts = this.RealAddr.Split(new char[] { ':' });
				IPAddress serverAddress = IPAddress.Parse(addrParts[0]);
				IPEndPoint remoteEP = new IPEndPoint(serverAddress, Convert.ToInt32(addrParts[1]));
				s = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				s.Connect(remoteEP);

				if (this.OnServerConnect != null)
					this.OnServerConnect(this, s);
			}
			catch(Exception e)
			{
				if (s != null)
					s.Close();
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, e);
			}
		}
	}
}
