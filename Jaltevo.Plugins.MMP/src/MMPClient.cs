/*
 * Implements a client for the MMP instant-messaging protocol over a TCP socket, feeding the chat
 * application's contact list and its notification queue. Connect first resolves the real server
 * address and then opens the socket, each on its own worker thread. Once the socket is up, a
 * receiver thread, a sender thread and a keep-alive timer thread share it. Incoming packets are
 * dispatched by type to handlers that parse them, reply where the protocol requires, and post
 * messages or status changes to Global.NotifyQueue. The server's hello acknowledgement triggers
 * the login, and pings and status changes go out only after the login acknowledgement. Every
 * outgoing packet except the ping takes the next value of a shared sequence counter.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Windows.Forms;
using mChat.Core;
using System.Threading;
namespace Jaltevo.Plugins.MMP
{
	/// <summary>
	/// Summary description for MMPClient.
	/// </summary>
	public class MMPClient
	{
		//protocol packet types
		private const ulong CS_HELLO_ACK = 0x1002;
		/// <summary>
		/// Packet type codes are matched against MMPPacket.msg in srvrecv_OnReceivePacket or passed
		/// to MMPClientPacketBuilder; only the types listed in that switch are ever handled on
		/// receipt.
		/// </summary>
		private const ulong CS_LOGIN_ACK = 0x1004;
		private const ulong CS_LOGIN_REJ = 0x1005;
		private const ulong CS_PING = 0x1006;
		private const ulong CS_MESSAGE = 0x1008;
		private const ulong CS_MESSAGE_ACK = 0x1009;
		private const ulong CS_USER_STATUS = 0x100F;
		private const ulong CS_MESSAGE_RECV = 0x1011;
		private const ulong CS_CONNECTION_PARAMS = 0x1014;
		private const ulong CS_USER_INFO = 0x1015;
		private const ulong CS_ADD_CONTACT = 0x1019;
		private const ulong CS_OFFLINE_MESSAGE_ACK = 0x101D;
		private const ulong CS_DELETE_OFFLINE_MESSAGE = 0x101E;
		private const ulong CS_AUTHORIZE = 0x1020;
		private const ulong CS_CHANGE_STATUS = 0x1022;
		private const ulong CS_MAILBOX_STATUS = 0x1033;
		private const ulong CS_CONTACT_LIST2 = 0x1037;
		private const ulong CS_LOGIN2 = 0x1038;
		private const ulong CS_SMS = 0x1039;
		private const ulong CS_SENT_SMS = 0x1040;
		private const ulong CS_UNREAD_MAIL = 0x1048;

		//user statuses
		private const ulong STATUS_OFFLINE = 0x00000000;
		/// <summary>
		/// Wire values for contact and own status; the contact-list and user-status handlers map
		/// them onto mChatProtocolStatus.
		/// </summary>
		private const ulong STATUS_ONLINE = 0x00000001;
		private const ulong STATUS_AWAY = 0x00000002;
		private const ulong STATUS_INVISIBLE = 0x80000000;

		//message flags
		private const ulong MESSAGE_FLAG_NORECV = 0x00000004;
		/// <summary>
		/// Bits tested against the flags field of an incoming message in MRIM_CS_MESSAGE_ACK.
		/// </summary>
		private const ulong MESSAGE_FLAG_SMS = 0x00000008;
		private const ulong MESSAGE_FLAG_NOTIFY = 0x00000400;

		/// <summary>
		/// Plugin that owns this client; its protocol ID and the plugin object itself are used to
		/// look up and create contacts.
		/// </summary>
		public mChatProtocolPlugin owner;//protocol plugin-owner
		//connection
		public string ConnectServer = "mrim.mail.ru";
		public int ConnectPort = 2042;

		/// <summary>
		/// Worker threads started in MMPClientServerConnector_OnServerConnect; the sender thread is
		/// also handed to the sender object.
		/// </summary>
		private Thread SenderThread, ReceiverThread, TimerThread;
		private MMPClientServerReceiver srvrecv;
		private MMPClientServerSender srvsend;
		private MMPClientTimer srvtimer;
		/// <summary>
		/// Backing counter for sequence; it starts at zero, so the first packet gets 1.
		/// </summary>
		private ulong _sequence;

		/// <summary>
		/// Number of seconds subtracted from the server's ping period, so that keep-alives go out a
		/// little early.
		/// </summary>
		public int ka_offset;

		/// <summary>
		/// Set only after all three worker threads are running and the first packet is queued;
		/// SrvDisconnect clears it.
		/// </summary>
		private bool _connected;//reflects connection established using <c>Connect()</c> method
		public bool Connected{get{return _connected;}}
		/// <summary>
		/// When true, the three mailbox handlers (user info, unread mail, mailbox status) return
		/// without posting anything.
		/// </summary>
		public bool DisableMailNotify=false;

		private bool _authentificated;//reflects login is complete
		public bool Authentificated{get{return _authentificated;}}

		/// <summary>
		/// Account name and password, sent as the first two fields of the login packet.
		/// </summary>
		public string _username = "";
		public string _userpass = "";
		/// <summary>
		/// Localized strings read once, when the object is built; mrim_ident is sent in the login
		/// and the others make up mailbox notices.
		/// </summary>
		private string mrim_ident = ConfigParser.Instance.GetLangValue("[plug.mmp]mrim_ident");
		private string messages_preamble_beforenick = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_preamble_beforenick");
		private string messages_preamble_afternick = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_preamble_afternick");
		private string messages_total = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_total");
		private string messages_nounread = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_nounread");
		private string messages_nomes = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_nomes");
		private string messages_preamble_wonick = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_preamble_wonick");
		private string messages_unread5 = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_unread5");
		private string messages_unread1 = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_unread1");
		private string messages_unread21 = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_unread21");
		private string messages_unread2 = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_unread2");
		private string messages_new = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_new");
		private string messages_from = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_from");
		private string messages_subj = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_subj");
		private string messages_date = ConfigParser.Instance.GetLangValue("[plug.mmp]messages_date");

		public MMPClient()
		{

		}

		#region Connection control

		/// <summary>
		/// Connect to server; in-deep network code
		/// </summary>
		public void Connect()
		{
			// Resolution runs on its own thread; on success it raises OnGetRealServer with the
			// address string, which continues the chain below.
			MMPClientRealServerGet serverGet = new MMPClientRealServerGet();
			serverGet.OnGetRealServer += new MMPEvent(MMPClientRealServerGet_OnGetRealServer);
			serverGet.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
			serverGet.ConnectPort = ConnectPort;
			serverGet.ConnectServer = ConnectServer;
			Thread thr = new Thread(new ThreadStart(serverGet.GetServer));
			thr.Start();
		}
		/// <summary>
		/// Pre-increments on every read, so each call yields a new value; reading it only for
		/// logging would still use up a number.
		/// </summary>
		private ulong sequence{get{return (++this._sequence);}}
		/// <summary>
		/// Second step of connecting: opens a socket to the resolved address on another thread;
		/// OnServerConnect passes the Socket on.
		/// </summary>
		private void MMPClientRealServerGet_OnGetRealServer(object Sender, object args)
		{
			MMPClientServerConnector connector = new MMPClientServerConnector();
			connector.RealAddr = (string)args;
			connector.OnServerConnect += new MMPEvent(MMPClientServerConnector_OnServerConnect);
			connector.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
			Thread thr = new Thread(new ThreadStart(connector.ConnectToServer));
			thr.Start();
		}

		/// <summary>
		/// Final step: all three workers share one socket, and any of them reports failures through
		/// ServerData_OnNetworkError.
		/// </summary>
		private void MMPClientServerConnector_OnServerConnect(object Sender, object args)
		{
			Socket socket = (Socket)args;

			this.srvrecv = new MMPClientServerReceiver();
			this.srvrecv.ServerSocket = socket;
			this.srvrecv.OnReceivePacket += new MMPEventPacket(srvrecv_OnReceivePacket);
			this.srvrecv.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
			// The receiver is started before the sender, so the reply to the first packet has a
			// handler ready.
			this.ReceiverThread = new Thread(new ThreadStart(srvrecv.StartReceiving));
			this.ReceiverThread.Start();

			this.srvsend = new MMPClientServerSender();
			this.srvsend.ServerSocket = socket;
			this.srvsend.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
			this.SenderThread = new Thread(new ThreadStart(srvsend.SendQueue));
			// The sender holds a reference to its own thread.
			this.srvsend.SenderThread = this.SenderThread;
			this.SenderThread.Start();

			this.srvtimer = new MMPClientTimer();
			this.srvtimer.OnTick += new MMPEvent(SendServerAliveTick);
			// The timer's Interval is set later, from the hello acknowledgement; until then it
			// runs with whatever default MMPClientTimer has.
			this.TimerThread = new Thread(new ThreadStart(srvtimer.Start));
			this.TimerThread.Start();

			//let's send CS_HELLO packet to server
			MMPPacket pack = new MMPPacket();
			// The packet comes from the parameterless MMPPacket constructor; only its sequence
			// number is set here, and the server's reply drives the login.
			pack.seq = sequence;
			srvsend.SendPacket(pack);

			_connected=true;
		}
		/// <summary>
		/// Called at time specified in CS_HELLO_ACK and teared down when not.
		/// </summary>
		private void SendServerAliveTick(object Sender, object args)
		{
			// Ticks before the login is acknowledged, or after a disconnect, send nothing.
			if(this._authentificated)
			{
				MMPPacket pack = new MMPPacket(CS_PING);
				this.srvsend.SendPacket(pack);
			}
		}

		/// <summary>
		/// Runs for every complete packet the receiver parses; unknown packet types are dropped
		/// silently.
		/// </summary>
		private void srvrecv_OnReceivePacket(object Sender, MMPPacket packet)
		{
			switch(packet.msg)
			{
				case CS_HELLO_ACK:
					this.MRIM_CS_HELLO_ACK(packet);
					break;
				// Connection parameters carry the ping period at the same offset, so they reuse
				// the hello handler, which only re-logs in while not authenticated.
				case CS_CONNECTION_PARAMS:
					this.MRIM_CS_HELLO_ACK(packet);
					break;
				case CS_LOGIN_ACK:
					this.MRIM_CS_LOGIN_ACK(packet);
					break;
				case CS_LOGIN_REJ:
					this.MRIM_CS_LOGIN_REJ(packet);
					break;
				case CS_MESSAGE_ACK:
					this.MRIM_CS_MESSAGE_ACK(packet);
					break;
			
				case CS_CONTACT_LIST2:
					this.MRIM_CS_CONTACT_LIST2(packet);
					break;
				case CS_USER_STATUS:
					this.MRIM_CS_USER_STATUS(packet);
					break;
				case CS_MAILBOX_STATUS:
					this.MRIM_CS_MAILBOX_STATUS(packet);
					break;
				case CS_SENT_SMS:
					this.MRIM_CS_SENT_SMS(packet);
					break;
				case CS_USER_INFO:
					this.MRIM_CS_USER_INFO(packet);
					break;
				case CS_UNREAD_MAIL:
					this.MRIM_CS_UNREAD_MAIL(packet);
					break;
				case CS_OFFLINE_MESSAGE_ACK:
					this.MRIM_CS_OFFLINE_MESSAGE_ACK(packet);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Shared by the resolver, connector, receiver and sender; the Sender type decides whether
		/// the user is told about the error.
		/// </summary>
		private void ServerData_OnNetworkError(object Sender, object args)
		{
			//a link that was up, or a connect that failed; not the echo of our own SrvDisconnect
			bool lost = this._connected || Sender is MMPClientRealServerGet || Sender is MMPClientServerConnector;
			// SrvDisconnect clears _connected before shutting down the socket, so a receiver error
			// caused by that shutdown arrives with _connected false and is not reported as lost.
			if (this._connected)
				SrvDisconnect(false);
			// The offline state is posted in every case, including the shutdown echo; only the
			// error message depends on lost.
			this.SendProtocolOnlineStatus(mChatProtocolStatus.Offline,0);
			mChatNetworkErrorMessage emsg = new mChatNetworkErrorMessage();
			emsg.status=mChatNetworkStatus.NetworkError;
			emsg.ErrorString = "network error";
			emsg.protocol="MMP";
			if (lost)
				Global.NotifyQueue.onNetworkError(emsg);
		}
		#endregion

		#region Protocol logic
		/// <summary>
		/// Handles both hello acknowledgement and connection parameters; example: a period of 30
		/// and ka_offset 5 give a 25000 ms timer interval.
		/// </summary>
		private void MRIM_CS_HELLO_ACK(MMPPacket packet)
		{
			ulong pingPeriod = this.srvrecv.Read_ULONG(packet.packetdata, 0);
			//got PingPeriod, subtract some seconds
			pingPeriod = pingPeriod - (ulong)ka_offset;
			this.srvtimer.Interval=(int)pingPeriod*1000;
			// Without this check, a later connection-parameters packet would send the login a
			// second time.
			if(!this._authentificated)
			{
				// Login field order: user name, password, initial online status, client ident; the
				// server answers with login ack or login reject.
				MMPClientPacketBuilder m = new MMPClientPacketBuilder(CS_LOGIN2,sequence);
				m.AddLPS(this._username);
				m.AddLPS(this._userpass);
				m.AddUL(STATUS_ONLINE);
				m.AddLPS(mrim_ident);
				srvsend.SendPacket(m);
			}
		}

		/// <summary>
		/// From here on, the timer sends pings and SendStatus is allowed.
		/// </summary>
		private void MRIM_CS_LOGIN_ACK(MMPPacket packet)
		{
			_authentificated=true;
			SendProtocolOnlineStatus(mChatProtocolStatus.Online,0);
		}

		private void MRIM_CS_LOGIN_REJ(MMPPacket packet)
		{
			// The reject reason is read as a length-prefixed string at offset 0.
			string farewell = this.srvrecv.Read_LPS(packet.packetdata, 0);
			
		}

		/// <summary>
		/// Incoming message layout: message id, flags, sender, text, then one reserved string that
		/// is read but not used.
		/// </summary>
		private void MRIM_CS_MESSAGE_ACK(MMPPacket packet)
		{
			int offset = 0;
			ulong msgid = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			ulong flags = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);

			bool bSMS        = ((flags & MESSAGE_FLAG_SMS       ) != 0);
			// A message without the no-receipt flag must be confirmed with CS_MESSAGE_RECV,
			// carrying the sender and the message id.
			bool saveToArchive 	 = ((flags & MESSAGE_FLAG_NORECV  ) ==0);

			string mfrom = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			string mtext = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			this.srvrecv.Read_LPS(packet.packetdata, ref offset);//reserved string

			if(saveToArchive)
			{
				//CS_MESSAGE_RECV packet
				MMPClientPacketBuilder m = new MMPClientPacketBuilder(CS_MESSAGE_RECV,sequence);
				m.AddLPS(mfrom);
				m.AddUL(msgid);
				srvsend.SendPacket(m);
			}
			//lets display a message
			if(((flags & MESSAGE_FLAG_NOTIFY)==0))
			{
				mChatProtocolPlugin cp = owner;
				// A sender containing '@' after its first character is treated as a user address;
				// anything else is routed to the fixed "mail.ru" contact.
				if(mfrom.IndexOf("@")>0)
				{
					// Unknown senders are added on the fly so that the message always has a
					// contact to attach to.
					ContactItem ci = Global.Contacts.Find(mfrom,cp.GetProtocolID());
					if(ci==null)
					{
						//add contact to internal list
						ci = Global.Contacts.Add(mfrom,mfrom,cp,true);
					}
					
					mChatMessage msg = new mChatMessage();
					msg.frommsg = ci;
					// Embedded NUL characters are removed before display.
					msg.msgtext = mtext.Replace("\0","");
					msg.msgtime = DateTime.Now.ToShortTimeString();
					if(bSMS)
						msg.type = mChatMessageType.SMS;
					msg.direction = mChatMessageDirection.Incoming;

					Global.NotifyQueue.onIncomingMessage(msg);
				}
				else
				{
					//mailru
					ContactItem ci = Global.Contacts.Find("mail.ru",cp.GetProtocolID());
					if(ci==null)
					{
						//add contact to internal list
						ci = Global.Contacts.Add("mail.ru","mail.ru",cp,true);
					}

					mChatMessage msg = new mChatMessage();
					msg.frommsg = ci;
					// The non-address sender text is kept by prefixing it to the body, e.g.
					// "Service. Hello".
					msg.msgtext = mfrom+". "+mtext;
					msg.msgtime = DateTime.Now.ToShortTimeString();
					msg.direction = mChatMessageDirection.Incoming;

					Global.NotifyQueue.onIncomingMessage(msg);
				}
			}
		}
		/// <summary>
		/// Grants authorization to the given address; used only from SendAuthMessage.
		/// </summary>
		private void MRIM_CS_AUTHORIZE(string email)
		{
			MMPClientPacketBuilder mb = new MMPClientPacketBuilder(CS_AUTHORIZE,sequence);
			mb.AddLPS(email);
			srvsend.SendPacket(mb);
		}
		/// <summary>
		/// Packet layout: status, group count, group field mask, contact field mask, then that many
		/// groups, then contacts until the data ends.
		/// </summary>
		private void MRIM_CS_CONTACT_LIST2(MMPPacket packet)
		{
			bool sendContactListChanged = false;
			int offset = 0;
			ulong status = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			ulong groups_number = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			string group_mask = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			string fields_mask = this.srvrecv.Read_LPS(packet.packetdata, ref offset);

			ArrayList group_fields = new ArrayList();
			ArrayList contact = new ArrayList();
			Hashtable groupstable = new Hashtable();

			//parse group info into temporary hashtable
			for(ulong i=0;i<groups_number && offset<packet.packetdata.Length;i++)
			{
				ReadMask(group_mask,group_fields,packet,ref offset);
				// A group needs a numeric id first and a name second; a group that does not match
				// is skipped, and its list is cleared so the next group starts empty.
				if(group_fields.Count<2 || !(group_fields[0] is ulong) || !(group_fields[1] is string))
				{
					group_fields.Clear();
					continue;
				}
				MMPClientContactGroup group = new MMPClientContactGroup();
				group.name = (string)group_fields[1];
				group.id = (ulong)group_fields[0];
				// Duplicate ids are bumped to the next free key; e.g. two groups with id 0 are
				// stored as 0 and 1.
				while(groupstable[group.id]!=null)
					group.id++;
				groupstable.Add(group.id,group);
				group_fields.Clear();
			}

			// Contacts are read with the contact mask until the data is exhausted.
			while(offset<packet.packetdata.Length)//parse contact
			{
				int contact_start = offset;
				ReadMask(fields_mask,contact,packet,ref offset);
				// If the mask reads nothing (for example an empty mask), the offset stops moving
				// and the loop would never end, so parsing stops.
				if(offset<=contact_start)
					break;
				// Expected fields: 1 group id, 2 address, 3 nickname, 5 status; field 0 is stored
				// as-is as ServerID. Contacts with fewer than six fields or wrong types are
				// skipped.
				if(contact.Count<6 || !(contact[1] is ulong) || !(contact[2] is string)
					|| !(contact[3] is string) || !(contact[5] is ulong))
				{
					contact.Clear();
					continue;
				}
				// Only newly added contacts get server id and group options; contacts already
				// known only have their status refreshed below.
				ContactItem ci = Global.Contacts.Find((string)contact[2],owner.GetProtocolID());
				mChatProtocolPlugin cp = owner;
				if(ci==null)
				{
					sendContactListChanged=true;
					//add to internal hashtable
					ci = Global.Contacts.Add((string)contact[2],(string)contact[3],cp,false);
					ci.options["ServerID"] = contact[0].ToString();
					//get group name;
					MMPClientContactGroup agroup = (MMPClientContactGroup)groupstable[(ulong)contact[1]];
					if(agroup!=null)
					{
						ci.options["GroupName"] = agroup.name;
						ci.options["ServerGrpID"] = agroup.id.ToString();
					}
				}

				ulong cstatus = (ulong)contact[5];
				// An unrecognized status value counts as offline here, unlike MRIM_CS_USER_STATUS,
				// which counts it as online.
				if(cstatus==STATUS_OFFLINE)
				{
					ci.status = mChatProtocolStatus.Offline;
				}
				else if(cstatus==STATUS_ONLINE)
				{
					ci.status = mChatProtocolStatus.Online;
				}
				else if(cstatus==(STATUS_AWAY))
				{
					ci.status = mChatProtocolStatus.Away;
				}
				else if(cstatus==STATUS_INVISIBLE)
				{
					ci.status = mChatProtocolStatus.Invisible;
				}
				else
				{
					ci.status = mChatProtocolStatus.Offline;
				}
				contact.Clear();
			}
			// The UI is told to reload the list only if at least one contact was added.
			if(sendContactListChanged)
			{
				mChatProtocolStatusMessage msg = new mChatProtocolStatusMessage();
				msg.protocol = "MMP";
				msg.status = mChatProtocolState.ContactsChanged;
				Global.NotifyQueue.onProtocolNotify(msg);
			}
		}
		/// <summary>
		/// Helper method to read data (reference) using masks
		/// </summary>
		/// <param name="mask"></param>
		/// <param name="data"></param>
		/// <param name="packet"></param>
		/// <param name="offset"></param>
		private void ReadMask(string mask,ArrayList data,MMPPacket packet,ref int offset)
		{
			// Each mask character selects a reader: 'u' adds a ulong, 's' adds a length-prefixed
			// string, and any other character is skipped without reading. Example: "uss" appends
			// three items. Values are appended, so callers clear the list between records.
			for(int i=0;i<mask.Length;i++)
			{
				switch(mask[i])
				{
					case 'u':
						data.Add(this.srvrecv.Read_ULONG(packet.packetdata, ref offset));
						break;
					case 's':
						data.Add(this.srvrecv.Read_LPS(packet.packetdata, ref offset));
						break;
					default:
						continue;
				}
				
			}
		}
		/// <summary>
		/// Status change of one contact: status value, then address; unknown addresses are added to
		/// the list.
		/// </summary>
		private void MRIM_CS_USER_STATUS(MMPPacket packet)
		{
			int offset = 0;
			ulong stat = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			string emailfrom = this.srvrecv.Read_LPS(packet.packetdata, ref offset);


			mChatProtocolPlugin cp = owner;
			ContactItem ci = Global.Contacts.Find(emailfrom,cp);
			if(ci==null)
			{
				//add contact to internal list
				ci = Global.Contacts.Add(emailfrom,emailfrom,cp,true);
			}
			switch(stat)
			{
				case STATUS_OFFLINE:
					ci.status = mChatProtocolStatus.Offline;
					break;
				case STATUS_INVISIBLE:
					ci.status = mChatProtocolStatus.Invisible;
					break;
				case STATUS_AWAY:
					ci.status = mChatProtocolStatus.Away;
					break;
				case STATUS_ONLINE:
					ci.status = mChatProtocolStatus.Online;
					break;
				// Any unlisted status value is shown as online.
				default:	ci.status = mChatProtocolStatus.Online;
					break;
			}
			Global.NotifyQueue.onContactChangeStatus(ci);
		}

		/// <summary>
		/// An offline message carries a 64-bit id as two 32-bit halves and a text block; the same
		/// two halves are sent back to delete it from the server.
		/// </summary>
		private void MRIM_CS_OFFLINE_MESSAGE_ACK(MMPPacket packet)
		{
			int offset = 0;
			//uidl
			ulong futureuse_uidl = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			ulong futureuse_uidh = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);

			string content = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			//NOTE: msgclass items are divided by \n also DateTime is divided by \n too...

			int msgfrom_end = content.IndexOf('\n');
			// The sender is taken from position 6 to the first newline; e.g. a first newline at 15
			// gives a 9-character sender.
			int msgfrom_start = 6;
			if(msgfrom_end < msgfrom_start)
				return;
			int msgfrom_len = msgfrom_end - msgfrom_start;
			string msgfrom = content.Substring(msgfrom_start, msgfrom_len);
			// The date starts seven characters after the sender's newline (22 in the example
			// above) and runs to the next newline.
			int date_start = msgfrom_end + 7;
			if(date_start > content.Length)
				return;

			int date_end = content.IndexOf('\n', date_start);
			if(date_end < 0)
				return;
			int date_len = date_end - date_start;
			DateTime dt;
			// A block whose date does not parse is dropped, and no delete is sent for it.
			if(!DateTime.TryParse(content.Substring(date_start, date_len), out dt))
				return;

			// Starting at the newline that ends the date, five more newlines are skipped, and the
			// body is everything after the fifth; a shorter block is dropped.
			int msgdata_start = date_start + date_len;
			for(int i=0;i<5;i++)
			{
				msgdata_start = content.IndexOf('\n',msgdata_start+1);
				if(msgdata_start < 0)
					return;
				if(i==4)
					content = content.Substring(msgdata_start + 1);
			}
			//remove MRA signature
			int signaturestart = content.LastIndexOf("\n--",content.Length, content.Length);
			if(signaturestart >= 0)
			{
				content = content.Remove(signaturestart, content.Length - signaturestart);
			}

			// The body is converted to CRLF line endings for display.
			content = content.Replace("\n","\r\n");

			//send delete command to delete
			MMPClientPacketBuilder pb = new MMPClientPacketBuilder(CS_DELETE_OFFLINE_MESSAGE,sequence);
			pb.AddUL(futureuse_uidl);
			pb.AddUL(futureuse_uidh);
			srvsend.SendPacket(pb);

			mChatProtocolPlugin cp = owner;
			ContactItem ci = Global.Contacts.Find(msgfrom,cp);
			if(ci==null)
			{
				//add contact to internal list
				ci = Global.Contacts.Add(msgfrom,msgfrom,cp,true);
			}
			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.msgtext = content;
			// The shown time comes from the parsed date, not from the moment of receipt.
			msg.msgtime = dt.ToShortTimeString();
			msg.direction = mChatMessageDirection.Incoming;
			Global.NotifyQueue.onIncomingMessage(msg);
		}

		private void MRIM_CS_SENT_SMS(MMPPacket packet)
		{
			string mcaption = "mail.ru";
			// Confirmation is shown in a modal box, so the calling thread waits until the user
			// closes it.
			string mtext = "Сервер получил Ваше SMS-сообщение.";
			MessageBox.Show(mtext, mcaption, MessageBoxButtons.OK,
				MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Expects six strings: total-count name and value, unread-count name and value, a skipped
		/// string, and the nickname.
		/// </summary>
		private void MRIM_CS_USER_INFO(MMPPacket packet)
		{
			if (this.DisableMailNotify) return;
			int offset = 0;
			string totalParam, totalValue, unreadParam, unreadValue, nickname;
			totalParam = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			totalValue = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			unreadParam = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			unreadValue = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			nickname = this.srvrecv.Read_LPS(packet.packetdata, ref offset);

			// Only a packet with exactly these two parameter names produces a notice.
			if(totalParam!="MESSAGES.TOTAL" || unreadParam!="MESSAGES.UNREAD")
				return;

			string mfrom = "mail.ru";

			mChatProtocolPlugin cp = owner;
			ContactItem ci = Global.Contacts.Find(mfrom,cp);
			if(ci==null)
			{
				//add contact to internal list
				ci = Global.Contacts.Add(mfrom,mfrom,cp,true);
			}

			string mtext = "";
			// With no nickname, a fixed placeholder string is used in its place in the greeting.
			if(nickname.Length>0)
				mtext = this.messages_preamble_beforenick +" "+nickname+", "
							+ this.messages_preamble_afternick+" ";
			else mtext = this.messages_preamble_beforenick + " "
							+ this.messages_preamble_wonick + ", "
							+ this.messages_preamble_afternick + " ";
			//conversion from string to int
			int mtotal = Convert.ToInt32(totalValue);
			int munread = Convert.ToInt32(unreadValue);

			if(mtotal>0)
			{
				if(munread!=0)
				{
					// Chooses the plural form by the last digits: 0, 5 to 9 and 11 to 14 use
					// unread5; exactly 1 uses unread1; 21, 31 and so on use unread21; 2 to 4, 22
					// and so on use unread2. Example: 12 gives unread5, 23 gives unread2.
					if(munread%10<1 || munread%10>4 ||
					   (munread%100>10 && munread%100<15))
					{
						mtext = mtext + unreadValue + " " + this.messages_unread5 + ". ";
					}
					else
						if(munread==1)
						{
							mtext = mtext + unreadValue + " " + this.messages_unread1 + ". ";
						}
						else
							if(munread%10==1)
							{
								mtext = mtext + unreadValue + " " + this.messages_unread21 + ". ";
							}
							else
								if(munread%10>=2 && munread%10<=4)
								{
									mtext = mtext + unreadValue + " " + this.messages_unread2 + ". ";
								}
				}
				else mtext = mtext + messages_nounread + ". ";

				mtext = mtext + this.messages_total + ": " + totalValue + ".";
			}
			else mtext = mtext + messages_nomes + ".";
			// Under code page 1251, a fixed sign-off is appended to the notice.
			if(ConfigParser.Instance.settings_codepage==1251)
				mtext += " Искренне Ваш, Sm@per :)";

			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.msgtext = mtext;
			msg.msgtime = DateTime.Now.ToShortTimeString();
			msg.direction = mChatMessageDirection.Incoming;
			Global.NotifyQueue.onIncomingMessage(msg);

		}

		/// <summary>
		/// Layout: unread count, sender, subject, date; the date is read but not used in the text.
		/// </summary>
		private void MRIM_CS_UNREAD_MAIL(MMPPacket packet)
		{
			if (this.DisableMailNotify) return;
			int offset = 0;
			ulong mcount = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);
			string mfrom = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			string msubj = this.srvrecv.Read_LPS(packet.packetdata, ref offset);
			ulong mdate = this.srvrecv.Read_ULONG(packet.packetdata, ref offset);

			mChatProtocolPlugin cp = owner;
			ContactItem ci = Global.Contacts.Find("mail.ru",cp);
			if(ci==null)
			{
				//add contact to internal list
				ci = Global.Contacts.Add("mail.ru","mail.ru",cp,true);
			}
			string mtext =
				this.messages_new + ":\r\n"
				+ this.messages_from + ": " + mfrom + "\r\n"
				+ this.messages_subj + ": " + msubj + "\r\n";

			// Same plural choice as in MRIM_CS_USER_INFO; a count of 0 falls into the unread5
			// form.
			if(mcount%10<1 || mcount%10>4 ||
				(mcount%100>10 && mcount%100<15))
			{
				mtext = mtext + mcount.ToString() + " " + this.messages_unread5 + ".";
			}
			else
				if(mcount==1)
				{
					mtext = mtext + mcount.ToString() + " " + this.messages_unread1 + ".";
				}
				else
					if(mcount%10==1)
					{
						mtext = mtext + mcount.ToString() + " " + this.messages_unread21 + ".";
					}
					else
						if(mcount%10>=2 && mcount%10<=4)
						{
							mtext = mtext + mcount.ToString() + " " + this.messages_unread2 + ".";
						}

			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.msgtext = mtext;
			msg.msgtime = DateTime.Now.ToShortTimeString();
			msg.direction = mChatMessageDirection.Incoming;
			Global.NotifyQueue.onIncomingMessage(msg);
		}

		private void MRIM_CS_MAILBOX_STATUS(MMPPacket packet)
		{
			if (this.DisableMailNotify) return;
			// The count is read at offset 0; zero gives the "no unread" text instead of a count.
			ulong mcount = this.srvrecv.Read_ULONG(packet.packetdata, 0);
			string mfrom = "mail.ru";

			mChatProtocolPlugin cp = owner;
			ContactItem ci = Global.Contacts.Find(mfrom,cp);
			if(ci==null)
			{
				//add contact to internal list
				ci = Global.Contacts.Add(mfrom,mfrom,cp,true);
			}

			string mtext = "";
			if(mcount!=0)
			{
				if(mcount%10<1 || mcount%10>4 ||
					(mcount%100>10 && mcount%100<15))
				{
					mtext = mtext + mcount.ToString() + " " + this.messages_unread5 + ".";
				}
				else
					if(mcount==1)
					{
						mtext = mtext + mcount.ToString() + " " + this.messages_unread1 + ".";
					}
					else
						if(mcount%10==1)
						{
							mtext = mtext + mcount.ToString() + " " + this.messages_unread21 + ".";
						}
						else
							if(mcount%10>=2 && mcount%10<=4)
							{
								mtext = mtext + mcount.ToString() + " " + this.messages_unread2 + ".";
							}
			}
			else mtext = mtext + messages_nounread + ".";

			mChatMessage msg = new mChatMessage();
			msg.frommsg = ci;
			msg.msgtext = mtext;
			msg.msgtime = DateTime.Now.ToShortTimeString();
			msg.direction = mChatMessageDirection.Incoming;
			Global.NotifyQueue.onIncomingMessage(msg);
		}
		#endregion
		#region Client side actions
		/// <summary>
		/// Text starting with "sms:" or its Cyrillic equivalent (any case) is sent as an SMS in the
		/// form "sms:&lt;number&gt; &lt;text&gt;"; anything else is sent as a normal message to
		/// email.
		/// </summary>
		public void SendMessage(string email,string msg)
		{
			//idiomatic to protocol implementation
			MMPClientPacketBuilder mb = null;
			if((msg.ToLower().StartsWith("sms:")) | (msg.ToLower().StartsWith("смс:")))
			{
				//SMS
				int sp = msg.IndexOf(' ');
				//invalid headers
				if(sp<4) return;
				if(sp==4) return;
				//Check length
				int UinLen = ConfigParser.Instance.ReadConfigValue("mmp_uin", "").Length + 2;
				int pos1251 = 0;
				int poscut = 0;
				// The stored uin plus the text are limited to 160 characters; e.g. with an
				// 8-character budget, the text is cut to 152.
				if(msg.Length + UinLen - sp - 1 > 160)
				{
					msg = msg.Substring(0, sp + 1 + 160 - UinLen);
				}
				// Finds the first character above code 255; its presence switches the budget to 70
				// characters.
				for(int i = sp + 1; i < msg.Length; i++)
				{
					if (msg[i] > 255)
					{
						pos1251 = i;
						break;
					}
				}
				// If that character itself falls past the 70 budget, the text is cut right before
				// it.
				if (pos1251 > 0 && UinLen + pos1251 - sp - 1 > 70)
				{
					poscut = pos1251;
				}
				// Example: budget 8, space at 15, a wide character right after it, 100 characters
				// of text: 8+116-15-1=108 > 70, so poscut=78 and 62 characters are kept.
				if (pos1251 > 0 && UinLen + pos1251 - sp - 1 <= 70 && UinLen + msg.Length - sp - 1 > 70)
				{
					poscut = 70 - UinLen + sp + 1;
				}

				string MessageCut = String.Empty;
				if(poscut==0)
				{
					MessageCut = msg.Substring(sp+1);
				}
				else
				{
					MessageCut = msg.Substring(sp+1,poscut-sp-1);
				}
				
				// Before a shortened SMS is sent, the user sees the cut text and may cancel.
				if (poscut!=0)
				{
					string mcaption = "mChat";
					string mtext = "Сообщение будет укорочено: \""+MessageCut+"\". Отправить?";
					DialogResult iResult = MessageBox.Show(mtext, mcaption, MessageBoxButtons.YesNo,
						MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
					if(iResult == DialogResult.No)
						return;
				}


				mb = new MMPClientPacketBuilder(CS_SMS,sequence);
				mb.AddUL(0);
				// SMS packet: flags 0, the number between the prefix and the space, then the
				// (possibly cut) text.
				mb.AddLPS(msg.Substring(4,sp-4));
				mb.AddLPS(MessageCut);
			}
			else
			{
				//mra message - avoid to send to self, due to crash.
				if (email=="mail.ru") return;
				// Normal message: flags 0, recipient, text, and a single space for the last string
				// field.
				mb = new MMPClientPacketBuilder(CS_MESSAGE,sequence);
				mb.AddUL(0);
				mb.AddLPS(email);
				mb.AddLPS(msg);
				mb.AddLPS(" ");
			}

			if(mb!=null)
			{
				srvsend.SendPacket(mb);
			}
		}
		/// <summary>
		/// Add-contact packet: flags, a second fixed value, address, display name, and an empty
		/// phones string.
		/// </summary>
		public void AddContactToList(ContactItem ci)
		{
			MMPClientPacketBuilder mb = new MMPClientPacketBuilder(CS_ADD_CONTACT,sequence);
			ulong cflags = 0x00000008;//added to user list
			mb.AddUL(cflags);
			mb.AddUL(0x00000002);
			mb.AddLPS(ci.ID);
			mb.AddLPS(ci.DisplayName);
			mb.AddLPS("");//phones added

			srvsend.SendPacket(mb);
		}
		#endregion



		/// <summary>
		/// Client-side action: Disconnect from server
		/// </summary>
		/// <param name="reason">Internal reason.<value>false</value> indicates single client.</param>
		public void SrvDisconnect(bool reason)
		{
			//just shut down socket to kill receiving thread, then close socket
			if(!this._connected)return;
			// The flags are cleared before the socket shutdown so that any resulting receiver
			// error is treated as the echo of this disconnect; exceptions during teardown are
			// swallowed.
			try
			{
				this._connected=false;
				this._authentificated=false;
				// Shutting down both directions ends the blocked receive; the sender and timer are
				// stopped through their Enabled flags.
				this.srvrecv.ServerSocket.Shutdown(SocketShutdown.Both);
				this.srvsend.Enabled = false;
				this.srvtimer.Enabled = false;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sends MRIM_AUTHORIZE when the contact is authorized; the protocol has no packet to deny one
		/// </summary>
		/// <param name="email"></param>
		/// <param name="auth">if true, the contact is authorized; otherwise nothing is sent and it stays unauthorized</param>
		/// <param name="reason">"Authorized by {name} or {name} is not an authorized contact</param>
		public void SendAuthMessage(string email,bool auth,string reason)
		{
			if(auth)
				MRIM_CS_AUTHORIZE(email);
		}
		/// <summary>
		/// Sends user CS_CHANGE_STATUS command
		/// </summary>
		/// <param name="stat">Actual status from mChatProtocolStatus</param>
		public void SendStatus(mChatProtocolStatus stat)
		{
			// Ignored until the login is acknowledged.
			if(!Authentificated)return;
			MMPClientPacketBuilder mb = new MMPClientPacketBuilder(CS_CHANGE_STATUS,sequence);
			switch(stat)
			{
				// Away and Invisible map to their wire values; Online and every other value are
				// sent as STATUS_ONLINE.
				case mChatProtocolStatus.Away:
				{
					mb.AddUL(STATUS_AWAY);
					break;
				}
				case mChatProtocolStatus.Invisible:
				{
					mb.AddUL(STATUS_INVISIBLE);
					break;
				}
				case mChatProtocolStatus.Online:
				{
					mb.AddUL(STATUS_ONLINE);
					break;
				}
				default:
					mb.AddUL(STATUS_ONLINE);
					break;
			}
			srvsend.SendPacket(mb);
			// The UI is given the requested stat after the packet is queued.
			SendProtocolOnlineStatus(stat,0);
		}
		/// <summary>
		/// Sends MRIM_REQUEST_AUTH, for send authorization request;does not works in custom clients
		/// </summary>
		public void RequestAuth(string email,string reason)
		{
		}

		/// <summary>
		/// Posts a protocol state change carrying status and a numeric code in idata[0]; every
		/// caller in this class passes 0.
		/// </summary>
		private void SendProtocolOnlineStatus(mChatProtocolStatus status,int code)
		{
			mChatProtocolStatusMessage msg = new mChatProtocolStatusMessage();
			msg.status = mChatProtocolState.ChangeProtocolState;
			msg.data = status;
			msg.idata[0] = code;
			msg.protocol = "MMP";
			Global.NotifyQueue.onProtocolNotify(msg);
		}

	}
}
