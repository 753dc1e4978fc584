/*
 * Holds a toolbar button's image position, drop-down menu, section and function names, visibility
 * flag and tag, and can ask its owning toolbar to redraw.
 */
using System;
using System.Windows.Forms;

namespace mChat.Controls.mgsView
{
    public class mgsViewToolbarButton : ImgsToolbarButton
    {
		private int _ImageIndex = 0;		
        public mChatToolBarButtonType ButtonType;
        public ContextMenu DropDownMenu;

		public string SectionName = String.Empty;
		public string FunctionName = String.Empty;

        public mgsViewToolbar owner;

		bool _visible = true;
		public bool Visible { get { return _visible; } set { _visible = value; } }

        public int ImageIndex
        {
            get { return _ImageIndex; }
            set { _ImageIndex = value; }
        }

        public void Refresh()
        {
            // Until the button is added to a toolbar, owner is null and Refresh does nothing.
            if (owner != null)
			{
				owner.ForceRefreshItems();
			}
        }

		object tag = null;
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}
	}
}
