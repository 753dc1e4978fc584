// Stand-in for the MSN Messenger servers that Jaltevo.Plugins.MSN talks to: the notification server
// (login, contact list, presence), the switchboard (chat sessions between accounts) and the Passport
// nexus and login pages (plain http instead of https). Everything listens on 127.0.0.1. Accounts,
// passwords, contact lists and presence are the server's own; a ticket is issued only for the right
// password and messages are relayed only between signed-in accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Msn
{
	/// <summary>
	/// Runs three loopback TCP listeners, each accepting connections on a background thread and
	/// serving each connection on its own thread. All shared maps are guarded by the one sync lock.
	/// A Passport login with the right password stores a single-use ticket, which the notification
	/// server's USR S consumes to bind the connection to its account. SYN and CHG then send the
	/// contact list and presence, and presence changes reach every signed-in account that lists
	/// this one. XFR issues a single-use switchboard cookie for USR, and CAL stores an invite that
	/// reaches the peer as RNG on its notification connection, which the peer's ANS consumes to
	/// join the session. Ports given as 0 are only known after Start.
	/// </summary>
	public class MsnServer
	{
		class Account
		{
			public string email, password, name;
			public List<string> contacts = new List<string>();
			public string status = "FLN";
			public Conn ns;
		}

		class Conn
		{
			public Socket socket;
			public NetworkStream stream;
			public Account account;
			public Session session;
			readonly object wlock = new object();

			public bool Send(string line)
			{
				return SendBytes(Encoding.UTF8.GetBytes(line + "\r\n"), null);
			}

			public bool SendBytes(byte[] head, byte[] body)
			{
				lock (wlock)
				{
					try
					{
						stream.Write(head, 0, head.Length);
						if (body != null)
							stream.Write(body, 0, body.Length);
						return true;
					}
					catch
					{
						return false;
					}
				}
			}

			public void Close()
			{
				try { socket.Close(); } catch {}
			}
		}

		class Session
		{
			public string id;
			public List<Conn> members = new List<Conn>();
		}

		class Invite
		{
			public string email;
			public Session session;
		}

		readonly object sync = new object();
		readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, string> tickets = new Dictionary<string, string>();
		readonly Dictionary<string, string> sbCookies = new Dictionary<string, string>();
		readonly Dictionary<string, Invite> invites = new Dictionary<string, Invite>();
		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		readonly List<Socket> open = new List<Socket>();
		readonly Random random = new Random();
		TcpListener nsListener, sbListener, httpListener;
		int nsPort, sbPort, httpPort;

		/// <summary>Port 0 picks a free port; the ports in use are read back after Start.</summary>
		public MsnServer(int nsPort, int sbPort, int httpPort)
		{
			this.nsPort = nsPort;
			this.sbPort = sbPort;
			this.httpPort = httpPort;
		}

		public int NsPort { get { return nsPort; } }
		public int SbPort { get { return sbPort; } }
		public int HttpPort { get { return httpPort; } }
		public string NexusUrl { get { return "http://127.0.0.1:" + httpPort + "/rdr/pprdr.asp"; } }
		public string LoginUrl { get { return "http://127.0.0.1:" + httpPort + "/login2.srf"; } }

		public void AddAccount(string email, string password, string name, params string[] contacts)
		{
			lock (sync)
			{
				Account a = new Account();
				a.email = email;
				a.password = password;
				a.name = name;
				a.contacts.AddRange(contacts);
				accounts[email] = a;
			}
		}

		/// <summary>Presence code of a signed-in account, FLN otherwise.</summary>
		public string StatusOf(string email)
		{
			lock (sync)
			{
				Account a;
				return accounts.TryGetValue(email, out a) && a.ns != null ? a.status : "FLN";
			}
		}

		public void Start()
		{
			nsListener = Listen(ref nsPort, ServeNs);
			sbListener = Listen(ref sbPort, ServeSb);
			httpListener = Listen(ref httpPort, ServeHttp);
		}

		public void Stop()
		{
			foreach (TcpListener l in new TcpListener[] { nsListener, sbListener, httpListener })
				if (l != null)
					l.Stop();
			lock (sync)
			{
				foreach (Socket s in open)
					try { s.Close(); } catch {}
				open.Clear();
				foreach (Account a in accounts.Values)
				{
					a.ns = null;
					a.status = "FLN";
				}
			}
		}

		TcpListener Listen(ref int port, Action<Conn> serve)
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, port);
			l.Start();
			port = ((IPEndPoint) l.LocalEndpoint).Port;
			Thread t = new Thread(delegate()
			{
				while (true)
				{
					try
					{
						Socket s = l.AcceptSocket();
						Conn c = new Conn();
						c.socket = s;
						c.stream = new NetworkStream(s, true);
						lock (sync)
							open.Add(s);
						Thread w = new Thread(delegate()
						{
							try { serve(c); }
							catch {}
							c.Close();
							lock (sync)
								open.Remove(s);
						});
						w.IsBackground = true;
						w.Start();
					}
					catch
					{
						return;
					}
				}
			});
			t.IsBackground = true;
			t.Start();
			return l;
		}

		static string ReadLine(Stream s)
		{
			MemoryStream line = new MemoryStream();
			while (true)
			{
				int b = s.ReadByte();
				if (b == -1)
					return null;
				if (b == '\n')
					break;
				if (b != '\r')
					line.WriteByte((byte) b);
			}
			return Encoding.UTF8.GetString(line.ToArray());
		}

		string NewToken(int bytes)
		{
			byte[] b = new byte[bytes];
			lock (random)
				random.NextBytes(b);
			return BitConverter.ToString(b).Replace("-", "");
		}

		static string Encoded(Account a)
		{
			return Uri.EscapeDataString(a.name);
		}

		static bool Visible(Account a)
		{
			return a.ns != null && a.status != "FLN" && a.status != "HDN";
		}

		#region Notification server
		/// <summary>
		/// This stub never sends CHL challenges, so a client is never asked for a QRY answer,
		/// unlike the real MSNP10 notification server.
		/// </summary>
		void ServeNs(Conn c)
		{
			string email = null;
			string line;
			while ((line = ReadLine(c.stream)) != null)
			{
				string[] p = line.Split(' ');
				string tr = p.Length > 1 ? p[1] : "0";
				// Unknown commands, PNG among them, get no reply here, while the real notification
				// server answers PNG with QNG.
				switch (p[0])
				{
					case "VER":
						// The stub always answers MSNP10, whatever versions the client offers,
						// where the real server picks one from the client's list or answers 0.
						c.Send("VER " + tr + " MSNP10");
						break;
					case "CVR":
						c.Send("CVR " + tr + " 6.2.0205 6.2.0205 6.2.0205 http://127.0.0.1 http://127.0.0.1");
						break;
					case "USR":
						if (p.Length > 4 && p[3] == "I")
						{
							email = p[4];
							// the trailing space keeps the challenge off the line end
							c.Send("USR " + tr + " TWN S lc=1033,id=507,tw=40,ct=" + NewToken(4) + ",kv=5,ver=2.1.0173.1 ");
						}
						else if (p.Length > 4 && p[3] == "S")
						{
							if (!SignIn(c, email, p[4]))
							{
								c.Send("911 " + tr);
								return;
							}
							c.Send("USR " + tr + " OK " + c.account.email + " 1 0");
						}
						break;
					case "SYN":
						if (c.account == null)
							return;
						// The stub sends only LST lines with a fixed list value and a fixed
						// version pair, with no GTC, BLP, LSG or group lines such as the real
						// MSNP10 SYN reply carries.
						SendList(c, tr);
						break;
					case "CHG":
						if (c.account == null || p.Length < 3)
							return;
						// Any status code is stored and broadcast unchecked, unlike the real
						// server, which rejects unknown codes.
						ChangeStatus(c, tr, p[2]);
						break;
					case "XFR":
						if (c.account == null)
							return;
						string cookie = NewToken(8);
						lock (sync)
							sbCookies[cookie] = c.account.email;
						c.Send("XFR " + tr + " SB 127.0.0.1:" + sbPort + " CKI " + cookie + " ");
						break;
					case "OUT":
						SignOut(c);
						return;
				}
			}
			SignOut(c);
		}

		bool SignIn(Conn c, string email, string ticket)
		{
			Conn old = null;
			lock (sync)
			{
				string owner;
				Account a;
				if (email == null || !tickets.TryGetValue(ticket, out owner) || !owner.Equals(email, StringComparison.OrdinalIgnoreCase)
				    || !accounts.TryGetValue(email, out a))
					return false;
				tickets.Remove(ticket);
				old = a.ns;
				a.ns = c;
				a.status = "FLN";
				c.account = a;
			}
			if (old != null)
			{
				old.Send("OUT OTH");
				old.Close();
			}
			return true;
		}

		void SendList(Conn c, string tr)
		{
			List<string> lines = new List<string>();
			lock (sync)
			{
				foreach (string e in c.account.contacts)
				{
					Account a;
					string name = accounts.TryGetValue(e, out a) ? Encoded(a) : Uri.EscapeDataString(e);
					lines.Add("LST N=" + e + " F=" + name + " C=" + Guid.NewGuid() + " 11");
				}
			}
			c.Send("SYN " + tr + " 1 1 " + lines.Count + " 0");
			foreach (string l in lines)
				c.Send(l);
		}

		void ChangeStatus(Conn c, string tr, string status)
		{
			Account me = c.account;
			List<string> iln = new List<string>();
			bool first;
			lock (sync)
			{
				if (me.ns != c)
					return;
				first = me.status == "FLN";
				me.status = status;
				if (first)
				{
					foreach (string e in me.contacts)
					{
						Account a;
						if (accounts.TryGetValue(e, out a) && Visible(a))
							iln.Add("ILN " + tr + " " + a.status + " " + a.email + " " + Encoded(a) + " 0");
					}
				}
			}
			c.Send("CHG " + tr + " " + status + " 0");
			foreach (string l in iln)
				c.Send(l);
			Broadcast(me);
		}

		void SignOut(Conn c)
		{
			Account me = c.account;
			if (me == null)
				return;
			lock (sync)
			{
				if (me.ns != c)
					return;
				me.ns = null;
				me.status = "FLN";
			}
			Broadcast(me);
		}

		/// <summary>Tells every signed-in account that lists this one about its presence.</summary>
		void Broadcast(Account me)
		{
			List<Conn> watchers = new List<Conn>();
			string line;
			lock (sync)
			{
				line = Visible(me) ? "NLN " + me.status + " " + me.email + " " + Encoded(me) + " 0" : "FLN " + me.email;
				foreach (Account a in accounts.Values)
					if (a != me && a.ns != null && a.contacts.Exists(delegate(string e) { return e.Equals(me.email, StringComparison.OrdinalIgnoreCase); }))
						watchers.Add(a.ns);
			}
			foreach (Conn w in watchers)
				w.Send(line);
		}
		#endregion

		#region Switchboard
		void ServeSb(Conn c)
		{
			string line;
			while ((line = ReadLine(c.stream)) != null)
			{
				string[] p = line.Split(' ');
				string tr = p.Length > 1 ? p[1] : "0";
				switch (p[0])
				{
					case "USR":
						if (c.session != null || p.Length < 4 || !Open(c, p[2], p[3]))
						{
							c.Send("911 " + tr);
							return;
						}
						c.Send("USR " + tr + " OK " + c.account.email + " " + Encoded(c.account));
						break;
					case "ANS":
						if (c.session != null || p.Length < 5 || !Answer(c, tr, p[2], p[3], p[4]))
						{
							c.Send("911 " + tr);
							return;
						}
						break;
					case "CAL":
						if (c.session == null || p.Length < 3)
							return;
						Call(c, tr, p[2]);
						break;
					case "MSG":
						if (c.session == null || p.Length < 4)
							return;
						byte[] body = new byte[int.Parse(p[3])];
						int got = 0;
						while (got < body.Length)
						{
							int n = c.stream.Read(body, got, body.Length - got);
							if (n <= 0)
								return;
							got += n;
						}
						// The acknowledgement type in p[2] is ignored and no ACK or NAK is ever
						// sent, whereas the real switchboard acknowledges type A messages.
						Relay(c, body);
						break;
					case "OUT":
						Leave(c);
						return;
				}
			}
			Leave(c);
		}

		bool Open(Conn c, string email, string cookie)
		{
			lock (sync)
			{
				string owner;
				if (!sbCookies.TryGetValue(cookie, out owner) || !owner.Equals(email, StringComparison.OrdinalIgnoreCase))
					return false;
				sbCookies.Remove(cookie);
				c.account = accounts[owner];
				Session s = new Session();
				s.id = random.Next(10000000, 99999999).ToString();
				s.members.Add(c);
				sessions[s.id] = s;
				c.session = s;
			}
			return true;
		}

		void Call(Conn c, string tr, string email)
		{
			Account peer;
			Conn peerNs;
			string cookie = NewToken(8);
			lock (sync)
			{
				if (!accounts.TryGetValue(email, out peer) || !Visible(peer))
				{
					peer = null;
					peerNs = null;
				}
				else
				{
					peerNs = peer.ns;
					Invite i = new Invite();
					i.email = peer.email;
					i.session = c.session;
					invites[cookie] = i;
				}
			}
			if (peer == null)
			{
				c.Send("217 " + tr);
				return;
			}
			c.Send("CAL " + tr + " RINGING " + c.session.id);
			peerNs.Send("RNG " + c.session.id + " 127.0.0.1:" + sbPort + " CKI " + cookie + " " + c.account.email + " " + Encoded(c.account));
		}

		bool Answer(Conn c, string tr, string email, string cookie, string sid)
		{
			List<Conn> others;
			lock (sync)
			{
				Invite i;
				if (!invites.TryGetValue(cookie, out i) || !i.email.Equals(email, StringComparison.OrdinalIgnoreCase)
				    || i.session.id != sid || !sessions.ContainsKey(sid))
					return false;
				invites.Remove(cookie);
				c.account = accounts[i.email];
				c.session = i.session;
				others = new List<Conn>(i.session.members);
				i.session.members.Add(c);
			}
			for (int n = 0; n < others.Count; n++)
				c.Send("IRO " + tr + " " + (n + 1) + " " + others.Count + " " + others[n].account.email + " " + Encoded(others[n].account));
			c.Send("ANS " + tr + " OK");
			foreach (Conn o in others)
				o.Send("JOI " + c.account.email + " " + Encoded(c.account));
			return true;
		}

		void Relay(Conn c, byte[] body)
		{
			List<Conn> others;
			lock (sync)
				others = c.session.members.FindAll(delegate(Conn m) { return m != c; });
			byte[] head = Encoding.UTF8.GetBytes("MSG " + c.account.email + " " + Encoded(c.account) + " " + body.Length + "\r\n");
			foreach (Conn o in others)
				o.SendBytes(head, body);
		}

		void Leave(Conn c)
		{
			if (c.session == null)
				return;
			List<Conn> others;
			lock (sync)
			{
				if (!c.session.members.Remove(c))
					return;
				others = new List<Conn>(c.session.members);
				if (others.Count == 0)
					sessions.Remove(c.session.id);
			}
			foreach (Conn o in others)
				o.Send("BYE " + c.account.email);
		}
		#endregion

		#region Passport nexus and login (http)
		void ServeHttp(Conn c)
		{
			string request = ReadLine(c.stream);
			if (request == null)
				return;
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string line;
			while ((line = ReadLine(c.stream)) != null && line != "")
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
					headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			string[] r = request.Split(' ');
			string path = r.Length > 1 ? r[1] : "";
			if (path.StartsWith("/rdr/pprdr.asp"))
			{
				Reply(c, "200 OK", "PassportURLs: DARealm=Passport.Net,DALogin=127.0.0.1:" + httpPort + "/login2.srf,DAReg=127.0.0.1:" + httpPort + "/reg");
				return;
			}
			if (!path.StartsWith("/login2.srf"))
			{
				Reply(c, "404 Not Found", null);
				return;
			}
			string auth;
			string ticket = headers.TryGetValue("Authorization", out auth) ? Login(auth) : null;
			if (ticket == null)
				Reply(c, "401 Unauthorized", "WWW-Authenticate: Passport1.4 da-status=failed,srealm=Passport.NET,ts=-3,prompt");
			else
				Reply(c, "200 OK", "Authentication-Info: Passport1.4 da-status=success,tname=MSPAuth,tname=MSPProf,tname=MSPSec,from-PP='" + ticket + "',ru=http://messenger.msn.com");
		}

		/// <summary>Checks sign-in and pwd of a Passport1.4 Authorization value; returns a new ticket or null.</summary>
		string Login(string auth)
		{
			string user = null, pwd = null;
			foreach (string part in auth.Split(','))
			{
				string f = part.Trim();
				if (f.StartsWith("Passport1.4 "))
					f = f.Substring(12).Trim();
				if (f.StartsWith("sign-in="))
					user = Uri.UnescapeDataString(f.Substring(8));
				else if (f.StartsWith("pwd="))
					pwd = f.Substring(4);
			}
			lock (sync)
			{
				Account a;
				if (user == null || pwd == null || !accounts.TryGetValue(user, out a) || a.password != pwd)
					return null;
				string ticket = "t=" + NewToken(16) + "&p=" + NewToken(8);
				tickets[ticket] = a.email;
				return ticket;
			}
		}

		static void Reply(Conn c, string status, string header)
		{
			c.SendBytes(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + (header != null ? header + "\r\n" : "")
				+ "Content-Length: 0\r\nConnection: close\r\n\r\n"), null);
		}
		#endregion

		/// <summary>
		/// MsnServer.exe [nsPort sbPort httpPort] email:password[:name[:contact,contact...]] ...
		/// </summary>
		public static void Main(string[] args)
		{
			int i = 0;
			int[] ports = { 1863, 1865, 1866 };
			if (args.Length >= 3 && int.TryParse(args[0], out ports[0]))
			{
				ports[1] = int.Parse(args[1]);
				ports[2] = int.Parse(args[2]);
				i = 3;
			}
			MsnServer server = new MsnServer(ports[0], ports[1], ports[2]);
			for (; i < args.Length; i++)
			{
				string[] f = args[i].Split(':');
				server.AddAccount(f[0], f[1], f.Length > 2 && f[2] != "" ? f[2] : f[0],
					f.Length > 3 ? f[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]);
			}
			server.Start();
			Console.WriteLine("msn_server=127.0.0.1");
			Console.WriteLine("msn_serverport=" + server.NsPort);
			Console.WriteLine("msn_nexus_url=" + server.NexusUrl);
			Console.WriteLine("msn_login_url=" + server.LoginUrl);
			Console.WriteLine("switchboard on 127.0.0.1:" + server.SbPort + "; Ctrl+C stops");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
