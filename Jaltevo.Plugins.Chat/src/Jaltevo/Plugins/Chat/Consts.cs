/*
 * Holds the string keys for the chat plugin's stored options, covering font size, smiles, message
 * joining, colours, nick and time display and delimiters. It also holds the plugin's display name,
 * the history protocol name and a default font size given as text.
 */
namespace Jaltevo.Plugins.Chat
{
	class Consts
	{
		public const string optFontSize        = "newchat_font_size";
		public const string optUseSmiles       = "newchat_use_smiles";
		public const string optConcatMess      = "newchat_concat_mess";

		public const string optTextColor       = "newchat_text_color2";
		public const string optSelColor        = "newchat_sel_color2";
		public const string optSelMess         = "newchat_sel_message";
		public const string optIncTextColor    = "newchat_inc_text_color2";
		public const string optIncBackColor    = "newchat_inc_back_color2";
		public const string optIncTimeColor    = "newchat_inc_time_color2";
		public const string optIncHistBackColor = "newchat_inc_hback_color2";
		public const string optOutTextColor    = "newchat_out_text_color2";
		public const string optOutBackColor    = "newchat_out_back_color2";
		public const string optOutTimeColor    = "newchat_out_time_color2";
		public const string optOutHistBackColor    = "newchat_out_hback_color2";
		public const string optShowNick        = "newchat_show_nick";
		public const string optShowTime        = "newchat_show_time";
		public const string optInfoColor       = "newchat_info_color2";
		public const string optSysReqColor     = "newchat_sys_req_color2";
		public const string optUseDelim        = "newchat_use_delim"    ;
		public const string optDelimColor      = "newchat_delim_color2" ;

		/// <summary>
		/// Display name of the plugin, unlike the option keys above, which all share the newchat_
		/// prefix.
		/// </summary>
		public const string PluginName = "New Chat";
		public const string histProtocol = "history";
		public const string defaultFontSize = "9";
	}
}
