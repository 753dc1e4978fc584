/*
 * Maps names to dialog creation entries and builds a dialog control for a contact from the named
 * entry, or from the entry named "default" when the name is not registered.
 */
using System;
using System.Collections;

namespace mChat.Core
{
    public class mChatRegisteredDialogCollection
    {
        private Hashtable _elems = new Hashtable();

        public Hashtable Values
        {
            get
            {
                return _elems;
            }
        }

        public int Count
        {
            get
            {
                return _elems.Count;
            }
        }

        public void Add(string name, mChatDialogInfo dialoginfo)
        {
            // Removing first makes a repeated name replace the earlier entry instead of throwing.
            _elems.Remove(name);
            _elems.Add(name, dialoginfo);
        }

        public void Add(string name, mgsDialogCreate creator)
        {
            // Stored as a hidden entry, so it is created by name but not offered as a view style.
            _elems.Remove(name);
            _elems.Add(name, new mChatDialogInfo { DialogCreator = creator, Hidden = true });
        }

        public ImgsChatDialogControl CreateDialog(string name, ContactItem owner)
        {
            mChatDialogInfo dialoginfo;
            dialoginfo = (mChatDialogInfo)_elems[name];
            if (dialoginfo == null)
            {
                dialoginfo = (mChatDialogInfo)_elems["default"];
            }
            // If neither the name nor "default" is registered, a plain Exception is thrown.
            if (dialoginfo == null)
            {
                throw new Exception();
            }

            return dialoginfo.DialogCreator.Invoke(owner);
        }
    }
}
