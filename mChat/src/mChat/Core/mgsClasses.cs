/*
 * Core contracts of the chat client. Plugins share a Start/Stop lifecycle, a Name and a free-form
 * ProcessCommand channel. Protocol plugins add connection control, contact info and authorisation
 * requests, and contact storage. History plugins are opened for a contact, counted, read by index
 * and closed. Chat dialogs are built per contact through a factory delegate, expose their Forms
 * control, accept messages and scroll. Config plugins return a settings-tree section, either
 * attached to a tab control or in minimal form. The enums describe the current screen, protocol
 * state changes, network error kinds, presence statuses, and message type, status, notification
 * level and direction.
 */
using System.Drawing;
using OpenNETCF.Windows.Forms;
using System.Windows.Forms;
using System.Drawing.Imaging;

using OpenNETCF.Win32;
using mChat.Controls;

namespace mChat.Core
{
    /// <summary>
    /// Factory delegate: given the contact that owns a conversation, it returns the dialog control
    /// that displays it.
    /// </summary>
    public delegate ImgsChatDialogControl mgsDialogCreate(ContactItem owner);
    
    public enum mgsChatDialogScrollDirection
    {
        Forward = 0,
        Backward = 1,
    }
    public interface ImgsChatView
    {
        void ForceScrollToEnd(bool focus);
    }

    public interface ImgsChatDialogControl
    {
        Control getControl();
        void InitControl(Rectangle rect);
        void AddMessage(mChatMessage msg);
        /// <summary>
        /// This overload takes raw text and a message type, such as AuthRequest or StatusText,
        /// instead of a full message object.
        /// </summary>
        void AddMessage(string msg, mChatMessageType type);
        string SelectedText { get; set; }
        void Clear();
        void ScrollToMessage(int msg);
        void ScrollView(mgsChatDialogScrollDirection dir);
    }

    public interface mChatConfigControlPlugin
    {
        mChat.Controls.mgsViewTreeSettings_Section StartConfig(mChat.Controls.mgsTab tabControl);
        mChat.Controls.mgsViewTreeSettings_Section MinimalConfig();
        void ReadConfig();
        void CloseConfig();
    }

    #region Delegates

    public delegate void mChatEvent(object eventdata);
    #endregion

    #region Interfaces

    public interface mChatModuleInfo
    {
        string GetModuleInfo();
        bool OverrideBackground { get; }
    }

    public interface mChatPlugin
    {
        void Start();
        void Stop();
        string Name();
        /// <summary>
        /// Both argument and result are object, so the command and reply shapes are agreed between
        /// caller and plugin, not by this contract.
        /// </summary>
        object ProcessCommand(object command);
    }

    public interface mChatProtocolPlugin : mChatPlugin
    {
        bool Connected();
        void Connect();
        void SrvDisconnect(bool normal, string reason);
        void RequestInfo(ContactItem ci);
        void RequestAuth(ContactItem ci, string reason);
        void SendAuthReply(ContactItem ci, string reason, bool val);
        string GetProtocolID();

        void SaveContact(ContactItem ci);
        void RemoveContact(ContactItem ci);
    }
    /// <summary>
    /// The indexer takes no contact, so entries are read from the history opened by OpenHistory;
    /// Count(ci) gives how many entries there are.
    /// </summary>
    public interface mChatHistoryPlugin : mChatPlugin
    {
        void OpenHistory(ContactItem ci);
        int Count(ContactItem ci);
        mChatMessage this[int index] { get; }
        void CloseHistory(ContactItem ci);
    }
    #endregion

    #region Enums

    public enum mChatInterfaceStatus
    {
        Splash = 0,
        Normal = 1,
        Dialog = 2,
        Settings = 3,
        Plugin = 4,
    }

    public enum mChatProtocolState
    {
        None = 0,
        ConnectingState = 1,
        ContactsChanged = 2,
        ChangeProtocolState = 3,
        Tick = 4,
        Reset = 5,
    }

    public enum mChatNetworkStatus
    {
        None = 0,
        NetworkError = 1,
        ProtocolError = 2,
        ClientServerError = 3,
    }

    /// <summary>
    /// Offline is 0, so a default-initialised status reads as offline.
    /// </summary>
    public enum mChatProtocolStatus
    {
        Offline = 0,
        Online = 1,
        Away = 2,
        DND = 3,
        NA = 4,
        Occupied = 5,
        FreeForChat = 6,
        Invisible = 7,
        Eating = 8,
        Evil = 9,
        Depression = 10,
        House = 11,
        Working = 12,
    }

    public enum mChatMessageNotificationType
    {
        Silent = 0,
        Standart = 1,
        Force = 2
    }

    public enum mChatMessageType
    {
        None = 0,
        AuthRequest = 1,
        InfoReply = 2,
        StatusText = 3,
        Internal = 4,
        SMS = 5
    }

    public enum mChatMessageStatus
    {
        None = 0,
        Cancel = 1,
        Show = 2
    }

    /// <summary>
    /// HistIncoming and HistOutgoing are separate values from Incoming and Outgoing, so a check for
    /// one direction must test both values when history entries should count.
    /// </summary>
    public enum mChatMessageDirection
    {
        Internal = 0,
        Incoming = 1,
        Outgoing = 2,
        HistIncoming = 3,
        HistOutgoing = 4,
        Typing = 5
    }
    #endregion
}
