/*
 * Adds a submenu with three checkable items under the toolbar's settings button and keeps their
 * check marks in step with three configuration keys. Start builds the menu on its first call, and
 * on later calls it only re-reads the keys; the notify queue's reload event also re-reads them.
 * Clicking an item flips its check mark and writes the new state back, with the item's integer Tag
 * choosing the key.
 */
using System;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls;

namespace Jaltevo.Plugins.NotifyControl
{
    public class NotifyControlPlugin : mChatPlugin
    {
        /// <summary>
        /// Lets Start build the menu only once; later calls just refresh the check marks.
        /// </summary>
        bool _firstrun=true;
        /// <summary>
        /// Set by CreateAndInitInterface and dereferenced by ReloadConfig, so they must exist
        /// before it runs.
        /// </summary>
        GSMenuItem notify,sounds,vibrate;

        public NotifyControlPlugin()
	    {
        }
        public void Start()
        {
            if (_firstrun == true)
            {
                foreach (mgsToolbarButton item in Global.MainToolBar.Items)
                {
                    if (item.FunctionName == "INTF_SETTINGS")
                    {
                        GSMenuItem submenu = new GSMenuItem();
                        submenu.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]menutext");
                        // Tag 0 matches none of the cases in item_Click, and the submenu gets no
                        // click handler.
                        submenu.Tag = 0;
                        item.DropDownMenu.MenuItems.Add(submenu);
                        CreateAndInitInterface(submenu);
                    }
                    Global.NotifyQueue.OnReloadConfig += ReloadConfig;
                }
                _firstrun = false;
            }
            else
                ReloadConfig(null);
        }
        private void CreateAndInitInterface(GSMenuItem parent)
        {
            notify = new GSMenuItem();
            notify.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]notifications");
            notify.Tag = 1;
            notify.Click += item_Click;
            // Notifications are stored as a disable flag, so the check mark is its negation; the
            // sounds item below shows its flag as stored, without negation.
            notify.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false);
            parent.MenuItems.Add(notify);

            sounds = new GSMenuItem();
            sounds.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]sound");
            sounds.Tag = 2;
            sounds.Click += item_Click;
            sounds.Checked = ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false);
            parent.MenuItems.Add(sounds);

            vibrate = new GSMenuItem();
            vibrate.Text = ConfigParser.Instance.GetLangValue("[plug.ntfcontrol]vibration");
            vibrate.Tag = 3;
            vibrate.Click += item_Click;
            // Compares text with "True", the form bool.ToString writes in item_Click; a missing
            // key counts as enabled.
            vibrate.Checked = ConfigParser.Instance.ReadConfigValue("vibration_enabled", "True") == "True" ? true : false;
            parent.MenuItems.Add(vibrate);
        }
        public string Name()
        {
            return "Notification control";
        }
        public object ProcessCommand(object command)
        {
            return null;
        }
        public void Stop()
        {
        }
        private void ReloadConfig(object eventdata)
        {
            notify.Checked = !ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false);
            sounds.Checked = ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false);
            vibrate.Checked = ConfigParser.Instance.ReadBoolValue("vibration_enabled", true);
        }
        private void item_Click(object sender, EventArgs e)
        {
            GSMenuItem menuItem = (GSMenuItem)sender;
            // The mark is flipped before writing, so the stored value follows the new state:
            // unchecking notifications (true to false) stores "True" in
            // interface_disableallnotify.
            menuItem.Checked = !menuItem.Checked;
            if ((int)menuItem.Tag == 1)
            {
                ConfigParser.Instance["interface_disableallnotify"] = (!menuItem.Checked).ToString();
            }
            if ((int)menuItem.Tag == 2)
            {
                ConfigParser.Instance["interface_disable_all_sound"] = menuItem.Checked.ToString();
            }
            if ((int)menuItem.Tag == 3)
            {
                ConfigParser.Instance["vibration_enabled"] = menuItem.Checked.ToString();
            }
        }
    }
}
