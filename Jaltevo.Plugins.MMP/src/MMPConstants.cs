/*
 * Holds the protocol's numeric constants as ulong consts within 32-bit range. They cover the
 * header magic and version, the message codes placed in a packet's msg field, and the flag, status
 * and result values listed beside them. Being const, each value is copied into the code that uses
 * it at compile time, so a change takes effect only where that code is rebuilt.
 */
namespace Jaltevo.Plugins.MMP
{
	public class MMPConstants
	{
		public MMPConstants()
		{
		}
		//protocol
		public const ulong PROTO_VERSION_MAJOR = 1;
		public const ulong PROTO_VERSION_MINOR = 11;
		/// <summary>
		/// Major version in the high 16 bits and minor in the low: (1 &lt;&lt; 16) | 11 = 0x1000B,
		/// the default proto of a new MMPPacket.
		/// </summary>
		public const ulong PROTO_VERSION = ((PROTO_VERSION_MAJOR << 16) | (PROTO_VERSION_MINOR));

		/// <summary>
		/// Default magic of a new MMPPacket, written into header bytes 0 to 3.
		/// </summary>
		public const ulong CS_MAGIC = 0xDEADBEEF;

		//messages
		public const ulong MRIM_CS_HELLO = 0x1001;
		/// <summary>
		/// The MRIM_CS_* codes lie between 0x1001 and 0x1048 and go into the msg header field.
		/// MRIM_CS_HELLO is the msg a parameterless MMPPacket starts with.
		/// </summary>
		public const ulong MRIM_CS_HELLO_ACK = 0x1002;
		public const ulong MRIM_CS_LOGIN_ACK = 0x1004;
		public const ulong MRIM_CS_LOGIN_REJ = 0x1005;
		public const ulong MRIM_CS_PING = 0x1006;
		public const ulong MRIM_CS_MESSAGE = 0x1008;
		/// <summary>
		/// Each MESSAGE_FLAG_* value is a single bit, so several can be combined with OR.
		/// </summary>
		public const ulong MESSAGE_FLAG_OFFLINE = 0x00000001;
		public const ulong MESSAGE_FLAG_NORECV = 0x00000004;
		public const ulong MESSAGE_FLAG_AUTHORIZE = 0x00000008;
		public const ulong MESSAGE_FLAG_SYSTEM = 0x00000040;
		public const ulong MESSAGE_FLAG_RTF = 0x00000080;
		public const ulong MESSAGE_FLAG_CONTACT = 0x00000200;
		public const ulong MESSAGE_FLAG_NOTIFY = 0x00000400;
		public const ulong MESSAGE_FLAG_MULTICAST = 0x00001000;
		public const ulong MAX_MULTICAST_RECIPIENTS = 50;

		/// <summary>
		/// 0x36A8 has bits 0x8, 0x20, 0x80, 0x200, 0x400, 0x1000 and 0x2000 set. It covers the
		/// AUTHORIZE, RTF, CONTACT, NOTIFY and MULTICAST flags, but not OFFLINE, NORECV or SYSTEM.
		/// </summary>
		public const ulong MESSAGE_USERFLAGS_MASK = 0x000036A8;

		public const ulong MRIM_CS_MESSAGE_ACK = 0x1009;
		public const ulong MRIM_CS_MESSAGE_RECV = 0x1011;
		public const ulong MRIM_CS_MESSAGE_STATUS = 0x1012;
		/// <summary>
		/// Delivered is 0, while each rejection code here has 0x8000 set, from 0x8001 to 0x8006
		/// with no 0x8002.
		/// </summary>
		public const ulong MESSAGE_DELIVERED = 0x0000;
		public const ulong MESSAGE_REJECTED_NOUSER = 0x8001;
		public const ulong MESSAGE_REJECTED_INTERR = 0x8003;
		public const ulong MESSAGE_REJECTED_LIMIT_EXCEEDED = 0x8004;
		public const ulong MESSAGE_REJECTED_TOO_LARGE = 0x8005;
		public const ulong MESSAGE_REJECTED_DENY_OFFMSG = 0x8006;

		public const ulong MRIM_CS_USER_STATUS = 0x100F;
		public const ulong STATUS_OFFLINE = 0x00000000;
		public const ulong STATUS_ONLINE = 0x00000001;
		public const ulong STATUS_AWAY = 0x00000002;
		public const ulong STATUS_UNDETERMINATED = 0x00000003;
		/// <summary>
		/// Top bit of a 32-bit value, apart from status codes 0 to 3, so it can sit beside one of
		/// them: ONLINE | INVISIBLE = 0x80000001.
		/// </summary>
		public const ulong STATUS_FLAG_INVISIBLE = 0x80000000;



