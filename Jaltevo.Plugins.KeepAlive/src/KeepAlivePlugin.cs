/*
 * Lets the chat host switch the idle resetter through its settings. ReadConfig reads the
 * plug_keepalive_enable flag and creates or disposes the one KeepAlive instance to match; Start
 * calls it, and Stop disposes any running instance. StartConfig shows the flag as a checkbox.
 */
using mChat.Controls;
using mChat.Core;
using mgsView = mChat.Controls.mgsView;

namespace Jaltevo.Plugins.KeepAlive
{
	/// <summary>
	/// Keep Alive Plugin
	/// </summary>
	public class KeepAlivePlugin : mChatPlugin, mChatConfigControlPlugin
	{
		#region fields
		KeepAlive ka;
		#endregion

		#region public methods
		public void Start()
		{
			ReadConfig();
			// ReadConfig has already created the instance when enabled, so the null check prevents
			// a second timer.
			if (_enable_ka && ka == null)
			{
				ka = new KeepAlive();
			}
		}
		public object ProcessCommand(object command)
		{
			return null;
		}
		public string Name()
		{
			return "Keep device alive (c) Alex Sample";
		}
		public void Stop()
		{
			if (ka != null)
			{
				ka.Dispose();
				ka = null;
			}
		}
		#endregion

		#region configuration
		bool _enable_ka;
    	
		public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl)
		{
			mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
			section.name = ConfigParser.Instance.GetLangValue("[plug.keepalive]keepalive");
			section.value = new string[]{
				ConfigParser.Instance.ConstructCItem(section.name, "plug_keepalive_enable", "[plug.keepalive]enabled", 10, mgsView.mgsViewControlTypes.Checkbox, _enable_ka.ToString())};
			return section;
		}

		#endregion

		#region mChatConfigControlPlugin Members

		public mgsViewTreeSettings_Section MinimalConfig()
		{
		    mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
		    return section;
		}

		public void ReadConfig()
		{
			// The current value is the fallback, so a missing setting keeps the previous state,
			// which is false at first.
			_enable_ka = ConfigParser.Instance.ReadBoolValue("plug_keepalive_enable", _enable_ka);
			if (_enable_ka)
			{
				if (ka == null)
				{
					ka = new KeepAlive();
				}
			}
			else if (ka != null)
			{
				ka.Dispose();
				ka = null;
			}
		}

		public void CloseConfig()
		{
		}
		#endregion
	}
}
