/*
 * Sends queued packets over ServerSocket on whatever thread runs SendQueue. SendPacket appends
 * under LockObj from any thread. SendQueue takes packets oldest first, writes each as a 44-byte
 * header plus dlen body bytes, and sleeps 100 ms whenever the queue is empty. It runs until
 * Enabled is false; a send failure raises OnNetworkError and the loop moves on to the next packet.
 */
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

		/// <summary>
		/// Reading the builder's packet property fixes dlen and packetdata to the bytes written so
		/// far.
		/// </summary>
		public void SendPacket(MMPClientPacketBuilder packet)
		{
			this.SendPacket(packet.packet);
		}

		public void SendQueue()
		{
			MMPPacket packet = null;

			while(this.Enabled)
			{
				Monitor.Enter(this.LockObj);
				try
				{
					if(this.packets.Count > 0)
					{
						packet = (MMPPacket) this.packets[0];
						this.packets.RemoveAt(0);
					}
					else
						packet = null;
				}
				finally
				{
					Monitor.Exit(this.LockObj);
				}

				if(packet == null)
				{
					System.Threading.Thread.Sleep(100);
					continue;
				}

				byte[] buf = this.PreparePacketHeader(packet);

				try
				{

					ServerSocket.Send(buf, 0, buf.Length, SocketFlags.None);

					// The body is sent only when dlen is non-zero, and only its first dlen bytes
					// go out.
					if (packet.dlen > 0)
					{
						ServerSocket.Send(packet.packetdata, 0, (int)packet.dlen, SocketFlags.None);
						this.WritePackToLog(packet.packetdata, packet.seq, "data");
					}
				}
				catch(Exception e)
				{
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, e);
				}
			}
		}

		/// <summary>
		/// Layout matches what the receiver decodes: seven 32-bit little-endian fields in bytes 0
		/// to 27, with bytes 28 to 43 left zero. fromport is overwritten with the socket's local
		/// port before it is written.
		/// </summary>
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
			byte high = (byte)(Value / 256);
			byte low = (byte)(Value - high * 256);
			buf[offset] = low;
			buf[offset + 1] = high;
		}

		/// <summary>
		/// Stores the low 32 bits as two little-endian halves, so 0x1000B becomes 0B 00 01 00.
		/// Higher bits are dropped by the ushort casts.
		/// </summary>
		private void Write_ULONG(byte[] buf, int offset, ulong Value)
		{
			ushort high = (ushort)(Value / 65536);
			ushort low = (ushort)((long)Value - (long)high * 65536);
			this.Write_USHORT(buf, offset, low);
			this.Write_USHORT(buf, offset + 2, high);
		}
	}
}
