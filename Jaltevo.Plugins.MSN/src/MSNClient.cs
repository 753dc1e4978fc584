/*
 * Runs a line-based chat protocol client over TCP sockets. Connect starts a connector thread; its
 * connect event builds the shared receiver and sender and runs the login sequence, then the
 * after-login sequence and the main receive loop, and finally sends an NLN status. Packets from
 * the main server are dispatched by command word, raise contact, status and message events, and
 * are then forwarded unchanged to OnReceivePacket. An outgoing message waits in a table keyed by
 * its XFR transaction id until the matching reply opens a separate connection that authenticates,
 * calls the contact and sends the text on JOI. An incoming RNG opens its own connection and
 * delivers the first non-typing MSG.
 */
using System;
using System.IO;
using System.Collections;
using System.Net.Sockets;
using System.Threading;

using System.Security.Cryptography;


namespace Jaltevo.Plugins.MSN
{
	/// <summary>
	/// Flow control of MSN program
	/// </summary>
	public class MSNClient
	{

		public Socket server_socket;
		private MSNServerSender server_sender;
		private MSNServerReceiver receiver;
		private bool _authentificated = false;

		public event MSNEventPacket OnReceivePacket;
		public event MSNEvent OnNetworkError;
		public event MSNEvent OnReceiveMessage;
		public event MSNEvent OnChangeProtocolStatus;
		public event MSNEvent OnGetContactListElem;
		public event MSNEvent OnChangeContactStatus;


		/// <summary>
		/// Each read atomically increments and returns the next id, so reading it twice uses up two
		/// ids; right after Connect resets the counter to 1, the first read yields 2.
		/// </summary>
		public int sequence
		{
			get
			{
				return Interlocked.Increment (ref this._sequence);
			}
		}

		public bool Authentificated
		{
			get
			{
				return this._authentificated;
			}
		}

		public string passport = "";
		public string password = "";
		public string server = "";
		public int port;
		public string nexus_url = "";
		public string login_url = "";

		int _sequence = 1;

		/// <summary>
		/// Pending outgoing messages keyed by transaction id; the wrapper is synchronized because
		/// SendMessage, the receive loop and connector threads reach it from different threads.
		/// </summary>
		Hashtable messages = Hashtable.Synchronized (new Hashtable ());

		public void Connect ()
		{
			// Reset before connecting so each new session numbers its commands from the start
			// again.
			this._sequence = 1;
			MSNClientServerConnector connector = new MSNClientServerConnector ();
			connector.server = this.server;
			connector.port = this.port;
			connector.OnNetworkError +=
				new MSNEvent (connector_OnNetworkError);
			connector.OnServerConnect +=
				new MSNEvent (connector_OnServerConnect);
			// Connecting runs on its own thread, so Connect returns at once and results arrive
			// only through the connector's events.
			Thread thr = new Thread (new ThreadStart (connector.ConnectToServer));
			thr.Start ();
		}

		/// <summary>
		/// Clears the authenticated flag, closes the main receiver, then closes the receiver of
		/// each pending message that has a receive thread; any exception, such as a null receiver
		/// before any connection, is swallowed.
		/// </summary>
		public void SrvDisconnect ()
		{
			try
			{
				this._authentificated = false;
				this.receiver.Close ();
				foreach (MSNMessageSend m in this.messages.Values)
				{
					if (m.thread != null)
						m.receiver.Close ();
				}
			}
			catch {}
		}


