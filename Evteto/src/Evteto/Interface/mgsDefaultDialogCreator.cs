/*
 * Registers a factory under the name "default" in the global dialog registry when constructed;
 * each factory call ignores the contact and returns a new default dialog that has not been
 * initialized.
 */
using mChat.Core;

namespace Evteto.Interface
{
	public class mgsDefaultDialogCreator
	{
		public mgsDefaultDialogCreator()
		{
			mChatDialogInfo dialogInfo = new mChatDialogInfo();
			dialogInfo.DialogCreator = new mgsDialogCreate(this.OnNewDialogCreate);
			Global.RegisteredDialogs.Add("default",dialogInfo);
		}
	
		//---------------------------------
		public ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
		{
			return new mgsDefaultDialog();
		}
	//---------------------------------
	}
}
