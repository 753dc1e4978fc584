using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Jaltevo.Plugins.MMP
{
	internal class MMPClientRealServerGet
	{
		public string ConnectServer = "";
		public int ConnectPort;

		public event MMPEvent OnGetRealServer;

		public event MMPEvent OnNetworkError;

		public void GetServer()
		{
			Socket s = null;
			try
			{
				string ReceivedInfo = string.Empty;
				IPHostEntry ipHostInfo = Dns.Resolve(this.ConnectServer);
				IPEndPoint remoteEP = new IPEndPoint(ipHostInfo.AddressList[0], ConnectPort);
				s = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				s.Connect(remoteEP);
				Byte[] buf = new Byte[256];
				int r = s.Receive(buf, 0, buf.Length, SocketFlags.None);
				s.Shutdown(SocketShutdown.Both);
				s.Close();

				if (r == 0)
				{
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, null);

					return;
				}

				ReceivedInfo = Encoding.ASCII.GetString(buf, 0, r).Replace("\n","");

				if(OnGetRealServer != null)
					this.OnGetRealServer(this, ReceivedInfo);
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
