/*
 * Windows Forms controls extended with public fields so menu items, text boxes, combo boxes and
 * check boxes can carry codes, tags and names. gsToolBarButton implements ImgsToolbarButton
 * explicitly, so code that sees only the interface reads and writes the base ToolBarButton's
 * ImageIndex, Tag and Visible.
 */
using System;
using System.Windows.Forms;
using mChat.Controls.mgsView;
using mChat.Core;

namespace mChat.Controls
{
    public class GSMenuItem : MenuItem
    {
        /// <summary>
        /// A new field that hides MenuItem's own members of the same name only when accessed
        /// through a GSMenuItem reference.
        /// </summary>
        public object Tag;
        public int Code;
        public mChatProtocolStatus SCode;
        public object ParentTag;
    }

    public class GSTextBox : TextBox
    {
        /// <summary>
        /// An int field that hides the control's object Tag when accessed through a GSTextBox
        /// reference.
        /// </summary>
        public int Tag;
        public string Name;
    }

    public class GSComboBox : ComboBox
    {
        public int Tag;
        public string Name;
    }

    public class GSCheckBox : CheckBox
    {
        public string Name;
    }


    public class GroupNode
    {
        public string Text;
        public mgsViewTreeNode tn;
        public UInt64 gtag;
        public string Key;
        public int Total;
        public int Online;
    }	
    public class gsToolBarButton: ToolBarButton,ImgsToolbarButton
    {
        public mChatToolBarButtonType ButtonType;
        public string SectionName = "";
        public string FunctionName = "";

        /// <summary>
        /// Forwards to the inherited property, so both views of the button stay in step.
        /// </summary>
        int ImgsToolbarButton.ImageIndex
        {
            get { return base.ImageIndex; }
            set { base.ImageIndex = value; }
        }
        object ImgsToolbarButton.Tag
        {
            get { return base.Tag; }
            set { base.Tag = value; }
        }
        bool ImgsToolbarButton.Visible
        {
            get { return base.Visible; }
            set { base.Visible = value; }
        }

        public void Refresh()
        {
        }
    }
}
