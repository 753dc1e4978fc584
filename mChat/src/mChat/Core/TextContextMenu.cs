/*
 * Builds one shared context menu with Undo, Cut, Copy, Paste and Select all for any TextBox it is
 * attached to. When the menu opens, the popup handler records the box that opened it and enables
 * only the items that can act. The chosen item's handler works on that recorded box and then
 * clears it, so each action needs a fresh popup first. Clipboard text is exchanged in
 * DataFormats.Text.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;


namespace mChat.Core
{
	/// <summary>
	/// Класс для работы со стандартным меню TextBox-а
	/// </summary>
	public class TextContextMenu
	{
		/// <summary>
		/// контекстное меню
		/// </summary>
		static ContextMenu menu;
		/// <summary>
		/// окно редактирования текста
		/// </summary>
		static TextBox text_box;
		/// <summary>
		/// пункт меню 'Undo'
		/// </summary>
		static MenuItem mn_undo;
		/// <summary>
		/// пункт меню 'Cut'
		/// </summary>
		static MenuItem mn_cut;
		/// <summary>
		/// пункт меню 'Copy'
		/// </summary>
		static MenuItem mn_copy;
		/// <summary>
		/// пункт меню 'Paste'
		/// </summary>
		static MenuItem mn_paste;
		/// <summary>
		/// пункт меню 'Select All'
		/// </summary>
		static MenuItem mn_select_all;


		//----------------------------------------------------------------
		/// <summary>
		/// контекстное меню окна редактирования
		/// </summary>
		public static ContextMenu Menu
		{
			// One instance shared by every text box that uses it, which is why the target box is
			// taken from SourceControl at popup time rather than stored per control.
			get{ return menu; }
		}//getMenu


		//----------------------------------------------------------------
		/// <summary>
		/// конструктор
		/// </summary>
		static TextContextMenu()
		{
			// Runs once, before the first use of the class, so the menu and its items exist before
			// any text box can open it.
			menu = new ContextMenu();
			menu.Popup += new EventHandler( EvtPopup );


			//------------------------
			mn_undo = new MenuItem();
			mn_undo.Text = "Undo";
			mn_undo.Click += new EventHandler( EvtUndo );
			menu.MenuItems.Add( mn_undo );

			//------------------------
			MenuItem mn = new MenuItem();
			// A menu item whose text is a single hyphen is shown as a separator line.
			mn.Text = "-";
			menu.MenuItems.Add( mn );

			//------------------------
			mn_cut = new MenuItem();
			mn_cut.Text = "Cut";
			mn_cut.Click += new EventHandler( EvtCut );
			menu.MenuItems.Add( mn_cut );

			//------------------------
			mn_copy = new MenuItem();
			mn_copy.Text = "Copy";
			mn_copy.Click += new EventHandler( EvtCopy );
			menu.MenuItems.Add( mn_copy );

			//------------------------
			mn_paste = new MenuItem();
			mn_paste.Text = "Paste";
			mn_paste.Click += new EventHandler( EvtPaste );
			menu.MenuItems.Add( mn_paste );

			//------------------------
			mn = new MenuItem();
			mn.Text = "-";
			menu.MenuItems.Add( mn );

			//------------------------
			mn_select_all = new MenuItem();
			mn_select_all.Text = "Select all";
			mn_select_all.Click += new EventHandler( EvtSelectAll );
			menu.MenuItems.Add( mn_select_all );
		}//TextContextMenu


		//----------------------------------------------------------------
		/// <summary>
		/// событие 'cut'
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtCut( object sender, EventArgs e )
		{
			if( text_box == null ) return;

			// Copies the selection to the clipboard before removing it; assigning an empty string
			// to SelectedText deletes the selected characters.
			DataObject d = new DataObject( DataFormats.Text, text_box.SelectedText );
			Clipboard.SetDataObject(d);

			text_box.SelectedText = "";
			text_box.ScrollToCaret();
			// Clearing the target makes a second click without a new popup do nothing.
			text_box = null;
		}//EvtCut


		//----------------------------------------------------------------
		/// <summary>
		/// событие 'copy'
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtCopy( object sender, EventArgs e )
		{
			if( text_box == null ) return;

			DataObject d = new DataObject( DataFormats.Text, text_box.SelectedText );
			Clipboard.SetDataObject(d);
			text_box = null;
		}//EvtCopy


		//----------------------------------------------------------------
		/// <summary>
		/// событие 'paste'
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtPaste( object sender, EventArgs e )
		{
			if( text_box == null ) return;

			// Replaces the current selection, or inserts at the caret when nothing is selected; a
			// null result from GetClipboardText is assigned as is.
			text_box.SelectedText = GetClipboardText();
			text_box.ScrollToCaret();
			text_box = null;
		}//EvtPaste


		//----------------------------------------------------------------
		/// <summary>
		/// событие 'select all'
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtSelectAll( object sender, EventArgs e )
		{
			if( text_box == null ) return;

			text_box.SelectAll();
			text_box = null;
		}//EvtSelectAll


		//----------------------------------------------------------------
		/// <summary>
		/// событие 'undo'
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtUndo( object sender, EventArgs e )
		{
			if( text_box == null ) return;

			text_box.Undo();
			text_box = null;
		}//EvtUndo


		//----------------------------------------------------------------
		/// <summary>
		/// событие размещения меню
		/// </summary>
		/// <param name="sender">кто вызвал событие</param>
		/// <param name="e">аргументы события</param>
		private static void EvtPopup( object sender, EventArgs e )
		{
			ContextMenu m = sender as ContextMenu;
			// Captures the control that opened the menu; any control that is not a TextBox leaves
			// the target null, so every item handler returns early.
			text_box = m.SourceControl as TextBox;
			if( text_box == null ) return;

			mn_undo.Enabled = text_box.CanUndo;

			string s = text_box.SelectedText;
			// For example, a selection of "abc" enables Cut and Copy, while an empty selection
			// disables both.
			bool hasSelection = s != null && s.Length > 0;
			mn_cut.Enabled = hasSelection;
			mn_copy.Enabled = hasSelection;

			// Select all is disabled when the box holds no text, since there would be nothing to
			// select.
			mn_select_all.Enabled = text_box.Text != null && text_box.Text.Length > 0;

			s = GetClipboardText();
			// Paste is enabled only when the clipboard holds non-empty text in DataFormats.Text.
			mn_paste.Enabled = s != null && s.Length > 0;
		}//EvtPopup


		//----------------------------------------------------------------
		/// <summary>
		/// получить текст в буфере обмена
		/// </summary>
		/// <returns></returns>
		private static string GetClipboardText()
		{
			// Returns null when the clipboard has no data object, and the cast yields null when no
			// Text format is present.
			IDataObject  d = Clipboard.GetDataObject();
			if( d == null ) return null;

			return (string)d.GetData( DataFormats.Text );
		}//GetClipboardText
	}//TextContextMenu
}//namespace
