/*
 * Holds the delegate that builds a dialog control, plus a hidden flag.
 */
namespace mChat.Core
{
    /// <summary>
    /// Represents all classes and object needed for dialog creation
    /// </summary>
    public class mChatDialogInfo
    {
        public mgsDialogCreate DialogCreator;
        public bool Hidden;
    }
}
