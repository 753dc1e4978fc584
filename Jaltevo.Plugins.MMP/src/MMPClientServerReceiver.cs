/*
 * Reads framed packets from ServerSocket until the connection ends. StartReceiving blocks in a
 * loop: it fills a 44-byte header and decodes seven little-endian 32-bit fields from its first 28
 * bytes. It then reads exactly dlen body bytes and raises OnReceivePacket with the filled
 * MMPPacket. A peer close raises OnNetworkError with null args, and an exception raises it with
 * the exception.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace Jaltevo.Plugins.MMP
{
	internal class MMPClientServerReceiver
	{
		public Socket ServerSocket;

		public event MMPEvent OnNetworkError;

		public event MMPEventPacket OnReceivePacket;

		/// <summary>
		/// Loops until exactly len bytes sit at buf[offset..], since one Receive may return fewer.
		/// It returns false if the peer closes first (Receive returns 0); socket exceptions pass to
		/// the caller.
		/// </summary>
		private bool Receive(byte[] buf, int offset, int len)
		{
			int remaining = len;
			int received = 0;

			while (remaining > 0)
			{
				int CountReceived = ServerSocket.Receive(buf, offset + received, remaining, SocketFlags.None);

				if (CountReceived == 0)
				{
					return false;
				}

				remaining = remaining - CountReceived;
				received = received + CountReceived;
			}

			return true;

		}

		private bool ReceiveData(MMPPacket packet)
		{
			// checked makes a dlen above int.MaxValue throw OverflowException, which
			// StartReceiving reports through OnNetworkError. A dlen of 0 yields an empty
			// packetdata. The body arrives in pieces of at most 4096 bytes: 10000 bytes come as
			// 4096, 4096, 1808.
			int remaining = checked((int)packet.dlen);
			MemoryStream data = new MemoryStream();
			byte[] chunk = new byte[4096];

			while (remaining > 0)
			{
				int part = Math.Min(remaining, chunk.Length);

				if (!this.Receive(chunk, 0, part))
					return false;

				data.Write(chunk, 0, part);
				remaining = remaining - part;
			}

			packet.packetdata = data.ToArray();
			return true;
		}

		public void StartReceiving()
		{
			try
			{
				Byte[] HeaderBuffer = new Byte[44];

				while (true)
				{
					if (!this.Receive(HeaderBuffer, 0, HeaderBuffer.Length))
						break;
					
					MMPPacket packet=this.ParsePacketHeader(HeaderBuffer);
					
					// A body cut short drops the packet without an event, and the loop returns to
					// reading a header.
					if (this.ReceiveData(packet))
					{
						this.WritePackToLog(packet.packetdata, packet.seq, "data");

						if (OnReceivePacket != null)
							OnReceivePacket(this, packet);
					}
				}

				if (OnNetworkError != null)
					OnNetworkError(this,null);
			}
			catch(Exception e)
			{
				if (OnNetworkError != null)
					OnNetworkError(this,e);
			}
		}

		private MMPPacket ParsePacketHeader(byte[] buf)
		{
			MMPPacket p=new MMPPacket();

			p.magic = this.Read_ULONG(buf,0);
			p.proto = this.Read_ULONG(buf,4);
			p.seq = this.Read_ULONG(buf,8);
			p.msg = this.Read_ULONG(buf,12);
			p.dlen = this.Read_ULONG(buf,16);
			p.from = this.Read_ULONG(buf,20);
			p.fromport = this.Read_ULONG(buf,24);

			this.WritePackToLog(buf,p.seq,"header");

			return p;
		}

		/// <summary>
		/// When debug logging is on, writes one packet part to the current directory as in_ +
		/// prefix + seq padded to two digits (seq 7 gives in_header07.pck). An existing file is
		/// overwritten and write errors are ignored.
		/// </summary>
		private void WritePackToLog(byte[] pck, ulong counter, string prefix)
		{
			if (!mChat.Core.ConfigParser.Instance.settings_WriteDebugLog)
				return;

			string newname = counter.ToString() + ".pck";
			if (counter < 10)
				newname = "0" + newname;
			newname = "in_" + prefix + newname;

			try
			{
				using (FileStream f = new FileStream(newname, FileMode.Create, FileAccess.Write))
					f.Write(pck, 0, pck.Length);
			}
			catch
			{
			}
		} 

		/// <summary>
		/// Little-endian: bytes 78 56 34 12 give 0x12345678.
		/// </summary>
		public ulong Read_ULONG(byte[] buf,int offset)
		{
			return (ulong)(this.Read_USHORT(buf,offset) + this.Read_USHORT(buf,offset + 2) * 65536u);
		}

		public ulong Read_ULONG(byte[] buf,ref int offset)
		{
			ulong value = (ulong)(this.Read_USHORT(buf,offset) + this.Read_USHORT(buf,offset + 2) * 65536u);
			offset = offset + 4;
			return value;
		}

		public ushort Read_USHORT(byte[] buf,int offset)
		{
			return (ushort)(buf[offset] + buf[offset + 1] * 256);
		}

		/// <summary>
		/// Reads a 4-byte length, then that many bytes in code page 1251, and returns them as a
		/// string. strlen receives the byte count, and a zero length gives an empty string.
		/// </summary>
		public string Read_LPS(byte[] buf,int offset, ref ulong strlen)
		{
			ulong sl = this.Read_ULONG(buf,offset);
			strlen = sl;
			
			if (sl == 0)
			{
				return String.Empty;
			}

			Encoding aEnc = Encoding.GetEncoding(1251);
			byte[] aBytes = Encoding.Convert(aEnc,Encoding.Unicode,buf,offset + 4,(int)sl);
			return Encoding.Unicode.GetString(aBytes,0,aBytes.Length);
		}

		/// <summary>
		/// Same layout, but advances offset past the prefix and the text: a 5-byte string at offset
		/// 10 leaves offset at 19.
		/// </summary>
		public string Read_LPS(byte[] buf,ref int offset)
		{
			ulong sl = this.Read_ULONG(buf,offset);
			offset = offset + 4;

			if (sl == 0)
			{
				return String.Empty;
			}

			Encoding aEnc = Encoding.GetEncoding(1251);
			byte[] aBytes = Encoding.Convert(aEnc,Encoding.Unicode,buf,offset,(int)sl);
			offset = offset + (int)sl;
			return Encoding.Unicode.GetString(aBytes,0,aBytes.Length);
		}

		public string Read_LPS(byte[] buf, int offset)
		{
			ulong sl = 0;
			return this.Read_LPS(buf,offset,ref sl);
		}
	}
}
