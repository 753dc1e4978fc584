/*
 * Manages named profiles for the chat application: a list of names kept in profiles.txt, a submenu
 * under the settings toolbar button and a settings tab with a combo box, a text box and two
 * buttons. Start adds the submenu once, then reloads the list and rebuilds the menu; Stop writes
 * the list back. Switching profile disconnects every protocol, saves the active config and
 * contacts under the current profile's name, copies the chosen profile's .config over
 * Jaltevo.config, reloads config and contacts, notifies listeners and restarts every plugin. The
 * controls table links the tab's controls built in StartConfig to the button handlers.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using mChat.Core;
using mChat.Controls;

namespace Jaltevo.Plugins.Profiles {
	public class ProfilesPlugin :mChatPlugin, mChatConfigControlPlugin {
		private GSMenuItem plist;
		private mgsTab _tabcontrol = null;
		/// <summary>
		/// Guards the submenu insertion, since ChangeProfile restarts every plugin, this one
		/// included, and Start then runs again.
		/// </summary>
		private bool _firstrun = true;
		/// <summary>
		/// Maps "profiles_cb" and "profiles_newname" to the controls StartConfig creates; the click
		/// handlers cast them back.
		/// </summary>
		private Hashtable controls = new Hashtable();
		/// <summary>
		/// Key and value are both the profile name, so a name lookup returns the name or null, and
		/// adding an existing name throws.
		/// </summary>
		private Hashtable _profiles = new Hashtable();

		public ProfilesPlugin():base() {}

		public string Name() {
			return "Profiles manager v.0.2";
		}
		public object ProcessCommand(object command) {
			return null;
		}

		public void Start() {
			if( _firstrun) {
				// The submenu goes under the toolbar button whose FunctionName is "INTF_SETTINGS".
				foreach( mgsToolbarButton b in Global.MainToolBar.Items) {
					if( b.FunctionName == "INTF_SETTINGS") {
						plist = new GSMenuItem();
							plist.Text = ConfigParser.Instance.GetLangValue( "[plug.profiles]menutext");
						b.DropDownMenu.MenuItems.Add( plist);
					}
				}
				_firstrun = false;
			}
			ReadProfilesList();
			RefreshMenu();
		}

		private void RefreshMenu() {
			// Rebuilt from scratch each time; the item whose text equals profiles_current is
			// checked.
			plist.MenuItems.Clear();
			GSMenuItem pl;
			foreach( string ps in _profiles.Values) {
				pl = new GSMenuItem();
					pl.Text = ps;
					pl.Checked = (ps == ConfigParser.Instance.ReadConfigValue( "profiles_current", ""));
					pl.Click += new EventHandler(MenuItem_Click);
				plist.MenuItems.Add( pl);
			}
		}
		public void Stop() {
			SaveProfilesList();
		}
		public void CloseConfig() {}
		public void ReadConfig() {}
		public mgsViewTreeSettings_Section StartConfig( mgsTab tabControl) {
			_tabcontrol = tabControl;
			controls.Clear();
			// Scale is 2 in VGA mode unless QVGA is forced, doubling the heights of the labels,
			// buttons and text box.
			int scale = (ConfigParser.Instance.settings_vgamode && !ConfigParser.Instance.ReadBoolValue( "interface_force_qvgamode", false))?2:1;
			// TopPos grows by each control's height so the controls stack down the tab sheet.
			int TopPos = 0x02;

			mgsTabItem TabItem = tabControl.AddItem( ConfigParser.Instance.GetLangValue("[plug.profiles]profilestab"), System.Drawing.Color.LightGray);
			// The Tag lets btSaveProfile_Click find this plugin among the tab items and call
			// ReadConfig on it.
			TabItem.Tag = this;

			Label l = new Label();
				TabItem.tabsheet.Controls.Add( l);
				l.Left = 0x02;
				l.Top = TopPos; 
				l.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]profilename");
				l.Height = l.Height * scale;
				l.Width = TabItem.tabsheet.ClientRectangle.Width;
				TopPos = TopPos + l.Height;
			ComboBox cb = new ComboBox();
				cb.Left = 0;
				cb.Width = TabItem.tabsheet.ClientRectangle.Width;
				cb.Top = TopPos;
				TabItem.tabsheet.Controls.Add( cb);
				controls.Add( "profiles_cb", cb);
				TopPos = TopPos + cb.Height;
				foreach( string ps in _profiles.Values) {
					cb.Items.Add( ps);
				}
				cb.Text = ConfigParser.Instance.ReadConfigValue( "profiles_current", "");
				TabItem.tabsheet.Controls.Add( cb);
			Button ok = new Button();
				ok.Location = new System.Drawing.Point( 0, TopPos);
				ok.Width = TabItem.tabsheet.ClientRectangle.Width;
				ok.Height = ok.Height * scale;
				ok.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]changeprofile");
				ok.Click += new EventHandler(btChangeProfile_Click);
				TabItem.tabsheet.Controls.Add( ok);
				TopPos = TopPos + ok.Height;

			l = new Label();
				TabItem.tabsheet.Controls.Add( l);
				l.Left = 0x02;
				l.Top = TopPos; 
				l.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]newprofilename");
				l.Height = l.Height * scale;
				l.Width = TabItem.tabsheet.ClientRectangle.Width;
				TopPos = TopPos + l.Height;
			TextBox tb = new TextBox();
				tb.Height = tb.Height * scale;
				tb.Left = 0x02;
				tb.Top = TopPos;
				tb.Width = TabItem.tabsheet.ClientRectangle.Width;
				tb.Text = "";
				TabItem.tabsheet.Controls.Add( tb);
				controls.Add( "profiles_newname", tb);
				TopPos = TopPos + tb.Height;
			ok = new Button();
				ok.Location = new System.Drawing.Point( 0, TopPos);
				ok.Width = TabItem.tabsheet.ClientRectangle.Width;
				ok.Height = ok.Height * scale;
				ok.Text = ConfigParser.Instance.GetLangValue("[plug.profiles]saveasnew");
				ok.Click += new EventHandler(btSaveProfile_Click);
				TabItem.tabsheet.Controls.Add( ok);
				TopPos = TopPos + ok.Height;

			return new mgsViewTreeSettings_Section();
		}
		public mgsViewTreeSettings_Section MinimalConfig() {
			return new mgsViewTreeSettings_Section();
		}

		private void SaveProfilesList() {
			string p = ConfigParser.Instance.settings_apppath+"profiles.txt";
			// Overwrites the file, one name per line, in the UTF-16 encoding ReadProfilesList
			// expects.
			StreamWriter writer = new StreamWriter( p, false, System.Text.Encoding.Unicode);
			try {
				foreach( string st in _profiles.Values) {
					writer.WriteLine( st);
				}
			} catch {}
			writer.Close();
		}

		private void ReadProfilesList() {
			// Cleared first; a missing file leaves the list empty because the exception is
			// swallowed, and a repeated name ends reading at that line.
			_profiles.Clear();
			try {
				string p = ConfigParser.Instance.settings_apppath + "profiles.txt";
				StreamReader reader = new StreamReader( p, System.Text.Encoding.Unicode);
				string pname = reader.ReadLine();
				while( pname != null) {
					_profiles.Add( pname, pname);
					pname = reader.ReadLine();
				}
				reader.Close();
			} catch {}
		}

		private void MenuItem_Click(object sender, EventArgs e) {
			string pname = (sender as GSMenuItem).Text;
			ChangeProfile( pname);
		}

		/// <summary>
		/// Order matters: protocols disconnect and the old profile is saved before its config is
		/// replaced. If the copy fails, for example when no &lt;name&gt;.config exists, it returns
		/// without reloading anything.
		/// </summary>
		private void ChangeProfile( string pname) {
			foreach( mChatProtocolPlugin p in Global.InstalledProtocols.Values) {
				p.SrvDisconnect( true, "");
			}
			SaveCurrentProfile();

			try {
				File.Copy( ConfigParser.Instance.settings_apppath+pname+".config", ConfigParser.Instance.settings_apppath + @"Jaltevo.config", true);
			} catch {
				return;
			}
			ConfigParser.Instance.Load();
			// Set after Load, which rereads config from the copied file.
			ConfigParser.Instance["profiles_current"] = pname;
			Global.Contacts.Load( ConfigParser.Instance.settings_apppath+pname+".cdb");
			mChatProtocolStatusMessage statusMessage = new mChatProtocolStatusMessage();
				statusMessage.status = mChatProtocolState.ContactsChanged;
			Global.NotifyQueue.onProtocolNotify( statusMessage);
			// For each plugin, loads the language file Plugins\<assembly
			// name>.<interface_langfile>, then stops and starts it.
			foreach( mChatPlugin p in Global.Plugins._plugins.Values) {
				string fnm = ConfigParser.Instance.settings_apppath + @"Plugins\" + p.GetType().Assembly.GetName().Name + "." + ConfigParser.Instance["interface_langfile"];
				ConfigParser.Instance.LoadLangDataFile( fnm);
				p.Stop();
				p.Start();
			}
		}

		private void btChangeProfile_Click(object sender, EventArgs e) {
			ComboBox cb = (ComboBox)controls["profiles_cb"];
			// Spaces become underscores, so "Work phone" maps to Work_phone.config and
			// Work_phone.cdb.
			string pname = cb.Text.Replace( " ", "_");
			ChangeProfile( pname);
		}

		private void btSaveProfile_Click(object sender, EventArgs e) {
			ComboBox cb = (ComboBox)controls["profiles_cb"];
			TextBox tb = (TextBox)controls["profiles_newname"];
			string pname = cb.Text.Replace( " ", "_");
			// A non-empty text box overrides the combo box selection.
			if( tb.Text != String.Empty) {
				pname = tb.Text.Replace( " ", "_");
			}

			// A name not yet in the list is treated as a new profile.
			if( _profiles[pname] == null) {
				//new profile saving

				if( pname == String.Empty) {
					return;
				}
				int q; mgsTabItem i; object o;
				// Each tab owner pulls its edited values into the config before the new profile is
				// saved.
				for( q=0; q < _tabcontrol.Count; q++) {
					i = _tabcontrol.GetItem( q);
					o = i.Tag;
					if( o != null) {
						(o as mChatConfigControlPlugin).ReadConfig();
					}
				}
				_profiles.Add( pname, pname);
				SaveProfilesList();
				RefreshMenu();
				cb.Items.Add( pname);
				cb.Text = pname;
				// Still saved under the old name, because profiles_current changes only
				// afterwards; ChangeProfile then saves again under the new name, creating
				// <name>.config from Jaltevo.config before copying it back.
				SaveCurrentProfile();
				ConfigParser.Instance.settings_HistoryPath = "History_"+pname;
				// Creates History_<name> under the application path for the new profile.
				Directory.CreateDirectory( ConfigParser.Instance.settings_apppath + ConfigParser.Instance.settings_HistoryPath);
				ConfigParser.Instance["profiles_current"] = pname;
				ChangeProfile( pname);
				RefreshMenu();
				// The new profile starts with an empty contact list, and listeners are notified of
				// the change.
				Global.Contacts.Clear();
				mChatProtocolStatusMessage statusMessage = new mChatProtocolStatusMessage();
					statusMessage.status = mChatProtocolState.ContactsChanged;
				Global.NotifyQueue.onProtocolNotify( statusMessage);
			} else {
				//switch profile
				ConfigParser.Instance["profiles_current"] = pname;
				ChangeProfile( pname);
				RefreshMenu();
			}
		}

		private void SaveCurrentProfile() {
			//saving old profile
			try {
				// Read first so the config and contacts land under the profile that is active now.
				string currprofile = ConfigParser.Instance["profiles_current"];
				ConfigParser.Instance.Save();
				Global.Contacts.Save( ConfigParser.Instance.settings_apppath+currprofile+".cdb", ConfigParser.Instance.ReadBoolValue("interface_save_autoadded", true));
				// Deleted first because File.Copy without overwrite throws if the target exists;
				// any failure in these steps is swallowed.
				File.Delete( ConfigParser.Instance.settings_apppath + currprofile + ".config");
				File.Copy( ConfigParser.Instance.settings_apppath + @"Jaltevo.config", ConfigParser.Instance.settings_apppath + currprofile + ".config");
			} catch {}
		}
	}
}
