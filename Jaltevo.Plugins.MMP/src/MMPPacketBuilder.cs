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
				this._packet.dlen = (ulong) this._buf.Length;
				this._packet.packetdata = this._buf.ToArray();

				return this._packet;
			}
		}

		public void AddLPS(string data)
		{
			byte[] aBytes3 = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(1251), Encoding.Unicode.GetBytes(data));
			this.Write_ULONG((ulong) aBytes3.Length);
			this._buf.Write(aBytes3, 0, aBytes3.Length );
			this._packet.dlen += (ulong)(aBytes3.Length + 4);
		}

		public void AddUL(ulong data)
		{
			this.Write_ULONG(data);
			this._packet.dlen += 4;
		}
 
		private void Write_USHORT(ushort Value)
		{
			byte v2 = (byte)((int) Value / 256);
			byte v1 = (byte)((int) Value - (int) v2 * 256);
			this._buf.WriteByte(v1);
			this._buf.WriteByte(v2);
		}


		private void Write_ULONG(ulong Value)
		{
			ushort v2 = (ushort)(Value / 65536);
			ushort v1 = (ushort)((long)Value - (long)v2 * 65536);
			this.Write_USHORT((ushort)v1);
			this.Write_USHORT((ushort)v2);
		}


	}
}
