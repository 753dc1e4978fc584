/*
 * Base main window that gives derived forms do-nothing or null-returning defaults for the current
 * contact, status changes, selection controls and user areas. It also owns two events, picture
 * selection and closing of the selection dialog. Callers raise them through onSelectImage and
 * onCloseSelectDialog, which pass one object of event data to every subscriber.
 */
using System.Windows.Forms;
using System.Runtime;
using mChat.Controls;
using mChat.Core;


namespace mChat.Controls
{
    public class mgsMainForm : Form
    {
        /// <summary>
        /// The base form has no contact, so callers must handle null unless a derived form
        /// overrides this.
        /// </summary>
        public virtual ContactItem CurrentContact
        {
            get
            {
                return null;
            }
        }

        public virtual void SetSelectByImagesMainStatus(string[] txtvalues, string pretext, string imgtext)
        {
        }

        public virtual void SetNormalStatus()
        {
        }

        public virtual ComboBox GetSelectComboBox()
        {
            return null;
        }

        public virtual TextBox GetSelectTextBox()
        {
            return null;
        }

        private mChatEvent selectImageHandlers;
        /// <summary>
        /// Subscribing and unsubscribing lock on the form instance so concurrent changes to the
        /// handler list are serialized.
        /// </summary>
        public virtual event mChatEvent OnSelectImage
        {
            add { lock (this) { selectImageHandlers += value; } }
            remove { lock (this) { selectImageHandlers -= value; } }
        }

        /// <summary>
        /// Raises OnSelectImage only when at least one handler is attached, so calling it with no
        /// subscribers does nothing.
        /// </summary>
        public void onSelectImage(object eventdata)
        {
            if (selectImageHandlers != null)
                selectImageHandlers(eventdata);
        }

        private mChatEvent closeSelectDialogHandlers;
        public virtual event mChatEvent OnCloseSelectDialog
        {
            add { lock (this) { closeSelectDialogHandlers += value; } }
            remove { lock (this) { closeSelectDialogHandlers -= value; } }
        }

        /// <summary>
        /// Works like onSelectImage for the close event; with no subscribers the call has no
        /// effect.
        /// </summary>
        public void onCloseSelectDialog(object eventdata)
        {
            if (closeSelectDialogHandlers != null)
                closeSelectDialogHandlers(eventdata);
        }

        public virtual Control CreateUserArea(string areaname)
        {
            return null;
        }

        public virtual void CloseUserArea(Control area)
        {
        }
    }
}
