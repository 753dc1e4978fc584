/*
 * MMPPacket holds one packet's header fields and body, and a new one starts with the magic, the
 * protocol version and msg HELLO. MMPClientPacketBuilder sets msg and seq, then appends body
 * values in the same little-endian layout the receiver reads.
 */
using System;
using System.Text;
using System.IO;

namespace Jaltevo.Plugins.MMP
{
	//PacketBuilder
	public class MMPPacket
	{
		public ulong seq;
		public ulong dlen;
		public ulong from;
		public ulong fromport;

		public ulong magic = MMPConstants.CS_MAGIC;
		public ulong proto = MMPConstants.PROTO_VERSION;
		public ulong msg = MMPConstants.MRIM_CS_HELLO;
		public byte[] reserved = new byte[16];
		public byte[] packetdata;

		public MMPPacket(ulong type)
		{
			this.msg = type;
		}

		public MMPPacket()
		{
		}
	}

	internal class MMPClientPacketBuilder
	{
		private MMPPacket _packet=new MMPPacket();
		private MemoryStream _buf = new MemoryStream();

		public MMPClientPacketBuilder(ulong PacketType, ulong sequence)
		{
			this.packet.msg = PacketType;
			this.packet.seq = sequence;
		}

		public MMPPacket packet
		{
			get
			{
				// dlen is reset to the buffer length on each read, replacing the running totals
				// kept by AddLPS and AddUL.
				this._packet.dlen = (ulong) this._buf.Length;
				this._packet.packetdata = this._buf.ToArray();

				return this._packet;
			}
		}

		public void AddLPS(string data)
		{
			// Written as a 4-byte byte count followed by the text in code page 1251, so a string
			// that encodes to 3 bytes adds 7 bytes.
			byte[] aBytes = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(1251), Encoding.Unicode.GetBytes(data));
			this.Write_ULONG((ulong) aBytes.Length);
			this._buf.Write(aBytes, 0, aBytes.Length );
			this._packet.dlen += (ulong)(aBytes.Length + 4);
		}

		public void AddUL(ulong data)
		{
			this.Write_ULONG(data);
			this._packet.dlen += 4;
		}
 
		private void Write_USHORT(ushort Value)
		{
			byte high = (byte)(Value / 256);
			byte low = (byte)(Value - high * 256);
			this._buf.WriteByte(low);
			this._buf.WriteByte(high);
		}


		private void Write_ULONG(ulong Value)
		{
			ushort high = (ushort)(Value / 65536);
			ushort low = (ushort)((long)Value - (long)high * 65536);
			this.Write_USHORT(low);
			this.Write_USHORT(high);
		}


	}
}
