using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Jaltevo.Plugins.MMP
{
	internal class MMPClientServerSender
	{
		public Socket ServerSocket;

		public event MMPEvent OnNetworkError;

		public bool Enabled=true;

		private System.Collections.ArrayList packets = new ArrayList();
		private object LockObj = new object();

		public System.Threading.Thread SenderThread;

		public void SendPacket(MMPPacket packet)
		{
			Monitor.Enter(LockObj);
			try
			{
				this.packets.Add(packet);
			}
			finally
			{
				Monitor.Exit(LockObj);
			}
		}

		public void SendPacket(MMPClientPacketBuilder packet)
		{
			this.SendPacket(packet.packet);
		}

		public void SendQueue()
		{
			MMPPacket p = null;

			while(this.Enabled)
			{
				Monitor.Enter(this.LockObj);
				try
				{
					if(this.packets.Count > 0)
					{
						p = (MMPPacket) this.packets[0];
						this.packets.RemoveAt(0);
					}
					else
						p = null;
				}
				finally
				{
					Monitor.Exit(this.LockObj);
				}

				if(p == null)
				{
					System.Threading.Thread.Sleep(100);
					continue;
				}

				byte[] buf = this.PreparePacketHeader(p);

				try
				{

					ServerSocket.Send(buf, 0, buf.Length, SocketFlags.None);

					if (p.dlen > 0)
					{
						ServerSocket.Send(p.packetdata, 0, (int)p.dlen, SocketFlags.None);
						this.WritePackToLog(p.packetdata, p.seq, "data");
					}
				}
				catch(Exception e)
				{
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, e);
				}
			}
		}

		private byte[] PreparePacketHeader(MMPPacket packet)
		{
			byte[] buf = new byte[44];

			//fix from port
			packet.fromport = (ulong)(ServerSocket.LocalEndPoint as IPEndPoint).Port;

			this.Write_ULONG(buf, 0, packet.magic);
			this.Write_ULONG(buf, 4, packet.proto);
			this.Write_ULONG(buf, 8, packet.seq);
			this.Write_ULONG(buf, 12, packet.msg);
			this.Write_ULONG(buf, 16, packet.dlen);
			this.Write_ULONG(buf, 20, packet.from);
			this.Write_ULONG(buf, 24, packet.fromport);

			this.WritePackToLog(buf, packet.seq, "header");

			return buf;
		}

		private void WritePackToLog(byte[] pck, ulong counter, string prefix)
		{
			if (!mChat.Core.ConfigParser.Instance.settings_WriteDebugLog)
				return;

			string newname = counter.ToString() + ".pck";
			if (counter < 10)
				newname = "0" + newname;
			newname = "out_" + prefix + newname;

			try
			{
				using (FileStream f = new FileStream(newname, FileMode.Create, FileAccess.Write))
					f.Write(pck, 0, pck.Length);
			}
			catch
			{
			}
		}

		private void Write_USHORT(byte[] buf, int offset, ushort Value)
		{
			byte v2 = (byte)((int) Value / 256);
			byte v1 = (byte)((int) Value - (int) v2 * 256);
			buf[offset] = v1;
			buf[offset + 1] = v2;
		}

		private void Write_ULONG(byte[] buf, int offset, ulong Value)
		{
			ushort v2 = (ushort)(Value / 65536);
			ushort v1 = (ushort)((long)Value - (long)v2 * 65536);
			this.Write_USHORT(buf, offset, (ushort)v1);
			this.Write_USHORT(buf, offset + 2, (ushort)v2);
		}
	}
}
