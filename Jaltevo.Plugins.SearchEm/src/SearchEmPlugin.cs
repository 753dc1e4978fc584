/*
 * Adds a user search to the host program's ICQ protocol. Once all plugins are initialised, it
 * takes the ICQ client from the installed protocols and adds a submenu to the ICQ toolbar button.
 * That submenu opens a tab of input fields, and its start button copies their values into a
 * search-parameters object. StartSearch encodes those values into one request packet and
 * subscribes to the client's incoming packets. Aht_OnIncomingPacket filters the replies and
 * decodes each result record, and SendResults posts it as an HTML-formatted incoming message. The
 * bInSearch and bFirst flags tie these steps together, and cancelling or receiving the final
 * record detaches the packet handler.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Text;

using mChat.Core;
using Evteto.Interface;
using mChat.Controls;
using mChat.common;

using Jaltevo.Plugins.Icq;

namespace Jaltevo.Plugins.SearchEm
{
	/// <summary>
	/// Plugin entry point. The host calls Start, and all real work begins from the after-init
	/// notification it subscribes to.
	/// </summary>
	public class SearchEmPlugin : mChatPlugin
	{
		public SearchEmPlugin()
		{	
		}

		/// <summary>
		/// True from the moment a request is sent until the search ends or is cancelled; while
		/// true, Aht_OnIncomingPacket is attached to the client.
		/// </summary>
		private bool bInSearch = false;
		/// <summary>
		/// ICQ client taken from the installed "ICQ" protocol plugin; it stays null when that
		/// protocol is absent, and every search path returns early in that case.
		/// </summary>
		private icqClient cl = null;
		/// <summary>
		/// Cleared by the first Start so that repeated Start calls do not subscribe the after-init
		/// handler more than once.
		/// </summary>
		private bool bNExist = true;
		/// <summary>
		/// Set when a request is sent and cleared once an intermediate result record is parsed; the
		/// final-record branch uses it to tell "nothing found" apart from a cancel error.
		/// </summary>
		private bool bFirst = true;
		#region plugin implementation
		/// <summary>
		/// Subscribes the one-shot after-init handler. Menu creation waits for that event because
		/// the ICQ plugin and the toolbar may not exist yet when Start runs.
		/// </summary>
		public void Start()
		{
			if (bNExist == true)
			{
				Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_OnAfterInitPlugins);
				bNExist = false;
			}
		}

		public string Name()
		{
			return "SearchEm © :D";
		}

		public void Stop()
		{
		}

		public object ProcessCommand(object command)
		{
			return null;
		}
		#endregion

		#region private interface

		/// <summary>
		/// Looks for the toolbar button whose type is ProtocolState and whose function name is
		/// "ICQ", then appends a submenu with "update" and "cancel" entries. Only the first
		/// matching button is changed, because of the break. If no button matches, nothing is
		/// added.
		/// </summary>
		private void CreateSearchEmMenu()
		{
			Menu.MenuItemCollection DropMenu = null;
			foreach(mgsToolbarButton tbb in Global.MainToolBar.Items)
			{
				if (tbb.ButtonType == mChatToolBarButtonType.ProtocolState
					&& tbb.FunctionName == "ICQ")
				{
					DropMenu = tbb.DropDownMenu.MenuItems;

					// A separator is inserted only when the drop-down holds exactly ten items at
					// this point.
					if (DropMenu.Count == 10)
					{
						GSMenuItem delim = new GSMenuItem();
						delim.Text = "-";
						tbb.DropDownMenu.MenuItems.Add(delim);
					}

					GSMenuItem mMod = new GSMenuItem();
					mMod.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]menu1");
					tbb.DropDownMenu.MenuItems.Add(mMod);

					GSMenuItem mUpdItem = new GSMenuItem();
					mUpdItem.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item3");
					mUpdItem.Click += new EventHandler(SearchEmUp_Click);
					mMod.MenuItems.Add(mUpdItem);

					GSMenuItem mCanItem = new GSMenuItem();
					mCanItem.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
					mCanItem.Click += new EventHandler(mSearchCancel_Click);
					mMod.MenuItems.Add(mCanItem);
					break;
				}
			}
		}
		#endregion

		#region global functions
		/// <summary>
		/// Writes a SNAC header into the packet in this order: family, subtype, a zero flags word,
		/// a random reference word, then the subtype again. Callers must call it right after
		/// creating the FLAP stream so that the header comes before the payload.
		/// </summary>
		private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype)
		{
			// SNAC Index
			bindata.WriteWord(pck, Family);
			bindata.WriteWord(pck, Subtype);

			// UnknownFlags
			bindata.WriteWord(pck, 0x0000);

			// Reference

			Random r = new Random();
			// Random.Next(0xFF) returns 0 through 254, so the reference always fits in the low
			// byte.
			ushort id =  (ushort)(r.Next(0xFF));

			bindata.WriteWord(pck, id);
			bindata.WriteWord(pck, Subtype);
		}

		/// <summary>
		/// Converts the string to bytes in the code page from the settings and writes only those
		/// bytes, with no length prefix and no terminator. Callers write both around it.
		/// </summary>
		public static void WriteString(MemoryStream pck, string Value)
		{
			byte[] a = Encoding.Convert(
				Encoding.Unicode,
				Encoding.GetEncoding(ConfigParser.Instance.settings_codepage),
				Encoding.Unicode.GetBytes(Value));
			pck.Write(a, 0, a.Length);
		}

		/// <summary>
		/// Reads exactly uSize raw bytes and decodes them from the configured code page. A
		/// terminating null byte must be excluded from uSize and skipped by the caller.
		/// </summary>
		public static string ReadString(MemoryStream pck, ushort uSize)
		{
			byte[] a = new byte[uSize];

			pck.Read(a, 0, uSize);

			byte[] b = Encoding.Convert(Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode, a);

			return Encoding.Unicode.GetString(b, 0, b.Length);
		}

		/// <summary>
		/// Joins two reversed-order words into a 32-bit value, with the first word read as the low
		/// half. For example, w1 = 0x5678 and w2 = 0x1234 give 0x12345678.
		/// </summary>
		public static uint ReadRDWord(MemoryStream pck)
		{
			ushort w1 = bindata.ReadRWord(pck);
			ushort w2 = bindata.ReadRWord(pck);
			return w2 * 65536u + w1;
		}
		#endregion

		#region eventhandlers
		private void SearchEmUp_Click(object sender, EventArgs e)
		{
			CreateSetParamsTab();
		}

		/// <summary>
		/// Maps the keys "nick", "firstname", "lastname", "email", "city", "age", "gender" and
		/// "onlsearch" to the input controls of the current search tab; button_StartSearch reads
		/// the controls back through these keys.
		/// </summary>
		private Hashtable controls = new Hashtable();

		/// <summary>
		/// Builds and sends one search request from the parameters. Any search already running is
		/// detached first, so the packet handler is never attached twice. The handler is attached
		/// again only if the request actually carries a criterion.
		/// </summary>
		private void StartSearch(ICQ_Search_Params srs)
		{
			if (cl == null)
				return;
			if (bInSearch == true)
			{
				cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
				bInSearch = false;
			}

			string scity = srs.scity;
			string sstate = srs.sstate;
			string scompany = srs.scompany;
			string sdepartment = srs.sdepartment;
			string sposition = srs.sposition;
			ushort uminage = srs.uminage;
			ushort umaxage = srs.umaxage;
			byte bytegender = srs.bytegender;
			string sfirstname = srs.sfirstname;
			string slastname = srs.slastname;
			string snickname = srs.snickname;
			string semail = srs.semail;
			bool bonlsearch = srs.bonlsearch;

			// uSnacSize counts the bytes after the length word itself. The fixed 12 bytes are the
			// inner length (2), the UIN (4), the dword (4) and the word (2) written below. Each
			// string criterion adds 7 + Length: a type word, two length words and a trailing null.
			// For example, a nickname of "abc" alone gives 12 + 10 = 22.
			ushort uSnacSize = 0x0C;
			if (scity != "")
				uSnacSize += (ushort)(scity.Length + 7);
			if (sstate != "")
				uSnacSize += (ushort)(sstate.Length + 7);
			if (scompany != "")
				uSnacSize += (ushort)(scompany.Length + 7);
			if (sdepartment != "")
				uSnacSize += (ushort)(sdepartment.Length + 7);
			if (sposition != "")
				uSnacSize += (ushort)(sposition.Length + 7);
			// The age block is type (2) + 0x0400 (2) + minimum (2) + maximum (2) = 8 bytes. Only
			// uminage decides whether the block is sent.
			if (uminage > 0)
				uSnacSize += 8;
			if (bytegender > 0)
				uSnacSize += 5;
			if (sfirstname != "")
				uSnacSize += (ushort)(sfirstname.Length + 7);
			if (slastname != "")
				uSnacSize += (ushort)(slastname.Length + 7);
			if (snickname != "")
				uSnacSize += (ushort)(snickname.Length + 7);
			if (semail != "")
				uSnacSize += (ushort)(semail.Length + 7);
			if (bonlsearch)
				uSnacSize += 5;

			MemoryStream SearchQ = cl.CreateFLAP(0x02);

			SNACAppend(SearchQ, 0x15, 0x02);

			// The inner length written next is uSnacSize - 2, because it does not count its own
			// two bytes.
			bindata.WriteWord(SearchQ, 0x01);
			bindata.WriteWord(SearchQ, uSnacSize);
			bindata.WriteRWord(SearchQ, (ushort)(uSnacSize - 2));
			// The login UIN string is parsed as a number and written in reversed order.
			uint uMyUIN = (uint)Convert.ToInt32(cl.loginUIN);
			bindata.WriteRDWord(SearchQ, uMyUIN);
			bindata.WriteDWord(SearchQ, 0xD0070200);
			bindata.WriteWord(SearchQ, 0x5F05);

			// Every string criterion uses the same layout: a type word, a reversed length of
			// Length + 3, a reversed length of Length + 1, the encoded text, then a null byte. For
			// "abc" that is 3 length words of 6 and 4.
			if (scity != "")
			{
				bindata.WriteWord(SearchQ, 0x9001);
				bindata.WriteRWord(SearchQ, (ushort)(scity.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(scity.Length + 1));
				WriteString(SearchQ, scity);
				SearchQ.WriteByte(0x00);
			}

			if (sstate != "")
			{
				bindata.WriteWord(SearchQ, 0x9A01);
				bindata.WriteRWord(SearchQ, (ushort)(sstate.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(sstate.Length + 1));

				WriteString(SearchQ, sstate);
				SearchQ.WriteByte(0x00);
			}

			if (scompany != "")
			{
				bindata.WriteWord(SearchQ, 0xAE01);
				bindata.WriteRWord(SearchQ, (ushort)(scompany.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(scompany.Length + 1));

				WriteString(SearchQ, scompany);
				SearchQ.WriteByte(0x00);
			}

			if (sdepartment != "")
			{
				bindata.WriteWord(SearchQ, 0xB801);
				bindata.WriteRWord(SearchQ, (ushort)(sdepartment.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(sdepartment.Length + 1));

				WriteString(SearchQ, sdepartment);
				SearchQ.WriteByte(0x00);
			}

			if (sposition != "")
			{
				bindata.WriteWord(SearchQ, 0xC201);
				bindata.WriteRWord(SearchQ, (ushort)(sposition.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(sposition.Length + 1));

				WriteString(SearchQ, sposition);
				SearchQ.WriteByte(0x00);
			}

			if (uminage > 0)
			{
				bindata.WriteWord(SearchQ, 0x6801);
				bindata.WriteWord(SearchQ, 0x0400);
				bindata.WriteRWord(SearchQ, uminage);
				bindata.WriteRWord(SearchQ, umaxage);
			}

			// bytegender is the gender combo's index, so 0 (the blank entry) means no gender block
			// is sent.
			if (bytegender > 0)
			{
				bindata.WriteWord(SearchQ, 0x7C01);
				bindata.WriteWord(SearchQ, 0x0100);
				SearchQ.WriteByte(bytegender);
			}

			if (sfirstname != "")
			{
				bindata.WriteWord(SearchQ, 0x4001);
				bindata.WriteRWord(SearchQ, (ushort)(sfirstname.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(sfirstname.Length + 1));

				WriteString(SearchQ, sfirstname);
				SearchQ.WriteByte(0x00);
			}

			if (slastname != "")
			{
				bindata.WriteWord(SearchQ, 0x4A01);
				bindata.WriteRWord(SearchQ, (ushort)(slastname.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(slastname.Length + 1));

				WriteString(SearchQ, slastname);
				SearchQ.WriteByte(0x00);
			}

			if (snickname != "")
			{
				bindata.WriteWord(SearchQ, 0x5401);
				bindata.WriteRWord(SearchQ, (ushort)(snickname.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(snickname.Length + 1));

				WriteString(SearchQ, snickname);
				SearchQ.WriteByte(0x00);
			}

			if (semail != "")
			{
				bindata.WriteWord(SearchQ, 0x5E01);
				bindata.WriteRWord(SearchQ, (ushort)(semail.Length + 3));
				bindata.WriteRWord(SearchQ, (ushort)(semail.Length + 1));

				WriteString(SearchQ, semail);
				SearchQ.WriteByte(0x00);
			}

			if (bonlsearch)
			{
				bindata.WriteWord(SearchQ, 0x3002);
				bindata.WriteWord(SearchQ, 0x0100);
				SearchQ.WriteByte(0x01);
			}

			// If uSnacSize is still 12, no criterion was added. The user is told there is nothing
			// to search, and the search stays inactive.
			if (uSnacSize > 12)
			{
				bInSearch = true;
				bFirst = true;
				// The handler is attached before PacketSend so that a reply arriving right after
				// the send is still caught.
				cl.OnIncomingPacket += new mChatEvent(Aht_OnIncomingPacket);
				cl.PacketSend(SearchQ);
			}
			else MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]nothingsearch"));
		}

		/// <summary>
		/// Does nothing unless a search is active. It only detaches the packet handler and clears
		/// the flag; this method sends nothing to the server, so any later replies are simply
		/// ignored.
		/// </summary>
		private void mSearchCancel_Click(object sender, EventArgs e)
		{
			if (bInSearch == true)
			{
				if (cl == null)
					return;
				cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
				bInSearch = false;
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelsearch"));
			}
		}

		/// <summary>
		/// Unsubscribes itself first, so it runs only once. It then picks up the ICQ client and
		/// builds the menu; without an installed ICQ protocol, it leaves cl null and adds no menu.
		/// </summary>
		private void Aht_OnAfterInitPlugins(object eventdata)
		{
			Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_OnAfterInitPlugins);

			object plugin_obj = Global.InstalledProtocols["ICQ"];
			if (plugin_obj == null)
				return;

			cl = (plugin_obj as IcqPlugin).ic;
			CreateSearchEmMenu();
		}

		/// <summary>
		/// Receives every incoming packet while a search is active. Each early exit rewinds the
		/// shared stream to its start before returning. Offsets follow from the reads: the family
		/// and subtype take 4 bytes, the skip of 6 reaches offset 10, and the TLV fields take the
		/// stream to offset 20 for TLVData.
		/// </summary>
		private void Aht_OnIncomingPacket(object eventdata)
		{
			MemoryStream SearchA = (MemoryStream)eventdata;
			SearchA.Seek(0, SeekOrigin.Begin);
			ushort SNACFamily =  bindata.ReadWord(SearchA);
			ushort SNACSubFamily = bindata.ReadWord(SearchA);

			SearchA.Seek(6, SeekOrigin.Current);

			if (SNACFamily != 0x15 || SNACSubFamily != 0x03)
			{
				SearchA.Seek(0, SeekOrigin.Begin);
				return;
			} //Not SNAC

			ushort TLVType = bindata.ReadWord(SearchA);

			if (TLVType != 0x01)
			{
				SearchA.Seek(0, SeekOrigin.Begin);
				return;
			} //Not search results

			bindata.ReadWord(SearchA); // TLVSize
			bindata.ReadWord(SearchA); // Always 10
			SearchA.Seek(4, SeekOrigin.Current); //Unlnown = 00 00 00 00

			ushort TLVData = bindata.ReadWord(SearchA);

			if (TLVData != 0xDA07)
			{
				SearchA.Seek(0, SeekOrigin.Begin);
				return;
			}

			bindata.ReadWord(SearchA); //Unknown = 5B
			// After this reversed word the stream is at offset 26, the byte that both result
			// branches test.
			ushort TLVSearchType = bindata.ReadRWord(SearchA);

			// Value 420 marks an intermediate result record. Each one is decoded and posted, and
			// the handler stays attached for further records.
			if (bInSearch == true && TLVSearchType == 420)
			{
				//There was a search property
				if (SearchA.GetBuffer()[26] != 0x0A)
				{
					// When byte 26 is not 0x0A, the search ends silently: the flag is cleared and
					// the handler detached, with no record posted.
					bInSearch = false;
					if (cl == null)
						return;
					cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
					return;
				}

				bFirst = false;
				// Result records start at offset 29 with the 4-byte UIN. After it come the
				// nickname, first name, last name and e-mail, each as a reversed length that
				// includes a trailing null, followed by the text and the null.
				SearchA.Seek(29, SeekOrigin.Begin);

				ICQ_Search_Result sres = new ICQ_Search_Result();
				sres.sUserUIN = ReadRDWord(SearchA).ToString();
				
				// The length includes the trailing null, so one is subtracted before reading and
				// the null is skipped afterwards. A length of 4 reads 3 bytes and then seeks past
				// 1.
				ushort ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sNickName = "";
				if (ssize != 0)
					sres.sNickName = ReadString(SearchA, ssize);
				
				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sFirstName = "";
				if (ssize != 0)
					sres.sFirstName = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sLastName = "";
				if (ssize != 0)
					sres.sLastName = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sEMail = "";
				if (ssize != 0)
					sres.sEMail = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				// The auth flag, status and gender are replaced by language strings only for the
				// codes listed; any other value stays as its decimal text.
				sres.sAuthFlag = SearchA.ReadByte().ToString();
				switch (sres.sAuthFlag)
				{
					case "0": 
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
						break;
					case "1":
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
						break;
				}

				sres.sOnStat = bindata.ReadRWord(SearchA).ToString();
				switch (sres.sOnStat)
				{
					case "0": 
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
						break;
					case "1":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
						break;
					case "2":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
						break;

				}

				sres.sGender = SearchA.ReadByte().ToString();
				switch (sres.sGender)
				{
					case "0": 
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
						break;
					case "1":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
						break;
					case "2":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
						break;
				}

				sres.sAge = bindata.ReadRWord(SearchA).ToString();

				// Rewinds the stream before handing over, so other consumers of the same packet
				// see it from the start.
				SearchA.Seek(0, SeekOrigin.Begin);
				SendResults(sres);

				return;
			}

			// Value 430 is the final reply. The handler is detached and the flag cleared before
			// the content is examined, so every outcome below ends the search.
			if (bInSearch == true && TLVSearchType == 430)
			{
				//Restults Complete
				if (cl == null)
					return;
				cl.OnIncomingPacket -= new mChatEvent(Aht_OnIncomingPacket);
				bInSearch = false;

				//Nothing to search
				if (bFirst == true && SearchA.GetBuffer()[26] != 0x0A)
				{
					MessageBox.Show( ConfigParser.Instance.GetLangValue("[plug.SearchEm]notfound"));
					return;
				}

				//User cancel
				if (SearchA.GetBuffer()[26] != 0x0A)
				{
					MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelerror"));
					bFirst = true;
					return;
				}

				// Otherwise the final reply carries one last record in the same layout as the
				// intermediate records; it is posted, followed by a completion notice.
				ICQ_Search_Result sres = new ICQ_Search_Result();
				SearchA.Seek(29, SeekOrigin.Begin);

				sres.sUserUIN = ReadRDWord(SearchA).ToString();
				
				ushort ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sNickName = "";
				if (ssize != 0)
					sres.sNickName = ReadString(SearchA, ssize);
				
				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sFirstName = "";
				if (ssize != 0)
					sres.sFirstName = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sLastName = "";
				if (ssize != 0)
					sres.sLastName = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				ssize = (ushort)(bindata.ReadRWord(SearchA) - 1);
				sres.sEMail = "";
				if (ssize != 0)
					sres.sEMail = ReadString(SearchA, ssize);

				SearchA.Seek(1, SeekOrigin.Current);

				sres.sAuthFlag = SearchA.ReadByte().ToString();
				switch (sres.sAuthFlag)
				{
					case "0": 
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
						break;
					case "1":
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
						break;
				}

				sres.sOnStat = bindata.ReadRWord(SearchA).ToString();
				switch (sres.sOnStat)
				{
					case "0": 
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
						break;
					case "1":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
						break;
					case "2":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
						break;

				}

				sres.sGender = SearchA.ReadByte().ToString();
				switch (sres.sGender)
				{
					case "0": 
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
						break;
					case "1":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
						break;
					case "2":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
						break;
				}

				sres.sAge = bindata.ReadRWord(SearchA).ToString();

				SearchA.Seek(0, SeekOrigin.Begin);
				SendResults(sres);
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]searchcomplete"));
			}
		}

		/// <summary>
		/// Delivers one result as an incoming message from a local contact with ID "1" and protocol
		/// "history". That contact is created and added on the first call and found again on later
		/// calls. The message is marked not to be written to history and not to be sent through a
		/// protocol, so it only appears in the results tab.
		/// </summary>
		private void SendResults(ICQ_Search_Result res)
		{
			ContactItem results = Global.Contacts.Find("1", "history");
			if (results == null)
			{
				results = new ContactItem();
				results.ID = "1";
				results.DisplayName = ConfigParser.Instance.GetLangValue("[plug.SearchEm]results_tab");
				results.options["Proto"] = "history";
				Global.Contacts.Add(results);
			}

			mChatMessage msg = new mChatMessage();
			msg.frommsg = results;
			msg.DenyWriteToHistory = true;
			msg.DenyProtocolSend = true;
			msg.direction = mChatMessageDirection.Incoming;
			// Free-text fields from the server pass through HtmlEncode because the text uses <b>
			// markup. The auth, status, gender and age values are language strings or numbers and
			// are appended as they are. Empty fields are left out, apart from the UIN.
			msg.msgtext += "<b>UIN:</b> " + res.sUserUIN + "\r\n";
			if (res.sNickName != string.Empty) msg.msgtext += "<b>Nickname:</b> " + HtmlEncode(res.sNickName) + "\r\n";
			if (res.sFirstName != string.Empty) msg.msgtext += "<b>First:</b> " + HtmlEncode(res.sFirstName) + "\r\n";
			if (res.sLastName != string.Empty) msg.msgtext += "<b>Last:</b> " + HtmlEncode(res.sLastName) + "\r\n";
			if (res.sEMail != string.Empty) msg.msgtext += "<b>E-mail:</b> " + HtmlEncode(res.sEMail) + "\r\n";
			if (res.sAuthFlag != string.Empty) msg.msgtext += "<b>Auth:</b> " + res.sAuthFlag + "\r\n";
			if (res.sOnStat != string.Empty) msg.msgtext += "<b>Status:</b> " + res.sOnStat + "\r\n";
			if (res.sGender != string.Empty) msg.msgtext += "<b>Gender:</b> " + res.sGender + "\r\n";
			if (res.sAge != string.Empty) msg.msgtext += "<b>Age:</b> " + res.sAge + "\r\n";

			Global.NotifyQueue.onReceiveMessage(msg);
		}

		/// <summary>
		/// Escapes the five HTML-sensitive characters one by one, and returns an empty string for
		/// null. For example, "a&lt;b &amp; 'c'" becomes "a&amp;lt;b &amp;amp;
		/// &amp;#39;c&amp;#39;".
		/// </summary>
		private static string HtmlEncode(string value)
		{
			if (value == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&#39;"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Opens the search form as a tab. If a tab tagged "Search tab" already exists, it is only
		/// selected, so at most one form exists. Otherwise a new tab is built row by row, with Y
		/// tracking the next row's top edge.
		/// </summary>
		void CreateSetParamsTab()
		{
			gsForm MForm = (gsForm)mChat.Core.Global.MainForm;
			for (int i = 0; i < MForm.tabControl.Count; i++)
			{
				object tag = MForm.tabControl.GetItem(i).Tag;
				if (tag != null && tag.GetType() == typeof(string))
				{
					string tabName = (string)tag;
					if (tabName == "Search tab")
					{
						if (MForm.tabControl.SelectedIndex != i)
							MForm.tabControl.SelectedIndex = i;
						return;
					}
				}
			}

            // Рисуем элементы управления Setparams
			mgsTabItem tp = MForm.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.SearchEm]params_tab"), Color.LightSkyBlue);
			tp.Tag = "Search tab";
			// Clearing is required because Hashtable.Add throws on a duplicate key, and the keys
			// must point at this new tab's controls.
			controls.Clear();

			// In VGA mode every control height is doubled, and since Y grows by those heights, the
			// rows spread out to match.
			int zoom = ConfigParser.Instance.settings_vgamode ? 2 : 1;
			int Y = 2;

			int Width = 0; //#общая шырина контрола

 			Label lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]nickname");
			lb.Top = Y;
			lb.Left = 2;
			lb.Width = 100;
			lb.Height *= zoom;

			TextBox tb = new TextBox();
			tp.tabsheet.Controls.Add(tb);
			controls.Add("nick", tb);
			tb.Top = Y;
			tb.Left = (lb.Left + lb.Width + 2);
			tb.Width = (tp.tabsheet.ClientRectangle.Width - lb.Width - 6);
			tb.Height *= zoom;
			Y += tb.Height;

			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]firstname");
			lb.Top = Y;
			lb.Left = 2;
			lb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			lb.Height *= zoom;
			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]lastname");
			lb.Top = Y;
			lb.Left = (2 + tp.tabsheet.ClientRectangle.Width / 2);
			lb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			lb.Height *= zoom;

			Y += lb.Height;

			tb = new TextBox();
			tp.tabsheet.Controls.Add(tb);
			controls.Add("firstname", tb);
			tb.Top = Y;
			tb.Left = 2;
			tb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			tb.Height *= zoom;
			tb = new TextBox();
			tp.tabsheet.Controls.Add(tb);
			controls.Add("lastname", tb);
			tb.Top = Y;
			tb.Left = (tp.tabsheet.ClientRectangle.Width / 2 + 2);
			tb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 4);
			tb.Height *= zoom;

			Y += tb.Height;

			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]email");
			lb.Top = Y;
			lb.Left = 2;
			lb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			lb.Height *= zoom;
			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]city");
			lb.Top = Y;
			lb.Left = (2 + tp.tabsheet.ClientRectangle.Width / 2);
			lb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			lb.Height *= zoom;

			Y += lb.Height;

			tb = new TextBox();
			tp.tabsheet.Controls.Add(tb);
			controls.Add("email", tb);
			tb.Top = Y;
			tb.Left = 2;
			tb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 2);
			tb.Height *= zoom;
			tb = new TextBox();
			tp.tabsheet.Controls.Add(tb);
			controls.Add("city", tb);
			tb.Top = Y;
			tb.Left = (tp.tabsheet.ClientRectangle.Width / 2 + 2);
			tb.Width = (tp.tabsheet.ClientRectangle.Width / 2 - 4);
			tb.Height *= zoom;

			Y += tb.Height + 2;

			CheckBox cb;
			// This row is split into thirds: the gender label, the right-aligned age label and the
			// age combo.
			Width = (tp.tabsheet.ClientRectangle.Width / 3);

			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender");
			lb.Top = Y;
			lb.Left = 2;
			lb.Width = Width - 2;
			lb.Height *= zoom;
			lb = new Label();
			tp.tabsheet.Controls.Add(lb);
			lb.TextAlign = ContentAlignment.TopRight;
			lb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]age");
			lb.Top = Y;
			lb.Left = (2 + Width);
			lb.Width = Width - 2;
			lb.Height *= zoom;

            ComboBox agecombo = new ComboBox();
			tp.tabsheet.Controls.Add(agecombo);
			controls.Add("age", agecombo);
			agecombo.Top = Y;
			agecombo.Left = (2 + Width * 2);
			agecombo.Width = Width - 4;
			agecombo.Height *= zoom;
			// Entry 0 is blank; button_StartSearch maps it to ages 0 and 0, which leaves the age
			// criterion out.
			agecombo.Items.Add("");//Заглушка
			agecombo.Items.Add("13 - 17");
			agecombo.Items.Add("18 - 22");
			agecombo.Items.Add("23 - 29");
			agecombo.Items.Add("30 - 39");
			agecombo.Items.Add("40 - 49");
			agecombo.Items.Add("50 - 59");
			agecombo.Items.Add("60 - ∞");
			agecombo.SelectedIndex = 0;
			// The row advances by the last text box's height, which matches the other rows only
			// because all the text boxes share one height.
			Y += tb.Height;

			// Its entries (blank, gender2, gender3) are ordered so that the selected index can be
			// sent directly as the gender byte.
			ComboBox gendercombo = new ComboBox();
			tp.tabsheet.Controls.Add(gendercombo);
			controls.Add("gender", gendercombo);
			gendercombo.Top = Y;
			gendercombo.Left = 2;
			gendercombo.Width = Width - 2;
			gendercombo.Height *= zoom;
			gendercombo.Items.Add("");
			gendercombo.Items.Add(ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2"));
			gendercombo.Items.Add(ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3"));
			gendercombo.SelectedIndex = 0;

			cb = new CheckBox();
			tp.tabsheet.Controls.Add(cb);
			controls.Add("onlsearch", cb);
			cb.Top = Y;
			cb.Left = (tp.tabsheet.ClientRectangle.Width / 2 - 3);
			cb.Width = (tp.tabsheet.ClientRectangle.Width / 2 + 1);
			cb.Height *= zoom;
			cb.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]onlyonline");

			Y += cb.Height + 2;
			Width = (tp.tabsheet.ClientRectangle.Width / 2);

			Button buts = new Button();
			tp.tabsheet.Controls.Add(buts);
			buts.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item1");
			buts.Top = Y;
			buts.Left = 2;
			buts.Width = (Width - 2);
			buts.Height *= zoom;
			buts.Click += new EventHandler(button_StartSearch);

			buts = new Button();
			tp.tabsheet.Controls.Add(buts);
			buts.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
			buts.Top = Y;
			buts.Left = (2 + Width);
			buts.Width = (Width - 4);
			buts.Height *= zoom;
			buts.Click += new EventHandler(mSearchCancel_Click);

			// The newly added tab is the last one, so selecting Count - 1 brings the form to the
			// front.
			MForm.tabControl.SelectedIndex = MForm.tabControl.Count - 1;
		}

		/// <summary>
		/// Copies the form's values into an ICQ_Search_Params and starts the search. Missing
		/// controls leave their fields at the object's defaults. Any exception is only logged, so a
		/// failure never reaches the UI event loop.
		/// </summary>
		private void button_StartSearch(object sender, EventArgs args)
		{
			try
			{
				ICQ_Search_Params srs = new ICQ_Search_Params();
				TextBox tb;
				ComboBox cb;
				CheckBox chb;

				tb = (TextBox)controls["nick"];
				if (tb != null)
					srs.snickname = tb.Text;

				tb = (TextBox)controls["firstname"];
				if (tb != null)
					srs.sfirstname = tb.Text;

				tb = (TextBox)controls["lastname"];
				if (tb != null)
					srs.slastname = tb.Text;

				tb = (TextBox)controls["email"];
				if (tb != null)
					srs.semail = tb.Text;

				tb = (TextBox)controls["city"];
				if (tb != null)
					srs.scity = tb.Text;

				cb = (ComboBox)controls["age"];
				if (cb != null)
				{
					// Maps the age combo index to the range shown in its text. Index 7 ("60 - ∞")
					// uses 10000 as its upper bound, and index 0 sends no age criterion.
					switch (cb.SelectedIndex)
					{
						case 0:
							srs.uminage = 0;
							srs.umaxage = 0;
							break;
						case 1:
							srs.uminage = 13;
							srs.umaxage = 17;
							break;
						case 2:
							srs.uminage = 18;
							srs.umaxage = 22;
							break;
						case 3:
							srs.uminage = 23;
							srs.umaxage = 29;
							break;
						case 4:
							srs.uminage = 30;
							srs.umaxage = 39;
							break;
						case 5:
							srs.uminage = 40;
							srs.umaxage = 49;
							break;
						case 6:
							srs.uminage = 50;
							srs.umaxage = 59;
							break;
						case 7:
							srs.uminage = 60;
							srs.umaxage = 10000;
							break;
					}
				}

				cb = (ComboBox)controls["gender"];
				if (cb != null)
					srs.bytegender = (byte)cb.SelectedIndex;

				chb = (CheckBox)controls["onlsearch"];
				if (chb != null)
					srs.bonlsearch = chb.Checked;


				StartSearch(srs);
			}
			catch (Exception ex)
			{
				ConfigParser.Instance.ALog(ex.Message);
			}
		}
		#endregion
	}
}
