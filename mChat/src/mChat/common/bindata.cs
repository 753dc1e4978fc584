/*
 * Static helpers that write and read packet fields in a MemoryStream. "Word" means 16-bit
 * big-endian, and the R prefix means little-endian. Strings carry a one-byte, two-byte or
 * four-byte length prefix, or a terminator. There are also hex formatters for logging raw buffers.
 */
using System;
using System.Text;
using System.IO;

namespace mChat.common
{
    public class bindata
    {
        public bindata()
        {
        }

        /// <summary>
        /// Writes little-endian: 0x1234 becomes the bytes 34 12.
        /// </summary>
        public static void WriteRWord(System.IO.MemoryStream pck,  System.UInt16 Value) 
        {
            byte high = (byte)(Value / 256);
            byte low = (byte)(Value - high * 256);
            byte[] w = new byte[2];
            w[1] = high;
            w[0] = low;
            pck.Write(w, 0, 2);
        }

        /// <summary>
        /// Writes big-endian: 0x1234 becomes the bytes 12 34.
        /// </summary>
        public static void WriteWord(System.IO.MemoryStream pck, System.UInt16 Value) 
        {
            byte high = (byte)(Value / 256);
            byte low = (byte)(Value - high * 256);
            byte[] w = new byte[2];
            w[0] = high;
            w[1] = low;
            pck.Write(w, 0, 2);
        }

        public static void WriteWord(System.IO.MemoryStream pck, int Value) 
        {
            // The cast keeps only the low eight bits of Value/256, so the layout holds for values
            // 0 to 65535.
            byte high = (byte)(Value / 256);
            byte low = (byte)(Value - high * 256);
            byte[] w = new byte[2];
            w[0] = high;
            w[1] = low;
            pck.Write(w, 0, 2);
        }

        public static void WriteASCII(System.IO.MemoryStream pck, string Value)
        {
            byte[] w = Encoding.ASCII.GetBytes(Value);
            pck.Write(w, 0, w.Length);
        }

        /// <summary>
        /// Writes a little-endian 16-bit length, then one ASCII byte per character.
        /// </summary>
        public static void WriteStringLWordLen(System.IO.MemoryStream pck, string value)
        {
            WriteRWord(pck, (System.UInt16)value.Length);
            WriteASCII(pck, value);
        }

        public static void WriteString(System.IO.MemoryStream pck, string Value) 
        {
            byte[] w = Encoding.ASCII.GetBytes(Value);
            // The length byte keeps only the low eight bits of the character count. ASCII gives
            // one byte per character, so the count matches the payload for strings up to 255
            // characters.
            pck.WriteByte((byte)Value.Length);
            pck.Write(w, 0, w.Length);
        }

        /// <summary>
        /// Writes the low word first, and each word little-endian: 0x12345678 becomes 78 56 34 12.
        /// </summary>
        public static void WriteRDWord(MemoryStream pck, uint Value)
        {
            System.UInt16 Prefix = (System.UInt16)(Value / 65536);
            System.UInt16 Last = (System.UInt16)(Value - Prefix * 65536);
            WriteRWord(pck, Last);
            WriteRWord(pck, Prefix);
        }

        /// <summary>
        /// Writes the high word first, big-endian: 0x12345678 becomes 12 34 56 78.
        /// </summary>
        public static void WriteDWord(System.IO.MemoryStream pck, uint Value) 
        {
            System.UInt16 Prefix = (System.UInt16)(Value / 65536);//prefix 
            System.UInt16 Last = (System.UInt16)(Value - Prefix * 65536);
            WriteWord(pck, Prefix);
            WriteWord(pck, Last);
        }

        /// <summary>
        /// Same layout as the uint overload, for values within the uint range.
        /// </summary>
        public static void WriteDWord(System.IO.MemoryStream pck, long Value)
        {
            System.UInt16 Prefix = (System.UInt16)(Value / 65536);//prefix 
            System.UInt16 Last = (System.UInt16)(Value - Prefix * 65536);
            WriteWord(pck, Prefix);
            WriteWord(pck, Last);
        }

        public static System.UInt16 ReadWord(System.IO.MemoryStream pck) 
        {
            // At the end of the stream, ReadByte returns -1, which the byte cast turns into 255.
            byte high = (byte)pck.ReadByte();
            byte low = (byte)pck.ReadByte();
            return (System.UInt16)(high * 256 + low);
        }

        /// <summary>
        /// Reads the big-endian word at offset and offset+1.
        /// </summary>
        public static System.UInt16 ReadWord(byte[] value, int offset)
        {
            byte high = value[offset];
            byte low = value[offset + 1];
            return (System.UInt16)(high * 256 + low);
        }

        /// <summary>
        /// Reads little-endian and mirrors WriteRWord: the bytes 34 12 give 0x1234.
        /// </summary>
        public static System.UInt16 ReadRWord(System.IO.MemoryStream pck) 
        {
            byte low = (byte)pck.ReadByte();
            byte high = (byte)pck.ReadByte();
            return (System.UInt16)(high * 256 + low);
        }

        /// <summary>
        /// Read string from memore stream
        /// </summary>
        /// <param name="pck"></param>
        /// <returns></returns>
        public static string ReadString(System.IO.MemoryStream pck) 
        {
            // Reads a one-byte length and then that many ASCII bytes, mirroring WriteString.
            byte len = (byte)pck.ReadByte();
            byte[] Value = new byte[len];
            pck.Read(Value, 0, len);
            return Encoding.ASCII.GetString(Value, 0, len);
        }

