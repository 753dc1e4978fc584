/*
 * Pairs a contact with the dialog control showing its conversation.
 */
namespace mChat.Core
{
    public class mChatDialog
    {
        /// <summary>
        /// Related dialog control
        /// </summary>
        public ImgsChatDialogControl messagelog;
        public ContactItem contact;
    }
}
