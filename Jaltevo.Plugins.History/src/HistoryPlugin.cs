/*
 * Keeps a per-contact message history on disk and replays it into chat windows. Start subscribes
 * to the notify queue's dialog-creation, incoming and outgoing events and, on the first run, adds
 * a history submenu to a toolbar drop-down; Stop removes the same handlers. Each logged message
 * appends a timestamped line to a .txt file named from the escaped contact ID, and an offset and
 * length pair to a matching .idx file. When a contact dialog opens, the most recent records are
 * read back and pushed through the queue, flagged so they are not logged again. Menu handlers open
 * the file in an external program or delete groups of history files after confirmation.
 */
using System;
using System.Text;
using mChat.Core;
using mChat.common;
using mChat.Controls;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace Jaltevo.Plugins.History
{
	/// <summary>
	/// Acts both as a runtime plugin (Start, Stop, event handlers, menu clicks) and as a settings
	/// provider (StartConfig, ReadConfig); both sides read and write the same config keys declared
	/// below.
	/// </summary>
	public class HistoryPlugin : mChatPlugin, mChatConfigControlPlugin
	{
		/// <summary>
		/// Holds the UTF-8 history setting as it was when StartConfig ran, so ReadConfig can tell
		/// whether the user changed it during that settings session.
		/// </summary>
		bool wasUTF8 = false;

		/// <summary>
		/// Used both as a language key for the submenu caption and as the settings section name,
		/// and inside the single-contact delete prompt.
		/// </summary>
		const string plugname = "[plug.hist]sect";

		/// <summary>
		/// Config key holding the full path of the external program used to open a history file; an
		/// empty value means no program has been chosen yet.
		/// </summary>
		const string configpath_ropenwith = "history_openwith";

		/// <summary>
		/// When UTF-8 history is on, this flag decides whether a new, empty .txt file gets the
		/// three preamble bytes before its first record.
		/// </summary>
		const string configpath_utf8pr = "history_utf8preamble";
		const string configpath_utf8hi = "history_utf8history";
		const string configpath_wrhist = "history_writehistory";

		/// <summary>
		/// Controls whether history is replayed when a contact dialog is created; the key after it
		/// sets how many records are replayed.
		/// </summary>
		const string configpath_rdhist = "history_loadlastmsg";
		const string configpath_rdcoun = "history_loadlastmsgcount";

		const string lang_ropenwith = "[plug.hist]open_with";

		const string lang_utf8pr = "[plug.hist]utf8preamble";
		const string lang_utf8hi = "[plug.hist]utf8history";
		const string lang_wrhist = "[plug.hist]writehistory";

		const string lang_rdhist = "[plug.hist]loadlastmsg";
		const string lang_rdcoun = "[plug.hist]loadlastmsgcount";

		/// <summary>
		/// Default number of records replayed into a new contact dialog, overwritten from config in
		/// Start and ReadConfig.
		/// </summary>
		int _msgcount = 10;
		bool _load = true;
		bool _write = true;
		/// <summary>
		/// Guards the menu-building block in Start so the submenu is added to the toolbar only
		/// once, even if Start runs again.
		/// </summary>
		bool _firstrun = true;

		/// <summary>
		/// Lowercased search text used as a substring filter while load_all_history_click runs; it
		/// is empty otherwise, which lets every record through.
		/// </summary>
		string _prefilter = string.Empty;

		/// <summary>
		/// Kept as a field because Start, open_with_click and ReadConfig all rewrite its caption to
		/// show the chosen program's name.
		/// </summary>
		GSMenuItem itemopenwith = new GSMenuItem();
		
		public HistoryPlugin()
		{
		}

		/// <summary>
		/// Subscribing before reading config means the handlers are live at once; they check _load
		/// and _write each time they fire, so later config changes take effect without
		/// resubscribing.
		/// </summary>
		public void Start()
		{
			Global.NotifyQueue.OnAfterCreateContactDialog += new mChatEvent(NotifyQueue_OnAfterCreateContactDialog);
			Global.NotifyQueue.OnReceiveMessage += new mChatEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage += new mChatEvent(NotifyQueue_OnOutgoingMessage);

			// The current field values serve as defaults, so a missing key keeps the built-in
			// values (load on, write on, 10 records).
			_load = ConfigParser.Instance.ReadBoolValue(configpath_rdhist, _load);
			_write = ConfigParser.Instance.ReadBoolValue(configpath_wrhist, _write);
			_msgcount = ConfigParser.Instance.ReadIntValue(configpath_rdcoun, _msgcount);

			if (_firstrun)
			{
				// On this device the method returns here, before the menu is built and before the
				// open-with caption is set; _firstrun stays true.
				if (Global.RunningDevice == "MSP") return;

				// Only the toolbar button whose FunctionName is "INTF_INFO" gets the submenu; if
				// no button matches, nothing is added but _firstrun is still cleared.
				foreach(mgsToolbarButton tb in Global.MainToolBar.Items)
				{
					if (tb.FunctionName == "INTF_INFO")
					{
						Menu.MenuItemCollection menuitems = tb.DropDownMenu.MenuItems;

						//---------- testing for presence of separator item ----------
						if (menuitems.Count == 5)
						{
							// A separator is added only when the drop-down holds exactly five
							// items, so it sits between the existing entries and the history
							// submenu.
							GSMenuItem sepitem = new GSMenuItem();
							sepitem.Text = "-";
							tb.DropDownMenu.MenuItems.Add(sepitem);
						}
						//---------- testing for presence of separator item ----------

						GSMenuItem bhead = new GSMenuItem();
						bhead.Text = ConfigParser.Instance.GetLangValue(plugname);
						// Tag is set to 0 on the header and on the load item only; the other items
						// leave Tag unset.
						bhead.Tag = 0;
						tb.DropDownMenu.MenuItems.Add(bhead);

						GSMenuItem bhistload = new GSMenuItem();
						bhistload.Text = ConfigParser.Instance.GetLangValue("[plug.hist]load_all_history");
						bhistload.Tag = 0;
						bhistload.Click += new EventHandler(load_all_history_click);
						bhead.MenuItems.Add(bhistload);

						itemopenwith = new GSMenuItem();
						itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith);
						itemopenwith.Click += new EventHandler(open_with_click);
						bhead.MenuItems.Add(itemopenwith);

						GSMenuItem bhistdel = new GSMenuItem();
						bhistdel.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_history");
						// This entry and the "other variants" entry below have no click handler;
						// they act purely as parents for their nested delete items.
						bhead.MenuItems.Add(bhistdel);

						GSMenuItem bhdel = new GSMenuItem();
						bhdel.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_this");
						bhdel.Click += new EventHandler(delete_this_click);
						bhistdel.MenuItems.Add(bhdel);

						bhdel = new GSMenuItem();
						bhdel.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_except_this");
						bhdel.Click += new EventHandler(delete_except_this_click);
						bhistdel.MenuItems.Add(bhdel);

						bhdel = new GSMenuItem();
						bhdel.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_all");
						bhdel.Click += new EventHandler(delete_all_click);
						bhistdel.MenuItems.Add(bhdel);

						bhdel = new GSMenuItem();
						bhdel.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_othervar");
						bhistdel.MenuItems.Add(bhdel);

						GSMenuItem bhdelvar = new GSMenuItem();
						bhdelvar.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_startw_this");
						bhdelvar.Click += new EventHandler(delete_startw_this_click);
						bhdel.MenuItems.Add(bhdelvar);

						bhdelvar = new GSMenuItem();
						bhdelvar.Text = ConfigParser.Instance.GetLangValue("[plug.hist]delete_except_startw_this");
						bhdelvar.Click += new EventHandler(delete_except_startw_this_click);
						bhdel.MenuItems.Add(bhdelvar);
					}
				}
				_firstrun = false;
			}

			// Derives the caption suffix from the stored program path: for "C:\Tools\viewer.exe"
			// the last backslash gives "viewer.exe", and cutting at the last dot gives "viewer".
			// With no separator, lindx is -1, so Substring(0) keeps the whole string.
			string orw = ConfigParser.Instance.ReadConfigValue(configpath_ropenwith, "");

			if (orw != "")
			{
				int lindx = orw.LastIndexOf("\\");
				// Falls back to a forward slash only when the path has no backslash at all.
				if (lindx < 0) lindx = orw.LastIndexOf("/");
				string progname = orw.Substring(lindx + 1);

				int ind = progname.LastIndexOf(".");
				if (ind >= 0) progname = progname.Substring(0, ind);

				itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith) + " " + progname;
			}
			else
			{
				itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith);
			}
		}

		public object ProcessCommand(object command)
		{
			return null;
		}

		/// <summary>
		/// Removing a newly created delegate works because C# delegate removal matches on target
		/// and method, so these undo the subscriptions made in Start.
		/// </summary>
		public void Stop()
		{
			Global.NotifyQueue.OnAfterCreateContactDialog -= new mChatEvent(NotifyQueue_OnAfterCreateContactDialog);
			Global.NotifyQueue.OnReceiveMessage -= new mChatEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage -= new mChatEvent(NotifyQueue_OnOutgoingMessage);
		}

		public string Name()
		{
			return "History save/load rev. 22.01.2008";
		}

		/// <summary>
		/// Escapes characters that cannot appear in file names as "!" plus two hex digits, e.g.
		/// "a:b/c" becomes "a!3ab!2fc". "!" is escaped first, so an ID that already contains "!3a"
		/// becomes "!213a" and cannot collide with an escaped ":".
		/// </summary>
		string ReplaceProhibitedSymbols(string ciID)
		{
			string filename = ciID.Replace("!", "!21");
			filename = filename.Replace("*", "!2a");
			filename = filename.Replace("/", "!2f");
			filename = filename.Replace("<", "!3c");
			filename = filename.Replace(">", "!3e");
			filename = filename.Replace("?", "!3f");
			filename = filename.Replace("\\", "!5c");
			filename = filename.Replace("|", "!7c");
			filename = filename.Replace("\"", "!22");
			filename = filename.Replace(":", "!3a");
			filename = filename.Replace("%", "!25");

			return filename;
		}

		/// <summary>
		/// Does nothing unless the current contact's .txt history exists. It uses the stored
		/// program path, or asks for one, then launches that program with the file path.
		/// </summary>
		private void open_with_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				string fls = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + filename + ".txt";
				if (File.Exists(fls))
				{
					string orw = ConfigParser.Instance.ReadConfigValue(configpath_ropenwith, "");

					// A stored path to a missing program triggers a Yes/No prompt: Yes clears the
					// path so the file picker opens below, No abandons the action.
					if ((orw != "") && (!File.Exists(orw)))
					{
						DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]readernotfound"),
							"History - OpenWith...", MessageBoxButtons.YesNo,
							MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

						if (dr == DialogResult.Yes)
						{
							orw = "";
						}
						else
						{
							return;
						}
					}					

					if (orw == "")
					{
						OpenFileDialog ofd = new OpenFileDialog();
						ofd.Filter = "Exe files (*.exe)|*.exe|All files (*.*)|*.*";
						ofd.FilterIndex = 0;

						if (ofd.ShowDialog() == DialogResult.OK)
						{
							orw = ofd.FileName;
							// The chosen program is saved to config right away, so later clicks
							// reuse it without asking again.
							ConfigParser.Instance[configpath_ropenwith] = orw;

							// Repeats the caption derivation done in Start and ReadConfig, so the
							// menu shows the new program name straight away.
							if (orw != "")
							{
								int lindx = orw.LastIndexOf("\\");
								if (lindx < 0) lindx = orw.LastIndexOf("/");
								string progname = orw.Substring(lindx + 1);

								int ind = progname.LastIndexOf(".");
								if (ind >= 0) progname = progname.Substring(0, ind);

								itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith) + " " + progname;
							}
							else
							{
								itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith);
							}
						}
						else
						{
							// Cancelling the file picker abandons the action without launching
							// anything.
							return;
						}
					}

					// The history path is wrapped in quotes so a path containing spaces reaches
					// the program as one argument.
					Process.Start(orw, "\"" + fls + "\"");
				}
			}
			catch { }
		}

		/// <summary>
		/// Replays the contact's whole history into its open dialog, filtered by the text currently
		/// in the dialog's search box. It returns early if there is no current contact or no dialog
		/// interface stored on it.
		/// </summary>
		private void load_all_history_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			ContactIFace dialog = (ContactIFace)ci["interface"];
			if (dialog == null) return;

			Cursor.Current = Cursors.WaitCursor;

			try
			{
				// The log is cleared first so the full replay does not sit under the records
				// already loaded when the dialog opened.
				dialog.dialog.messagelog.Clear();
				_prefilter = dialog.stb.Text.ToLower();
				// int.MaxValue makes LoadHistoryIntoDialog start from record 0, because any real
				// record count is smaller.
				LoadHistoryIntoDialog(ci, int.MaxValue);
			}
			catch { }

			// The cursor and the filter are reset after the try/catch, so even a failed load
			// leaves _prefilter empty for the automatic loads that follow.
			Cursor.Current = Cursors.Default;
			_prefilter = string.Empty;
		}

		/// <summary>
		/// Deletes the current contact's .txt and .idx files after one confirmation that shows
		/// their combined size. The default button is No, and nothing is asked when neither file
		/// exists.
		/// </summary>
		private void delete_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				string fl = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + filename + ".txt";
				string fi = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + filename + ".idx";

				bool filestodelete = false;

				bool deletetxt = false;
				bool deleteidx = false;

				// Total bytes across whichever of the two files exist; only these sizes are shown
				// in the prompt.
				long fsum = 0;

				if (File.Exists(fl))
				{
					deletetxt = true;
                    FileInfo fileinfo = new FileInfo(fl);
					fsum += fileinfo.Length;
				}

				if (File.Exists(fi))
				{
					deleteidx = true;
                    FileInfo fileinfo = new FileInfo(fi);
					fsum += fileinfo.Length;
				}

				if (deletetxt || deleteidx)
				{
					filestodelete = true;
				}

				if (filestodelete)
				{
					DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue(plugname) + " «" +
						ci.DisplayName + "» " + ConfigParser.Instance.GetLangValue("[plug.hist]delquest") + " (" +
						ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + fsum + "). " +
						ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo,
						MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if (dr == DialogResult.Yes)
					{
						if (deletetxt)
						{
							File.Delete(fl);
						}

						if (deleteidx)
						{
							File.Delete(fi);
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Deletes every .txt and .idx file in the history folder except the current contact's two
		/// files. The prompt shows "bytes to delete/all history bytes", and a second confirmation
		/// is required.
		/// </summary>
		private void delete_except_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				string dirn = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				string fl = dirn + filename + ".txt";
				string fi = dirn + filename + ".idx";

				bool filestodelete = false;

				long fsum = 0;
				long fsumcond = 0;

				// The file list is taken once and reused for deletion, so files created between
				// the prompts and the deletion are not touched.
				string[] filelist = Directory.GetFiles(dirn);

				foreach (string fn in filelist)
				{
					// Extension and path checks are done on lowercased strings, so "BOB.TXT" and
					// "bob.txt" count as the same file.
					if (fn.ToLower().EndsWith(".txt") || (fn.ToLower().EndsWith(".idx")))
					{
                        FileInfo fileinfo = new FileInfo(fn);
						fsumcond += fileinfo.Length;

						if ((fn.ToLower() != fl.ToLower()) && (fn.ToLower() != fi.ToLower()))
						{
							filestodelete = true;
							fsum += fileinfo.Length;
						}
					}
				}

				if (filestodelete)
				{
					DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexcept") + " «" +
						ci.DisplayName + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + fsum + "/" + fsumcond +
						"). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo,
						MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if (dr == DialogResult.Yes)
					{
						DialogResult dr2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexcept") + " «" +
							ci.DisplayName + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),
							"#2 History - Delete", MessageBoxButtons.YesNo,
							MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

						if (dr2 == DialogResult.Yes)
						{
							foreach (string fn in filelist)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx")) &&
									(fn.ToLower() != fl.ToLower()) && (fn.ToLower() != fi.ToLower()))
								{
									// Each delete has its own try/catch, so one locked or missing
									// file does not stop the rest of the loop.
									try { File.Delete(fn); }
									catch { }
								}
							}
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Deletes every .txt and .idx file in the history folder after two confirmations. It needs
		/// no current contact, and it does nothing when the folder has no such files.
		/// </summary>
		private void delete_all_click(object sender, EventArgs e)
		{
			try
			{
				string dirn = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);

				bool filestodelete = false;

				long fsum = 0;

				string[] filelist = Directory.GetFiles(dirn);

				foreach (string fn in filelist)
				{
					if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
					{
						filestodelete = true;
                        FileInfo fileinfo = new FileInfo(fn);
						fsum += fileinfo.Length;

					}
				}

				if (filestodelete)
				{
					DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]thewhole") + " (" +
						ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + fsum + "). " +
						ConfigParser.Instance.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo,
						MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if (dr == DialogResult.Yes)
					{
						DialogResult dr2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]thewhole") + ". " +
							ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "#2 History - Delete",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

						if (dr2 == DialogResult.Yes)
						{
							foreach (string fn in filelist)
							{
								if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
								{
									try { File.Delete(fn); }
									catch { }
								}
							}
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Deletes all history files whose full lowercased path starts with the folder plus the
		/// escaped current ID, after two confirmations. For ID "bob" this matches "bob.txt",
		/// "bob.idx" and also "bobby.txt".
		/// </summary>
		private void delete_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				string dirn = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				// The prefix includes the folder path, so only files directly in the history
				// folder can match; the comparison is case-insensitive.
				string fte = (dirn + filename).ToLower();

				bool filestodelete = false;

				long fsum = 0;
				long fsumcond = 0;

				string[] filelist = Directory.GetFiles(dirn);

				foreach (string fn in filelist)
				{
					if (fn.ToLower().EndsWith(".txt") || (fn.ToLower().EndsWith(".idx")))
					{
                        FileInfo fi = new FileInfo(fn);
						fsumcond += fi.Length;

						if (fn.ToLower().StartsWith(fte))
						{
							filestodelete = true;
							fsum += fi.Length;
						}
					}
				}

				if (filestodelete)
				{
					DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allstartswith") + " «" +
						ci.ID + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + fsum + "/" + fsumcond +
						"). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "History - Delete",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if (dr == DialogResult.Yes)
					{
						DialogResult dr2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allstartswith") + " «" +
							ci.ID + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "#2 History - Delete",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

						if (dr2 == DialogResult.Yes)
						{
							foreach (string fn in filelist)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx")) &&
									(fn.ToLower().StartsWith(fte)))
								{
									try { File.Delete(fn); }
									catch { }
								}
							}
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Mirror image of delete_startw_this_click: it deletes the .txt and .idx files whose paths
		/// do not start with the contact's prefix, keeping "bob", "bobby" and similar files for ID
		/// "bob".
		/// </summary>
		private void delete_except_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if (ci == null) return;

			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				string dirn = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
				string fte = (dirn + filename).ToLower();

				bool filestodelete = false;

				long fsum = 0;
				long fsumcond = 0;

				string[] filelist = Directory.GetFiles(dirn);

				foreach (string fn in filelist)
				{
					if (fn.ToLower().EndsWith(".txt") || (fn.ToLower().EndsWith(".idx")))
					{
                        FileInfo fi = new FileInfo(fn);
						fsumcond += fi.Length;

						if (!fn.ToLower().StartsWith(fte))
						{
							filestodelete = true;
							fsum += fi.Length;
						}
					}
				}

				if (filestodelete)
				{
					DialogResult dr = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexceptstartswith") + " «" +
						ci.ID + "» (" + ConfigParser.Instance.GetLangValue("[plug.hist]bytes") + ": " + fsum + "/" + fsumcond +
						"). " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "History - Delete",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if (dr == DialogResult.Yes)
					{
						DialogResult dr2 = MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]allexceptstartswith") + " «" +
							ci.ID + "». " + ConfigParser.Instance.GetLangValue("[plug.hist]delshure"), "#2 History - Delete",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

						if (dr2 == DialogResult.Yes)
						{
							foreach (string fn in filelist)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx")) &&
									(!fn.ToLower().StartsWith(fte)))
								{
									try { File.Delete(fn); }
									catch { }
								}
							}
						}
					}
				}
			}
			catch { }
		}
		
		/// <summary>
		/// Pushes the last msgcount records of the contact's history through the notify queue as
		/// history messages. Records are shown according to their direction marker and, when set,
		/// the search filter.
		/// </summary>
		void LoadHistoryIntoDialog(ContactItem ci, int msgcount)
		{
			History history = new History(ReplaceProhibitedSymbols(ci.ID));

			// A throwaway contact that only carries the log display name, used as the sender of
			// replayed outgoing lines.
			ContactItem me = new ContactItem();
			me.DisplayName = ConfigParser.Instance.ReadConfigValue("interface_logname", "You");

			int totalcount = history.Count;
			// Picks the first record to replay: with 25 records and msgcount 10 it starts at 15
			// and replays 15 to 24; with 5 records it starts at 0 and replays all 5.
			int startfromrec = msgcount;
			if (totalcount < startfromrec) startfromrec = 0;
			else startfromrec = totalcount - startfromrec;
			for (int i = startfromrec; i < totalcount; i++)
			{
				mChatMessage m = new mChatMessage();
				m.direction = mChatMessageDirection.HistIncoming;
				m.frommsg = ci;
				m.tomsg = ci;
				string mstr = history[i];
				// Each record is "time" followed by '<' for incoming or '>' for outgoing, then the
				// text. The earlier of the two characters is taken as the separator, so a '<' or
				// '>' inside the message text does not split it.
				int inindx = mstr.IndexOf('<');
				int outindx = mstr.IndexOf('>');
				// Records containing neither marker are skipped entirely.
				if ((inindx != -1) || (outindx != -1))
				{
					int indx = -1;
					// With only one marker present, its index is used; with both, the smaller
					// index wins. E.g. "10:00>a<b" splits at '>' and is outgoing with text "a<b".
					if ((inindx == -1) || (outindx == -1))
						indx = inindx == -1 ? outindx : inindx;
					else
						indx = inindx < outindx ? inindx : outindx;
					if (indx != -1)
					{
						m.msgtime = mstr.Substring(0, indx);
						m.msgtext = mstr.Substring(indx + 1, mstr.Length - indx - 1);

						// The filter is applied to the message text only, not to the timestamp.
						if (_prefilter == string.Empty  || m.msgtext.ToLower().IndexOf(_prefilter) != -1)
						{
							bool isoutgoing = (mstr[indx] == '>');

							// Replayed messages are kept from being sent over the network and from
							// being written back to history; the receive and outgoing handlers
							// below return early on DenyWriteToHistory. Silent notification keeps
							// them from alerting the user.
							m.DenyProtocolSend = true;
							m.DenyWriteToHistory = true;
							m.InterfaceNotification = mChatMessageNotificationType.Silent;

							if (isoutgoing)
							{
								m.direction = mChatMessageDirection.HistOutgoing;
								m.frommsg = me;
								Global.NotifyQueue.onOutgoingMessage(m);
							}
							else
							{
								Global.NotifyQueue.onReceiveMessage(m);
							}
						}
					}
				}
			}

			// Closes the history opened at the start of the method; an exception in the loop would
			// skip this call.
			history.CloseHistory();
		}

		/// <summary>
		/// Replays recent history whenever a contact dialog is created, unless loading is turned
		/// off in config.
		/// </summary>
		void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
		{
			if (!_load) return;

			ContactItem ci = (ContactItem)eventdata;
			LoadHistoryIntoDialog(ci, _msgcount);
		}

		/// <summary>
		/// Logs only incoming messages that are not flagged as replays and whose type is None.
		/// </summary>
		void NotifyQueue_OnReceiveMessage(object eventdata)
		{
			mChatMessage message = (mChatMessage)eventdata;
			if (message.DenyWriteToHistory) return;

			if (message.type != mChatMessageType.None) return;

			LogMess(true, message.frommsg, message.msgtext);
		}

		/// <summary>
		/// Outgoing messages are logged under the recipient, so both directions of a conversation
		/// go into the same contact file.
		/// </summary>
		void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			mChatMessage message = (mChatMessage)eventdata;
			if (message.DenyWriteToHistory) return;

			LogMess(false, message.tomsg, message.msgtext);
		}

		/// <summary>
		/// Appends one record to the contact's .txt file and its index entry to the .idx file. The
		/// UTF-8 setting decides the encoding, and any failure is logged rather than thrown.
		/// </summary>
		void LogMess(bool incoming, ContactItem ci, string msg)
		{
			if (!_write) return;

			string part = ">";
			if (incoming)
			{
				part = "<";
			}

			FileStream f = null;
			try
			{
				string filename = ReplaceProhibitedSymbols(ci.ID);

				// Creates the history folder on first use; CreateDirectory does nothing if the
				// folder already exists.
				Directory.CreateDirectory(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath));
				string fl = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + filename + ".txt";
				f = new FileStream(fl, FileMode.Append, FileAccess.Write);

				// In Append mode the stream length is where the new record starts. Example: an
				// empty file with the preamble on gives fpos 3; a 20-byte header plus "hi\r\n"
				// gives flen 24, so the next record starts at 27.
				long fpos = f.Length;
				int flen = 0;

				if (ConfigParser.Instance.ReadBoolValue(configpath_utf8hi, false))
				{
					// The preamble is written only into an empty file, and fpos is moved past it
					// so the index points at the record itself.
					if (ConfigParser.Instance.ReadBoolValue(configpath_utf8pr, true) && f.Length < 1)
					{
						byte[] utf8pre = new byte[3] { 0xEF, 0xBB, 0xBF };
						f.Write(utf8pre, 0, utf8pre.Length);
						fpos += utf8pre.Length;
					}

					part = DateTime.Now.ToString() + part;
					byte[] headbytes = Encoding.UTF8.GetBytes(part);
					f.Write(headbytes, 0, headbytes.Length);
					flen = headbytes.Length;

					part = msg + "\r\n";
					// Encodes the message text as UTF-8 by converting it from its UTF-16 bytes.
					byte[] textbytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(part));
					f.Write(textbytes, 0, textbytes.Length);
					flen += textbytes.Length;
				}
				else
				{
					// The non-UTF-8 branch writes the header as ASCII and the text in the
					// configured code page.
					part = DateTime.Now.ToString() + part;
					byte[] headbytes = Encoding.ASCII.GetBytes(part);
					f.Write(headbytes, 0, headbytes.Length);
					flen = headbytes.Length;

					part = msg + "\r\n";
					byte[] textbytes = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode.GetBytes(part));
					f.Write(textbytes, 0, textbytes.Length);
					flen += textbytes.Length;
				}

				// The text file is closed before the index is opened, and f is reused so the
				// finally block closes whichever stream is still open.
				f.Close();

				MemoryStream ms = new MemoryStream();
				// The index entry is the record's byte offset followed by its byte length, written
				// to a memory buffer and then appended in one write.
				bindata.WriteDWord(ms, fpos);
				bindata.WriteDWord(ms, flen);

				f = new FileStream(ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath) + filename + ".idx", FileMode.Append, FileAccess.Write);
				f.Write(ms.GetBuffer(), 0, (int)ms.Length);
				f.Close();
			}
			catch (Exception ex)
			{
				ConfigParser.Instance.Log("! exception [" + ex.Message + "]");
			}
			finally
			{
				if (f != null) f.Close();
			}
		}

		#region mChatConfigControlPlugin Members

		/// <summary>
		/// Builds the settings section with one entry per config key and records the current UTF-8
		/// choice for comparison in ReadConfig.
		/// </summary>
		public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl)
		{
			wasUTF8 = ConfigParser.Instance.ReadBoolValue(configpath_utf8hi, false);
			mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
			section.name = ConfigParser.Instance.GetLangValue(plugname);

            // The last three entries show the values currently in config, while the first three
            // use fixed initial values.
            section.value = new string[] {
                ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_ropenwith,
                    lang_ropenwith,
                    40,
                    mChat.Controls.mgsView.mgsViewControlTypes.Textbox,
                    ""),
                ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_utf8pr,
                    lang_utf8pr,
                    10,
                    mChat.Controls.mgsView.mgsViewControlTypes.Checkbox,
                    "True"),
				ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_utf8hi,
                    lang_utf8hi,
                    10,
                    mChat.Controls.mgsView.mgsViewControlTypes.Checkbox,
                    "False"),
				ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_wrhist,
                    lang_wrhist,
                    10,
                    mChat.Controls.mgsView.mgsViewControlTypes.Checkbox,
                    ConfigParser.Instance.ReadBoolValue(configpath_wrhist, true).ToString()),
				ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_rdhist,
                    lang_rdhist,
                    10,
                    mChat.Controls.mgsView.mgsViewControlTypes.Checkbox,
                    ConfigParser.Instance.ReadBoolValue(configpath_rdhist, true).ToString()),
				ConfigParser.Instance.ConstructCItem(section.name,
                    configpath_rdcoun,
                    lang_rdcoun,
                    10,
                    mChat.Controls.mgsView.mgsViewControlTypes.Textbox,
                    ConfigParser.Instance.ReadConfigValue(configpath_rdcoun, "10"))
			};

			return section;
		}

		public mgsViewTreeSettings_Section MinimalConfig()
		{
			return new mgsViewTreeSettings_Section();
		}

		/// <summary>
		/// Applies edited settings to the running plugin: it rereads the flags and count, warns if
		/// the history encoding setting changed since StartConfig, and refreshes the open-with
		/// caption.
		/// </summary>
		public void ReadConfig()
		{
			// The current field values are the defaults, so a missing key leaves the running
			// setting unchanged.
			_load = ConfigParser.Instance.ReadBoolValue(configpath_rdhist, _load);
			_write = ConfigParser.Instance.ReadBoolValue(configpath_wrhist, _write);
			_msgcount = ConfigParser.Instance.ReadIntValue(configpath_rdcoun, _msgcount);

			// Compares against the value stored by StartConfig, so the warning appears only after
			// a change made in this settings session.
			if (wasUTF8 != ConfigParser.Instance.ReadBoolValue(configpath_utf8hi, false))
			{
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.hist]ob_mb_warning"), "History Warning");
			}

			string orw = ConfigParser.Instance.ReadConfigValue(configpath_ropenwith, "");

			if (orw != "")
			{
				int lindx = orw.LastIndexOf("\\");
				if (lindx < 0) lindx = orw.LastIndexOf("/");
				string progname = orw.Substring(lindx + 1);

				int ind = progname.LastIndexOf(".");
				if (ind >= 0) progname = progname.Substring(0, ind);

				itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith) + " " + progname;
			}
			else
			{
				itemopenwith.Text = ConfigParser.Instance.GetLangValue(lang_ropenwith);
			}
		}

		public void CloseConfig()
		{
		}

		#endregion
	}
}
