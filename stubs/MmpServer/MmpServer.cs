/*
 * Stand-in for the MMP (mail.ru agent) servers that Jaltevo.Plugins.MMP connects to: the redirector
 * (mmp_server:mmp_serverport), which answers the address of the main server, and the main server:
 * accounts and passwords, contact lists with groups and authorization, presence, message routing,
 * offline messages, SMS acknowledgement and mailbox notices. Everything is answered from the
 * server's own state. Listens on 127.0.0.1 only. Written from the client's packet builder and parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MmpStub
{
	public class MmpContact
	{
		public string Email;
		public string Nick;
		public int Group;
		public uint Flags;
		/// <summary>The contact has authorized the list owner to see its presence.</summary>
		public bool Authorized;
	}

	public class MmpOfflineMessage
	{
		public uint Uid;
		public string From;
		public string Text;
		public DateTime Date;
	}

	public class MmpMail
	{
		public string From;
		public string Subject;
		public DateTime Date;
	}

	public class MmpAccount
	{
		public string Email;
		public string Password;
		public string Nick;
		public uint Status;
		public string ClientIdent;
		public int Pings;
		public List<string> Groups = new List<string>();
		public List<MmpContact> Contacts = new List<MmpContact>();
		public List<MmpOfflineMessage> Offline = new List<MmpOfflineMessage>();
		public List<MmpMail> Mail = new List<MmpMail>();
		/// <summary>Accounts that added this one and wait for its authorization.</summary>
		public List<string> AuthRequests = new List<string>();
		/// <summary>SMS sent by this account: phone, text.</summary>
		public List<string[]> Sms = new List<string[]>();
		internal MmpSession Session;

		public bool Online { get { return this.Session != null; } }

		public MmpContact FindContact(string email)
		{
			foreach (MmpContact c in this.Contacts)
				if (string.Compare(c.Email, email, true) == 0)
					return c;
			return null;
		}
	}

	public class MmpServer : IDisposable
	{
		public const uint CS_MAGIC = 0xDEADBEEF;
		public const uint PROTO_VERSION = 0x0001000B;

		public const uint MRIM_CS_HELLO = 0x1001;
		public const uint MRIM_CS_HELLO_ACK = 0x1002;
		public const uint MRIM_CS_LOGIN_ACK = 0x1004;
		public const uint MRIM_CS_LOGIN_REJ = 0x1005;
		public const uint MRIM_CS_PING = 0x1006;
		public const uint MRIM_CS_MESSAGE = 0x1008;
		public const uint MRIM_CS_MESSAGE_ACK = 0x1009;
		public const uint MRIM_CS_USER_STATUS = 0x100F;
		public const uint MRIM_CS_MESSAGE_RECV = 0x1011;
		public const uint MRIM_CS_MESSAGE_STATUS = 0x1012;
		public const uint MRIM_CS_USER_INFO = 0x1015;
		public const uint MRIM_CS_ADD_CONTACT = 0x1019;
		public const uint MRIM_CS_ADD_CONTACT_ACK = 0x101A;
		public const uint MRIM_CS_OFFLINE_MESSAGE_ACK = 0x101D;
		public const uint MRIM_CS_DELETE_OFFLINE_MESSAGE = 0x101E;
		public const uint MRIM_CS_AUTHORIZE = 0x1020;
		public const uint MRIM_CS_AUTHORIZE_ACK = 0x1021;
		public const uint MRIM_CS_CHANGE_STATUS = 0x1022;
		public const uint MRIM_CS_MAILBOX_STATUS = 0x1033;
		public const uint MRIM_CS_CONTACT_LIST2 = 0x1037;
		public const uint MRIM_CS_LOGIN2 = 0x1038;
		public const uint MRIM_CS_SMS = 0x1039;
		public const uint MRIM_CS_SENT_SMS = 0x1040;
		public const uint MRIM_CS_UNREAD_MAIL = 0x1048;

		public const uint STATUS_OFFLINE = 0x00000000;
		public const uint STATUS_FLAG_INVISIBLE = 0x80000000;
		public const uint MESSAGE_FLAG_NORECV = 0x00000004;
		public const uint MESSAGE_FLAG_AUTHORIZE = 0x00000008;
		public const uint MESSAGE_DELIVERED = 0x0000;
		public const uint MESSAGE_REJECTED_NOUSER = 0x8001;
		public const uint CONTACT_OPER_SUCCESS = 0x0000;
		public const uint CONTACT_OPER_NO_SUCH_USER = 0x0003;
		public const uint CONTACT_OPER_USER_EXISTS = 0x0005;
		public const uint CONTACT_INTFLAG_NOT_AUTHORIZED = 0x0001;
		public const uint GET_CONTACTS_OK = 0x0000;

		/// <summary>Keep-alive period told to clients in HELLO_ACK; a client silent for three periods is dropped.</summary>
		public uint PingPeriod = 30;

		internal readonly object sync = new object();
		private Dictionary<string, MmpAccount> accounts = new Dictionary<string, MmpAccount>(StringComparer.OrdinalIgnoreCase);
		private List<MmpSession> sessions = new List<MmpSession>();
		private TcpListener redirector, main;
		private int redirectPort, port;
		private uint nextId = 1;
		private volatile bool running;

		public MmpServer(int redirectPort, int port)
		{
			this.redirectPort = redirectPort;
			this.port = port;
		}

		public int RedirectPort { get { return ((IPEndPoint)this.redirector.LocalEndpoint).Port; } }
		public int Port { get { return ((IPEndPoint)this.main.LocalEndpoint).Port; } }

		public MmpAccount this[string email]
		{
			get
			{
				lock (this.sync)
				{
					MmpAccount a;
					return this.accounts.TryGetValue(email, out a) ? a : null;
				}
			}
		}

		public MmpAccount AddAccount(string email, string password, string nick)
		{
			lock (this.sync)
			{
				MmpAccount a = new MmpAccount();
				a.Email = email;
				a.Password = password;
				a.Nick = nick;
				this.accounts[email] = a;
				return a;
			}
		}

		/// <summary>Puts email into owner's list, in the named group (created when missing).</summary>
		public void AddContact(string owner, string email, string group, bool authorized)
		{
			lock (this.sync)
			{
				MmpAccount a = this.accounts[owner];
				int g = a.Groups.IndexOf(group);
				if (g < 0)
				{
					a.Groups.Add(group);
					g = a.Groups.Count - 1;
				}
				MmpContact c = new MmpContact();
				c.Email = email;
				MmpAccount peer = this[email];
				c.Nick = (peer != null ? peer.Nick : email);
				c.Group = g;
				c.Authorized = authorized;
				a.Contacts.Add(c);
			}
		}

		/// <summary>A new letter arrives in the mailbox of to; an online owner gets UNREAD_MAIL.</summary>
		public void DeliverMail(string to, string from, string subject)
		{
			lock (this.sync)
			{
				MmpAccount a = this.accounts[to];
				MmpMail m = new MmpMail();
				m.From = from;
				m.Subject = subject;
				m.Date = DateTime.UtcNow;
				a.Mail.Add(m);
				if (a.Online)
					a.Session.Send(MRIM_CS_UNREAD_MAIL, 0, Pack((uint)a.Mail.Count, from, subject, UnixTime(m.Date)));
			}
		}

		public void Start()
		{
			this.redirector = new TcpListener(IPAddress.Loopback, this.redirectPort);
			this.main = new TcpListener(IPAddress.Loopback, this.port);
			this.redirector.Start();
			this.main.Start();
			this.running = true;
			this.StartThread(this.RedirectLoop);
			this.StartThread(this.AcceptLoop);
		}

		public void Stop()
		{
			this.running = false;
			try { this.redirector.Stop(); } catch { }
			try { this.main.Stop(); } catch { }
			MmpSession[] all;
			lock (this.sync)
				all = this.sessions.ToArray();
			foreach (MmpSession s in all)
				s.Close();
		}

		public void Dispose()
		{
			this.Stop();
		}

		private void StartThread(ThreadStart start)
		{
			Thread t = new Thread(start);
			t.IsBackground = true;
			t.Start();
		}

		private void RedirectLoop()
		{
			while (this.running)
			{
				try
				{
					Socket s = this.redirector.AcceptSocket();
					byte[] addr = Encoding.ASCII.GetBytes("127.0.0.1:" + this.Port + "\n");
					s.Send(addr);
					s.Shutdown(SocketShutdown.Both);
					s.Close();
				}
				catch
				{
				}
			}
		}

		private void AcceptLoop()
		{
			while (this.running)
			{
				try
				{
					Socket s = this.main.AcceptSocket();
					s.ReceiveTimeout = (int)this.PingPeriod * 3000;
					MmpSession session = new MmpSession(this, s);
					lock (this.sync)
						this.sessions.Add(session);
					this.StartThread(session.Run);
				}
				catch
				{
				}
			}
		}

		#region Packet handling (called under sync)
		internal void Handle(MmpSession s, uint seq, uint msg, byte[] body)
		{
			MmpReader r = new MmpReader(body);
			if (msg == MRIM_CS_HELLO)
			{
				s.Send(MRIM_CS_HELLO_ACK, seq, Pack(this.PingPeriod));
				return;
			}
			if (msg == MRIM_CS_LOGIN2)
			{
				// The protocol version in the packet header is never checked, so a client of any
				// version may log in.
				this.Login(s, seq, r.LPS(), r.LPS(), r.UL(), r.LPS());
				return;
			}
			MmpAccount a = s.Account;
			if (a == null)
				return;
			switch (msg)
			{
				case MRIM_CS_PING:
					a.Pings++;
					break;
				case MRIM_CS_MESSAGE:
					this.RouteMessage(s, seq, r.UL(), r.LPS(), r.LPS(), r.LPS());
					break;
				case MRIM_CS_MESSAGE_RECV:
					break;
				case MRIM_CS_CHANGE_STATUS:
					a.Status = r.UL();
					this.BroadcastStatus(a);
					break;
				case MRIM_CS_ADD_CONTACT:
					this.AddContact(s, seq, r.UL(), r.UL(), r.LPS(), r.LPS());
					break;
				case MRIM_CS_AUTHORIZE:
					this.Authorize(a, r.LPS());
					break;
				// The SMS is only recorded in Sms and acknowledged with status 1. Nothing is sent
				// to the phone number, unlike the real service, which delivers the text.
				case MRIM_CS_SMS:
					r.UL();
					a.Sms.Add(new string[] { r.LPS(), r.LPS() });
					s.Send(MRIM_CS_SENT_SMS, seq, Pack((uint)1));
					break;
				case MRIM_CS_DELETE_OFFLINE_MESSAGE:
					uint uid = r.UL();
					a.Offline.RemoveAll(delegate(MmpOfflineMessage m) { return m.Uid == uid; });
					break;
			}
		}

		private void Login(MmpSession s, uint seq, string login, string password, uint status, string ident)
		{
			MmpAccount a = this[login];
			if (a == null || a.Password != password)
			{
				s.Send(MRIM_CS_LOGIN_REJ, seq, Pack("Invalid login"));
				s.CloseAfterReply = true;
				return;
			}
			if (a.Session != null && a.Session != s)
			{
				MmpSession old = a.Session;
				a.Session = null;
				old.Close();
			}
			a.Session = s;
			s.Account = a;
			a.Status = status;
			a.ClientIdent = ident;
			s.Send(MRIM_CS_LOGIN_ACK, seq, new byte[0]);
			s.Send(MRIM_CS_CONTACT_LIST2, 0, this.ContactList(a));
			// MESSAGES.UNREAD always equals MESSAGES.TOTAL because no read state is kept. Every
			// stored letter counts as unread, unlike a real mailbox, which reports only the
			// letters not yet read.
			s.Send(MRIM_CS_USER_INFO, 0, Pack("MESSAGES.TOTAL", a.Mail.Count.ToString(), "MESSAGES.UNREAD", a.Mail.Count.ToString(), "MRIM.NICKNAME", a.Nick));
			s.Send(MRIM_CS_MAILBOX_STATUS, 0, Pack((uint)a.Mail.Count));
			foreach (MmpOfflineMessage m in a.Offline)
				s.Send(MRIM_CS_OFFLINE_MESSAGE_ACK, 0, Pack(m.Uid, (uint)0, OfflineText(m)));
			foreach (string from in a.AuthRequests)
				s.Send(MRIM_CS_MESSAGE_ACK, 0, Pack(this.nextId++, MESSAGE_FLAG_AUTHORIZE | MESSAGE_FLAG_NORECV, from, this.AuthRequestText(from), ""));
			this.BroadcastStatus(a);
		}

		private byte[] ContactList(MmpAccount a)
		{
			List<object> fields = new List<object>();
			fields.Add(GET_CONTACTS_OK);
			fields.Add((uint)a.Groups.Count);
			fields.Add("us");
			fields.Add("uussuu");
			foreach (string g in a.Groups)
			{
				fields.Add((uint)0);
				fields.Add(g);
			}
			foreach (MmpContact c in a.Contacts)
			{
				fields.Add(c.Flags);
				fields.Add((uint)c.Group);
				fields.Add(c.Email);
				fields.Add(c.Nick);
				fields.Add(c.Authorized ? (uint)0 : CONTACT_INTFLAG_NOT_AUTHORIZED);
				fields.Add(c.Authorized ? this.VisibleStatus(this[c.Email]) : STATUS_OFFLINE);
			}
			return Pack(fields.ToArray());
		}

		private uint VisibleStatus(MmpAccount a)
		{
			if (a == null || !a.Online || (a.Status & STATUS_FLAG_INVISIBLE) != 0)
				return STATUS_OFFLINE;
			return a.Status;
		}

		/// <summary>Tells every online account that holds a in its list, and was authorized by a, its status.</summary>
		internal void BroadcastStatus(MmpAccount a)
		{
			foreach (MmpAccount o in this.accounts.Values)
			{
				MmpContact c = o.FindContact(a.Email);
				if (o != a && o.Online && c != null && c.Authorized)
					o.Session.Send(MRIM_CS_USER_STATUS, 0, Pack(this.VisibleStatus(a), a.Email));
			}
		}

		private void RouteMessage(MmpSession s, uint seq, uint flags, string to, string text, string rtf)
		{
			MmpAccount peer = this[to];
			if (peer == null)
			{
				s.Send(MRIM_CS_MESSAGE_STATUS, seq, Pack(MESSAGE_REJECTED_NOUSER));
				return;
			}
			if (peer.Online)
				peer.Session.Send(MRIM_CS_MESSAGE_ACK, 0, Pack(this.nextId++, flags, s.Account.Email, text, rtf));
			else
			{
				MmpOfflineMessage m = new MmpOfflineMessage();
				m.Uid = this.nextId++;
				m.From = s.Account.Email;
				m.Text = text;
				m.Date = DateTime.UtcNow;
				peer.Offline.Add(m);
			}
			s.Send(MRIM_CS_MESSAGE_STATUS, seq, Pack(MESSAGE_DELIVERED));
		}

		/// <summary>RFC822-like text: From, Date, four more headers, an empty line, the body.</summary>
		private static string OfflineText(MmpOfflineMessage m)
		{
			return "From: " + m.From + "\n"
				+ "Date: " + m.Date.ToString("r") + "\n"
				+ "Subject: \n"
				+ "MIME-Version: 1.0\n"
				+ "Content-Type: text/plain; charset=CP1251\n"
				+ "X-MRIM-Flags: 00000000\n"
				+ "\n"
				+ m.Text;
		}

		private void AddContact(MmpSession s, uint seq, uint flags, uint group, string email, string name)
		{
			MmpAccount a = s.Account;
			MmpAccount peer = this[email];
			if (peer == null)
			{
				s.Send(MRIM_CS_ADD_CONTACT_ACK, seq, Pack(CONTACT_OPER_NO_SUCH_USER, (uint)0));
				return;
			}
			if (a.FindContact(email) != null)
			{
				s.Send(MRIM_CS_ADD_CONTACT_ACK, seq, Pack(CONTACT_OPER_USER_EXISTS, (uint)0));
				return;
			}
			MmpContact c = new MmpContact();
			c.Email = email;
			c.Nick = name;
			c.Group = (int)group;
			c.Flags = flags;
			a.Contacts.Add(c);
			s.Send(MRIM_CS_ADD_CONTACT_ACK, seq, Pack(CONTACT_OPER_SUCCESS, (uint)(a.Contacts.Count - 1)));
			if (peer.Online)
				peer.Session.Send(MRIM_CS_MESSAGE_ACK, 0, Pack(this.nextId++, MESSAGE_FLAG_AUTHORIZE | MESSAGE_FLAG_NORECV, a.Email, this.AuthRequestText(a.Email), ""));
			else if (!peer.AuthRequests.Contains(a.Email))
				peer.AuthRequests.Add(a.Email);
		}

		/// <summary>The client sends no text with ADD_CONTACT, so the request names the one who asks.</summary>
		private string AuthRequestText(string from)
		{
			return this[from].Nick + " (" + from + ") asks for authorization";
		}

		/// <summary>a lets email see its presence.</summary>
		private void Authorize(MmpAccount a, string email)
		{
			a.AuthRequests.Remove(email);
			MmpAccount o = this[email];
			MmpContact c = (o != null ? o.FindContact(a.Email) : null);
			if (c == null)
				return;
			c.Authorized = true;
			if (o.Online)
			{
				o.Session.Send(MRIM_CS_AUTHORIZE_ACK, 0, Pack(a.Email));
				o.Session.Send(MRIM_CS_USER_STATUS, 0, Pack(this.VisibleStatus(a), a.Email));
			}
		}

		internal void Drop(MmpSession s)
		{
			lock (this.sync)
			{
				this.sessions.Remove(s);
				MmpAccount a = s.Account;
				if (a != null && a.Session == s)
				{
					a.Session = null;
					a.Status = STATUS_OFFLINE;
					this.BroadcastStatus(a);
				}
			}
		}
		#endregion

		#region Wire helpers
		/// <summary>uint values become UL, strings LPS (cp1251).</summary>
		public static byte[] Pack(params object[] fields)
		{
			MemoryStream ms = new MemoryStream();
			foreach (object f in fields)
			{
				if (f is string)
				{
					byte[] b = Encoding.GetEncoding(1251).GetBytes((string)f);
					ms.Write(BitConverter.GetBytes((uint)b.Length), 0, 4);
					ms.Write(b, 0, b.Length);
				}
				else
					ms.Write(BitConverter.GetBytes((uint)f), 0, 4);
			}
			return ms.ToArray();
		}

		private static uint UnixTime(DateTime d)
		{
			return (uint)(d - new DateTime(1970, 1, 1)).TotalSeconds;
		}
		#endregion

		/// <summary>MmpServer.exe [redirect-port [port [email:password[:nick[:contact,contact...]]]...]]</summary>
		public static void Main(string[] args)
		{
			MmpServer srv = new MmpServer(args.Length > 0 ? int.Parse(args[0]) : 2042, args.Length > 1 ? int.Parse(args[1]) : 2041);
			List<string[]> accs = new List<string[]>();
			for (int i = 2; i < args.Length; i++)
			{
				string[] p = args[i].Split(':');
				accs.Add(p);
				srv.AddAccount(p[0], p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : p[0]);
			}
			foreach (string[] p in accs)
				if (p.Length > 3)
					foreach (string c in p[3].Split(','))
						if (c.Length > 0)
							srv.AddContact(p[0], c, "General", true);
			srv.Start();
			Console.WriteLine("MMP redirector on 127.0.0.1:" + srv.RedirectPort + ", server on 127.0.0.1:" + srv.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}

	internal class MmpReader
	{
		private byte[] buf;
		private int pos;

		public MmpReader(byte[] buf)
		{
			this.buf = buf;
		}

		public uint UL()
		{
			if (this.pos + 4 > this.buf.Length)
				return 0;
			uint v = BitConverter.ToUInt32(this.buf, this.pos);
			this.pos += 4;
			return v;
		}

		public string LPS()
		{
			int len = (int)this.UL();
			len = Math.Min(len, this.buf.Length - this.pos);
			string s = Encoding.GetEncoding(1251).GetString(this.buf, this.pos, len);
			this.pos += len;
			return s;
		}
	}

	internal class MmpSession
	{
		private MmpServer server;
		private Socket socket;
		private uint seq;
		public MmpAccount Account;
		public bool CloseAfterReply;

		public MmpSession(MmpServer server, Socket socket)
		{
			this.server = server;
			this.socket = socket;
		}

		public void Run()
		{
			try
			{
				byte[] head = new byte[44];
				while (this.Read(head))
				{
					byte[] body = new byte[BitConverter.ToUInt32(head, 16)];
					if (!this.Read(body))
						break;
					lock (this.server.sync)
						this.server.Handle(this, BitConverter.ToUInt32(head, 8), BitConverter.ToUInt32(head, 12), body);
					if (this.CloseAfterReply)
						break;
				}
			}
			catch
			{
			}
			this.Close();
			this.server.Drop(this);
		}

		private bool Read(byte[] buf)
		{
			int got = 0;
			while (got < buf.Length)
			{
				int n = this.socket.Receive(buf, got, buf.Length - got, SocketFlags.None);
				if (n == 0)
					return false;
				got += n;
			}
			return true;
		}

		public void Send(uint msg, uint replySeq, byte[] body)
		{
			byte[] p = new byte[44 + body.Length];
			BitConverter.GetBytes(MmpServer.CS_MAGIC).CopyTo(p, 0);
			BitConverter.GetBytes(MmpServer.PROTO_VERSION).CopyTo(p, 4);
			BitConverter.GetBytes(replySeq != 0 ? replySeq : ++this.seq).CopyTo(p, 8);
			BitConverter.GetBytes(msg).CopyTo(p, 12);
			BitConverter.GetBytes((uint)body.Length).CopyTo(p, 16);
			body.CopyTo(p, 44);
			try
			{
				this.socket.Send(p);
			}
			catch
			{
			}
		}

		public void Close()
		{
			try
			{
				this.socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			this.socket.Close();
		}
	}
}
