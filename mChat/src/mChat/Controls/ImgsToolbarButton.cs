/*
 * Toolbar vocabulary: the role a button plays and a minimal button contract (the kinds of toolbar
 * and the click delegate live in mgsToolbar.cs). Through that contract, callers change a
 * button's image index, tag and visibility and ask it to redraw.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Resources;
using OpenNETCF.Win32;

namespace mChat.Controls
{
    public enum mChatToolBarButtonType
    {
        None = 0,
        ProtocolState = 1,
        ContactList = 2,
        AlwaysVisible = 3,
        OnlyDialog = 4,
        UserAction = 5,
        SectionSeparator = 6

    }

    public interface ImgsToolbarButton
    {
        int ImageIndex { get; set; }
        void Refresh();
        object Tag { get; set; }
        bool Visible { get; set; }

    }
    public delegate void SelectedHandler(object sender, EventArgs e);
}
