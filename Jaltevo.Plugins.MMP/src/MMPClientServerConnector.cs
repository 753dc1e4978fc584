/*
 * Opens a TCP connection to the address in RealAddr, hands the connected socket to
 * OnServerConnect, and reports any exception through OnNetworkError.
 */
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
			Socket socket = null;
			try
			{
				string[] addrParts = this.RealAddr.Split(new char[] { ':' });
				IPAddress serverAddress = IPAddress.Parse(addrParts[0]);
				IPEndPoint remoteEP = new IPEndPoint(serverAddress, Convert.ToInt32(addrParts[1]));
				socket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				socket.Connect(remoteEP);

				if (this.OnServerConnect != null)
					this.OnServerConnect(this, socket);
			}
			catch(Exception e)
			{
				// This also runs if an OnServerConnect handler throws, closing the socket it was
				// handed.
				if (socket != null)
					socket.Close();
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, e);
			}
		}
	}
}