		#region Connecting
		/// <summary>
		/// Receiver and sender share the one socket; the receive loop is not started here but only
		/// after a successful login, so during login the login sequence drives the receiver itself.
		/// </summary>
		private void connector_OnServerConnect (object Sender, object args)
		{
			this.server_socket = (Socket) args;

			this.receiver = new MSNServerReceiver ();
			this.receiver.ServerSocket = this.server_socket;
			this.receiver.OnReceivePacket += new MSNEventPacket (this.receiver_OnReceivePacket);
			this.receiver.OnNetworkError += new MSNEvent (this.connector_OnNetworkError);
			
			this.server_sender = new MSNServerSender ();
			this.server_sender.ServerSocket = this.server_socket;

			MSNLoginSequence login = new MSNLoginSequence ();
			login.receiver = this.receiver;
			login.sender = this.server_sender;
			login.owner = this;
			login.OnSuccessLogin +=
				new MSNEvent (login_sequence_OnSuccessLogin);
			login.OnNetworkError +=
				new MSNEvent (connector_OnNetworkError);

			Thread thr = new Thread (new ThreadStart (login.StartLoginSequence));
			thr.Start ();
			return;
		}

		/// <summary>
		/// The after-login sequence and the main receive loop each start on their own thread and
		/// run concurrently.
		/// </summary>
		private void login_sequence_OnSuccessLogin (object Sender, object args)
		{
			this._authentificated = true;
			MSNAfterLoginSequence login = new MSNAfterLoginSequence ();
			login.receiver = this.receiver;
			login.sender = this.server_sender;
			login.owner = this;
			login.OnSuccessAfterLogin +=
				new MSNEvent (login_sequence_OnSuccessAfterLogin);

			Thread thr = new Thread (new ThreadStart (login.StartAfterLoginSequence));
			thr.Start ();

            Thread receiver_thread = new Thread (new ThreadStart (this.receiver.StartReceiver));
			receiver_thread.Start ();
		}

		private void login_sequence_OnSuccessAfterLogin (object Sender, object args)
		{
			// Sent once the after-login sequence reports success, so NLN is the first status the
			// server sees for this session.
			string send_string = "CHG {0} {1} 0\r\n";
			send_string = String.Format (send_string, this.sequence, "NLN");
			this.server_sender.Send (send_string);
		}
		#endregion

		#region Core
		/// <summary>
		/// Every packet, whether or not a case below handles it, is forwarded to OnReceivePacket
		/// after the switch.
		/// </summary>
		private void receiver_OnReceivePacket (object Sender, MSNPacket packet)
		{
			switch (packet.command)
			{
				case "CHL":
					this.Response_CHL (packet);
					break;
				case "ILN":
					this.Parse_ILN (packet);
					break;
				case "LST":
					this.Parse_LST (packet);
					break;
				case "RNG":
					this.Parse_RNG (packet);
					break;
				case "XFR":
					// Only XFR replies whose third field is SB are handled; others fall through to
					// the generic event.
					if (packet.parsed[2] == "SB")
						this.Parse_XFR_SB (packet);
					break;
				case "NLN":
					this.Parse_NLN (packet);
					break;
				case "CHG":
					if (this.OnChangeProtocolStatus != null)
						this.OnChangeProtocolStatus (this, packet.parsed[2]);
					break;
				case "FLN":
					MSNContact contact = new MSNContact ();
					// The passport field has its line ending stripped before use, and the status
					// is taken from field 0.
					contact.passport = packet.parsed[1].Replace ("\r\n", "");
					contact.status = packet.parsed[0];
					if (OnChangeContactStatus != null)
						OnChangeContactStatus (this, contact);
					break;
			}

			if (this.OnReceivePacket != null)
				this.OnReceivePacket (this, packet);
		}
		#region CHL
		private void Response_CHL (MSNPacket packet)
		{
			string send_string = "QRY {0} {1} 32\r\n{2}";

			MD5 md5 = MD5.Create ();

			// The fixed key is appended to the challenge with its line ending removed, and the
			// ASCII bytes are MD5-hashed; the 16 hash bytes become 32 lowercase hex characters,
			// which is why the QRY length field is 32 and the payload follows without a trailing
			// line ending.
			string to_hash = packet.parsed[2].Replace ("\r\n", "") + "YOUR_CLIENT_KEY";
			byte[] to_hash_bytes = System.Text.Encoding.ASCII.GetBytes (to_hash);
			byte[] hash = md5.ComputeHash (to_hash_bytes);
			string hex_hash = "";
			for (int i = 0; i < hash.Length; i++)
				hex_hash += this.ByteToHex (hash[i]);
			send_string =
				String.Format (send_string, this.sequence, "YOUR_CLIENT_ID", hex_hash);
			this.server_sender.Send (send_string);
		}
		#endregion
		
