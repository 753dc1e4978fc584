/*
 * Reads one short text reply from ConnectServer:ConnectPort over TCP. It resolves the host,
 * connects to the first resolved address, makes a single Receive of up to 256 bytes, and then
 * shuts the socket. The reply is decoded as ASCII with every "\n" removed and goes to
 * OnGetRealServer. A zero-byte reply raises OnNetworkError with null args. Any exception closes
 * the socket and raises OnNetworkError with the exception.
 */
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
			Socket socket = null;
			try
			{
				string ReceivedInfo = string.Empty;
				IPHostEntry ipHostInfo = Dns.Resolve(this.ConnectServer);
				IPEndPoint remoteEP = new IPEndPoint(ipHostInfo.AddressList[0], ConnectPort);
				socket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				socket.Connect(remoteEP);
				Byte[] buf = new Byte[256];
				int received = socket.Receive(buf, 0, buf.Length, SocketFlags.None);
				socket.Shutdown(SocketShutdown.Both);
				socket.Close();

				if (received == 0)
				{
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, null);

					return;
				}

				ReceivedInfo = Encoding.ASCII.GetString(buf, 0, received).Replace("\n","");

				if(OnGetRealServer != null)
					this.OnGetRealServer(this, ReceivedInfo);
			}
			catch(Exception e)
			{
				if (socket != null)
					socket.Close();
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, e);
			}
		}
	}
}
