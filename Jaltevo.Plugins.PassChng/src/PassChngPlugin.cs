/*
 * Adds a password-change function for the ICQ protocol to the chat client. After all plugins have
 * loaded, it takes the ICQ client object and adds a menu entry to the ICQ toolbar button. That
 * entry opens a tab with three password boxes. The button on that tab copies their contents into
 * fields and calls StartChng. StartChng checks the input, builds and sends the request packet, and
 * listens to incoming packets until a matching reply arrives. On success, the reply handler saves
 * the new password to the config and restarts the ICQ protocol plugin.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls;
using mChat.common;
using Evteto.Interface;

using Jaltevo.Plugins.Icq;

namespace Jaltevo.Plugins.PassChng
{
	public class PassChngPlugin : mChatPlugin
	{	
		/// <summary>
		/// Stays true until Start has subscribed to OnAfterInitPlugins, so repeated Start calls
		/// subscribe only once.
		/// </summary>
		private bool bNExist = true;
		/// <summary>
		/// True while a change request has been sent and its reply not yet handled;
		/// Aht_OnIncomingPacket only acts on a reply while this is set.
		/// </summary>
		private bool bInChng;
		/// <summary>
		/// ICQ client taken from the installed ICQ plugin; it stays null when no ICQ protocol is
		/// installed, and StartChng then does nothing.
		/// </summary>
		private icqClient cl;

        /// <summary>
        /// Maps the keys "oldpass", "newpass" and "renewpass" to the tab's text boxes so the button
        /// handler can read them.
        /// </summary>
        private Hashtable controls = new Hashtable();

        /// <summary>
        /// Values copied from the tab's text boxes on each button click; snewpass1 is also written
        /// to the config after a successful change.
        /// </summary>
        private string soldpass;
        private string snewpass1;
        private string snewpass2;
		
	public PassChngPlugin()
	{
	}
		
	#region mChatPlugin Members

        public void Start()
        {		
            if (bNExist)
            {
                Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_OnAfterInitPlugins);
                bNExist = false;
            }
        }

        public object ProcessCommand(object command)
        { 
            return null;
        }
		
		public string Name()
		{
			return "PassChng © :D";
		}

	public void Stop()
	{
	}
		
	#endregion

	/// <summary>
	/// Runs for every toolbar button of type ProtocolState whose FunctionName is "ICQ". When that
	/// dropdown has exactly 10 items, a "-" separator is added first.
	/// </summary>
	private void CreatePassChngMenu()
	{
            System.Windows.Forms.Menu.MenuItemCollection menu = null;

            foreach (mgsToolbarButton b in Global.MainToolBar.Items)
            {
                if ((b.ButtonType == mChatToolBarButtonType.ProtocolState && b.FunctionName == "ICQ"))
                {
                    menu = b.DropDownMenu.MenuItems;

                    if (menu.Count == 10)
                    {
                        GSMenuItem item = new GSMenuItem();
                        item.Text = "-";
                        b.DropDownMenu.MenuItems.Add(item);
                    }

                    GSMenuItem item1 = new GSMenuItem();
                    item1.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]menu1");
                    b.DropDownMenu.MenuItems.Add(item1);

                    GSMenuItem item2 = new GSMenuItem();
                    item2.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item3");
                    item2.Click += new EventHandler(PassChngUp_Click);
                    item1.MenuItems.Add(item2);
                }
            }
        }

        /// <summary>
        /// Writes five words: Family, Subtype, a zero word, a random request id from 0 to 254, and
        /// Subtype again.
        /// </summary>
        private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype)
        {
            bindata.WriteWord(pck, Family);
            bindata.WriteWord(pck, Subtype);
            bindata.WriteWord(pck, 0);
            Random random = new Random();
            ushort reqid = (ushort)random.Next(255);
            bindata.WriteWord(pck, reqid);
            bindata.WriteWord(pck, Subtype);
        }
        public static void WriteString(MemoryStream pck, string Value)
        {
            // Encodes the string as UTF-16, then converts those bytes to the configured codepage.
            // No terminator is written, so callers append their own zero byte.
            byte[] arr = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), System.Text.Encoding.Unicode.GetBytes(Value));
            pck.Write(arr, 0, arr.Length);
        }

        private void PassChngUp_Click(object sender, EventArgs e)
        {
            CreateSetParamsTab();
        }

        private void StartChng()
        {
            if (cl == null)
            {
                return;
            }
            // A request still waiting for its reply is abandoned: the handler is detached first,
            // so the next line can attach it again without stacking up two subscriptions.
            if (bInChng)
            {
                cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
                bInChng = false;
            }
            if (soldpass != ConfigParser.Instance.ReadConfigValue("icq_password", ""))
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongoldpass"));
                return;
            }
            // Accepts new passwords of 4 to 8 characters inclusive.
            if (snewpass1.Length < 4 | snewpass1.Length > 8)
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongpass"));
                return;
            }
            if (snewpass1 != snewpass2)
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]diffpass"));
                return;
            }

            // Covers the inner length word (2 bytes), 13 fixed bytes (UIN 4, constant 4, word 2,
            // string length 2, terminator 1) and the password, counted by its characters. For a
            // 6-character password this gives TlvLen 21, an inner length of 19 and a string length
            // of 7.
            ushort TlvLen = (ushort)(15 + snewpass1.Length);
            MemoryStream pck = cl.CreateFLAP(0x02);
            SNACAppend(pck, 0x15, 0x02);

            bindata.WriteWord(pck, 0x01);
            bindata.WriteWord(pck, TlvLen);

            bindata.WriteRWord(pck, (ushort)(TlvLen - 2));
            uint IcqUIN = (uint)Convert.ToInt32(cl.loginUIN);
            bindata.WriteRDWord(pck, IcqUIN);
            bindata.WriteDWord(pck, 0xD0070200);
            bindata.WriteWord(pck, 0x2E04);
            bindata.WriteRWord(pck, (ushort)(snewpass1.Length + 1));
            WriteString(pck, snewpass1);
            pck.WriteByte(0x00);

            // The flag and the handler are set before the send so that a reply arriving quickly is
            // not missed.
            bInChng = true;
            cl.OnIncomingPacket += new mChatEvent(Aht_OnIncomingPacket);
            cl.PacketSend(pck);
        }

        private void Aht_OnAfterInitPlugins(object eventdata)
        {
            // Detaches itself so the menu is built only once.
            Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_OnAfterInitPlugins);

            Object plugin = Global.InstalledProtocols["ICQ"];
            if (plugin == null)
            {
                return;
            }
            cl = (plugin as IcqPlugin).ic;

            CreatePassChngMenu();
        }

        private void Aht_OnIncomingPacket(object eventdata)
        {
            MemoryStream pck = (MemoryStream)eventdata;
            // GetBuffer reads the underlying array directly, whatever the stream's position is.
            // The offsets below are counted from the start of that buffer.
            pck.Seek(0, SeekOrigin.Begin);

            // Uses non-short-circuit & operators, so every byte comparison is evaluated even when
            // bInChng is false. Packets that do not match at all of these offsets are ignored, and
            // the handler stays attached.
            if (bInChng & pck.GetBuffer()[1] == 0x15 &
                pck.GetBuffer()[2] == 0x00 &
                pck.GetBuffer()[3] == 0x03 &
                pck.GetBuffer()[10] == 0x00 &
                pck.GetBuffer()[11] == 0x01 &
                pck.GetBuffer()[20] == 0xDA &
                pck.GetBuffer()[21] == 0x07 &
                pck.GetBuffer()[22] == 0x02 &
                pck.GetBuffer()[23] == 0x00 &
                pck.GetBuffer()[24] == 0xAA &
                pck.GetBuffer()[25] == 0x00)
            {
                bInChng = false;
                if (cl == null)
                {
                    return;
                }
                cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
                // Byte 26 decides the outcome: 0x0A counts as success, and any other value shows
                // the error message.
                if (pck.GetBuffer()[26] != 0x0A)
                {
                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngerror"));
                    return;
                }
                else
                {
                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngcomplete"));
                    // The new password is saved only after the server's success reply, so a failed
                    // or unanswered request leaves the stored password unchanged.
                    ConfigParser.Instance["icq_password"] = snewpass1;
                    
                    mChatProtocolPlugin icqPlugin = (mChatProtocolPlugin)Global.InstalledProtocols["ICQ"];
                    if (icqPlugin != null)
                       icqPlugin.Start();
                }
            }
        }

        private void CreateSetParamsTab()
        {
            gsForm MForm = (gsForm)Global.MainForm;

            // Looks for an existing tab tagged "Password-change tab". If one is found, it is
            // selected and no second tab is created.
            for (int i = 0; i < MForm.tabControl.Count; i++)
            {
                object tag = MForm.tabControl.GetItem(i).Tag;
                if (tag != null)
                {
                    if (tag.GetType() == typeof(string))
                    {
                        string tabName = (string)tag;
                        if (tabName == "Password-change tab")
                        {
                            if (MForm.tabControl.SelectedIndex != i)
                            {
                                MForm.tabControl.SelectedIndex = i;
                            }
                            return;
                        }
                    }
                }
            }

            mgsTabItem mytab = MForm.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.PassChng]params_tab"), Color.LightSkyBlue);
            mytab.Tag = "Password-change tab";

            // Clears entries left over from an earlier tab, because Hashtable.Add throws when a
            // key is already present.
            controls.Clear();
            int mult = 1;
            // In VGA mode, every control height is doubled.
            if (ConfigParser.Instance.settings_vgamode)
            {
                mult = 2;
            }
            // Running vertical position. Each label sits at the left edge, and its text box is
            // placed directly below it, indented to x=102.
            int offset = 2;

            Label l = new Label();
            mytab.tabsheet.Controls.Add(l);
            l.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]oldpass");
            l.Top = offset;
            l.Left = 2;
            l.Width = mytab.tabsheet.ClientRectangle.Width - 6;
            l.Height = l.Height * mult;
            offset += l.Height;

            TextBox t = new TextBox();
            mytab.tabsheet.Controls.Add(t);
            controls.Add("oldpass", t);
            t.PasswordChar = '*';
            t.Top = offset;
            t.Left = 102;
            t.Width = mytab.tabsheet.ClientRectangle.Width - 106;
            t.Height = t.Height * mult;
            offset += t.Height + 2;

            l = new Label();
            mytab.tabsheet.Controls.Add(l);
            l.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]newpass");
            l.Top = offset;
            l.Left = 2;
            l.Width = mytab.tabsheet.ClientRectangle.Width - 6;
            l.Height = l.Height * mult;
            offset += l.Height;

            t = new TextBox();
            mytab.tabsheet.Controls.Add(t);
            controls.Add("newpass", t);
            t.PasswordChar = '*';
            t.Top = offset;
            t.Left = 102;
            t.Width = mytab.tabsheet.ClientRectangle.Width - 106;
            t.Height = t.Height * mult;
            offset += t.Height + 2;

            l = new Label();
            mytab.tabsheet.Controls.Add(l);
            l.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]renewpass");
            l.Top = offset;
            l.Left = 2;
            l.Width = mytab.tabsheet.ClientRectangle.Width - 6;
            l.Height = l.Height * mult;
            offset += l.Height;

            t = new TextBox();
            mytab.tabsheet.Controls.Add(t);
            controls.Add("renewpass", t);
            t.PasswordChar = '*';
            t.Top = offset;
            t.Left = 102;
            t.Width = mytab.tabsheet.ClientRectangle.Width - 106;
            t.Height = t.Height * mult;
            // Adds twice the box height here, instead of 2 pixels, to leave a larger gap above the
            // button.
            offset += t.Height * 2;


            Button b;
            int wdt = mytab.tabsheet.ClientRectangle.Width;
            b = new Button();
            mytab.tabsheet.Controls.Add(b);
            b.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item1");
            b.Top = offset;
            b.Left = 2;
            b.Width = wdt - 4;
            b.Height = b.Height * mult;
            b.Click += new EventHandler(button_StartChng);

            // Selects the newly added tab, which is the last one.
            MForm.tabControl.SelectedIndex = MForm.tabControl.Count - 1;
        }

        private void button_StartChng(object sender, EventArgs args)
        {
            // Each box is emptied after its value is read, so the passwords do not stay visible in
            // the form. Any exception, including one from StartChng, is caught and only its
            // message is logged.
            try
            {
                TextBox t;
                t = (TextBox)controls["oldpass"];
                if (t != null)
                {
                    soldpass = t.Text;
                }
                t.Text = "";

                t = (TextBox)controls["newpass"];
                if (t != null)
                {
                    snewpass1 = t.Text;
                }
                t.Text = "";

                t = (TextBox)controls["renewpass"];
                if (t != null)
                {
                    snewpass2 = t.Text;
                }
                t.Text = "";

                StartChng();
            }
            catch (Exception e)
            {
                ConfigParser.Instance.ALog(e.Message);
            }
        }
    }
}