		#region ILN
		private void Parse_ILN (MSNPacket packet)
		{
			MSNContact contact = new MSNContact ();
			// Fields 2, 3 and 4 hold status, passport and display name.
			contact.passport = packet.parsed[3];
			contact.status = packet.parsed[2];
			contact.name = packet.parsed[4];
			if (OnChangeContactStatus != null)
				OnChangeContactStatus (this, contact);
		}
		#endregion

		#region NLN
		private void Parse_NLN (MSNPacket packet)
		{
			// A status line naming our own passport reports our protocol status; any other
			// passport is a contact's change.
			if (packet.parsed[2] == this.passport)
			{
				if (OnChangeProtocolStatus != null)
					OnChangeProtocolStatus (this, packet.parsed[1]);
			}
			else
			{
				MSNContact contact = new MSNContact ();
				contact.passport = packet.parsed[2];
				contact.status = packet.parsed[1];
				contact.name = packet.parsed[3];
				if (OnChangeContactStatus != null)
					OnChangeContactStatus (this, contact);
			}
		}
		#endregion

		#region LST
		private void Parse_LST (MSNPacket packet)
		{
			MSNContact contact = new MSNContact ();
			// Substring(2) drops the first two characters of the field and throws if it is shorter
			// than two.
			contact.passport = packet.parsed[1].Substring (2);
			if (OnGetContactListElem != null)
				OnGetContactListElem (this, contact);
		}
		#endregion

		#region SendMessage

		public void SendMessage (string passport, string txt)
		{
			string send_string = "XFR {0} SB\r\n";
			// One id is taken and the message is stored under it before sending, so the XFR reply
			// carrying that id can find it; Add throws if the id is already present.
			int transaction_id = this.sequence;
			send_string = String.Format (send_string, transaction_id);
			MSNMessageSend mss = new MSNMessageSend ();
			mss.passport = passport;
			mss.text = txt;
			mss.transaction_id = transaction_id;
			this.messages.Add (transaction_id, mss);
			this.server_sender.Send (send_string);
		}

		#region XFR
		private void Parse_XFR_SB (MSNPacket packet)
		{
			// parse authorization info
			MSNMessageSend mss = (MSNMessageSend) this.messages[packet.TransactionID];
			// Replies whose id matches no pending message are ignored.
			if (mss == null)
				return;

			mss.auth_data = packet.parsed[5].Replace ("\r\n", "");
			string[] server_params = packet.parsed[3].Split (':');

			MSNClientServerConnector connector = new MSNClientServerConnector ();
			connector.server = "";
			connector.server_ip = server_params[0];
			connector.port = System.Convert.ToInt32 (server_params[1]);
			connector.OnServerConnect +=
				new MSNEvent (sb_connector_OnServerConnect);
			connector.ThreadData = mss;
			Thread thr = new Thread (new ThreadStart (connector.ConnectToServer));
			thr.Start ();
		}

		/// <summary>
		/// This connection keeps its own counter in mss, separate from the main one: USR uses 1,
		/// CAL 2 and MSG 3.
		/// </summary>
		private void sb_connector_OnServerConnect (object Sender, object args)
		{
			Socket server_socket = (Socket) args;
			MSNMessageSend mss = (MSNMessageSend) ((MSNClientServerConnector) Sender).ThreadData;
			mss.sender = new MSNServerSender ();
			mss.sender.ServerSocket = server_socket;
			string send_string = "USR {0} {1} {2}\r\n";
			send_string = String.Format (send_string,
				mss.sequence, this.passport, mss.auth_data);
			mss.sender.Send (send_string);
			mss.sequence++;

			mss.receiver = new MSNServerReceiver ();
			// The owner link lets sb_recv_OnReceivePacket find this message's session from the
			// packet's sender.
			mss.receiver.owner = mss;
			mss.receiver.ServerSocket = server_socket;
			mss.receiver.OnReceivePacket += new MSNEventPacket (this.sb_recv_OnReceivePacket);

			Thread receiver_thread = new Thread (new ThreadStart (mss.receiver.StartReceiver));
			mss.receiver.thread = receiver_thread;
			// Setting mss.thread marks the session as live, which is what SrvDisconnect checks
			// before closing its receiver.
			mss.thread = receiver_thread;
			receiver_thread.Start ();
		}
		#endregion

