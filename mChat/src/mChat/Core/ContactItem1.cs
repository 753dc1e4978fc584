/*
 * Holds one contact's state as public fields that callers read and write directly. Text fields
 * start empty, numbers at zero and flags false, while both status fields and iface get no initial
 * value.
 */
namespace mChat.Core
{
	public class ContactItem1
	{
    #region Variables
    public mChatProtocolStatus status;
    public mChatProtocolStatus notifystatus;
    public string uin = "";
    public string nickname = "";
    public string group = "";
    /// <summary>
    /// Defaults to "ICQ" unless a caller assigns another value.
    /// </summary>
    public string pID = "ICQ";

    public ulong grouptag = 0;
    public ulong ID = 0;
    public ContactIFace iface;
    public bool invList = false;
    public bool AutoAdded = false;

    // MSN
    public int RequestID = 0;
    public string icoPrefix = string.Empty;

    // ICQ
    public string ClientID = string.Empty;
    public string ClientVersion = string.Empty;
		public bool ClientSupportUnicode = false;

	// YMSG
	public string xStatus = string.Empty;
    #endregion

	//MRA
	public string PhoneNumber = string.Empty;

	//TypingNotify function
	public string TypingNotify = string.Empty;
	
	//Additional infomation form MRIM protocol
	public string ExtendedInfo = string.Empty;
	}
}
