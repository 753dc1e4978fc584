/*
 * Wraps a message view control as a chat dialog. InitControl builds or resizes the view and loads
 * the skin's font, images and colors, and the AddMessage overloads then append rows and decide
 * whether to follow the newest one. Authorization requests and info or status text become colored
 * text rows, while other chat messages are added as whole message items. InitControl must run
 * before any other member, because every other member uses the view it creates.
 */
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls.mgsView;

namespace Evteto.Interface
{
	public class mgsDefaultDialog : mChat.Core.ImgsChatDialogControl
	{
		/// <summary>
		/// Created on the first InitControl call and kept after that; later calls only resize it.
		/// </summary>
		private mgsView			_view = null;

		private Color			auth_back = Color.Red;
		private Color			auth_fore = Color.Black;
		private Color			info_back = Color.LightSkyBlue;
		private Color			info_fore = Color.Black;
		private Color			xstatus_back = Color.White;
		private Color			xstatus_fore = Color.FromArgb(0x20,0xaa,0);
	
		public mgsDefaultDialog()
		{
		}
	
		//---------------------------------
		public void InitControl(Rectangle rect)
		{
			// Scale for smiley images: it is 2 in VGA mode unless QVGA is forced, so smileys
			// become 32 pixels high instead of 16.
			int sc = 1;
			
			if (ConfigParser.Instance.settings_vgamode && ! ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode",false))
				sc = 2;
			
			if (this._view == null)
			{
				this._view = new mChat.Controls.mgsView.mgsView(rect,true);
				
				((mgsViewTemplateStringSmileys)this._view.templates[(int)eMgsViewTemplates.TEMPLATE_STRING_SMILES])
					.ImagesHeight = 16 * sc;

				this._view.Font = ConfigParser.Instance.SkinData.getFont("interface_msgfont");
				this._view.Images = ConfigParser.Instance.smileys;
				this._view.AnimationEnabled = ConfigParser.Instance.ReadBoolValue("interface_animate_smileys",true);
			}else
			{
				this._view.SetSize(rect);
				// The old background is disposed here because a new one is assigned just below on
				// every call.
				if (this._view.Background!=null) this._view.Background.Dispose();
			}
			
			this._view.Background = ConfigParser.Instance.SkinData.getImage("dialog_back");

			// The current value is passed as the fallback, so a key missing from the skin keeps
			// the previous color.
			auth_back = ConfigParser.Instance.SkinData.getColor("interface_auth_back_color",this.auth_back);
			auth_fore = ConfigParser.Instance.SkinData.getColor("interface_auth_fore_color",this.auth_fore);
			
			info_back = ConfigParser.Instance.SkinData.getColor("interface_info_back_color",this.info_back);
			info_fore = ConfigParser.Instance.SkinData.getColor("interface_info_fore_color",this.info_fore);

			xstatus_back = ConfigParser.Instance.SkinData.getColor("interface_xstatus_back_color",this.xstatus_back);
			xstatus_fore = ConfigParser.Instance.SkinData.getColor("interface_xstatus_fore_color",this.xstatus_fore);
		}
		//---------------------------------
		public Control getControl() {return this._view;}
		//---------------------------------
		public void AddMessage(mChatMessage msg)
		{
			// Read before the item is added, so it shows whether the user was at the bottom before
			// the view grew.
			bool end = PositionIsEnd; 
			
			mgsViewItem item = null;
			if (msg.type == mChatMessageType.AuthRequest)
			{
				item = this._view.AddItem(msg.msgtime+" > "+msg.msgtext,0,this.auth_fore,this.auth_back);
			}else
			{
				item = new mgsViewItem(msg,2);
				
				this._view.AddItem(item);
			}

			// Follows the new item when the view does not keep a manual position after scrolling,
			// or when the reader was already at the end.
			if (!this._view.ChangePositionAfterLastScroll || end) 
				this._view.ForceScrollToEnd(true);

			//force scroll down if we have sent a message
			if (msg.direction == mChatMessageDirection.Outgoing) this._view.ForceScrollToEnd(true);	
		}
		//---------------------------------
		public void AddMessage(string msg, mChatMessageType type)
		{
			// Only these two types are shown; any other type adds nothing.
			if (type== mChatMessageType.InfoReply)
			{
				this.AddMessage(msg,info_back,info_fore);
			}

			if (type== mChatMessageType.StatusText)
			{
				this.AddMessage(msg,xstatus_back,xstatus_fore);
			}
		}
		//---------------------------------
		private void AddMessage(string msg, Color BackColor, Color ForeColor)
		{
			bool end = PositionIsEnd; 
			
			this._view.AddItem(msg,0,ForeColor,BackColor);
			if (!this._view.ChangePositionAfterLastScroll || end) 
				this._view.ForceScrollToEnd(true);
		}
		//---------------------------------
		public void Clear()
		{
			// The item list is cleared directly, so the view is told to refresh and drop the rows
			// it has drawn.
			this._view.items.Clear();
			this._view.ForceRefreshItems();
		}
		//---------------------------------
		public string SelectedText
		{
			get {return this._view.SelectedText;}
			set {this._view.SelectedText = value;}
		}
		//---------------------------------
		public void ScrollToMessage(int msg)
		{
			this._view.ForceScrollToEnd(true);
		}
		//---------------------------------
		public void ScrollView(mgsChatDialogScrollDirection dir)
		{
		}
		//---------------------------------
		private bool PositionIsEnd
		{
			get
			{
				// True when the scroll bar's value equals its maximum, that is, when the last rows
				// are in view.
				return (this._view.ScrollBar.Value == this._view.ScrollBar.Maximum);
			}
		}
		//---------------------------------
	}
}
