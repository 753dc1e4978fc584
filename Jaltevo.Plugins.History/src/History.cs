using System;
using System.IO;
using System.Text;
using mChat.Core;
using mChat.common;

namespace Jaltevo.Plugins.History
{
	/// <summary>
	/// Reads a contact's history as HistoryPlugin.LogMess writes it: <id>.txt holds one line per
	/// message ("time<text" incoming, "time>text" outgoing, ending with CRLF), <id>.idx holds for each
	/// line its offset and byte length in .txt as two big-endian dwords. A missing file gives no
	/// records. The text is UTF-8 when history_utf8history is set, else in the config code page.
	/// </summary>
	public class History
	{
		byte[] idx = new byte[0];
		FileStream txt = null;
		Encoding enc;

		public History(string escapedId)
		{
			string path = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + escapedId;

			if (ConfigParser.Instance.ReadBoolValue("history_utf8history", false))
				enc = Encoding.UTF8;
			else
				enc = Encoding.GetEncoding(ConfigParser.Instance.settings_codepage);

			if (File.Exists(path + ".idx") && File.Exists(path + ".txt"))
			{
				idx = File.ReadAllBytes(path + ".idx");
				txt = new FileStream(path + ".txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
		}

		public int Count
		{
			get { return txt == null ? 0 : idx.Length / 8; }
		}

		public string this[int index]
		{
			get
			{
				uint offset = bindata.ReadUint(idx, index * 8);
				uint length = bindata.ReadUint(idx, index * 8 + 4);

				byte[] rec = new byte[length];
				txt.Seek(offset, SeekOrigin.Begin);
				int read = 0;
				while (read < rec.Length)
				{
					int n = txt.Read(rec, read, rec.Length - read);
					if (n <= 0) break;
					read += n;
				}

				string s = enc.GetString(rec, 0, read);
				if (s.EndsWith("\r\n"))
					s = s.Substring(0, s.Length - 2);
				return s;
			}
		}

		public void CloseHistory()
		{
			if (txt != null)
			{
				txt.Close();
				txt = null;
			}
		}
	}
}