		#region SB connection data
		/// <summary>
		/// USR OK triggers CAL to the target passport, JOI from that passport sends the text, and
		/// BYE closes the connection.
		/// </summary>
		private void sb_recv_OnReceivePacket (object Sender, MSNPacket packet)
		{
			MSNMessageSend mss = (MSNMessageSend) ((MSNServerReceiver) Sender).owner;
			switch (packet.command)
			{
				case "USR":
					if (packet.parsed[2] == "OK")
					{
						//send CAL
						string send_string = "CAL {0} {1}\r\n";
						send_string = String.Format (send_string, mss.sequence, mss.passport);
						mss.sequence++;
						mss.sender.Send (send_string);
					}
					break;
				case "JOI":
					if (packet.parsed[1] == mss.passport)
						this.sb_SendMessage (mss);
					break;
				case "BYE":
					mss.receiver.Close ();
					break;
			}
		}

		private void sb_SendMessage (MSNMessageSend msend)
		{
			string send_string = "MSG {0} N {1}\r\n";
			string body = "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=Arial; EF=; CO=0; CS=0; PF=31\r\n\r\n{0}";
			body = String.Format (body, msend.text);
			// The length counts UTF-8 bytes of the body, not characters: each "é" counts as 2.
			int body_length = System.Text.Encoding.UTF8.GetByteCount (body);
			send_string = String.Format (send_string, msend.sequence, body_length);
			msend.sequence++;
			// After the message, OUT ends the session, the receiver is closed and the entry is
			// removed, so the transaction id no longer matches anything.
			msend.sender.SendUTF8 (send_string + body);
			msend.sender.Send ("OUT\r\n");
			msend.receiver.Close ();
			this.messages.Remove (msend.transaction_id);
		}

		#endregion
		#endregion
		#endregion

		#region Incoming message
		//              RNG

		private void Parse_RNG (MSNPacket packet)
		{
			// The raw line is split on spaces: words[2] holds host:port, while words[1] and
			// words[4] are echoed back in ANS.
			string[] words = packet.text.Split (' ');
			string[] server_params = words[2].Split (':');

			MSNClientServerConnector connector = new MSNClientServerConnector ();
			connector.server = "";
			connector.server_ip = server_params[0];
			connector.port = System.Convert.ToInt32 (server_params[1]);
			connector.OnServerConnect +=
				new MSNEvent (rng_connector_OnServerConnect);
			connector.ThreadData = words;
			Thread thr = new Thread (new ThreadStart (connector.ConnectToServer));
			thr.Start ();
		}

		private void rng_connector_OnServerConnect (object Sender, object args)
		{
			Socket rng_socket = (Socket) args;
			MSNServerReceiver rng_recv = new MSNServerReceiver ();
			rng_recv.ServerSocket = rng_socket;
			rng_recv.OnReceivePacket += new MSNEventPacket (this.rng_recv_OnReceivePacket);
			string[] words = (string[]) ((MSNClientServerConnector) Sender).ThreadData;
			MSNServerSender rng_send = new MSNServerSender ();
			rng_send.ServerSocket = rng_socket;
			// each invitation keeps its own session: the receiver carries its sender
			rng_recv.owner = rng_send;
			int transaction_id = 1;
			string send_string = "ANS {0} {1} {2} {3}\r\n";
			// The ANS line always carries transaction id 1.
			send_string = String.Format (send_string,
				transaction_id, this.passport, words[4], words[1]);
			rng_send.Send (send_string);
			transaction_id++;
			Thread receiver_thread = new Thread (new ThreadStart (rng_recv.StartReceiver));
			rng_recv.thread = receiver_thread;
			receiver_thread.Start ();
		}

