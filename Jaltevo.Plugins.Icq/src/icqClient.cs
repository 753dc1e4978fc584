/*
 * The OSCAR (ICQ) client that IcqPlugin drives and PassChng and SearchEm use for raw meta
 * requests. Connect logs in on the login server (MD5 or the legacy roasted password, optionally
 * through a SOCKS5 or HTTP proxy), follows the cookie to the BOS server and runs one receive
 * thread per connection: the server-side list goes into Global.Contacts, presence, messages,
 * typing, authorization, x-status texts, user info and offline messages come back as the client's
 * events. A new UIN is registered on the login server through its captcha image.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using mChat.Core;
using mChat.common;

namespace Jaltevo.Plugins.Icq {
	/// <summary>
	/// Server-side item types as they stand on the wire; None marks "no list".
	/// </summary>
	public enum icqSSIType : ushort {
		Buddy = 0x0000,
		Group = 0x0001,
		VisibleListPermit = 0x0002,
		InvisibleListDeny = 0x0003,
		PrivacySettings = 0x0004,
		IgnoreListRecord = 0x000E,
		None = 0xFFFF,
	}

	/// <summary>
	/// Stored with each pending list edit so that SsiAck knows how to apply the answer: removals
	/// drop the item, adds and updates keep it, and the contact actions refresh Global.Contacts.
	/// </summary>
	public enum icqSSI_Actions {
		AddContact,
		AddGroup,
		UpdateContact,
		RemoveContact,
		AddPrivacyItem,
		RemovePrivacyItem,
		UpdatePrivacy,
	}

	/// <summary>
	/// In the order of the x-status picker (the combo index is the value).
	/// </summary>
	public enum icqXStatus {
		None = 0, Angry, Duck, Tired, Party, Beer, Thinking, Eating, TV, Friends, Coffee, Music, Business,
		Camera, Funny, Phone, Games, College, Shopping, Sick, Sleeping, Surfing, Internet, Engineering,
		Typing, Barbecue, PPC, Mobile, Man, WC, Smoking, Sex, Quest, Geometry, Love, Reading, Google, RuLove,
	}

	/// <summary>
	/// The privacy-mode byte of the server-side privacy item.
	/// </summary>
	public enum icqPrivacyStatus {
		AllowAll = 1,
		BlockAll = 2,
		AllowPermitList = 3,
		BlockDenyList = 4,
		AllowContactList = 5,
	}

	/// <summary>
	/// The TLV types read inside server items. AwaitingAuth is tested only for presence, the
	/// privacy pair sits in the privacy item, and Client_Data is read as the buddy's UTF-8
	/// nickname.
	/// </summary>
	public enum ServerSideInformationTLVType {
		AwaitingAuth = 0x0066,
		PrivacyMode = 0x00CA,
		VisibilityMask = 0x00CB,
		Client_Data = 0x0131,
	}

	public class icqClient {
		/// <summary>
		/// Appended after the MD5 of the password when the login hash is computed.
		/// </summary>
		private const string MD5_SALT = "AOL Instant Messenger (SM)";
		/// <summary>
		/// XORed byte by byte over the password for the non-MD5 login, repeating every 16 bytes.
		/// </summary>
		private static readonly byte[] ROAST = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

		public string loginUIN = string.Empty;
		public string loginPass = string.Empty;
		public string loginServer = "login.icq.com";
		public string loginPort = "5190";
		public bool use_md5_login = true;
		public int settings_connect_timeout = 7;
		public bool settings_enable_connect_timeout = true;
		public bool settings_autoreconnect = true;
		public bool settings_disablesrvlist = false;
		public bool settings_serverlist = true;
		/// <summary>
		/// Used for text that is not valid UTF-8 and for non-unicode sends; the Codepage property
		/// looks the encoding up again on each use.
		/// </summary>
		public int settings_codepage = 1251;
		public IcqPlugin parent;

		public bool settings_connectviaproxy = false;
		public string settings_proxytype = "socks5";
		public string settings_proxyaddress = string.Empty;
		public string settings_proxyport = string.Empty;
		public string settings_proxylogin = string.Empty;
		public string settings_proxypass = string.Empty;

		/// <summary>
		/// The keep-alive interval is in seconds between empty channel-5 FLAPs and is used only
		/// when settings_SendKA is set. KA_Timeout, also in seconds, becomes the BOS stream's write
		/// timeout when above 0.
		/// </summary>
		public bool settings_SendKA = false;
		public int settings_KA_interval = 30;
		public int settings_KA_Timeout = 180;

		/// <summary>
		/// Applied by FinishLogin only when settings_changestatus is set, and FinishLogin then
		/// clears the flag, so it lasts for one login.
		/// </summary>
		public mChatProtocolStatus settings_autostatus_set = mChatProtocolStatus.Online;
		public bool settings_changestatus = false;
		public bool status_showip = true;
		public bool status_webaware = false;
		public icqXStatus xstatus = icqXStatus.None;
		public icqPrivacyStatus privacy_status = icqPrivacyStatus.AllowAll;

		/// <summary>
		/// Replaced by an empty collection at each accepted login, before the server list is read
		/// again.
		/// </summary>
		public SSIItemsCollection ssi_items = new SSIItemsCollection(null, Encoding.UTF8);
		public bool settings_use_utf8_if_possible = true;
		/// <summary>
		/// Decides whether FinishLogin advertises capability 11; typing_notify_support does the
		/// same for capability 12.
		/// </summary>
		public bool settings_public_utf8_property = true;
		public bool typing_notify_support = false;

		/// <summary>
		/// Capabilities as 32 hex digits, the form kept in a contact's nsave["CapsList"]; index 11
		/// is the UTF-8 (unicode messages) capability, 12 typing notifications.
		/// </summary>
		public string[] capabilities_def = new string[] {
			"094613434C7F11D18222444553540000", "094613444C7F11D18222444553540000", "094613454C7F11D18222444553540000",
			"094613464C7F11D18222444553540000", "094613474C7F11D18222444553540000", "094613484C7F11D18222444553540000",
			"094613494C7F11D18222444553540000", "0946134A4C7F11D18222444553540000", "0946134B4C7F11D18222444553540000",
			"0946134C4C7F11D18222444553540000", "0946134D4C7F11D18222444553540000", "0946134E4C7F11D18222444553540000",
			"563FC8090B6F41BD9F79422609DFA2F3",
		};

		public event mChatEvent OnProtocolNotify;
		public event mChatEvent OnNetworkError;
		public event mChatEvent OnContactChangeStatus;
		public event mChatEvent OnIncomingMessage;
		public event mChatEvent OnGetUINImage;
		public event mChatEvent OnErrorGetUINImage;
		public event mChatEvent OnIncomingPacket;

		/// <summary>
		/// The BOS connection. It is set under sendLock in Run and cleared in Run's finally, and
		/// PacketSend treats a null ns as offline.
		/// </summary>
		private TcpClient sock;
		private NetworkStream ns;
		/// <summary>
		/// The registration connection: GetUINImage opens it and SendNewUINData uses it, so the two
		/// must run in that order.
		/// </summary>
		private TcpClient regsock;
		/// <summary>
		/// Guards sock and ns, the FLAP writes, the SNAC and meta counters and the worker start in
		/// Connect.
		/// </summary>
		private readonly object sendLock = new object();
		private Thread worker;
		private Timer ka_timer;
		private Timer reconnect_timer;
		/// <summary>
		/// Set at the end of FinishLogin and cleared when Run ends or SrvDisconnect is called; most
		/// public senders do nothing while it is false.
		/// </summary>
		private bool online;
		/// <summary>
		/// Set by SrvDisconnect(true) and cleared by Connect; while set, Run raises no error event
		/// and schedules no reconnect.
		/// </summary>
		private bool user_stop;
		/// <summary>
		/// Carried over between runs, so failed reconnects keep retrying after a drop.
		/// </summary>
		private bool retrying;
		/// <summary>
		/// Starts at a random value below 0x7FFF and increases with each FLAP on the login,
		/// registration and BOS connections alike; as a ushort it wraps at 0xFFFF.
		/// </summary>
		private ushort flap_seq = (ushort)new Random().Next(0x7FFF);
		/// <summary>
		/// The request id in each SNAC header; SsiAck uses it to find the pending list edit.
		/// </summary>
		private uint snac_id = 1;
		/// <summary>
		/// The sequence number of the meta requests; info_pending is keyed by it.
		/// </summary>
		private ushort meta_seq = 2;
		private mChatProtocolStatus status = mChatProtocolStatus.Online;
		/// <summary>
		/// Maps a request id to its SSI_ActionData and is locked on itself, because the reader
		/// thread and the senders both use it.
		/// </summary>
		private Hashtable ssi_pending = new Hashtable();
		/// <summary>
		/// Maps a meta sequence number to the contact info being filled from several replies.
		/// </summary>
		private Hashtable info_pending = new Hashtable();
		private int packets_in;
		private int packets_out;
		private Random rnd = new Random();

		public bool isOnline {
			get { return this.online; }
		}

		/// <summary>
		/// Throws for a code page the platform does not know.
		/// </summary>
		private Encoding Codepage {
			get { return Encoding.GetEncoding(this.settings_codepage); }
		}

		#region connection
		/// <summary>
		/// Starts the login on a thread of its own; does nothing while a connection runs.
		/// </summary>
		public void Connect() {
			// The check and the start run under one lock, so two quick calls start a single
			// worker; clearing user_stop lets a session started after a manual disconnect
			// reconnect again.
			lock (this.sendLock) {
				if (this.worker != null && this.worker.IsAlive) return;
				this.user_stop = false;
				this.worker = new Thread(new ThreadStart(Run));
				this.worker.IsBackground = true;
				this.worker.Start();
			}
		}

		/// <summary>
		/// normal=true marks a stop by the user, so Run raises no error and does not retry; false
		/// makes the end look like a network loss. Closing the socket makes the blocking read in
		/// Run throw, which ends the session.
		/// </summary>
		public void SrvDisconnect(bool normal) {
			this.user_stop = normal;
			this.online = false;
			lock (this.sendLock) {
				if (this.sock == null) return;
				try {
					// A channel-4 FLAP goes first. A failure is ignored because the socket is
					// closed right after anyway.
					Flap(4, new byte[0]);
				} catch {
				}
				this.sock.Close();
			}
		}

		private void Run() {
			// Becomes true once a packet was handled while online; only such sessions count as
			// drops that start retrying.
			bool was_online = false;
			string error = null;
			// Stays NetworkError unless the login server rejects the login.
			mChatNetworkStatus kind = mChatNetworkStatus.NetworkError;
			try {
				Connecting("[plug.icq]cs_login");
				TcpClient login = Open(this.loginServer, Convert.ToInt32(this.loginPort));
				NetworkStream lns = login.GetStream();
				TLVList tlv;
				try {
					// The server's greeting FLAP is read and discarded, here and on the BOS
					// connection below.
					ReadFlap(lns);
					if (this.use_md5_login) {
						// MD5 path: sign on with the channel-1 FLAP, send the UIN, then read the
						// key from the reply as a word length followed by that many bytes.
						RawFlap(lns, 1, new byte[] { 0, 0, 0, 1 });
						RawFlap(lns, 2, Snac(0x17, 0x06, Concat(Tlv(1, Ascii(this.loginUIN)))));
						byte[] key = SnacBody(ReadFlap(lns));
						MemoryStream k = new MemoryStream(key);
						byte[] keyb = new byte[bindata.ReadWord(k)];
						k.Read(keyb, 0, keyb.Length);
						MD5 md5 = MD5.Create();
						// hash = MD5(key + MD5(password) + salt).
						byte[] hash = md5.ComputeHash(Concat(keyb, md5.ComputeHash(Ascii(this.loginPass)), Ascii(MD5_SALT)));
						RawFlap(lns, 2, Snac(0x17, 0x02, Concat(Tlv(1, Ascii(this.loginUIN)), Tlv(0x25, hash), Tlv(0x4C, new byte[0]), Tlv(3, Ascii("ICQ Client")))));
						tlv = new TLVList(SnacBody(ReadFlap(lns)));
					} else {
						// Roasted path: the UIN, the XORed password and the client name go in the
						// channel-1 sign-on FLAP itself, and the reply's TLVs are the FLAP payload
						// with no SNAC header.
						byte[] pass = Ascii(this.loginPass);
						for (int i = 0; i < pass.Length; i++) pass[i] ^= ROAST[i % ROAST.Length];
						RawFlap(lns, 1, Concat(new byte[] { 0, 0, 0, 1 }, Tlv(1, Ascii(this.loginUIN)), Tlv(2, pass), Tlv(3, Ascii("ICQ Client"))));
						tlv = new TLVList(ReadFlap(lns));
					}
				} finally {
					// The login connection is closed in every case, on exceptions too, before the
					// BOS connection is opened.
					login.Close();
				}
				// TLV 8 carries an error code and TLV 5 the BOS address. Either an error or a
				// missing address ends the run as a ProtocolError, which also stops retrying:
				// codes 1, 4 and 5 give icq_badpass, others give icq_login_<code>, and a missing
				// TLV 8 gives icq_login_0.
				if (tlv[8] != null || tlv[5] == null) {
					kind = mChatNetworkStatus.ProtocolError;
					int code = tlv[8] != null ? bindata.ReadWord(tlv[8].value, 0) : 0;
					error = (code == 1 || code == 4 || code == 5) ? "icq_badpass" : "icq_login_" + code.ToString();
					return;
				}
				this.ssi_items = new SSIItemsCollection(null, Encoding.UTF8);
				// The address is host:port; without a port the login port is used.
				string[] bos = Encoding.ASCII.GetString(tlv[5].value).Split(':');
				Connecting("[plug.icq]cs_bos");
				TcpClient c = Open(bos[0], bos.Length > 1 ? Convert.ToInt32(bos[1]) : Convert.ToInt32(this.loginPort));
				lock (this.sendLock) {
					// A SrvDisconnect(true) during the BOS connect is seen here, and the new
					// socket is closed instead of being published.
					if (this.user_stop) {
						c.Close();
						return;
					}
					this.sock = c;
					this.ns = c.GetStream();
					// WriteTimeout is in milliseconds, hence the factor of 1000.
					if (this.settings_KA_Timeout > 0) this.ns.WriteTimeout = this.settings_KA_Timeout * 1000;
				}
				ReadFlap(this.ns);
				// The cookie from login TLV 6 goes back unchanged in the BOS sign-on FLAP.
				Flap(1, Concat(new byte[] { 0, 0, 0, 1 }, Tlv(6, tlv[6].value)));
				if (this.settings_SendKA && this.settings_KA_interval > 0)
					this.ka_timer = new Timer(new TimerCallback(KeepAlive), null, this.settings_KA_interval * 1000, this.settings_KA_interval * 1000);
				// Loops until a channel-4 FLAP or an exception. Only channel-2 payloads, which are
				// SNACs, are raised and handled; other channels are counted and skipped.
				while (true) {
					byte ch;
					byte[] data = ReadFlap(this.ns, out ch);
					this.packets_in++;
					if (ch == 4) {
						error = "icq_server_closed";
						break;
					}
					if (ch != 2) continue;
					RaisePacket(data);
					HandleSnac(data);
					if (this.online) was_online = true;
				}
			} catch (Exception e) {
				// An error chosen earlier is kept, and the exception text is used only when there
				// is none.
				if (error == null) error = e.Message;
			} finally {
				if (this.ka_timer != null) this.ka_timer.Dispose();
				this.ka_timer = null;
				lock (this.sendLock) {
					if (this.sock != null) this.sock.Close();
					this.sock = null;
					this.ns = null;
				}
				this.online = false;
				// The error event fires only for ends the user did not ask for.
				if (!this.user_stop && error != null) {
					mChatNetworkErrorMessage ne = new mChatNetworkErrorMessage();
					ne.protocol = "ICQ";
					ne.status = kind;
					ne.ErrorString = error;
					ne.message = error;
					if (this.OnNetworkError != null) this.OnNetworkError(ne);
				}
				// Sent on every end of Run, including failed logins.
				StatusNotify(mChatProtocolStatus.Offline);
				// after a drop the next login, whoever starts it (the retry, the Dialer), sets the status
				// held before it again; the retry goes on until a login succeeds, the server refuses it
				// or the user stops
				if (!this.user_stop && was_online) {
					this.settings_autostatus_set = this.status;
					this.settings_changestatus = true;
				}
				// For example, a failed reconnect with was_online=false, retrying=true and
				// kind=NetworkError keeps retrying, while the same with kind=ProtocolError stops
				// it. A first Connect that fails before going online does not retry.
				this.retrying = !this.user_stop && (was_online || this.retrying) && kind != mChatNetworkStatus.ProtocolError;
				// A one-shot timer fires once after 3 seconds; Reconnect then checks the flags
				// again.
				if (this.retrying && this.settings_autoreconnect)
					this.reconnect_timer = new Timer(new TimerCallback(Reconnect), null, 3000, Timeout.Infinite);
			}
		}

		private void Reconnect(object state) {
			// The user may have disconnected during the 3-second wait.
			if (this.user_stop || !this.retrying) return;
			Connect();
		}

		private void KeepAlive(object state) {
			try {
				// PacketSend already does nothing when offline and logs write errors; the catch
				// covers anything else.
				Flap(5, new byte[0]);
			} catch {
			}
		}

		/// <summary>
		/// A TCP connection to host:port, through the configured proxy when one is set; the connect
		/// timeout applies to the first hop.
		/// </summary>
		private TcpClient Open(string host, int port) {
			// Through a proxy, the TCP connection goes to the proxy, and host and port are handed
			// to it in the handshake below.
			string h = this.settings_connectviaproxy ? this.settings_proxyaddress : host;
			int p = this.settings_connectviaproxy ? Convert.ToInt32(this.settings_proxyport) : port;
			TcpClient c = new TcpClient();
			IAsyncResult ar = c.BeginConnect(h, p, null, null);
			// The timeout is in seconds. With the timeout disabled, EndConnect blocks until the
			// connect finishes or fails.
			if (this.settings_enable_connect_timeout && !ar.AsyncWaitHandle.WaitOne(this.settings_connect_timeout * 1000, false)) {
				c.Close();
				throw new IOException("connect timeout");
			}
			c.EndConnect(ar);
			if (!this.settings_connectviaproxy) return c;
			NetworkStream s = c.GetStream();
			// The HTTP proxy gets a CONNECT request, with Basic credentials when a login is set.
			// The status line must contain " 200", and the header lines are then read up to the
			// empty line.
			if (this.settings_proxytype == "http") {
				string req = "CONNECT " + host + ":" + port + " HTTP/1.0\r\n";
				if (this.settings_proxylogin != string.Empty)
					req += "Proxy-Authorization: Basic " + Convert.ToBase64String(Ascii(this.settings_proxylogin + ":" + this.settings_proxypass)) + "\r\n";
				byte[] rq = Ascii(req + "\r\n");
				s.Write(rq, 0, rq.Length);
				string line = ReadLine(s);
				if (line.IndexOf(" 200") < 0) throw new IOException("proxy: " + line);
				while (ReadLine(s) != string.Empty) {
				}
				return c;
			}
			// SOCKS5: one method is offered, 2 (user and password) when a login is set and 0
			// otherwise. A choice of 2 runs the version-1 user/password exchange with
			// length-prefixed fields; any other choice but 0 fails.
			bool auth = this.settings_proxylogin != string.Empty;
			s.Write(new byte[] { 5, 1, (byte)(auth ? 2 : 0) }, 0, 3);
			byte[] r = ReadBytes(s, 2);
			if (r[1] == 2) {
				byte[] u = Ascii(this.settings_proxylogin), pw = Ascii(this.settings_proxypass);
				byte[] a = Concat(new byte[] { 1, (byte)u.Length }, u, new byte[] { (byte)pw.Length }, pw);
				s.Write(a, 0, a.Length);
				if (ReadBytes(s, 2)[1] != 0) throw new IOException("proxy: authentication failed");
			} else if (r[1] != 0) throw new IOException("proxy: no method");
			byte[] hb = Ascii(host);
			// The CONNECT command uses address type 3 (a domain name with a length byte) and the
			// port in big-endian order.
			byte[] cmd = Concat(new byte[] { 5, 1, 0, 3, (byte)hb.Length }, hb, new byte[] { (byte)(port >> 8), (byte)port });
			s.Write(cmd, 0, cmd.Length);
			r = ReadBytes(s, 4);
			if (r[1] != 0) throw new IOException("proxy: connect failed " + r[1].ToString());
			// The bound address in the reply is skipped by its type: 1 skips 4+2 = 6 bytes, 4
			// skips 16+2 = 18, and a domain name skips its length byte's value plus 2.
			ReadBytes(s, r[3] == 1 ? 6 : r[3] == 4 ? 18 : ReadBytes(s, 1)[0] + 2);
			return c;
		}

		/// <summary>
		/// Reads byte by byte up to LF and drops CR. At end of stream it returns what was read, so
		/// an empty string also ends the header loop above.
		/// </summary>
		private static string ReadLine(Stream s) {
			StringBuilder sb = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n')
				if (b != '\r') sb.Append((char)b);
			return sb.ToString();
		}

		private void Connecting(string langkey) {
			mChatProtocolStatusMessage m = NewNotify(mChatProtocolState.ConnectingState);
			m.message = langkey;
			if (this.OnProtocolNotify != null) this.OnProtocolNotify(m);
		}

		private mChatProtocolStatusMessage NewNotify(mChatProtocolState state) {
			mChatProtocolStatusMessage m = new mChatProtocolStatusMessage();
			m.protocol = "ICQ";
			m.status = state;
			// Every notification carries the packet counters of the current session.
			m.idata[0] = this.packets_in;
			m.idata[1] = this.packets_out;
			return m;
		}

		private void StatusNotify(mChatProtocolStatus st) {
			mChatProtocolStatusMessage m = NewNotify(mChatProtocolState.ChangeProtocolState);
			m.data = st;
			if (this.OnProtocolNotify != null) this.OnProtocolNotify(m);
		}

		private void ContactsChanged() {
			if (this.OnProtocolNotify != null) this.OnProtocolNotify(NewNotify(mChatProtocolState.ContactsChanged));
		}

		/// <summary>
		/// Every channel-2 packet goes to the raw subscribers as a stream holding only the SNAC.
		/// </summary>
		private void RaisePacket(byte[] data) {
			if (this.OnIncomingPacket == null) return;
			// Each subscriber gets its own stream at position 0, so one handler's reads do not
			// move another's position. A throwing handler is logged and the rest still run.
			foreach (Delegate d in this.OnIncomingPacket.GetInvocationList()) {
				MemoryStream ms = new MemoryStream();
				ms.Write(data, 0, data.Length);
				ms.Position = 0;
				try {
					((mChatEvent)d)(ms);
				} catch (Exception e) {
					ConfigParser.Instance.ALog("icq packet handler: " + e.Message);
				}
			}
		}
		#endregion

		#region raw packets
		public MemoryStream CreateFLAP(byte channel) {
			MemoryStream ms = new MemoryStream();
			// Bytes 2 to 5 are placeholders that PacketSend fills in.
			ms.Write(new byte[] { 0x2A, channel, 0, 0, 0, 0 }, 0, 6);
			return ms;
		}

		/// <summary>
		/// Fills in the sequence number and length of a FLAP made by CreateFLAP and sends it; does
		/// nothing while offline.
		/// </summary>
		public void PacketSend(MemoryStream pck) {
			byte[] b = pck.ToArray();
			lock (this.sendLock) {
				if (this.ns == null) return;
				// Sequence and payload length are written big-endian, and the length leaves out
				// the 6-byte header. For example, a 10-byte payload gives a 16-byte array with
				// b[4]=0 and b[5]=10.
				b[2] = (byte)(this.flap_seq >> 8);
				b[3] = (byte)this.flap_seq;
				b[4] = (byte)((b.Length - 6) >> 8);
				b[5] = (byte)(b.Length - 6);
				this.flap_seq++;
				this.packets_out++;
				// Write errors are logged, not thrown; the reader thread in Run ends the session
				// when the connection is dead.
				try {
					this.ns.Write(b, 0, b.Length);
				} catch (Exception e) {
					ConfigParser.Instance.ALog("icq send: " + e.Message);
				}
			}
		}

		private void Flap(byte channel, byte[] data) {
			MemoryStream ms = CreateFLAP(channel);
			ms.Write(data, 0, data.Length);
			PacketSend(ms);
		}

		private void SendSnac(ushort family, ushort subtype, byte[] data) {
			Flap(2, Snac(family, subtype, data));
		}

		/// <summary>
		/// The id is taken under sendLock, so concurrent senders never share a request id.
		/// </summary>
		private byte[] Snac(ushort family, ushort subtype, byte[] data) {
			lock (this.sendLock)
				return Snac(family, subtype, data, this.snac_id++);
		}

		private static byte[] Snac(ushort family, ushort subtype, byte[] data, uint id) {
			MemoryStream ms = new MemoryStream();
			bindata.WriteWord(ms, family);
			bindata.WriteWord(ms, subtype);
			bindata.WriteWord(ms, 0);
			bindata.WriteDWord(ms, id);
			ms.Write(data, 0, data.Length);
			return ms.ToArray();
		}

		private void RawFlap(NetworkStream s, byte channel, byte[] data) {
			// Written straight to the given stream without sendLock; this is used only on the
			// login and registration connections, but it still advances the shared flap_seq.
			byte[] b = Concat(new byte[] { 0x2A, channel, (byte)(this.flap_seq >> 8), (byte)this.flap_seq, (byte)(data.Length >> 8), (byte)data.Length }, data);
			this.flap_seq++;
			s.Write(b, 0, b.Length);
		}

		private static byte[] ReadFlap(NetworkStream s) {
			byte ch;
			return ReadFlap(s, out ch);
		}

		private static byte[] ReadFlap(NetworkStream s, out byte channel) {
			byte[] h = ReadBytes(s, 6);
			// A FLAP must start with 0x2A; anything else ends the session through the exception.
			if (h[0] != 0x2A) throw new IOException("bad FLAP");
			channel = h[1];
			return ReadBytes(s, h[4] << 8 | h[5]);
		}

		private static byte[] ReadBytes(Stream s, int n) {
			byte[] b = new byte[n];
			int got = 0;
			// Read may return fewer bytes than asked, so it loops. End of stream throws, which
			// ends Run or the registration thread.
			while (got < n) {
				int r = s.Read(b, got, n - got);
				if (r <= 0) throw new IOException("connection closed");
				got += r;
			}
			return b;
		}

		/// <summary>
		/// The SNAC data after the 10-byte header (and the optional flags-0x8000 block).
		/// </summary>
		private static byte[] SnacBody(byte[] snac) {
			int off = 10;
			// Bit 0x80 of the flags' high byte means a block with a word length follows the
			// header. For example, a block length of 6 makes the body start at 10 + 2 + 6 = 18.
			if ((snac[4] & 0x80) != 0) off += 2 + bindata.ReadWord(snac, 10);
			byte[] b = new byte[snac.Length - off];
			Array.Copy(snac, off, b, 0, b.Length);
			return b;
		}

		private static byte[] Tlv(int type, byte[] v) {
			MemoryStream ms = new MemoryStream();
			bindata.WriteWord(ms, type);
			bindata.WriteWord(ms, v.Length);
			ms.Write(v, 0, v.Length);
			return ms.ToArray();
		}

		private static byte[] Concat(params byte[][] parts) {
			MemoryStream ms = new MemoryStream();
			foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
			return ms.ToArray();
		}

		private static byte[] Ascii(string s) {
			return Encoding.ASCII.GetBytes(s);
		}

		private static byte[] Buid(string uin) {
			// One length byte followed by the ASCII UIN.
			return Concat(new byte[] { (byte)uin.Length }, Ascii(uin));
		}

		/// <summary>
		/// Text of a wire string: UTF-8 when it is valid UTF-8, else the code page.
		/// </summary>
		private string DecodeText(byte[] b, int off, int len) {
			try {
				// The strict encoder throws on invalid bytes, and its exception derives from
				// ArgumentException, so such text falls back to the code page. Plain ASCII decodes
				// the same either way.
				return new UTF8Encoding(false, true).GetString(b, off, len);
			} catch (ArgumentException) {
				return this.Codepage.GetString(b, off, len);
			}
		}
		#endregion

		#region incoming
		private void HandleSnac(byte[] snac) {
			ushort family = bindata.ReadWord(snac, 0), subtype = bindata.ReadWord(snac, 2);
			// Bit 1 of the low flags byte means that more parts of the same reply follow;
			// ReadRoster waits for the last part before finishing the login.
			bool more = (snac[5] & 1) != 0;
			uint reqid = bindata.ReadUint(snac, 6);
			byte[] b = SnacBody(snac);
			// The family and subtype are packed into one key; for example, family 0x13 with
			// subtype 0x06 gives 0x00130006.
			switch ((family << 16) | subtype) {
				// The login runs through these cases in turn: 1/03 is answered with 1/17, 1/18
				// with 1/06, and 1/07 with a batch of requests.
				case 0x00010003:
					SendSnac(1, 0x17, new byte[] { 0, 1, 0, 4, 0, 0x13, 0, 4, 0, 2, 0, 1, 0, 3, 0, 1, 0, 0x15, 0, 1, 0, 4, 0, 1, 0, 9, 0, 1 });
					break;
				case 0x00010018:
					SendSnac(1, 0x06, new byte[0]);
					break;
				case 0x00010007:
					Connecting("[plug.icq]cs_list");
					SendSnac(1, 0x08, new byte[] { 0, 1 });
					SendSnac(1, 0x0E, new byte[0]);
					SendSnac(2, 0x02, new byte[0]);
					SendSnac(3, 0x02, new byte[0]);
					SendSnac(4, 0x04, new byte[0]);
					SendSnac(9, 0x02, new byte[0]);
					// Without the server list, the login finishes at once. Otherwise the list is
					// requested, and its 13/06 parts or a 13/0F answer call FinishLogin later.
					if (this.settings_disablesrvlist) {
						FinishLogin();
					} else {
						SendSnac(0x13, 0x02, new byte[0]);
						SendSnac(0x13, 0x05, new byte[] { 0, 0, 0, 0, 0, 0 });
					}
					break;
				case 0x00130006:
					ReadRoster(b, more);
					break;
				case 0x0013000F:
					FinishLogin();
					break;
				case 0x0013000E:
					SsiAck(reqid, b);
					break;
				case 0x00130019:
				// Both carry a UIN and a reason. 1B has a flag byte before the reason: 1 gives
				// type 8 (grant) and anything else 7 (denial); 19 has no flag and becomes type 6
				// (request).
				case 0x0013001B: {
					MemoryStream ms = new MemoryStream(b);
					string uin = bindata.ReadString(ms);
					int flag = subtype == 0x1B ? ms.ReadByte() : -1;
					byte[] reason = new byte[bindata.ReadWord(ms)];
					ms.Read(reason, 0, reason.Length);
					AuthEvent(uin, flag == -1 ? 6 : (flag == 1 ? 8 : 7), DecodeText(reason, 0, reason.Length));
					break;
				}
				// 0B updates a contact's presence and 0C sets it offline.
				case 0x0003000B:
				case 0x0003000C:
					Presence(b, subtype == 0x0B);
					break;
				case 0x00040007:
					IncomingIcbm(b);
					break;
				case 0x0004000B:
					XStatusReply(b);
					break;
				case 0x00040014: {
					MemoryStream ms = new MemoryStream(b);
					// The first 10 bytes are skipped. After the UIN, a word of 2 turns
					// TypingNotify on and any other value turns it off; unknown senders are
					// ignored.
					ms.Position = 10;
					ContactItem ci = Global.Contacts.Find(bindata.ReadString(ms), this.parent);
					if (ci == null) break;
					ci.nsave["TypingNotify"] = bindata.ReadWord(ms) == 2 ? "ON" : "OFF";
					if (this.OnContactChangeStatus != null) this.OnContactChangeStatus(ci);
					break;
				}
				case 0x00150003:
					Meta(b);
					break;
			}
		}

		private void ReadRoster(byte[] b, bool more) {
			MemoryStream ms = new MemoryStream(b);
			// One leading byte is skipped, then a word gives the number of items in this part.
			ms.ReadByte();
			ushort count = bindata.ReadWord(ms);
			this.ssi_items.Parse(ms, Encoding.UTF8, count);
			// Every Buddy item in ssi_items is put into Global.Contacts, not only the items of
			// this part.
			foreach (SSI_Item it in this.ssi_items.Items)
				if (it.Type == icqSSIType.Buddy) RosterContact(it);
			ContactsChanged();
			// The login finishes only on the last part of a split reply.
			if (!more) FinishLogin();
		}
		/// <summary>
		/// Puts a server-side buddy into Global.Contacts with its server ids, group and nickname.
		/// </summary>
		private void RosterContact(SSI_Item it) {
			// TLV 0x131 holds the nickname; without it the item name, which is the UIN, is used.
			string nick = it.TLV[(int)ServerSideInformationTLVType.Client_Data] != null ? it.TLV[(int)ServerSideInformationTLVType.Client_Data].GetString(Encoding.UTF8) : it.Name;
			ContactItem ci = Global.Contacts.Find(it.Name, this.parent);
			// Contacts already in the list are kept but moved to this plugin as owner.
			if (ci == null) ci = Global.Contacts.Add(it.Name, nick, this.parent, false);
			ci.owner = this.parent;
			// An empty nickname keeps the current DisplayName.
			if (nick != string.Empty) ci.DisplayName = nick;
			ci.options["ServerID"] = it.ID.ToString();
			ci.options["ServerGrpID"] = it.GroupID.ToString();
			SSI_Item g = this.ssi_items.FindByGroupCode(it.GroupID);
			if (g != null) ci.options["GroupName"] = g.Name;
			// Set to "True" while the item carries AwaitingAuth, and cleared to null otherwise.
			ci.options["AuthRequired"] = it.TLV[(int)ServerSideInformationTLVType.AwaitingAuth] != null ? "True" : null;
		}

		private void FinishLogin() {
			MemoryStream caps = new MemoryStream();
			// Capabilities 6 and 10 are always advertised, 11 and 12 only when their settings
			// allow; each hex string becomes 16 bytes.
			foreach (int i in new int[] { 6, 10, 11, 12 }) {
				if (i == 11 && !this.settings_public_utf8_property) continue;
				if (i == 12 && !this.typing_notify_support) continue;
				byte[] c = Hex(this.capabilities_def[i]);
				caps.Write(c, 0, c.Length);
			}
			SendSnac(0x13, 0x07, new byte[0]);
			SendSnac(2, 0x04, Tlv(5, caps.ToArray()));
			// The status held before a drop, or the one the Dialer asked for, wins over Online.
			if (this.settings_changestatus) this.status = this.settings_autostatus_set;
			else this.status = mChatProtocolStatus.Online;
			this.settings_changestatus = false;
			SendSnac(1, 0x1E, Concat(Tlv(6, StatusDword(this.status)), Tlv(0x1D, MoodData())));
			SendSnac(4, 0x02, new byte[] { 0, 0, 0, 0, 0, 0x0B, 0x1F, 0x40, 3, 0xE7, 3, 0xE7, 0, 0, 0, 0 });
			SendSnac(1, 0x02, new byte[0]);
			// Requests the stored offline messages with meta type 0x3C. Meta() handles the 0x41
			// replies and answers 0x42 with 0x3E.
			SendSnac(0x15, 0x02, Meta(0x3C, null, new byte[0]));
			// online must be set before SendPrivacyStatus, which returns at once while offline.
			this.online = true;
			SSI_Item pd = this.ssi_items.FindItem(string.Empty, icqSSIType.PrivacySettings);
			TLVData mode = pd != null ? pd.TLV[(int)ServerSideInformationTLVType.PrivacyMode] : null;
			// The privacy item is sent only when it is missing or its mode byte differs from
			// privacy_status.
			if (mode == null || mode.value == null || mode.value.Length == 0 || mode.value[0] != (byte)this.privacy_status)
				SendPrivacyStatus();
			StatusNotify(this.status);
		}

		private void Presence(byte[] b, bool on) {
			MemoryStream ms = new MemoryStream(b);
			string uin = bindata.ReadString(ms);
			ContactItem ci = Global.Contacts.Find(uin, this.parent);
			if (ci == null) return;
			if (!on) {
				ci.status = mChatProtocolStatus.Offline;
			} else {
				// One word is skipped, then the next word gives the number of TLVs that follow.
				bindata.ReadWord(ms);
				TLVList t = new TLVList(ms, bindata.ReadWord(ms));
				// TLV 6 is the status dword; when it is missing, 0 gives Online.
				uint sv = t[6] != null ? bindata.ReadUint(t[6].value, 0) : 0;
				ci.status = StatusFromDword(sv);
				// Bit 0x00080000 of the status dword sets the birthday flag.
				ci.nsave["STATUS_BIRTHDAY"] = (sv & 0x00080000) != 0 ? "True" : null;
				if (t[0x0D] != null) {
					byte[] caps = t[0x0D].value;
					StringBuilder sb = new StringBuilder();
					// The capabilities become 16-byte hex groups separated by spaces; a trailing
					// partial group is dropped. For example, 32 bytes give two 32-digit groups.
					for (int i = 0; i + 16 <= caps.Length; i += 16) {
						if (sb.Length > 0) sb.Append(' ');
						for (int k = 0; k < 16; k++) sb.Append(caps[i + k].ToString("X2"));
					}
					ci.nsave["CapsList"] = sb.ToString();
				}
				// Stored as the enum's number, "0" when there is no mood item.
				ci.nsave["XStatus"] = ((int)XStatusFromMood(t[0x1D] != null ? t[0x1D].value : null)).ToString();
			}
			if (this.OnContactChangeStatus != null) this.OnContactChangeStatus(ci);
		}

		private void IncomingIcbm(byte[] b) {
			MemoryStream ms = new MemoryStream(b);
			// The cookie is kept so that an x-status reply can echo it.
			byte[] cookie = new byte[8];
			ms.Read(cookie, 0, 8);
			ushort channel = bindata.ReadWord(ms);
			string uin = bindata.ReadString(ms);
			// One word and a counted TLV block are skipped; the TLVs after them hold the message.
			bindata.ReadWord(ms);
			new TLVList(ms, bindata.ReadWord(ms));
			TLVList t = new TLVList(ms);
			if (channel == 1 && t[2] != null) {
				byte[] frag = t[2].value;
				int off = 0;
				// TLV 2 holds fragments, each an id byte, a byte and a length word. The first
				// fragment with id 1 and a length of at least 4 carries a charset word and one
				// more word, then len-4 bytes of text.
				while (off + 4 <= frag.Length) {
					int len = bindata.ReadWord(frag, off + 2);
					if (frag[off] == 1 && len >= 4) {
						ushort charset = bindata.ReadWord(frag, off + 4);
						// Charset 2 is UTF-16 big-endian, as SendMessage writes it; other charsets
						// go through DecodeText.
						string text = charset == 2 ? Encoding.BigEndianUnicode.GetString(frag, off + 8, len - 4) : DecodeText(frag, off + 8, len - 4);
						Message(uin, text, mChatMessageType.None, DateTime.Now);
						break;
					}
					off += 4 + len;
				}
			} else if (channel == 2 && t[5] != null) {
				byte[] rv = t[5].value;
				TLVData xt = new TLVList(rv, 26)[0x2711];
				byte[] x = xt != null ? xt.value : null;
				if (bindata.ReadWord(rv, 0) == 0 && x != null && x.Length > 4 && Encoding.UTF8.GetString(x, 4, x.Length - 4).IndexOf("<id>AwayStat</id>") >= 0)
					SendXStatusReply(uin, cookie);
			} else if (channel == 4 && t[5] != null) {
				byte[] m = t[5].value;
				// The length is little-endian at bytes 6-7 and the type byte sits at 4. The last
				// byte of the text is dropped and the read is clamped to the array; for example,
				// len 6 reads 5 bytes from offset 8.
				int len = m[6] | m[7] << 8;
				string text = len > 1 ? DecodeText(m, 8, Math.Min(len - 1, m.Length - 8)) : string.Empty;
				if (m[4] == 0x06 || m[4] == 0x07 || m[4] == 0x08 || m[4] == 0x0C) AuthEvent(uin, m[4], text);
				else Message(uin, text, mChatMessageType.None, DateTime.Now);
			}
		}

		/// <summary>
		/// Auth request (6), denial (7), grant (8) or "you were added" (0x0C) from uin.
		/// </summary>
		private void AuthEvent(string uin, int type, string reason) {
			// A grant is applied only to an item still awaiting authorization. Its TLVs are
			// rebuilt with only the nickname, so AwaitingAuth and any other TLV are dropped before
			// the update is sent.
			if (type == 8) {
				ContactItem ci = Global.Contacts.Find(uin, this.parent);
				SSI_Item it = this.ssi_items.FindItem(uin, icqSSIType.Buddy);
				if (it != null && it.TLV[(int)ServerSideInformationTLVType.AwaitingAuth] != null) {
					TLVList nt = new TLVList();
					if (it.TLV[(int)ServerSideInformationTLVType.Client_Data] != null)
						nt[(int)ServerSideInformationTLVType.Client_Data] = it.TLV[(int)ServerSideInformationTLVType.Client_Data];
					it.TLV = nt;
					SsiSend(0x09, it, icqSSI_Actions.UpdateContact, ci, null);
				}
				if (ci != null) ci.options["AuthRequired"] = null;
				ContactsChanged();
			}
			// Types other than 6, 7 and 8, including 0x0C, use the "added" text.
			string key = type == 6 ? "[plug.icq]auth_request" : type == 7 ? "[plug.icq]auth_denied" : type == 8 ? "[plug.icq]auth_granted" : "[plug.icq]you_were_added";
			string text = ConfigParser.Instance.GetLangValue(key);
			if (reason != string.Empty) text += ": " + reason;
			// Only requests are typed AuthRequest, which NewChatDialog shows as an AuthReq
			// message.
			Message(uin, text, type == 6 ? mChatMessageType.AuthRequest : mChatMessageType.None, DateTime.Now);
		}

		private void Message(string uin, string text, mChatMessageType type, DateTime time) {
			ContactItem ci = Global.Contacts.Find(uin, this.parent);
			// An unknown sender is added with the UIN as its name.
			if (ci == null) {
				ci = Global.Contacts.Add(uin, uin, this.parent, true);
				ContactsChanged();
			}
			// A real message clears the typing flag; authorization notices leave it.
			if (type == mChatMessageType.None) ci.nsave["TypingNotify"] = null;
			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.msgtext = text;
			msg.type = type;
			msg.direction = mChatMessageDirection.Incoming;
			msg.msgtime = time.ToShortTimeString();
			if (this.OnIncomingMessage != null) this.OnIncomingMessage(msg);
		}

		private void Meta(byte[] b) {
			TLVData dt = new TLVList(b)[1];
			// Meta replies come in TLV 1, and anything shorter than 10 bytes is ignored.
			if (dt == null || dt.value.Length < 10) return;
			byte[] d = dt.value;
			MemoryStream ms = new MemoryStream(d);
			// Skips the length word and the UIN dword, as Meta(type, …) writes them; then follow
			// the type and the sequence number.
			ms.Position = 6;
			ushort type = bindata.ReadRWord(ms), seq = bindata.ReadRWord(ms);
			// 0x41 is a stored offline message: the sender's UIN from two words, the date and time
			// fields, the type byte, one skipped byte, then the text.
			if (type == 0x41) {
				uint from = bindata.ReadRWord(ms) | (uint)bindata.ReadRWord(ms) << 16;
				int year = bindata.ReadRWord(ms);
				int month = ms.ReadByte(), day = ms.ReadByte(), hour = ms.ReadByte(), minute = ms.ReadByte();
				int mtype = ms.ReadByte();
				ms.ReadByte();
				int len = bindata.ReadRWord(ms);
				string text = len > 1 ? DecodeText(d, (int)ms.Position, Math.Min(len - 1, d.Length - (int)ms.Position)) : string.Empty;
				DateTime time = DateTime.Now;
				try {
					// An invalid date keeps the current time instead of throwing.
					time = new DateTime(year, month, day, hour, minute, 0);
				} catch (ArgumentException) {
				}
				if (mtype == 0x06 || mtype == 0x07 || mtype == 0x08 || mtype == 0x0C) AuthEvent(from.ToString(), mtype, text);
				else Message(from.ToString(), text, mChatMessageType.None, time);
			} else if (type == 0x42) {
				SendSnac(0x15, 0x02, Meta(0x3E, null, new byte[0]));
			} else if (type == 0x07DA) {
				ushort sub = bindata.ReadRWord(ms);
				int result = ms.ReadByte();
				mChatContactInfo info = (mChatContactInfo)this.info_pending[seq];
				if (info == null) return;
				// Any result byte other than 0x0A drops the request without an event.
				if (result != 0x0A) {
					this.info_pending.Remove(seq);
					return;
				}
				// 0xC8 fills the basic fields, 0xDC sets ExtendedInfo to age and gender, and 0xE6
				// appends the about text and sends the finished info, so it has to come last.
				if (sub == 0x00C8) {
					info.nickname = bindata.ReadWNTS(ms);
					info.first = bindata.ReadWNTS(ms);
					info.last = bindata.ReadWNTS(ms);
					info.email = bindata.ReadWNTS(ms);
					info.city = bindata.ReadWNTS(ms);
					info.state = bindata.ReadWNTS(ms);
					info.phone = bindata.ReadWNTS(ms);
					info.fax = bindata.ReadWNTS(ms);
					info.street = bindata.ReadWNTS(ms);
					info.cellular = bindata.ReadWNTS(ms);
					info.zip = bindata.ReadWNTS(ms);
				} else if (sub == 0x00DC) {
					int age = bindata.ReadRWord(ms), gender = ms.ReadByte();
					info.ExtendedInfo = ConfigParser.Instance.GetLangValue("[plug.icq]info_age") + " " + age.ToString() + "\r\n" + ConfigParser.Instance.GetLangValue("[plug.icq]info_gender" + gender.ToString());
				} else if (sub == 0x00E6) {
					string about = bindata.ReadWNTS(ms);
					if (about != string.Empty) info.ExtendedInfo += "\r\n" + about;
					this.info_pending.Remove(seq);
					mChatMessage msg = new mChatMessage();
					msg.frommsg = info.ci;
					msg.info = info;
					msg.type = mChatMessageType.InfoReply;
					// The message text is the nickname, or the contact ID when the nickname is
					// empty.
					msg.msgtext = info.nickname != string.Empty ? info.nickname : info.ci.ID;
					msg.direction = mChatMessageDirection.Incoming;
					msg.msgtime = DateTime.Now.ToShortTimeString();
					if (this.OnIncomingMessage != null) this.OnIncomingMessage(msg);
				}
			}
		}

		/// <summary>
		/// The body of a 15/02 meta request (TLV 1): own UIN, type, a sequence number and, for
		/// 0x07D0, the subtype.
		/// </summary>
		private byte[] Meta(ushort type, object subtype, byte[] data) {
			// For example, type 0x3C with no data gives an 8-byte chunk (UIN 4, type 2, sequence
			// 2), so TLV 1 holds 10 bytes with its length word.
			MemoryStream c = new MemoryStream();
			bindata.WriteRDWord(c, Convert.ToUInt32(this.loginUIN));
			bindata.WriteRWord(c, type);
			// sendLock is reentrant, so RequestInfo can hold it across this increment.
			lock (this.sendLock)
				bindata.WriteRWord(c, this.meta_seq++);
			if (subtype != null) bindata.WriteRWord(c, (ushort)subtype);
			c.Write(data, 0, data.Length);
			byte[] chunk = c.ToArray();
			MemoryStream v = new MemoryStream();
			bindata.WriteRWord(v, (ushort)chunk.Length);
			v.Write(chunk, 0, chunk.Length);
			return Tlv(1, v.ToArray());
		}
		#endregion

		#region status, x-status, privacy
		public void SendStatus(mChatProtocolStatus st) {
			// Kept even while offline, but FinishLogin replaces it at the next login with
			// settings_autostatus_set or Online.
			this.status = st;
			if (!this.online) return;
			SendSnac(1, 0x1E, Tlv(6, StatusDword(st)));
			StatusNotify(st);
		}

		private byte[] StatusDword(mChatProtocolStatus st) {
			ushort code = 0;
			switch (st) {
				case mChatProtocolStatus.Away: code = 0x0001; break;
				case mChatProtocolStatus.NA: code = 0x0005; break;
				case mChatProtocolStatus.Occupied: code = 0x0011; break;
				case mChatProtocolStatus.DND: code = 0x0013; break;
				case mChatProtocolStatus.FreeForChat: code = 0x0020; break;
				case mChatProtocolStatus.Invisible: code = 0x0100; break;
				case mChatProtocolStatus.Eating: code = 0x2001; break;
				case mChatProtocolStatus.Evil: code = 0x3000; break;
				case mChatProtocolStatus.Depression: code = 0x4000; break;
				case mChatProtocolStatus.House: code = 0x5000; break;
				case mChatProtocolStatus.Working: code = 0x6000; break;
			}
			// The flags go in the high word: web-aware 1, show IP 2, plus 0x1000 every time. For
			// example, Away with show IP on and web-aware off gives 10 02 00 01; statuses not
			// listed, Online among them, send code 0.
			int flags = (this.status_webaware ? 0x0001 : 0) | (this.status_showip ? 0x0002 : 0) | 0x1000;
			return new byte[] { (byte)(flags >> 8), (byte)flags, (byte)(code >> 8), (byte)code };
		}

		private static mChatProtocolStatus StatusFromDword(uint v) {
			// Only the low word is tested: the top nibble picks the extended statuses first, then
			// single bits in a fixed order.
			switch (v & 0xF000) {
				case 0x2000: return mChatProtocolStatus.Eating;
				case 0x3000: return mChatProtocolStatus.Evil;
				case 0x4000: return mChatProtocolStatus.Depression;
				case 0x5000: return mChatProtocolStatus.House;
				case 0x6000: return mChatProtocolStatus.Working;
			}
			// The bit order decides mixed values: 0x0013 has bit 0x02 and gives DND, 0x0011 gives
			// Occupied through 0x10, and 0x0005 gives NA through 0x04.
			if ((v & 0x0100) != 0) return mChatProtocolStatus.Invisible;
			if ((v & 0x0002) != 0) return mChatProtocolStatus.DND;
			if ((v & 0x0010) != 0) return mChatProtocolStatus.Occupied;
			if ((v & 0x0004) != 0) return mChatProtocolStatus.NA;
			if ((v & 0x0001) != 0) return mChatProtocolStatus.Away;
			if ((v & 0x0020) != 0) return mChatProtocolStatus.FreeForChat;
			return mChatProtocolStatus.Online;
		}

		public void Set_xStatus(icqXStatus x) {
			this.xstatus = x;
			if (this.online) SendSnac(1, 0x1E, Tlv(0x1D, MoodData()));
		}

		/// <summary>
		/// The mood item (type 0x0E) for the x-status: "icqmood" plus the code the mood table
		/// gives for slot xstatus-1; empty for None or a slot without a code.
		/// </summary>
		private byte[] MoodData() {
			// The slot index is one below the enum value; for example, Duck (2) reads
			// icq_xstatus_icqmood1.
			string code = this.xstatus == icqXStatus.None ? null : ConfigParser.Instance["icq_xstatus_icqmood" + ((int)this.xstatus - 1).ToString()];
			byte[] mood = code == null ? new byte[0] : Ascii("icqmood" + code);
			// The item is laid out as a type word, one byte and a length byte, followed by the
			// ASCII mood text.
			return Concat(new byte[] { 0, 0x0E, 1, (byte)mood.Length }, mood);
		}

		private static icqXStatus XStatusFromMood(byte[] ext) {
			int off = 0;
			while (ext != null && off + 4 <= ext.Length) {
				// Walks the items by the layout MoodData writes. A type-0x0E item longer than 7
				// bytes gives its code after the 7-character prefix.
				int type = bindata.ReadWord(ext, off), len = ext[off + 3];
				if (type == 0x0E && len > 7 && off + 4 + len <= ext.Length) {
					string code = Encoding.ASCII.GetString(ext, off + 4 + 7, len - 7);
					// Slots 0 to 36 cover all 37 x-statuses after None; the first slot whose
					// configured code matches wins, and no match gives None.
					for (int slot = 0; slot < 37; slot++)
						if (ConfigParser.Instance["icq_xstatus_icqmood" + slot.ToString()] == code) return (icqXStatus)(slot + 1);
				}
				off += 4 + len;
			}
			return icqXStatus.None;
		}

		/// <summary>
		/// Asks uin for its x-status title and text (an xtraz away-status request through the server).
		/// </summary>
		public void Send_XS_Text_Request(string uin) {
			if (!this.online) return;
			// A random cookie ties the reply, which XStatusReply handles, to this request.
			byte[] cookie = new byte[8];
			this.rnd.NextBytes(cookie);
			byte[] xml = Encoding.UTF8.GetBytes("<srv><id>cAwaySrv</id><req><id>AwayStat</id><trans>1</trans><senderId>" + this.loginUIN + "</senderId></req></srv>");
			MemoryStream x = new MemoryStream();
			bindata.WriteRDWord(x, (uint)xml.Length);
			x.Write(xml, 0, xml.Length);
			// The rendezvous block is a zero word, the cookie, the 16 bytes of capability 6, TLV
			// 0x0A, and TLV 0x2711 with the XML behind its length dword.
			byte[] rv = Concat(new byte[] { 0, 0 }, cookie, Hex(this.capabilities_def[6]), Tlv(0x0A, new byte[] { 0, 1 }), Tlv(0x2711, x.ToArray()));
			SendSnac(4, 0x06, Concat(cookie, new byte[] { 0, 2 }, Buid(uin), Tlv(5, rv)));
		}

		private void SendXStatusReply(string uin, byte[] cookie) {
			// Without an x-status the title stays empty and the description is the auto message
			// for the current status.
			string title = this.xstatus == icqXStatus.None ? string.Empty : ConfigParser.Instance.ReadConfigValue("icq_xstatus_title", "");
			string desc = this.xstatus == icqXStatus.None ? AutoMessage() : ConfigParser.Instance.ReadConfigValue("icq_xstatus_message", "");
			string xml = "<ret event='OnRemoteNotification'><srv><id>cAwaySrv</id><val srv_id='cAwaySrv'><Root><uin>" + this.loginUIN + "</uin><index>" + ((int)this.xstatus).ToString()
				+ "</index><title>" + System.Security.SecurityElement.Escape(title) + "</title><desc>" + System.Security.SecurityElement.Escape(desc) + "</desc></Root></val></srv></ret>";
			byte[] xb = Encoding.UTF8.GetBytes(xml);
			MemoryStream x = new MemoryStream();
			bindata.WriteRDWord(x, (uint)xb.Length);
			x.Write(xb, 0, xb.Length);
			// The reply echoes the request's cookie and goes out as 04/0B with channel 2, the UIN
			// and the word 3.
			SendSnac(4, 0x0B, Concat(cookie, new byte[] { 0, 2 }, Buid(uin), new byte[] { 0, 3 }, x.ToArray()));
		}

		private string AutoMessage() {
			string key = null;
			switch (this.status) {
				case mChatProtocolStatus.Away: key = "away"; break;
				case mChatProtocolStatus.Occupied: key = "occupied"; break;
				case mChatProtocolStatus.DND: key = "dnd"; break;
				case mChatProtocolStatus.FreeForChat: key = "freeforchat"; break;
				case mChatProtocolStatus.NA: key = "na"; break;
			}
			return key == null ? string.Empty : ConfigParser.Instance.ReadConfigValue("icq_automessage_" + key, "");
		}

		private void XStatusReply(byte[] b) {
			MemoryStream ms = new MemoryStream(b);
			ms.Position = 10;
			string uin = bindata.ReadString(ms);
			bindata.ReadWord(ms);
			// The 4-byte length before the XML is skipped, not used: the XML runs to the end of
			// the SNAC.
			if (ms.Length - ms.Position < 4) return;
			ms.Position += 4;
			string xml = Encoding.UTF8.GetString(b, (int)ms.Position, (int)(ms.Length - ms.Position));
			string title = XmlValue(xml, "title"), desc = XmlValue(xml, "desc");
			// With both parts the text is "title: desc"; with one part, that part alone; with
			// none, the language text.
			string text = title != string.Empty && desc != string.Empty ? title + ": " + desc : title + desc;
			if (text == string.Empty) text = ConfigParser.Instance.GetLangValue("[plug.icq]xtext_none");
			ContactItem ci = Global.Contacts.Find(uin, this.parent);
			if (ci == null) return;
			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.type = mChatMessageType.StatusText;
			msg.info = new mChatContactInfo();
			msg.info.ci = ci;
			msg.info.StatusText = text;
			msg.msgtext = text;
			msg.direction = mChatMessageDirection.Incoming;
			msg.msgtime = DateTime.Now.ToShortTimeString();
			if (this.OnIncomingMessage != null) this.OnIncomingMessage(msg);
		}

		private static string XmlValue(string xml, string tag) {
			// Takes the first occurrence of the tag; a missing tag, or a closing tag before the
			// opening one, gives an empty string.
			int a = xml.IndexOf("<" + tag + ">"), e = xml.IndexOf("</" + tag + ">");
			if (a < 0 || e < a) return string.Empty;
			a += tag.Length + 2;
			// &amp; is replaced last, so "&amp;lt;" becomes "&lt;" and not "<".
			return xml.Substring(a, e - a).Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
		}

		/// <summary>
		/// Stores privacy_status in the server-side privacy item (created when missing).
		/// </summary>
		public void SendPrivacyStatus() {
			if (!this.online) return;
			SSI_Item pd = this.ssi_items.FindItem(string.Empty, icqSSIType.PrivacySettings);
			bool add = pd == null;
			if (add) pd = this.ssi_items.CreateNewItem(string.Empty, icqSSIType.PrivacySettings);
			TLVData mode = new TLVData((int)ServerSideInformationTLVType.PrivacyMode, 1);
			mode.value[0] = (byte)this.privacy_status;
			pd.TLV[(int)ServerSideInformationTLVType.PrivacyMode] = mode;
			TLVData mask = new TLVData((int)ServerSideInformationTLVType.VisibilityMask, 4);
			// The visibility mask is written with all bits set.
			mask.value[0] = mask.value[1] = mask.value[2] = mask.value[3] = 0xFF;
			pd.TLV[(int)ServerSideInformationTLVType.VisibilityMask] = mask;
			// A missing item is added (13/08); an existing one is updated (13/09).
			SsiSend(add ? (ushort)0x08 : (ushort)0x09, pd, icqSSI_Actions.UpdatePrivacy, null, null);
		}
		#endregion

		#region server-side list
		/// <summary>
		/// Sends one item edit (13/08 add, 13/09 update, 13/0A remove); 13/0E applies it.
		/// </summary>
		private void SsiSend(ushort subtype, SSI_Item it, icqSSI_Actions action, ContactItem ci, SSI_Item parent_group) {
			SSI_ActionData ad = new SSI_ActionData();
			ad.item = it;
			ad.parent_group = parent_group;
			ad.action = action;
			ad.ci = ci;
			// isUpdate keeps a failed update from removing an item that the server still has.
			ad.isUpdate = subtype == 0x09;
			MemoryStream ms = new MemoryStream();
			// The item is serialised now, so later changes to it do not alter this request.
			it.ToStream(ms, Encoding.UTF8);
			uint id;
			lock (this.sendLock)
				id = this.snac_id++;
			// The same id goes into the SNAC header, so the ack's request id finds this entry.
			ad.request_id = (int)id;
			// An added item is listed at once, so a second edit made before the answer finds it.
			if (subtype == 0x08 && !this.ssi_items.Items.Contains(it)) this.ssi_items.Items.Add(it);
			// Stored before sending, so the ack cannot arrive before its entry.
			lock (this.ssi_pending)
				this.ssi_pending[ad.request_id] = ad;
			Flap(2, Snac(0x13, subtype, ms.ToArray(), id));
		}

		private void SsiAck(uint reqid, byte[] b) {
			SSI_ActionData ad;
			lock (this.ssi_pending) {
				ad = (SSI_ActionData)this.ssi_pending[(int)reqid];
				this.ssi_pending.Remove((int)reqid);
			}
			// Acks with no pending entry, or with a body shorter than 2 bytes, are ignored.
			if (ad == null || b.Length < 2) return;
			ushort result = bindata.ReadWord(b, 0);
			bool removing = ad.action == icqSSI_Actions.RemoveContact || ad.action == icqSSI_Actions.RemovePrivacyItem;
			if (result == 0x000E && ad.action == icqSSI_Actions.AddContact) {
				// The buddy needs authorization: it is stored as awaiting it.
				ad.item.TLV[(int)ServerSideInformationTLVType.AwaitingAuth] = new TLVData((int)ServerSideInformationTLVType.AwaitingAuth, 0);
				ad.ci.options["AuthRequired"] = "True";
				// The retry takes a new request id, and its ack is handled like a normal add.
				SsiSend(0x08, ad.item, icqSSI_Actions.AddContact, ad.ci, ad.parent_group);
				return;
			}
			// A failed add is taken out of the list it joined early; failed updates and removals
			// leave the list as it was.
			if (result != 0) {
				ConfigParser.Instance.ALog("icq ssi " + ad.action.ToString() + " result " + result.ToString());
				if (!removing && !ad.isUpdate) this.ssi_items.Items.Remove(ad.item);
				return;
			}
			if (removing) this.ssi_items.Items.Remove(ad.item);
			else if (!this.ssi_items.Items.Contains(ad.item)) this.ssi_items.Items.Add(ad.item);
			// Contact adds and updates refresh the contact from the item; group and privacy
			// actions change only ssi_items.
			if (ad.action == icqSSI_Actions.AddContact || ad.action == icqSSI_Actions.UpdateContact) {
				if (ad.ci != null) RosterContact(ad.item);
				ContactsChanged();
			} else if (ad.action == icqSSI_Actions.RemoveContact) {
				// Only the server ids are cleared; the contact stays in Global.Contacts.
				ad.ci.options["ServerID"] = null;
				ad.ci.options["ServerGrpID"] = null;
				ContactsChanged();
			}
		}

		public void SSI_AddItem(string name, icqSSIType type) {
			// Offline calls and duplicates are ignored. The action is AddPrivacyItem for any type,
			// so the ack only adds the item to the list.
			if (!this.online || this.ssi_items.FindItem(name, type) != null) return;
			SsiSend(0x08, this.ssi_items.CreateNewItem(name, type), icqSSI_Actions.AddPrivacyItem, null, null);
		}

		/// <summary>
		/// With send the item is removed on the server (and from ssi_items when it confirms);
		/// otherwise only from ssi_items.
		/// </summary>
		public void SSI_RemoveItem(SSI_Item item, bool send) {
			// When offline, only the local copy is removed, even if send is set.
			if (send && this.online) SsiSend(0x0A, item, icqSSI_Actions.RemovePrivacyItem, null, null);
			else this.ssi_items.Items.Remove(item);
		}

		/// <summary>
		/// Stores the contact on the server: a new buddy goes into the server group of its
		/// GroupName (created first when missing), a known one gets its nickname updated.
		/// </summary>
		public void SaveContact(ContactItem ci) {
			if (!this.online) return;
			SSI_Item it = this.ssi_items.FindItem(ci.ID, icqSSIType.Buddy);
			if (it != null) {
				it.SetNickName(ci.DisplayName);
				SsiSend(0x09, it, icqSSI_Actions.UpdateContact, ci, null);
				return;
			}
			// An empty GroupName files the buddy under "General".
			string gname = ci.options["GroupName"] != string.Empty ? ci.options["GroupName"] : "General";
			SSI_Item g = this.ssi_items.FindItem(gname, icqSSIType.Group);
			// A missing group is sent first. Since SsiSend lists added items at once, later saves
			// find it, and the buddy is sent without waiting for its ack.
			if (g == null) {
				g = this.ssi_items.CreateNewItem(gname, icqSSIType.Group);
				SsiSend(0x08, g, icqSSI_Actions.AddGroup, null, null);
			}
			// The buddy takes the group's GroupID before it is serialised.
			it = this.ssi_items.CreateNewItem(ci.ID, icqSSIType.Buddy);
			it.GroupID = g.GroupID;
			it.SetNickName(ci.DisplayName);
			SsiSend(0x08, it, icqSSI_Actions.AddContact, ci, g);
		}

		public void RemoveContact(ContactItem ci) {
			SSI_Item it = this.ssi_items.FindItem(ci.ID, icqSSIType.Buddy);
			if (!this.online || it == null) return;
			SsiSend(0x0A, it, icqSSI_Actions.RemoveContact, ci, null);
		}
		#endregion

		#region messages, auth, info
		public void SendMessage(string uin, string text, bool unicode) {
			byte[] t = unicode ? Encoding.BigEndianUnicode.GetBytes(text) : this.Codepage.GetBytes(text);
			MemoryStream frag = new MemoryStream();
			// The first 7 bytes are a fixed header. The text fragment's length counts the charset
			// word and one zero word, giving the layout IncomingIcbm reads back.
			frag.Write(new byte[] { 5, 1, 0, 1, 1, 1, 1 }, 0, 7);
			bindata.WriteWord(frag, t.Length + 4);
			bindata.WriteWord(frag, unicode ? 2 : 0);
			bindata.WriteWord(frag, 0);
			frag.Write(t, 0, t.Length);
			byte[] cookie = new byte[8];
			this.rnd.NextBytes(cookie);
			// A new random cookie is used per message. There is no online check here: PacketSend
			// drops the packet while there is no connection.
			SendSnac(4, 0x06, Concat(cookie, new byte[] { 0, 1 }, Buid(uin), Tlv(2, frag.ToArray()), Tlv(3, new byte[0]), Tlv(6, new byte[0])));
		}

		/// <summary>
		/// Tells uin that it was added to this list (a channel-4 "added" message).
		/// </summary>
		public void SendAddedcontact(string uin) {
			if (!this.online) return;
			MemoryStream m = new MemoryStream();
			// Own UIN, then type 0x0C at body offset 4, where IncomingIcbm's channel-4 branch
			// reads the type byte.
			bindata.WriteRDWord(m, Convert.ToUInt32(this.loginUIN));
			m.Write(new byte[] { 0x0C, 0, 1, 0, 0 }, 0, 5);
			byte[] cookie = new byte[8];
			this.rnd.NextBytes(cookie);
			SendSnac(4, 0x06, Concat(cookie, new byte[] { 0, 4 }, Buid(uin), Tlv(5, m.ToArray()), Tlv(6, new byte[0])));
		}

		public void SendAuthRequest(ContactItem ci, string reason) {
			// A null reason is sent as an empty UTF-8 string, length-prefixed and followed by a
			// zero word.
			byte[] r = Encoding.UTF8.GetBytes(reason == null ? string.Empty : reason);
			MemoryStream ms = new MemoryStream();
			bindata.WriteWord(ms, r.Length);
			ms.Write(r, 0, r.Length);
			bindata.WriteWord(ms, 0);
			SendSnac(0x13, 0x18, Concat(Buid(ci.ID), ms.ToArray()));
		}

		public void SendAuthReply(ContactItem ci, string reason, bool grant) {
			byte[] r = Encoding.UTF8.GetBytes(reason == null ? string.Empty : reason);
			MemoryStream ms = new MemoryStream();
			// The flag is 1 to grant and 0 to deny, as the 13/1B case in HandleSnac reads it.
			ms.WriteByte((byte)(grant ? 1 : 0));
			bindata.WriteWord(ms, r.Length);
			ms.Write(r, 0, r.Length);
			SendSnac(0x13, 0x1A, Concat(Buid(ci.ID), ms.ToArray()));
		}

		public void RequestInfo(ContactItem ci) {
			if (!this.online) return;
			mChatContactInfo info = new mChatContactInfo();
			info.ci = ci;
			MemoryStream u = new MemoryStream();
			// The contact ID must be a number, or Convert.ToUInt32 throws.
			bindata.WriteRDWord(u, Convert.ToUInt32(ci.ID));
			// the key is the sequence number the request takes
			lock (this.sendLock) {
				// Meta takes meta_seq under this same lock, so no other request can claim the
				// number between the store and the increment.
				this.info_pending[this.meta_seq] = info;
				SendSnac(0x15, 0x02, Meta(0x07D0, (ushort)0x04D0, u.ToArray()));
			}
		}
		#endregion

		#region new UIN registration
		/// <summary>
		/// Asks the login server for a captcha image; OnGetUINImage gets it as a MemoryStream.
		/// </summary>
		public void GetUINImage() {
			Thread t = new Thread(new ThreadStart(delegate {
				try {
					// A previous registration connection is closed; the new one stays open for
					// SendNewUINData.
					if (this.regsock != null) this.regsock.Close();
					this.regsock = Open(this.loginServer, Convert.ToInt32(this.loginPort));
					NetworkStream s = this.regsock.GetStream();
					ReadFlap(s);
					RawFlap(s, 1, new byte[] { 0, 0, 0, 1 });
					RawFlap(s, 2, Snac(0x17, 0x0C, new byte[0]));
					// The image arrives in TLV 2 of the reply; the handler gets its bytes as a
					// MemoryStream.
					TLVData image = new TLVList(SnacBody(ReadFlap(s)))[2];
					if (image == null) throw new IOException("no image");
					if (this.OnGetUINImage != null) this.OnGetUINImage(new MemoryStream(image.value));
				} catch (Exception e) {
					ConfigParser.Instance.ALog("icq captcha: " + e.Message);
					if (this.OnErrorGetUINImage != null) this.OnErrorGetUINImage(e.Message);
				}
			}));
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// Registers a UIN with the password and the captcha text; OnGetUINImage gets the new UIN
		/// as a string.
		/// </summary>
		public void SendNewUINData(string pass, string captcha) {
			Thread t = new Thread(new ThreadStart(delegate {
				try {
					// Needs the connection opened by GetUINImage; without it the exception goes to
					// OnErrorGetUINImage.
					NetworkStream s = this.regsock.GetStream();
					MemoryStream p = new MemoryStream();
					// The password is sent as a length word that counts the final NUL, then its
					// ASCII bytes, then the NUL.
					bindata.WriteRWord(p, (ushort)(pass.Length + 1));
					p.Write(Ascii(pass), 0, pass.Length);
					p.WriteByte(0);
					RawFlap(s, 2, Snac(0x17, 0x04, Concat(Tlv(1, p.ToArray()), Tlv(9, Ascii(captcha)))));
					byte[] r = ReadFlap(s);
					this.regsock.Close();
					// Only a reply whose subtype word is 0x05 is read; TLV 1 must hold at least 4
					// bytes.
					TLVData ut = bindata.ReadWord(r, 2) == 0x05 ? new TLVList(SnacBody(r))[1] : null;
					if (ut == null || ut.value.Length < 4) throw new IOException("registration refused");
					byte[] uin = ut.value;
					// The UIN is read little-endian; for example, the bytes 01 02 03 04 give
					// 0x04030201.
					uint n = (uint)(uin[0] | uin[1] << 8 | uin[2] << 16 | uin[3] << 24);
					if (this.OnGetUINImage != null) this.OnGetUINImage(n.ToString());
				} catch (Exception e) {
					ConfigParser.Instance.ALog("icq register: " + e.Message);
					if (this.OnErrorGetUINImage != null) this.OnErrorGetUINImage(e.Message);
				}
			}));
			t.IsBackground = true;
			t.Start();
		}
		#endregion

		private static byte[] Hex(string s) {
			// Two hex digits make one byte; an odd final digit is ignored.
			byte[] b = new byte[s.Length / 2];
			for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
			return b;
		}
	}
}
