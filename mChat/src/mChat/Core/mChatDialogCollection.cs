/*
 * Keeps the open chat dialogs keyed by their contact's ID, so any ContactItem with the same ID
 * finds the dialog and at most one dialog exists per ID.
 */
using System.Collections;

namespace mChat.Core
{
    /// <summary>
    /// Collection of dialogs with indexer using contacts
    /// </summary>
    public class mChatDialogCollection
    {
        private Hashtable _elems = new Hashtable();

        public mChatDialogCollection()
        { 
        }

        /// <summary>
        /// Gets number of elements
        /// </summary>
        public int Count
        {
            get
            {
                return _elems.Count;
            }
        }

        /// <summary>
        /// Gets dialogs by index
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        public mChatDialog this[ContactItem contact]
        {
            get
            {
                // Lookup uses the contact's ID, not the ContactItem instance; an ID with no dialog
                // gives null.
                object o = _elems[contact.ID];
                if (o != null)
                {
                    return (mChatDialog)o;
                }
                return null;
            }
        }

        public Hashtable Values
        {
            get
            {
                return _elems;
            }
        }

        public int Add(mChatDialog elem)
        {
            // Hashtable.Add throws if a dialog for this contact ID is already stored.
            _elems.Add(elem.contact.ID, elem);
            return _elems.Count - 1;
        }

        public void Remove(mChatDialog elem)
        {
            _elems.Remove(elem.contact.ID);
            // Removing also disposes the dialog's control, so that mChatDialog must not be shown
            // again afterwards.
            elem.messagelog.getControl().Dispose();
        }
    }
}
