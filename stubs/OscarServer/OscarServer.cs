/*
 * Stand-in for the ICQ OSCAR servers that Jaltevo.Plugins.Icq (icqClient) and the PassChng and
 * SearchEm plugins talk to: the login server (icq_server:icq_serverport; MD5 and legacy roasted
 * password logins, new UIN registration with a captcha image) and the BOS server it hands the
 * client to: accounts with passwords and profiles, server-side lists per account, presence between
 * accounts under their privacy settings, message routing (ICBM channels 1, 2 and 4, auto replies,
 * typing), offline storage, authorization, user info, white-pages search and password change.
 * Everything is answered from the server's own state. Listens on 127.0.0.1 only. Written from the
 * client's packet builders and parsers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OscarStub
{
	public class OscarSsiItem
	{
		public string Name = string.Empty;
		public ushort GroupId;
		public ushort ItemId;
		public ushort Type;
		/// <summary>The item's TLV block as the client sent it.</summary>
		public byte[] Tlvs = new byte[0];

		public byte[] GetTlv(int type)
		{
			Dictionary<int, byte[]> t = OscarServer.ParseTlvs(new OscarReader(this.Tlvs));
			byte[] v;
			return t.TryGetValue(type, out v) ? v : null;
		}
	}

	public class OscarOfflineMessage
	{
		public string From;
		public byte Type;
		/// <summary>Message text bytes as they are delivered (UTF-8 for channel 1 text).</summary>
		public byte[] Text;
		public DateTime Date;
	}

	public class OscarAccount
	{
		public string Uin;
		public string Password;
		public string Nick = string.Empty;
		public string First = string.Empty;
		public string Last = string.Empty;
		public string Email = string.Empty;
		public string City = string.Empty;
		public byte Gender;
		public ushort Age;
		/// <summary>Others need this account's authorization to put it in their lists.</summary>
		public bool AuthRequired;
		/// <summary>Accounts this one has authorized.</summary>
		public List<string> Authorized = new List<string>();
		public List<OscarSsiItem> Ssi = new List<OscarSsiItem>();
		public List<OscarOfflineMessage> Offline = new List<OscarOfflineMessage>();
		/// <summary>Keep-alive packets (FLAP channel 5) received.</summary>
		public int KeepAlives;
		public uint Status;
		public byte[] ExtStatus;
		public byte[] Caps;
		internal OscarSession Session;

		public bool Online { get { return this.Session != null && this.Session.Ready; } }

		public OscarSsiItem FindItem(string name, ushort type)
		{
			foreach (OscarSsiItem i in this.Ssi)
				if (i.Type == type && i.Name == name)
					return i;
			return null;
		}

		/// <summary>Privacy mode byte of the PD-info item (1 allow all .. 5 contact list only).</summary>
		public byte PrivacyMode
		{
			get
			{
				foreach (OscarSsiItem i in this.Ssi)
				{
					if (i.Type != OscarServer.SSI_PDINFO)
						continue;
					byte[] v = i.GetTlv(0xCA);
					if (v != null && v.Length > 0)
						return v[0];
				}
				return 1;
			}
		}
	}

	public class OscarServer : IDisposable
	{
		public const ushort SSI_BUDDY = 0x0000, SSI_GROUP = 0x0001, SSI_PERMIT = 0x0002, SSI_DENY = 0x0003, SSI_PDINFO = 0x0004, SSI_IGNORE = 0x000E;
		const string MD5_SALT = "AOL Instant Messenger (SM)";
		static readonly byte[] ROAST = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

		/// <summary>Code page of the white-pages and meta strings.</summary>
		public Encoding Codepage = Encoding.GetEncoding(1251);
		/// <summary>Text of the last captcha image handed out.</summary>
		public string LastCaptcha;

		internal readonly object sync = new object();
		private Dictionary<string, OscarAccount> accounts = new Dictionary<string, OscarAccount>();
		private Dictionary<string, string> cookies = new Dictionary<string, string>();
		private List<OscarSession> sessions = new List<OscarSession>();
		private TcpListener login, bos;
		private int loginPort, bosPort;
		private volatile bool running;
		private Random rnd = new Random();

		public OscarServer(int loginPort, int bosPort)
		{
			this.loginPort = loginPort;
			this.bosPort = bosPort;
		}

		public int LoginPort { get { return ((IPEndPoint)this.login.LocalEndpoint).Port; } }
		public int BosPort { get { return ((IPEndPoint)this.bos.LocalEndpoint).Port; } }

		public OscarAccount this[string uin]
		{
			get
			{
				lock (this.sync)
				{
					OscarAccount a;
					return this.accounts.TryGetValue(uin, out a) ? a : null;
				}
			}
		}

		public OscarAccount AddAccount(string uin, string password, string nick)
		{
			lock (this.sync)
			{
				OscarAccount a = new OscarAccount();
				a.Uin = uin;
				a.Password = password;
				a.Nick = nick;
				this.accounts[uin] = a;
				return a;
			}
		}

		/// <summary>Puts uin into owner's server-side list, in the named group (created when missing).</summary>
		public void AddBuddy(string owner, string uin, string group)
		{
			lock (this.sync)
			{
				OscarAccount a = this.accounts[owner];
				OscarSsiItem g = null;
				ushort max = 0;
				foreach (OscarSsiItem i in a.Ssi)
				{
					if (i.Type == SSI_GROUP && i.Name == group)
						g = i;
					max = Math.Max(max, Math.Max(i.ItemId, i.GroupId));
				}
				if (g == null)
				{
					g = new OscarSsiItem();
					g.Name = group;
					g.Type = SSI_GROUP;
					g.GroupId = ++max;
					a.Ssi.Add(g);
				}
				OscarSsiItem b = new OscarSsiItem();
				b.Name = uin;
				b.GroupId = g.GroupId;
				b.ItemId = ++max;
				OscarAccount peer;
				if (this.accounts.TryGetValue(uin, out peer))
				{
					byte[] nick = Encoding.UTF8.GetBytes(peer.Nick);
					b.Tlvs = new OscarWriter().W(0x0131).W(nick.Length).Bytes(nick).ToArray();
				}
				a.Ssi.Add(b);
			}
		}

		public void Start()
		{
			this.login = new TcpListener(IPAddress.Loopback, this.loginPort);
			this.bos = new TcpListener(IPAddress.Loopback, this.bosPort);
			this.login.Start();
			this.bos.Start();
			this.running = true;
			StartThread(delegate { AcceptLoop(this.login, false); });
			StartThread(delegate { AcceptLoop(this.bos, true); });
		}

		public void Stop()
		{
			this.running = false;
			try { this.login.Stop(); } catch { }
			try { this.bos.Stop(); } catch { }
			lock (this.sync)
			{
				foreach (OscarSession s in this.sessions.ToArray())
					s.Close();
			}
		}

		public void Dispose()
		{
			Stop();
		}

		static void StartThread(ThreadStart ts)
		{
			Thread t = new Thread(ts);
			t.IsBackground = true;
			t.Start();
		}

		void AcceptLoop(TcpListener l, bool isBos)
		{
			while (this.running)
			{
				TcpClient c;
				try { c = l.AcceptTcpClient(); }
				catch { return; }
				OscarSession s = new OscarSession(c, isBos);
				lock (this.sync)
					this.sessions.Add(s);
				StartThread(delegate { Serve(s); });
			}
		}

		void Serve(OscarSession s)
		{
			try
			{
				s.Flap(1, new byte[] { 0, 0, 0, 1 });
				byte ch;
				byte[] data;
				while (s.Read(out ch, out data))
				{
					lock (this.sync)
					{
						if (!Handle(s, ch, data))
							break;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Console.WriteLine("oscar: " + e);
			}
			s.Close();
			lock (this.sync)
			{
				this.sessions.Remove(s);
				if (s.Account != null && s.Account.Session == s)
				{
					s.Account.Session = null;
					UpdatePresence();
				}
			}
		}

		/// <summary>Returns false to close the connection.</summary>
		bool Handle(OscarSession s, byte ch, byte[] data)
		{
			OscarReader r = new OscarReader(data);
			if (ch == 1)
			{
				if (data.Length < 4)
					return true;
				r.D();
				Dictionary<int, byte[]> t = ParseTlvs(r);
				if (s.Bos)
					return BosSignOn(s, t);
				if (t.ContainsKey(1) && t.ContainsKey(2))
					return LegacyLogin(s, t);
				return true;
			}
			if (ch == 4)
				return false;
			if (ch == 5 && s.Account != null)
				s.Account.KeepAlives++;
			if (ch != 2)
				return true;
			ushort fam = r.W(), sub = r.W(), flags = r.W();
			uint reqid = r.D();
			if ((flags & 0x8000) != 0)
				r.Bytes(r.W());
			if (!s.Bos)
				return LoginSnac(s, fam, sub, reqid, r);
			if (s.Account == null)
				return false;
			BosSnac(s, fam, sub, reqid, r);
			return true;
		}

		#region login server
		bool LegacyLogin(OscarSession s, Dictionary<int, byte[]> t)
		{
			string uin = Encoding.ASCII.GetString(t[1]);
			byte[] p = t[2];
			for (int i = 0; i < p.Length; i++)
				p[i] ^= ROAST[i % ROAST.Length];
			OscarAccount a;
			bool ok = this.accounts.TryGetValue(uin, out a) && a.Password == Encoding.ASCII.GetString(p);
			s.Flap(4, LoginReply(uin, a, ok));
			return false;
		}

		byte[] LoginReply(string uin, OscarAccount a, bool ok)
		{
			OscarWriter w = new OscarWriter().Tlv(1, Encoding.ASCII.GetBytes(uin));
			if (!ok)
				return w.Tlv(4, Encoding.ASCII.GetBytes("http://127.0.0.1/")).TlvW(8, a == null ? 0x0001 : 0x0005).ToArray();
			byte[] cookie = new byte[32];
			this.rnd.NextBytes(cookie);
			this.cookies[Convert.ToBase64String(cookie)] = uin;
			return w.Tlv(5, Encoding.ASCII.GetBytes("127.0.0.1:" + this.BosPort)).Tlv(6, cookie).ToArray();
		}

		bool LoginSnac(OscarSession s, ushort fam, ushort sub, uint reqid, OscarReader r)
		{
			if (fam != 0x17)
				return true;
			Dictionary<int, byte[]> t = ParseTlvs(r);
			switch (sub)
			{
				case 0x06:
					s.Key = this.rnd.Next(100000000, 999999999).ToString();
					s.Snac(0x17, 0x07, 0, reqid, new OscarWriter().W(s.Key.Length).Bytes(Encoding.ASCII.GetBytes(s.Key)).ToArray());
					break;
				case 0x02:
				{
					string uin = Encoding.ASCII.GetString(t[1]);
					OscarAccount a;
					bool ok = false;
					if (this.accounts.TryGetValue(uin, out a) && s.Key != null && t.ContainsKey(0x25))
					{
						MD5 md5 = MD5.Create();
						byte[] pass = Encoding.ASCII.GetBytes(a.Password);
						if (t.ContainsKey(0x4C))
							pass = md5.ComputeHash(pass);
						byte[] key = Encoding.ASCII.GetBytes(s.Key), salt = Encoding.ASCII.GetBytes(MD5_SALT);
						byte[] all = new byte[key.Length + pass.Length + salt.Length];
						key.CopyTo(all, 0);
						pass.CopyTo(all, key.Length);
						salt.CopyTo(all, key.Length + pass.Length);
						ok = Convert.ToBase64String(md5.ComputeHash(all)) == Convert.ToBase64String(t[0x25]);
					}
					s.Snac(0x17, 0x03, 0, reqid, LoginReply(uin, a, ok));
					break;
				}
				case 0x0C:
				{
					s.Captcha = this.rnd.Next(10000, 99999).ToString();
					this.LastCaptcha = s.Captcha;
					s.Snac(0x17, 0x0D, 0, reqid, new OscarWriter().Tlv(1, Encoding.ASCII.GetBytes("image/png")).Tlv(2, CaptchaImage(s.Captcha)).ToArray());
					break;
				}
				case 0x04:
				{
					byte[] pw = t.ContainsKey(1) ? t[1] : new byte[2];
					OscarReader pr = new OscarReader(pw);
					int n = pr.RW();
					string pass = n > 1 ? Encoding.ASCII.GetString(pr.Bytes(n - 1)) : string.Empty;
					string text = t.ContainsKey(9) ? Encoding.ASCII.GetString(t[9]) : string.Empty;
					if (s.Captcha == null || text != s.Captcha || pass.Length == 0)
					{
						s.Snac(0x17, 0x01, 0, reqid, new OscarWriter().W(pass.Length == 0 ? 0x0013 : 0x0010).ToArray());
						break;
					}
					s.Captcha = null;
					// The public service assigns new UINs itself, but here each one is one more
					// than the highest numeric UIN already held, and never below 100001. For
					// example, with accounts 100005 and 123456 the next UIN is 123457. With no
					// numeric accounts it is 100001.
					uint max = 100000;
					foreach (string u in this.accounts.Keys)
					{
						uint v;
						if (uint.TryParse(u, out v) && v > max)
							max = v;
					}
					string uin = (max + 1).ToString();
					AddAccount(uin, pass, uin);
					s.Snac(0x17, 0x05, 0, reqid, new OscarWriter().Tlv(1, new OscarWriter().RD(max + 1).ToArray()).ToArray());
					break;
				}
			}
			return true;
		}

		/// <summary>The captcha digits drawn as seven-segment figures (no fonts needed).</summary>
		static byte[] CaptchaImage(string text)
		{
			int[] seg = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };
			using (Bitmap bm = new Bitmap(20 + text.Length * 24, 44))
			{
				using (Graphics g = Graphics.FromImage(bm))
				{
					g.Clear(Color.White);
					for (int i = 0; i < text.Length; i++)
					{
						int m = seg[text[i] - '0'], x = 10 + i * 24, y = 6;
						Rectangle[] rs = { new Rectangle(x, y, 14, 3), new Rectangle(x + 13, y, 3, 16), new Rectangle(x + 13, y + 15, 3, 16),
							new Rectangle(x, y + 29, 14, 3), new Rectangle(x - 1, y + 15, 3, 16), new Rectangle(x - 1, y, 3, 16), new Rectangle(x, y + 14, 14, 3) };
						for (int k = 0; k < 7; k++)
							if ((m & (1 << k)) != 0)
								g.FillRectangle(Brushes.Black, rs[k]);
					}
				}
				MemoryStream ms = new MemoryStream();
				bm.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
		#endregion

		#region BOS server
		bool BosSignOn(OscarSession s, Dictionary<int, byte[]> t)
		{
			string uin;
			byte[] cookie;
			if (!t.TryGetValue(6, out cookie) || !this.cookies.TryGetValue(Convert.ToBase64String(cookie), out uin))
				return false;
			this.cookies.Remove(Convert.ToBase64String(cookie));
			OscarAccount a = this.accounts[uin];
			if (a.Session != null)
			{
				a.Session.Close();
				a.Session = null;
			}
			s.Account = a;
			a.Session = s;
			a.Status = 0;
			a.ExtStatus = null;
			a.Caps = null;
			s.Snac(0x01, 0x03, 0, 0, new OscarWriter().W(0x01).W(0x02).W(0x03).W(0x04).W(0x09).W(0x13).W(0x15).ToArray());
			return true;
		}

		void BosSnac(OscarSession s, ushort fam, ushort sub, uint reqid, OscarReader r)
		{
			OscarAccount a = s.Account;
			int key = fam << 16 | sub;
			switch (key)
			{
				case 0x00010017:
					s.Snac(1, 0x18, 0, reqid, r.Bytes(r.Left));
					break;
				case 0x00010006:
					// This reply is one fixed rate class, and the server never measures the
					// client's traffic against it. The public server throttles or disconnects
					// clients that go over their limits.
					s.Snac(1, 0x07, 0, reqid, new OscarWriter().W(1).W(1).D(80).D(2500).D(2000).D(1500).D(800).D(6000).D(6000).D(0).B(0).W(1).W(0).ToArray());
					break;
				case 0x0001000E:
					s.Snac(1, 0x0F, 0, reqid, UserInfo(a));
					break;
				case 0x0001001E:
				{
					Dictionary<int, byte[]> t = ParseTlvs(r);
					if (t.ContainsKey(6))
						a.Status = new OscarReader(t[6]).D();
					if (t.ContainsKey(0x1D))
						a.ExtStatus = t[0x1D];
					UpdatePresence();
					break;
				}
				case 0x00010002:
					s.Ready = true;
					UpdatePresence();
					break;
				case 0x00020002:
					s.Snac(2, 0x03, 0, reqid, new OscarWriter().TlvW(1, 0x400).TlvW(2, 0x10).TlvW(3, 0x0A).TlvW(4, 0x1000).ToArray());
					break;
				case 0x00020004:
				{
					Dictionary<int, byte[]> t = ParseTlvs(r);
					if (t.ContainsKey(5))
						a.Caps = t[5];
					UpdatePresence();
					break;
				}
				case 0x00030002:
					s.Snac(3, 0x03, 0, reqid, new OscarWriter().TlvW(1, 0x258).TlvW(2, 0x7D0).TlvW(3, 0x200).ToArray());
					break;
				case 0x00040004:
					s.Snac(4, 0x05, 0, reqid, new OscarWriter().W(2).D(3).W(512).W(999).W(999).D(0).ToArray());
					break;
				case 0x00090002:
					s.Snac(9, 0x03, 0, reqid, new OscarWriter().TlvW(1, 0xA0).TlvW(2, 0xA0).ToArray());
					break;
				case 0x00130002:
					s.Snac(0x13, 0x03, 0, reqid, new OscarWriter().Tlv(4, new OscarWriter().W(1000).W(100).W(200).W(200).W(1).W(1).ToArray()).ToArray());
					break;
				case 0x00130005:
				{
					OscarWriter w = new OscarWriter().B(0).W(a.Ssi.Count);
					foreach (OscarSsiItem i in a.Ssi)
					{
						byte[] name = Encoding.UTF8.GetBytes(i.Name);
						w.W(name.Length).Bytes(name).W(i.GroupId).W(i.ItemId).W(i.Type).W(i.Tlvs.Length).Bytes(i.Tlvs);
					}
					// The list's time stamp is the moment of this request, not the time of the
					// last edit, so it changes on every read. The public server reports when the
					// list was last modified.
					s.Snac(0x13, 0x06, 0, reqid, w.D((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToArray());
					break;
				}
				case 0x00130008:
				case 0x00130009:
				case 0x0013000A:
					SsiEdit(s, sub, reqid, r);
					break;
				case 0x00130018:
				{
					string to = r.Buid();
					byte[] reason = r.Bytes(r.W());
					Deliver(a.Uin, to, 0x06, reason, 0x13, 0x19, new OscarWriter().Buid(a.Uin).W(reason.Length).Bytes(reason).W(0).ToArray());
					break;
				}
				case 0x0013001A:
				{
					string to = r.Buid();
					byte grant = r.B();
					byte[] reason = r.Left >= 2 ? r.Bytes(r.W()) : new byte[0];
					if (grant == 1 && !a.Authorized.Contains(to))
						a.Authorized.Add(to);
					Deliver(a.Uin, to, (byte)(grant == 1 ? 0x08 : 0x07), reason, 0x13, 0x1B, new OscarWriter().Buid(a.Uin).B(grant).W(reason.Length).Bytes(reason).W(0).ToArray());
					break;
				}
				case 0x00040006:
					Icbm(s, reqid, r);
					break;
				case 0x0004000B:
				case 0x00040014:
				{
					byte[] cookie = r.Bytes(10);
					string to = r.Buid();
					OscarAccount peer = this[to];
					if (peer != null && peer.Online && !Ignores(peer, a.Uin))
						peer.Session.Snac(4, sub, 0, 0, new OscarWriter().Bytes(cookie).Buid(a.Uin).Bytes(r.Bytes(r.Left)).ToArray());
					break;
				}
				case 0x00150002:
					Meta(s, reqid, r);
					break;
			}
		}

		/// <summary>A SNAC for an online target, or an offline message kept for it.</summary>
		void Deliver(string from, string to, byte type, byte[] text, int fam, int sub, byte[] snac)
		{
			OscarAccount peer = this[to];
			if (peer == null || Ignores(peer, from))
				return;
			if (peer.Online)
			{
				peer.Session.Snac(fam, sub, 0, 0, snac);
				return;
			}
			OscarOfflineMessage m = new OscarOfflineMessage();
			m.From = from;
			m.Type = type;
			m.Text = text;
			m.Date = DateTime.Now;
			peer.Offline.Add(m);
		}

		static bool Ignores(OscarAccount a, string uin)
		{
			return a.FindItem(uin, SSI_IGNORE) != null;
		}

		void Icbm(OscarSession s, uint reqid, OscarReader r)
		{
			OscarAccount a = s.Account;
			byte[] cookie = r.Bytes(8);
			ushort channel = r.W();
			string to = r.Buid();
			OscarWriter rest = new OscarWriter();
			bool ack = false;
			byte[] text = null;
			byte type = 1;
			while (r.Left >= 4)
			{
				ushort tt = r.W();
				byte[] v = r.Bytes(r.W());
				if (tt == 3)
				{
					ack = true;
					continue;
				}
				if (tt == 6)
					continue;
				rest.Tlv(tt, v);
				if (channel == 1 && tt == 2)
					text = MessageText(v);
				if (channel == 4 && tt == 5 && v.Length >= 8)
				{
					OscarReader mr = new OscarReader(v);
					mr.D();
					type = mr.B();
					mr.B();
					int n = mr.RW();
					text = mr.Bytes(Math.Max(0, Math.Min(n - 1, mr.Left)));
				}
			}
			OscarAccount peer = this[to];
			if (peer == null)
			{
				s.Snac(4, 0x01, 0, reqid, new OscarWriter().W(0x0004).ToArray());
				return;
			}
			if (channel == 2 && !peer.Online)
				return;
			OscarWriter m = new OscarWriter().Bytes(cookie).W(channel).Buid(a.Uin).W(0).W(2).TlvW(1, 0x0050).Tlv(6, new OscarWriter().D(a.Status).ToArray()).Bytes(rest.ToArray());
			Deliver(a.Uin, to, type, text ?? new byte[0], 4, 0x07, m.ToArray());
			if (ack)
				s.Snac(4, 0x0C, 0, reqid, new OscarWriter().Bytes(cookie).W(channel).Buid(to).ToArray());
		}

		/// <summary>Text of a channel-1 message block, as UTF-8 (UCS-2BE or code-page text converted).</summary>
		byte[] MessageText(byte[] block)
		{
			OscarReader r = new OscarReader(block);
			while (r.Left >= 4)
			{
				byte id = r.B();
				r.B();
				byte[] v = r.Bytes(r.W());
				if (id != 1 || v.Length < 4)
					continue;
				OscarReader t = new OscarReader(v);
				ushort charset = t.W();
				t.W();
				byte[] raw = t.Bytes(t.Left);
				if (charset == 2)
					return Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(raw));
				return raw;
			}
			return new byte[0];
		}

		void SsiEdit(OscarSession s, ushort sub, uint reqid, OscarReader r)
		{
			OscarAccount a = s.Account;
			OscarWriter res = new OscarWriter();
			while (r.Left >= 10)
			{
				OscarSsiItem it = new OscarSsiItem();
				it.Name = Encoding.UTF8.GetString(r.Bytes(r.W()));
				it.GroupId = r.W();
				it.ItemId = r.W();
				it.Type = r.W();
				it.Tlvs = r.Bytes(r.W());
				OscarSsiItem old = null;
				foreach (OscarSsiItem i in a.Ssi)
					if (i.GroupId == it.GroupId && i.ItemId == it.ItemId && (i.Type == it.Type || sub == 0x08))
						old = i;
				ushort code = 0;
				if (sub == 0x08)
				{
					OscarAccount peer = this[it.Name];
					if (old != null)
						code = 0x0003;
					else if (it.Type == SSI_BUDDY && peer != null && peer.AuthRequired && !peer.Authorized.Contains(a.Uin) && it.GetTlv(0x66) == null)
						code = 0x000E;
					else
						a.Ssi.Add(it);
				}
				else if (old == null)
					code = 0x0002;
				else if (sub == 0x09)
					a.Ssi[a.Ssi.IndexOf(old)] = it;
				else
					a.Ssi.Remove(old);
				res.W(code);
			}
			s.Snac(0x13, 0x0E, 0, reqid, res.ToArray());
			UpdatePresence();
		}

		/// <summary>The user info block of a (BUID, warning level, TLVs) as 01/0F and 03/0B carry it.</summary>
		static byte[] UserInfo(OscarAccount a)
		{
			OscarWriter t = new OscarWriter().TlvW(1, 0x0050).Tlv(6, new OscarWriter().D(a.Status).ToArray());
			int n = 2;
			if (a.Caps != null)
			{
				t.Tlv(0x0D, a.Caps);
				n++;
			}
			if (a.ExtStatus != null)
			{
				t.Tlv(0x1D, a.ExtStatus);
				n++;
			}
			return new OscarWriter().Buid(a.Uin).W(0).W(n).Bytes(t.ToArray()).ToArray();
		}

		/// <summary>Whether watcher may see owner online under owner's privacy settings.</summary>
		static bool CanSee(OscarAccount owner, OscarAccount watcher)
		{
			bool permit = owner.FindItem(watcher.Uin, SSI_PERMIT) != null;
			if ((owner.Status & 0x0100) != 0 && !permit)
				return false;
			switch (owner.PrivacyMode)
			{
				case 2: return false;
				case 3: return permit;
				case 4: return owner.FindItem(watcher.Uin, SSI_DENY) == null;
				case 5: return owner.FindItem(watcher.Uin, SSI_BUDDY) != null;
			}
			return true;
		}

		/// <summary>
		/// Sends every ready session the arrivals (03/0B), changes and departures (03/0C) of the
		/// accounts in its list that it may see, compared with what it was last told.
		/// </summary>
		void UpdatePresence()
		{
			foreach (OscarSession w in this.sessions.ToArray())
			{
				if (!w.Bos || !w.Ready || w.Account == null)
					continue;
				Dictionary<string, string> now = new Dictionary<string, string>();
				foreach (OscarSsiItem i in w.Account.Ssi)
				{
					OscarAccount o;
					if (i.Type != SSI_BUDDY || now.ContainsKey(i.Name) || !this.accounts.TryGetValue(i.Name, out o) || !o.Online || !CanSee(o, w.Account))
						continue;
					now[i.Name] = Convert.ToBase64String(UserInfo(o));
				}
				foreach (KeyValuePair<string, string> kv in now)
				{
					string old;
					if (!w.Seen.TryGetValue(kv.Key, out old) || old != kv.Value)
						w.Snac(3, 0x0B, 0, 0, Convert.FromBase64String(kv.Value));
				}
				foreach (string uin in w.Seen.Keys)
					if (!now.ContainsKey(uin))
						w.Snac(3, 0x0C, 0, 0, new OscarWriter().Buid(uin).W(0).W(0).ToArray());
				w.Seen = now;
			}
		}
		#endregion

		#region meta (15/02)
		void Meta(OscarSession s, uint reqid, OscarReader r)
		{
			OscarAccount a = s.Account;
			Dictionary<int, byte[]> t = ParseTlvs(r);
			if (!t.ContainsKey(1))
				return;
			OscarReader m = new OscarReader(t[1]);
			m.RW();
			m.RD();
			ushort type = m.RW(), seq = m.RW();
			if (type == 0x3C)
			{
				foreach (OscarOfflineMessage o in a.Offline)
				{
					OscarWriter w = new OscarWriter().RD(uint.Parse(o.From)).RW(o.Date.Year).B(o.Date.Month).B(o.Date.Day).B(o.Date.Hour).B(o.Date.Minute);
					w.B(o.Type).B(0).RW(o.Text.Length + 1).Bytes(o.Text).B(0);
					MetaReply(s, reqid, 0x41, seq, w.ToArray(), true);
				}
				MetaReply(s, reqid, 0x42, seq, new byte[] { 0 }, false);
				return;
			}
			if (type == 0x3E)
			{
				a.Offline.Clear();
				return;
			}
			if (type != 0x07D0)
				return;
			ushort subtype = m.RW();
			switch (subtype)
			{
				case 0x04D0:
				{
					OscarAccount u = this[m.RD().ToString()];
					if (u == null)
					{
						MetaReply(s, reqid, 0x07DA, seq, new OscarWriter().RW(0x00C8).B(0x14).ToArray(), false);
						break;
					}
					OscarWriter w = new OscarWriter().RW(0x00C8).B(0x0A);
					foreach (string f in new string[] { u.Nick, u.First, u.Last, u.Email, u.City, "", "", "", "", "", "" })
						Lnts(w, f);
					w.RW(0).B(0).B((byte)(u.AuthRequired ? 0 : 1)).B(0).B(0).B(0);
					MetaReply(s, reqid, 0x07DA, seq, w.ToArray(), true);
					w = new OscarWriter().RW(0x00DC).B(0x0A).RW(u.Age).B(u.Gender);
					Lnts(w, "");
					w.RW(0).B(0).B(0).B(0).B(0).B(0);
					MetaReply(s, reqid, 0x07DA, seq, w.ToArray(), true);
					w = new OscarWriter().RW(0x00E6).B(0x0A);
					Lnts(w, "");
					MetaReply(s, reqid, 0x07DA, seq, w.ToArray(), false);
					break;
				}
				case 0x042E:
				{
					int n = m.RW();
					string pass = n > 1 ? Encoding.ASCII.GetString(m.Bytes(n - 1)) : string.Empty;
					if (pass.Length > 0)
						a.Password = pass;
					MetaReply(s, reqid, 0x07DA, seq, new OscarWriter().RW(0x00AA).B((byte)(pass.Length > 0 ? 0x0A : 0x32)).ToArray(), false);
					break;
				}
				case 0x055F:
					Search(s, reqid, seq, m);
					break;
			}
		}

		void Search(OscarSession s, uint reqid, ushort seq, OscarReader m)
		{
			Dictionary<int, byte[]> c = new Dictionary<int, byte[]>();
			while (m.Left >= 4)
			{
				ushort type = m.RW();
				c[type] = m.Bytes(m.RW());
			}
			List<OscarAccount> found = new List<OscarAccount>();
			foreach (OscarAccount u in this.accounts.Values)
			{
				if (Has(c, 0x0154, u.Nick) && Has(c, 0x0140, u.First) && Has(c, 0x014A, u.Last) && Has(c, 0x0190, u.City)
					&& (!c.ContainsKey(0x015E) || string.Compare(LeString(c[0x015E]), u.Email, true) == 0)
					&& (!c.ContainsKey(0x017C) || c[0x017C][0] == 0 || c[0x017C][0] == u.Gender)
					&& (!c.ContainsKey(0x0230) || c[0x0230][0] == 0 || u.Online))
				{
					if (c.ContainsKey(0x0168))
					{
						OscarReader ar = new OscarReader(c[0x0168]);
						ushort min = ar.RW(), max = ar.RW();
						if (u.Age < min || u.Age > max)
							continue;
					}
					found.Add(u);
				}
			}
			if (found.Count == 0)
			{
				MetaReply(s, reqid, 0x07DA, seq, new OscarWriter().RW(0x01AE).B(0x32).ToArray(), false);
				return;
			}
			for (int i = 0; i < found.Count; i++)
			{
				OscarAccount u = found[i];
				bool last = i == found.Count - 1;
				OscarWriter d = new OscarWriter().RD(uint.Parse(u.Uin));
				foreach (string f in new string[] { u.Nick, u.First, u.Last, u.Email })
					Lnts(d, f);
				d.B((byte)(u.AuthRequired ? 0 : 1)).RW(u.Online ? 1 : 0).B(u.Gender).RW(u.Age);
				byte[] data = d.ToArray();
				OscarWriter w = new OscarWriter().RW(last ? 0x01AE : 0x01A4).B(0x0A).RW(data.Length).Bytes(data);
				if (last)
					w.RD(0);
				MetaReply(s, reqid, 0x07DA, seq, w.ToArray(), !last);
			}
		}

		bool Has(Dictionary<int, byte[]> c, int type, string value)
		{
			byte[] v;
			if (!c.TryGetValue(type, out v))
				return true;
			return value.IndexOf(LeString(v), StringComparison.OrdinalIgnoreCase) >= 0;
		}

		string LeString(byte[] v)
		{
			OscarReader r = new OscarReader(v);
			int n = r.RW();
			return n > 1 ? this.Codepage.GetString(r.Bytes(n - 1)) : string.Empty;
		}

		void Lnts(OscarWriter w, string text)
		{
			byte[] b = this.Codepage.GetBytes(text ?? string.Empty);
			w.RW(b.Length + 1).Bytes(b).B(0);
		}

		static void MetaReply(OscarSession s, uint reqid, int type, ushort seq, byte[] body, bool more)
		{
			OscarWriter c = new OscarWriter().RD(uint.Parse(s.Account.Uin)).RW(type).RW(seq).Bytes(body);
			byte[] chunk = c.ToArray();
			byte[] v = new OscarWriter().RW(chunk.Length).Bytes(chunk).ToArray();
			s.Snac(0x15, 0x03, more ? 1 : 0, reqid, new OscarWriter().Tlv(1, v).ToArray());
		}
		#endregion

		internal static Dictionary<int, byte[]> ParseTlvs(OscarReader r)
		{
			Dictionary<int, byte[]> t = new Dictionary<int, byte[]>();
			while (r.Left >= 4)
			{
				ushort type = r.W();
				t[type] = r.Bytes(r.W());
			}
			return t;
		}

		/// <summary>Arguments: [loginPort] [bosPort] uin:password[:nick[:buddy,buddy...]] ...</summary>
		public static void Main(string[] args)
		{
			OscarServer srv = new OscarServer(args.Length > 0 ? int.Parse(args[0]) : 5190, args.Length > 1 ? int.Parse(args[1]) : 5191);
			List<string[]> accs = new List<string[]>();
			for (int i = 2; i < args.Length; i++)
			{
				string[] p = args[i].Split(':');
				accs.Add(p);
				srv.AddAccount(p[0], p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : p[0]);
			}
			foreach (string[] p in accs)
				if (p.Length > 3)
					foreach (string b in p[3].Split(','))
						if (b.Length > 0)
							srv.AddBuddy(p[0], b, "General");
			srv.Start();
			Console.WriteLine("OSCAR login server on 127.0.0.1:" + srv.LoginPort + ", BOS on 127.0.0.1:" + srv.BosPort);
			Thread.Sleep(Timeout.Infinite);
		}
	}

	internal class OscarSession
	{
		public readonly bool Bos;
		public OscarAccount Account;
		public bool Ready;
		public string Key, Captcha;
		/// <summary>Presence last sent to this session: uin -> user info block.</summary>
		public Dictionary<string, string> Seen = new Dictionary<string, string>();
		private TcpClient client;
		private NetworkStream ns;
		private ushort seq = (ushort)new Random().Next(0x7FFF);

		public OscarSession(TcpClient c, bool bos)
		{
			this.client = c;
			this.ns = c.GetStream();
			this.Bos = bos;
		}

		public bool Read(out byte ch, out byte[] data)
		{
			ch = 0;
			data = null;
			byte[] h = new byte[6];
			if (!Fill(h) || h[0] != 0x2A)
				return false;
			ch = h[1];
			data = new byte[h[4] << 8 | h[5]];
			return Fill(data);
		}

		bool Fill(byte[] b)
		{
			int got = 0;
			while (got < b.Length)
			{
				int n = this.ns.Read(b, got, b.Length - got);
				if (n <= 0)
					return false;
				got += n;
			}
			return true;
		}

		public void Flap(byte ch, byte[] data)
		{
			lock (this)
			{
				byte[] p = new byte[6 + data.Length];
				p[0] = 0x2A;
				p[1] = ch;
				p[2] = (byte)(this.seq >> 8);
				p[3] = (byte)this.seq;
				p[4] = (byte)(data.Length >> 8);
				p[5] = (byte)data.Length;
				this.seq++;
				data.CopyTo(p, 6);
				try { this.ns.Write(p, 0, p.Length); }
				catch { }
			}
		}

		public void Snac(int fam, int sub, int flags, uint reqid, byte[] data)
		{
			Flap(2, new OscarWriter().W(fam).W(sub).W(flags).D(reqid).Bytes(data).ToArray());
		}

		public void Close()
		{
			try { this.client.Close(); }
			catch { }
		}
	}

	/// <summary>Builds packet fields: W/D big-endian, RW/RD little-endian.</summary>
	internal class OscarWriter
	{
		private MemoryStream ms = new MemoryStream();

		public OscarWriter B(int v) { this.ms.WriteByte((byte)v); return this; }
		public OscarWriter W(int v) { B(v >> 8); return B(v); }
		public OscarWriter D(uint v) { W((int)(v >> 16)); return W((int)(v & 0xFFFF)); }
		public OscarWriter RW(int v) { B(v); return B(v >> 8); }
		public OscarWriter RD(uint v) { RW((int)(v & 0xFFFF)); return RW((int)(v >> 16)); }
		public OscarWriter Bytes(byte[] b) { this.ms.Write(b, 0, b.Length); return this; }
		public OscarWriter Tlv(int type, byte[] v) { return W(type).W(v.Length).Bytes(v); }
		public OscarWriter TlvW(int type, int v) { return W(type).W(2).W(v); }
		public OscarWriter Buid(string uin) { byte[] b = Encoding.ASCII.GetBytes(uin); return B(b.Length).Bytes(b); }
		public byte[] ToArray() { return this.ms.ToArray(); }
	}

	internal class OscarReader
	{
		private byte[] buf;
		private int pos;

		public OscarReader(byte[] buf)
		{
			this.buf = buf;
		}

		public int Left { get { return this.buf.Length - this.pos; } }
		public byte B() { return this.buf[this.pos++]; }
		public ushort W() { int v = B() << 8; return (ushort)(v | B()); }
		public uint D() { uint v = (uint)W() << 16; return v | W(); }
		public ushort RW() { int v = B(); return (ushort)(v | B() << 8); }
		public uint RD() { uint v = RW(); return v | (uint)RW() << 16; }
		public string Buid() { return Encoding.ASCII.GetString(Bytes(B())); }

		public byte[] Bytes(int n)
		{
			n = Math.Min(n, Left);
			byte[] b = new byte[n];
			Array.Copy(this.buf, this.pos, b, 0, n);
			this.pos += n;
			return b;
		}
	}
}