        public static string ReadWString(MemoryStream pck)
        {
            // The big-endian length counts UTF-8 bytes, not characters. The bytes are converted to
            // UTF-16 before decoding.
            System.UInt16 len = mChat.common.bindata.ReadWord(pck);
            string s = "";
            byte[] Value = new byte[(int)len];
            pck.Read(Value, 0, (int)len);
            byte[] unicode = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Value);
            s = Encoding.Unicode.GetString(unicode, 0, unicode.Length);
            return s;
        }

        /// <summary>
        /// Reads the high word first, mirroring WriteDWord.
        /// </summary>
        public static uint ReadUint(MemoryStream pck)
        {
            System.UInt16 high = ReadWord(pck);
            System.UInt16 low = ReadWord(pck);
            return (uint)(high * 65536 + low);
        }

        public static uint ReadUint(byte[] value, int offset)
        {
            System.UInt16 high = ReadWord(value, offset);
            System.UInt16 low = ReadWord(value, offset+2);
            return (uint)(high * 65536 + low);
        }

        public static String ReadWNTS(MemoryStream pck)
        {
            // The little-endian length includes a trailing terminator byte. For example, 6 means 5
            // text bytes in the configured code page followed by 1 byte that is skipped.
            System.UInt16 len = mChat.common.bindata.ReadRWord(pck);
            string s = string.Empty;
            if (len > 1)
            {
                byte[] Value = new byte[(int)len - 1];
                pck.Read(Value, 0, (int)len - 1);
                byte[] unicode = Encoding.Convert(Encoding.GetEncoding(mChat.Core.ConfigParser.Instance.settings_codepage), Encoding.Unicode, Value);
                s = Encoding.Unicode.GetString(unicode, 0, unicode.Length);
            }
            // The terminator is skipped even when len is 0 or 1 and no text was read.
            pck.Seek(1, System.IO.SeekOrigin.Current);
            return s;
        }

        public static String ReadUintRString(MemoryStream pck)
        {
            // The length is a 32-bit little-endian value. Only its low word is used; the high word
            // is read and discarded. The text has no terminator and is read whenever len is above
            // 0.
            System.UInt16 len = mChat.common.bindata.ReadRWord(pck);
            mChat.common.bindata.ReadRWord(pck);
            string s = string.Empty;
            if (len > 0)
            {
                byte[] Value = new byte[(int)len];
                pck.Read(Value, 0, (int)len);
                byte[] unicode = Encoding.Convert(Encoding.GetEncoding(mChat.Core.ConfigParser.Instance.settings_codepage), Encoding.Unicode, Value);
                s = Encoding.Unicode.GetString(unicode, 0, unicode.Length);
            }
            return s;
        }

/// <summary>
/// Convert byte value to a two-digit HEX string
/// </summary>
/// <param name="num"></param>
/// <returns></returns>
        public static string ByteToHex(byte num) 
        {
            // For example, 175 splits into 10 and 15, which gives "AF".
            byte high = (byte)(num / 16);
            byte low = (byte)(num - high * 16);
            return (bindata.NibbleToHex(high) + bindata.NibbleToHex(low)); 
        }

/// <summary>
/// Convert 16-bit value to a four-digit HEX string
/// </summary>
/// <param name="num"></param>
/// <returns></returns>
        public static string IntToHex(System.UInt16 num) 
        {
            // For example, 4660 splits into the bytes 0x12 and 0x34, which gives "1234".
            byte high = (byte)(num / 256);
            byte low = (byte)(num - high * 256);			
            return (bindata.ByteToHex(high) + bindata.ByteToHex(low)); 
        }

/// <summary>
/// Logging bytearray in HEX format
/// </summary>
/// <param name="buf">bytes array</param>
/// <param name="length">array length</param>
        public static void LogBufferInHex(byte[] buf, int length)
        {
            // Logs 16 bytes per line, each line starting with its offset as four hex digits. For
            // example, 20 bytes give a "0000" line of 16 bytes and a "0010" line of 4 bytes.
            UInt16 i = 0;
            UInt16 inLine = 0;
            string str = bindata.IntToHex(i) + " ";
            while (i < length)
            {
                str = str + bindata.ByteToHex(buf[i]) + " ";
                i = (System.UInt16)(i + 1);
                inLine = (System.UInt16)(inLine + 1);
                if (inLine == 16)
                {
                    inLine = 0;
                    mChat.Core.ConfigParser.Instance.Log(str);
                    str = bindata.IntToHex(i) + " ";
                }
            }
            // The offset prefix "XXXX " is 5 characters, so a trailing line is logged only if at
            // least one byte follows it.
            if (str.Length > 5)
                mChat.Core.ConfigParser.Instance.Log(str);
        }

/// <summary>
/// Convert a nibble to a HEX digit
/// </summary>
/// <param name="nb"></param>
/// <returns></returns>
        public static string NibbleToHex(byte nb) 
        {
            // Values above 15 return an empty string.
            if (nb < 10) return nb.ToString();
            if (nb == 10) return "A";
            if (nb == 11) return "B";
            if (nb == 12) return "C";
            if (nb == 13) return "D";
            if (nb == 14) return "E";
            if (nb == 15) return "F";
            return "";
        }

    }


}
