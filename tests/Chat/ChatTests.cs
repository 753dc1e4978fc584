/*
 * xUnit tests that drive the chat program through its forms and check the New Chat view, the
 * History files and the tabs reopened at start. Each test calls Start, which deletes the History
 * folder under Boot.AppPath and passes the People list, a login pair and the test's own key/value
 * settings to W.Start, so no history survives from an earlier test. Program objects are read and
 * changed inside Boot.Ui, which hands back what the given code returns. Private state of
 * ChatControl is reached by reflection (Field, Types, Elements), and Mouse raises the control's
 * protected mouse handlers, so a drag or tap goes through the same code as user input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using Evteto.Interface;
using ExtControls;
using Jaltevo.Plugins.Chat;
using mChat.CfgView;
using mChat.Controls;
using mChat.Controls.mgsView;
using mChat.Core;
using Tests.Evteto;
using Tests.Support;
using Xunit;

namespace Tests.Chat
{
    public class ChatTests
    {
        /// <summary>
        /// The first word of each entry is the ID the tests pass to W.Contact and that names the
        /// history files (111.txt); the second is the name the delete prompt quotes. The ID 1112
        /// begins with 111, so the delete test shows that removing 111's history leaves 1112's
        /// alone.
        /// </summary>
        static readonly string[] People = { "111 Alice Friends", "222 Bob Friends", "333 Carol Work", "1112 Dave Work" };

        /// <summary>
        /// The path ends in a separator, so a file name such as "111.txt" is appended directly.
        /// </summary>
        static string Hist
        {
            get { return Boot.AppPath + "History" + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The History folder is deleted first because files left by an earlier test would be
        /// preloaded or appended to. The login pair comes ahead of the test's own pairs.
        /// </summary>
        static gsForm Start(params string[] keyValues)
        {
            if (Directory.Exists(Hist))
                Directory.Delete(Hist, true);
            return W.Start(People, new[] { "interface_evteto_login", "bob", "interface_evteto_pass", "secret" }.Concat(keyValues).ToArray());
        }

        static void Open(ContactItem ci)
        {
            Boot.Ui(() => Boot.Form.OpenMsgTab(ci, true));
        }

        /// <summary>
        /// The text is placed in the contact's stb box before SendMessage is invoked for that
        /// contact, and that order matters: the send takes the text from the box.
        /// </summary>
        static void Send(ContactItem ci, string text)
        {
            Boot.Ui(() => W.Face(ci).stb.Text = text);
            W.Call("SendMessage", ci);
        }

        static ChatControl Chat(ContactItem ci)
        {
            return Boot.Ui(() => (ChatControl)W.Face(ci).dialog.messagelog.getControl());
        }

        /// <summary>
        /// GetField returns null when no such field is found, so a wrong name ends in a
        /// NullReferenceException here. Private fields that are declared only on a base class are
        /// not found.
        /// </summary>
        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        /// <summary>Each message's text as its copy gives it, and its type.</summary>
        static string[] Texts(ChatControl c)
        {
            // This moves CurrentIndex to each message in turn and reads GetSelectedText, so
            // afterwards CurrentIndex is left on the last message.
            return Boot.Ui(() => Enumerable.Range(0, c.Count).Select(i => { c.CurrentIndex = i; return c.GetSelectedText(); }).ToArray());
        }

        static ChatMessageType[] Types(ChatControl c)
        {
            // The private items list is read and each item's Type property is fetched by
            // reflection, in message order.
            return Boot.Ui(() => ((IList)Field(c, "items")).Cast<object>().Select(m => (ChatMessageType)m.GetType().GetProperty("Type").GetValue(m)).ToArray());
        }

        static List<Element> Elements(ChatControl c, int i)
        {
            return Boot.Ui(() => (List<Element>)Field(((IList)Field(c, "items"))[i], "elements"));
        }

        static void Mouse(Control c, string what, int x, int y)
        {
            // The what argument completes a protected Control method name such as OnMouseDown,
            // OnMouseMove or OnMouseUp. x and y are in the control's own coordinates, and the
            // event is a single left-button press with no wheel delta.
            Boot.Ui(() => typeof(Control).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));
        }

        /// <summary>The data of a settings row, as the Settings screen holds it.</summary>
        static mgsViewTreeSettingsData Row(ConfigView cv, string key)
        {
            // Setting selected_value on this data changes what INTF_OK saves, as the settings
            // tests show.
            return (mgsViewTreeSettingsData)W.Row(cv, key).Tag;
        }

        /// <summary>Picks an item of the History menu under the INTF_INFO button, by index path.</summary>
        static void HistMenu(params int[] path)
        {
            Boot.Ui(() =>
            {
                // The path indexes are applied under the History item: HistMenu(2, 3, 0) picks
                // History's third item, then that item's fourth item, then its first item.
                MenuItem m = Boot.Form.toolBar.Items.Find(b => b.FunctionName == "INTF_INFO").DropDownMenu.MenuItems.Cast<MenuItem>().First(i => i.Text == "History");
                foreach (int i in path)
                    m = m.MenuItems[i];
                m.PerformClick();
            });
        }

        [Fact]
        public void C1_NewChatViewShowsMessagesLinksSmileysAndItsMenuWorks()
        {
            gsForm f = Start();
            W.Menu("INTF_SETTINGS", 0);
            ConfigView cv = (ConfigView)W.F("cfview");
            mgsViewTreeSettingsData style = Row(cv, "interface_viewstyle_current");
            // New Chat is searched for only after skipping the first six choices of the view-style
            // row.
            Assert.Contains("New Chat", style.value.Skip(6));
            style.selected_value = "New Chat";
            W.Press("INTF_OK");
            Assert.Equal("New Chat", ConfigParser.Instance["interface_viewstyle_current"]);

            ContactItem alice = W.Contact("111");
            // Both messages are exchanged before the tab is opened, closed and reopened. On
            // reopening they come back from history, as HistIncoming and HistOutgoing, while "new"
            // arrives with the tab open and is a live Incoming message.
            W.Incoming(alice, "hello :) see http://example.org/x");
            Send(alice, "reply");
            Open(alice);
            W.Press("INTF_CLOSEWIN");
            Open(alice);
            W.Incoming(alice, "new");
            // Two tabs: the first tab plus a single chat tab, although the chat was opened twice.
            Assert.Equal(2, Boot.Ui(() => f.tabControl.Count));

            ChatControl c = Chat(alice);
            Assert.IsType<NewChatDialog>(Boot.Ui(() => W.Face(alice).dialog.messagelog));
            Assert.Equal(new[] { ChatMessageType.HistIncoming, ChatMessageType.HistOutgoing, ChatMessageType.Incoming }, Types(c));
            string[] texts = Texts(c);
            // History entries may show any time in the brackets, while the live message shows
            // exactly [12:00]. The view marks incoming with > and outgoing with <, which is the
            // reverse of the history file (see H1).
            Assert.Matches(@"^>\[.+\] hello :\) see http://example.org/x$", texts[0]);
            Assert.Matches(@"^<\[.+\] reply$", texts[1]);
            Assert.Equal(">[12:00] new", texts[2]);
            List<Element> els = Elements(c, 0);
            // The smiley becomes an ImageElement and the URL becomes a link element, both in the
            // first message.
            Assert.Contains(els, e => e is ImageElement && e.AlternateText == ":)");
            Assert.Contains(els, e => e.Type == Element.ElType.Link && e.AlternateText == "http://example.org/x");

            // drag from the first message into the second: the copy holds both, with the delimiter
            Assert.True(Boot.WaitFor(() => c.ContextMenu != null));
            // Each coords1 entry is used as a message's top in scrolled content. Subtracting
            // ScrollPos turns it into a control y, and +4 lands inside that message.
            int[] top = Boot.Ui(() => (int[])Field(c, "coords1"));
            Mouse(c, "Down", 3, top[0] + 4 - c.ScrollPos);
            Mouse(c, "Move", c.Width - 30, top[1] + 4 - c.ScrollPos);
            Mouse(c, "Up", c.Width - 30, top[1] + 4 - c.ScrollPos);
            Mouse(c, "Down", c.Width - 30, top[1] + 4 - c.ScrollPos);   // a tap on the selection's end keeps it
            Mouse(c, "Up", c.Width - 30, top[1] + 4 - c.ScrollPos);
            Menu.MenuItemCollection menu = c.ContextMenu.MenuItems;
            // The test later uses indexes 1, 3 and 5 of this list, so the order of these items is
            // part of what is checked.
            Assert.Equal(new[] { "Copy", "Clear all", "-", "Copy Link", "Open Link", "Save Link to bookmarks" }, Boot.Ui(() => menu.Cast<MenuItem>().Select(m => m.Text).ToArray()));
            Boot.Ui(() => menu[0].PerformClick());
            string copied = Boot.Ui(() => mgsClipboard.Text);
            Assert.Contains("hello", copied);
            // The messages are joined by "\r\n----\r\n", and the second one begins with "<["
            // because it is outgoing.
            Assert.Contains("\r\n----\r\n<[", copied);
            // The clipboard is emptied first so the INTF_COPY check cannot pass on the text that
            // was already there.
            Boot.Ui(() => mgsClipboard.Text = "");
            W.Press("INTF_COPY");
            Assert.Equal(copied, Boot.Ui(() => mgsClipboard.Text));

            // a tap on the link, then the link items of the menu
            ChatControlObj link = Boot.Ui(() => ((List<ChatControlObj>)Field(c, "visible_objects")).First(o => (string)Field(o, "text") == "http://example.org/x"));
            Mouse(c, "Down", (int)Field(link, "left") + 2, (int)Field(link, "top") + 2);
            Boot.Ui(() => menu[3].PerformClick());
            Assert.Equal("http://example.org/x", Boot.Ui(() => mgsClipboard.Text));
            Boot.Ui(() => menu[5].PerformClick());
            // "Save Link to bookmarks" must make the URL appear in W.Web.Urls for the login bob.
            Assert.True(Boot.WaitFor(() => W.Web.Urls("bob").Contains("http://example.org/x")));
            // The half-second pause gives any duplicate upload time to arrive before the uploads
            // are counted.
            System.Threading.Thread.Sleep(500);
            Assert.Single(W.Web.Urls("bob"), "http://example.org/x");   // one upload, though the tab was opened twice

            Boot.Ui(() => menu[1].PerformClick());
            // "Clear all" removes every message, and Boot.Errors must stay empty through the whole
            // test.
            Assert.Equal(0, c.Count);
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void C1_NewMessagesScrollToTheLastLineAndDraggingAboveStopsAtTheTop()
        {
            // With message concatenation off, each of the 30 lines is its own message. Deleting
            // one and adding one therefore brings Count back to 30.
            Start("interface_viewstyle_current", "New Chat", "newchat_concat_mess", "False");
            ContactItem alice = W.Contact("111");
            for (int i = 0; i < 30; i++)
                W.Incoming(alice, "line " + i);
            ChatControl c = Chat(alice);
            // After the adds, the view ends on the last data row: ScrollPos plus the visible
            // height minus one equals the data height.
            Assert.Equal(Boot.Ui(() => c.GetDataHeight()), Boot.Ui(() => c.ScrollPos + c.GetGrHeight() - 1));

            int[] top = Boot.Ui(() => (int[])Field(c, "coords1"));
            Mouse(c, "Down", 3, top[29] + 4 - c.ScrollPos);
            // k is the last message whose top + 4 lies above the visible area, so moving there
            // gives a negative y. Dragging above the view must scroll up until ScrollPos reaches
            // 0, within 20 s.
            int k = Array.FindLastIndex(top, t => t + 4 < c.ScrollPos); // a header above the view, whatever the page height
            Mouse(c, "Move", 3, top[k] + 4 - c.ScrollPos);
            Assert.True(Boot.WaitFor(() => c.ScrollPos == 0, 20000));
            System.Threading.Thread.Sleep(500);
            Mouse(c, "Up", 3, -20);

            Boot.Ui(() => c.DeleteMessage(29));   // the current message, in the selection
            Assert.EndsWith("line 28", Boot.Ui(() => c.GetSelectedText()));
            // The width left for text is 3 px, narrower than one letter. The added message must
            // still lay out without errors.
            int narrow = Boot.Ui(() => ((Control)Field(c, "scroll_bar")).Width + 2 * (int)Field(c, "horiz_indent") + 3);
            Boot.Ui(() => { c.Width = narrow; c.AddMessage(ChatMessageType.Incoming, "12:00", "Alice", "wide", false, false); });   // narrower than one letter
            Assert.Equal(30, c.Count);
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void C2_ChatOptionsPresetIsSavedAndReconfiguresOpenChats()
        {
            Start("interface_viewstyle_current", "New Chat");
            ContactItem alice = W.Contact("111");
            Open(alice);
            ChatControl c = Chat(alice);
            W.Menu("INTF_SETTINGS", 0);
            ConfigView cv = (ConfigView)W.F("cfview");
            // The chat plugin's settings tab is found by its Tag being a ChatPlugin, not by its
            // position.
            mgsTabItem tab = Boot.Ui(() => Enumerable.Range(0, cv.tabControl.Count).Select(i => cv.tabControl.GetItem(i)).First(t => t.Tag is ChatPlugin));
            Assert.Equal("New Chat", tab.Text);
            ComboBox preset = Boot.Ui(() => tab.tabsheet.Controls.OfType<ComboBox>().First());
            PropertyTree tree = Boot.Ui(() => tab.tabsheet.Controls.OfType<PropertyTree>().First());
            Assert.True(Boot.Ui(() => tree.getBool("newchat_use_smiles")));
            // The property tree must reach the bottom of the tab sheet.
            Assert.Equal(Boot.Ui(() => tab.tabsheet.ClientRectangle.Bottom), Boot.Ui(() => tree.Bottom));

            // Preset 2 turns smileys off and sets a black second incoming background. Font size 12
            // is then set on top of the preset before saving.
            Boot.Ui(() => preset.SelectedIndex = 2);
            Assert.False(Boot.Ui(() => tree.getBool("newchat_use_smiles")));
            Assert.Equal(Color.Black.ToArgb(), Boot.Ui(() => tree.getColor("newchat_inc_back_color2")).ToArgb());
            Boot.Ui(() => tree.setInt("newchat_font_size", 12));
            W.Press("INTF_OK");

            string saved = File.ReadAllText(Boot.ConfigFile);
            // Colours are saved as R,G,B, so black is 0,0,0.
            Assert.Contains("newchat_inc_back_color2=0,0,0", saved);
            Assert.Contains("newchat_use_smiles=False", saved);
            Assert.Contains("newchat_font_size=12", saved);
            // The open chat takes the new colours and font without being reopened. LightGreen
            // incoming text also comes from preset 2.
            Assert.Equal(Color.Black.ToArgb(), Boot.Ui(() => c.ColorValues[ChatColorType.IncomingBack]).ToArgb());
            Assert.Equal(Color.LightGreen.ToArgb(), Boot.Ui(() => c.ColorValues[ChatColorType.IncomingText]).ToArgb());
            Assert.Equal(12, Boot.Ui(() => c.FontSize));
            W.Incoming(alice, "no smiley :)");
            // With smileys off, the ":)" in the new message yields no image element.
            Assert.DoesNotContain(Elements(c, c.Count - 1), e => e is ImageElement);
            Assert.Empty(Boot.Errors);
        }

        [Fact]
        public void H1_MessagesAreWrittenToTxtAndIdx()
        {
            Start();
            ContactItem alice = W.Contact("111");
            W.Incoming(alice, "hello");
            Send(alice, "ответ");
            byte[] txt = File.ReadAllBytes(Hist + "111.txt");
            byte[] idx = File.ReadAllBytes(Hist + "111.idx");
            // With UTF-8 history off, the file is read as code page 1251. There each character is
            // one byte, so a line's Length equals its byte count.
            Encoding cp = Encoding.GetEncoding(1251);
            string[] lines = cp.GetString(txt).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // There are three parts because the file ends with CRLF, which leaves an empty last
            // part.
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("<hello", lines[0]);
            Assert.EndsWith(">ответ", lines[1]);
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, idx.Take(4));
            int off = idx[8] << 24 | idx[9] << 16 | idx[10] << 8 | idx[11];
            int len = idx[12] << 24 | idx[13] << 16 | idx[14] << 8 | idx[15];
            Assert.Equal(16, idx.Length);
            Assert.Equal(lines[0].Length + 2, off);
            Assert.Equal(txt.Length, off + len);
        }

        [Fact]
        public void H1_Utf8ModeStartsWithItsMarkAndSwitchedOffWritesNothing()
        {
            Start("history_utf8history", "True");
            W.Incoming(W.Contact("111"), "ё");
            byte[] txt = File.ReadAllBytes(Hist + "111.txt");
            // The file begins with the UTF-8 byte-order mark EF BB BF and ends with '<', ё as D1
            // 91, and CR LF. In this mode byte 3 of the .idx file is 3, where in 1251 mode it is
            // 0.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, txt.Take(3));
            Assert.Equal(new byte[] { (byte)'<', 0xD1, 0x91, 13, 10 }, txt.Skip(txt.Length - 5));
            Assert.Equal(3, File.ReadAllBytes(Hist + "111.idx")[3]);

            // Start deletes History again, so a missing 111.txt shows that nothing was written.
            Start("history_writehistory", "False");
            W.Incoming(W.Contact("111"), "hello");
            Assert.False(File.Exists(Hist + "111.txt"));
        }

        [Fact]
        public void H2_NewTabPreloadsTheLastMessages()
        {
            // UTF-8 history is on so that "два" comes back intact. With a count of 2, only the
            // last two of the three messages are preloaded, oldest first.
            gsForm f = Start("interface_viewstyle_current", "New Chat", "history_loadlastmsgcount", "2", "history_utf8history", "True");
            ContactItem alice = W.Contact("111");
            W.Incoming(alice, "one");
            Send(alice, "два");
            W.Incoming(alice, "three");
            Open(alice);
            W.Press("INTF_CLOSEWIN");
            Open(alice);
            ChatControl c = Chat(alice);
            Assert.Equal(new[] { ChatMessageType.HistOutgoing, ChatMessageType.HistIncoming }, Types(c));
            string[] texts = Texts(c);
            Assert.Matches(@"^<\[.+\] два$", texts[0]);
            Assert.Matches(@"^>\[.+\] three$", texts[1]);
            Assert.Equal(2, Boot.Ui(() => f.tabControl.Count));

            // With preloading off, the chat opens empty even though history exists.
            Start("interface_viewstyle_current", "New Chat", "history_loadlastmsg", "False");
            W.Incoming(W.Contact("111"), "one");
            Open(W.Contact("111"));
            W.Press("INTF_CLOSEWIN");
            Open(W.Contact("111"));
            Assert.Equal(0, Chat(W.Contact("111")).Count);
        }

        [Fact]
        public void H3_LoadAllFindsTheInputTextAndOpenWithRunsTheReader()
        {
            string reader = Path.GetTempPath() + "chat_reader.sh";
            string got = Path.GetTempPath() + "chat_reader.out";
            // The script writes its first argument to got. chmod makes it executable, so this test
            // needs a Unix shell. got is deleted so the later wait cannot pass on an old run's
            // output.
            File.WriteAllText(reader, "#!/bin/sh\necho \"$1\" > " + got + "\n");
            Process.Start("chmod", "+x " + reader).WaitForExit();
            File.Delete(got);
            Start("interface_viewstyle_current", "New Chat", "history_openwith", reader);
            ContactItem alice = W.Contact("111");
            W.Incoming(alice, "apple one");
            Send(alice, "banana");
            W.Incoming(alice, "Apple two");
            Open(alice);
            // The search text is APPLE, but both "apple one" and "Apple two" are found, so the
            // match ignores case. "banana" is left out, and the two hits are joined into one
            // HistIncoming message.
            Boot.Ui(() => W.Face(alice).stb.Text = "APPLE");
            HistMenu(0);
            ChatControl c = Chat(alice);
            Assert.Equal(new[] { ChatMessageType.HistIncoming }, Types(c));
            Assert.Matches(@"^>\[.+\] apple one\r\n>\[.+\] Apple two$", Texts(c)[0]);

            // The second History item is labelled with the reader's file name without its
            // extension.
            Assert.Equal("Open with chat_reader", Boot.Ui(() => Boot.Form.toolBar.Items.Find(b => b.FunctionName == "INTF_INFO").DropDownMenu.MenuItems.Cast<MenuItem>().First(i => i.Text == "History").MenuItems[1].Text));
            HistMenu(1);
            // The reader gets the contact's .txt history path as its argument.
            Assert.True(Boot.WaitFor(() => File.Exists(got) && File.ReadAllText(got).Trim() == Hist + "111.txt"));

            ConfigParser.Instance["history_openwith"] = reader + ".missing";
            HistMenu(1);
            // A reader path that does not exist puts the readernotfound text in a box instead of
            // running anything.
            Assert.Contains(ConfigParser.Instance.GetLangValue("[plug.hist]readernotfound"), Boot.Boxes());
        }

        [Fact]
        public void H3_DeleteVariantsAskAndDeleteTheirFiles()
        {
            Start();
            Open(W.Contact("111"));
            Directory.CreateDirectory(Hist);
            // This lists the file names without extensions, with duplicates removed, sorted and
            // joined by spaces, so "111" stands for 111.txt, 111.idx or both.
            Func<string> files = () => string.Join(" ", Directory.GetFiles(Hist).Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(x => x));
            Action make = () =>
            {
                foreach (string id in new[] { "111", "1112", "222" })
                {
                    // Each contact gets a 1-byte .txt and an 8-byte .idx file, which is where
                    // "bytes: 9" in the prompt comes from.
                    File.WriteAllText(Hist + id + ".txt", "x");
                    File.WriteAllText(Hist + id + ".idx", "12345678");
                }
            };
            // The answers are queued with Boot.Answer before the item is picked. The item is
            // History, then its third item, then path.
            Action<DialogResult[], int[]> del = (answers, path) =>
            {
                make();
                foreach (DialogResult r in answers)
                    Boot.Answer(r);
                HistMenu(new[] { 2 }.Concat(path).ToArray());
            };
            DialogResult y = DialogResult.Yes;

            // With no Yes queued, nothing is deleted.
            del(new DialogResult[0], new[] { 0 });
            Assert.Equal("111 1112 222", files());
            Assert.Equal("History «Alice» will be deleted (bytes: 9). Are you sure?", Boot.Boxes().Last());
            del(new[] { y }, new[] { 0 });
            Assert.Equal("1112 222", files());
            // This item asks twice, so a single Yes deletes nothing; both prompts are counted
            // next.
            del(new[] { y }, new[] { 1 });
            Assert.Equal("111 1112 222", files());
            Assert.Equal(2, Boot.Boxes().Count(b => b.StartsWith("The history of every contact will be deleted except «Alice»")));
            del(new[] { y, y }, new[] { 1 });
            Assert.Equal("111", files());
            del(new[] { y, y }, new[] { 2 });
            Assert.Equal("", files());
            // Sub-item 3,0 removes 111 and 1112; sub-item 3,1 removes only 222.
            del(new[] { y, y }, new[] { 3, 0 });
            Assert.Equal("222", files());
            del(new[] { y, y }, new[] { 3, 1 });
            Assert.Equal("111 1112", files());
        }

        [Fact]
        public void H3_SettingsRowsAreSavedAndApplied()
        {
            Start();
            W.Menu("INTF_SETTINGS", 0);
            ConfigView cv = (ConfigView)W.F("cfview");
            Assert.Equal(mgsViewControlTypes.Textbox, Row(cv, "history_openwith").ControlStyle);
            Assert.Equal(mgsViewControlTypes.Checkbox, Row(cv, "history_utf8preamble").ControlStyle);
            Assert.Equal(mgsViewControlTypes.Checkbox, Row(cv, "history_loadlastmsg").ControlStyle);
            Assert.Equal(mgsViewControlTypes.Textbox, Row(cv, "history_loadlastmsgcount").ControlStyle);
            Row(cv, "history_writehistory").selected_value = "False";
            Row(cv, "history_utf8history").selected_value = "True";
            W.Press("INTF_OK");
            Assert.Contains("history_writehistory=False", File.ReadAllText(Boot.ConfigFile));
            // Saving these rows shows the ob_mb_warning box, and the saved settings take effect at
            // once.
            Assert.Contains(ConfigParser.Instance.GetLangValue("[plug.hist]ob_mb_warning"), Boot.Boxes());
            W.Incoming(W.Contact("111"), "hello");
            Assert.False(File.Exists(Hist + "111.txt"));
        }

        [Fact]
        public void S1_OpenTabsAreSavedAtExitAndReopenedAtStart()
        {
            Start();
            Open(W.Contact("111"));
            Open(W.Contact("333"));
            // Boot.Stop writes the open chats to SAVEDIALOGS_UINS in the order they were opened.
            Boot.Stop();
            string saved = File.ReadAllLines(Boot.ConfigFile).Single(l => l.StartsWith("SAVEDIALOGS_UINS="));
            Assert.Equal("SAVEDIALOGS_UINS=TEST\\111;TEST\\333", saved);

            // An unknown ID, 999, is placed first. Only the known contacts are reopened, in saved
            // order; tab 0 is skipped because its Tag is not a contact.
            gsForm f = Start("SAVEDIALOGS_UINS", "TEST\\999;" + saved.Split('=')[1]);
            Assert.Equal(new[] { "111", "333" }, Boot.Ui(() => Enumerable.Range(1, f.tabControl.Count - 1).Select(i => ((ContactItem)f.tabControl.GetItem(i).Tag).ID).ToArray()));
        }
    }
}