		private void rng_recv_OnReceivePacket (object Sender, MSNPacket packet)
		{
			MSNServerReceiver rng_recv = (MSNServerReceiver) Sender;
			switch (packet.command)
			{
				case "MSG":
					// a typing notice comes before the text: the session stays open for it
					if (packet.data.IndexOf ("text/x-msmsgscontrol") != -1)
						break;
					// Only the first non-typing MSG is delivered; the session is then ended with
					// OUT and closed, so later messages on it are not read.
					this.ParseIncomingMessage (packet);
					((MSNServerSender) rng_recv.owner).Send ("OUT\r\n");
					rng_recv.Close ();
					break;
				case "BYE":
					rng_recv.Close ();
					break;
			}
		}
		#endregion

		private void ParseIncomingMessage (MSNPacket packet)
		{
			MSNMessage m = new MSNMessage ();
			m.from = packet.parsed[1];
			// The message text is everything after the first blank line; empty bodies raise no
			// event.
			int header_end = packet.data.IndexOf ("\r\n\r\n");
			m.text = packet.data.Substring (header_end + 4);
			if (m.text == "")
				return;

			if (OnReceiveMessage != null)
				OnReceiveMessage (this, m);
		}

		/// <summary>
		/// Splits the byte into two nibbles, e.g. 0xAB = 171 gives high 10 and low 171 - 160 = 11,
		/// so "ab"; 0x05 keeps its leading zero as "05".
		/// </summary>
		private string ByteToHex (byte value)
		{
			byte high = (byte) (value / 0x10);
			byte low = (byte) (value - (high * 0x10));
			return this.NibbleToHex (high) + this.NibbleToHex (low);
		}
		/// <summary>
		/// Values above 15 return an empty string; ByteToHex never passes one, since each nibble is
		/// at most 15.
		/// </summary>
		private string NibbleToHex (byte nb)
		{
			if (nb < (0xa))
				return nb.ToString ();
			if (nb == (0xa))
				return "a";
			if (nb == (0xb))
				return "b";
			if (nb == (0xc))
				return "c";
			if (nb == (0xd))
				return "d";
			if (nb == (0xe))
				return "e";
			if (nb == (0xf))
				return "f";
			return "";
		}


		#region NetworkERROR
		/// <summary>
		/// Shared by the connectors, the main receiver and the login sequence: raises
		/// OnNetworkError with null args, then closes the main receiver and swallows any exception,
		/// such as when it was never created.
		/// </summary>
		private void connector_OnNetworkError (object Sender, object args)
		{
			this._authentificated = false;
			if (OnNetworkError != null)
				OnNetworkError (this, null);
			try
			{
				this.receiver.Close ();
			}
			catch {}
		}

		#endregion

		/// <summary>
		/// Requires server_sender, which exists only after a connection is made; the server's CHG
		/// reply raises OnChangeProtocolStatus through the dispatch above.
		/// </summary>
		public void SendStatus (string stat)
		{
			string send_string = "CHG {0} {1} 0\r\n";
			send_string = String.Format (send_string, this.sequence, stat);
			this.server_sender.Send (send_string);
		}
	}

	/// <summary>
	/// Per-message state for one outgoing session: sequence starts at 1 independently of the main
	/// counter, and thread and receiver stay null until that session's connection is made.
	/// </summary>
	internal class MSNMessageSend
	{
		public MSNServerReceiver receiver;
		public MSNServerSender sender;
		public Thread thread;
		public string passport = "";
		public string text = "";
		public int sequence = 1;
		public string auth_data = "";
		public int transaction_id;
	}
}