		public const ulong MRIM_CS_LOGOUT = 0x1013;
		public const ulong LOGOUT_NO_RELOGIN_FLAG = 0x0010;

		public const ulong MRIM_CS_CONNECTION_PARAMS = 0x1014;
		public const ulong MRIM_CS_USER_INFO = 0x1015;
		public const ulong MRIM_CS_ADD_CONTACT = 0x1019;
		public const ulong MRIM_CS_ADD_CONTACT_ACK = 0x101A;
		/// <summary>
		/// Contact flags are single bits from 0x1 to 0x20. The CONTACT_OPER_* results below are
		/// sequential codes 0 to 6, not bits: 3 equals 1 | 2.
		/// </summary>
		public const ulong CONTACT_FLAG_REMOVED = 0x00000001;
		public const ulong CONTACT_FLAG_GROUP = 0x00000002;
		public const ulong CONTACT_FLAG_INVISIBLE = 0x00000004;
		public const ulong CONTACT_FLAG_VISIBLE = 0x00000008;
		public const ulong CONTACT_FLAG_IGNORE = 0x00000010;
		public const ulong CONTACT_FLAG_SHADOW = 0x00000020;
		public const ulong CONTACT_OPER_SUCCESS = 0x0000;
		public const ulong CONTACT_OPER_ERROR = 0x0001;
		public const ulong CONTACT_OPER_INTERR = 0x0002;
		public const ulong CONTACT_OPER_NO_SUCH_USER = 0x0003;
		public const ulong CONTACT_OPER_INVALID_INFO = 0x0004;
		public const ulong CONTACT_OPER_USER_EXISTS = 0x0005;
		public const ulong CONTACT_OPER_GROUP_LIMIT = 0x0006;

		public const ulong MRIM_CS_MODIFY_CONTACT = 0x101B;
		public const ulong MRIM_CS_MODIFY_CONTACT_ACK = 0x101C;
		public const ulong MRIM_CS_OFFLINE_MESSAGE_ACK = 0x101D;
		public const ulong MRIM_CS_DELETE_OFFLINE_MESSAGE = 0x101E;
		public const ulong MRIM_CS_AUTHORIZE = 0x1020;
		public const ulong MRIM_CS_AUTHORIZE_ACK = 0x1021;

		public const ulong MRIM_CS_CHANGE_STATUS = 0x1022;

		public const ulong MRIM_CS_GET_MPOP_SESSION = 0x1024;
		public const ulong MRIM_CS_MPOP_SESSION = 0x1025;
		public const ulong MRIM_GET_SESSION_FAIL = 0;
		public const ulong MRIM_GET_SESSION_SUCCESS = 1;

		public const ulong MRIM_CS_WP_REQUEST = 0x1029;
		public const ulong PARAMS_NUMBER_LIMIT = 50;
		public const ulong PARAM_VALUE_LENGTH_LIMIT = 64;

		public const ulong MRIM_CS_ANKETA_INFO = 0x1028;
		public const ulong MRIM_ANKETA_INFO_STATUS_OK = 1;
		public const ulong MRIM_ANKETA_INFO_STATUS_NOUSER = 0;
		public const ulong MRIM_ANKETA_INFO_STATUS_DBERR = 2;
		public const ulong MRIM_ANKETA_INFO_STATUS_RATELIMERR = 3;

		public const ulong MRIM_CS_MAILBOX_STATUS = 0x1033;

		public const ulong MRIM_CS_CONTACT_LIST2 = 0x1037;
		public const ulong GET_CONTACTS_OK = 0x0000;
		public const ulong GET_CONTACTS_ERROR = 0x0001;
		public const ulong GET_CONTACTS_INTERR = 0x0002;
		public const ulong CONTACT_INTFLAG_NOT_AUTHORIZED = 0x0001;

		public const ulong MRIM_CS_LOGIN2 = 0x1038;

		public const ulong MAX_CLIENT_DESCRIPTION = 256;

		public const ulong MRIM_CS_SEND_SMS = 0x1039;
		public const ulong MRIM_CS_SENT_SMS = 0x1040;

		public const ulong MRIM_CS_UNREAD_MAIL = 0x1048;


	}
}
