/*
 * Records which contacts have open message tabs when the plugin stops and reopens those tabs once
 * the interface signals that plugins are initialized. Stop joins the full IDs of the contacts
 * behind the main form's tabs with semicolons and stores them under the SAVEDIALOGS_UINS config
 * key. Start subscribes a handler that reads that key back, looks up each ID and opens a message
 * tab for every contact still found.
 */
using System;
using System.Text;

namespace Jaltevo.Plugins.SaveDialogs
{
    public class SaveDialogsPlugin : mChat.Core.mChatPlugin
    {
        public SaveDialogsPlugin()
        {
        }

        public void Start()
        {
            mChat.Core.Global.NotifyQueue.OnAfterInitPlugins +=
                new mChat.Core.mChatEvent(Aht_OnAfterInitPlugins);
        }

        public string Name()
        {
            return "Saves opened dialogs";
        }

        public object ProcessCommand(object command)
        {
            return null;
        }
        
        public void Stop()
        {
            Evteto.Interface.gsForm mf = (mChat.Core.Global.MainForm as Evteto.Interface.gsForm);
            StringBuilder sb = new StringBuilder(50);

            for (int i = 0; i < mf.tabControl.Count; i++)
            {
                mChat.Controls.mgsTabItem ti = mf.tabControl.GetItem(i);
                if (ti.Tag != null && ti.Tag.GetType() == typeof(mChat.Core.ContactItem))
                {
                    mChat.Core.ContactItem ci = ti.Tag as mChat.Core.ContactItem;
                    if (ci != null)
                    {
                        // The separator is skipped only for the last tab overall, so non-contact
                        // tabs can leave extra semicolons. For example, tabs A, B and one
                        // non-contact tab give "A;B;". Empty entries are ignored when the value is
                        // read back.
                        sb.Append(ci.FullID + (i != mf.tabControl.Count - 1 ? ";" : string.Empty));
                    }
                }
            }
            mChat.Core.ConfigParser.Instance["SAVEDIALOGS_UINS"] = sb.ToString();
        }


        private void Aht_OnAfterInitPlugins(object eventdata)
        {
            if (eventdata == null)
            {
                return;
            }
            String Params = (String)eventdata;
            // Other event data leaves the handler subscribed, so it runs again on the next
            // notification.
            if (eventdata != "interface")
            {
                return;
            }
            // Unsubscribing here restores the tabs only once. A new delegate for the same target
            // and method removes the one added in Start.
            mChat.Core.Global.NotifyQueue.OnAfterInitPlugins -= new mChat.Core.mChatEvent(Aht_OnAfterInitPlugins);
            string sSavedUins = mChat.Core.ConfigParser.Instance["SAVEDIALOGS_UINS"];
            if (sSavedUins == null)
            {
                return;
            }
            if (sSavedUins.Length > 0)
            {
                Evteto.Interface.gsForm mf = (mChat.Core.Global.MainForm as Evteto.Interface.gsForm);
                string[] uins = sSavedUins.Split(';');
                for (int i = 0; i < uins.Length; i++)
                {
                    // This skips the empty pieces left by extra separators.
                    if (uins[i].Length > 0)
                    {
                        mChat.Core.ContactItem ci = mChat.Core.Global.Contacts.Find(uins[i]);
                        if (ci != null)
                        {
                            mf.OpenMsgTab(ci, false);
                        }
                    }
                }
            }
        }
    }
}
