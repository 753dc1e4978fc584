/*
 * The program's settings and language text, one instance for the process. Settings live in
 * <app>Jaltevo.config as flat UTF-8 "key=value" lines (bools as "True"/"False", colours as
 * "r,g,b"); the indexer returns null for a key that is not there, and the Read*Value methods store
 * their default when the key is missing. Language files hold "[section]name=text" lines (or an
 * INI "[section]" header followed by "name=text" lines); every file loaded merges into one table,
 * and a key that is not in it is returned unchanged. The skin (SkinData) is created after the
 * instance is set, because mgsSkinControl reads ConfigParser.Instance while it is built.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;

namespace mChat.Core
{
	public class ConfigParser
	{
		private static ConfigParser _instance = null;
		private static object _instance_lock = new object();

		public static ConfigParser Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_instance_lock)
					{
						if (_instance == null)
						{
							ConfigParser cp = new ConfigParser();
							_instance = cp;
							cp.skin_name = cp.current_skin;
							cp.SkinData = new mgsSkinControl(cp.skin_name);
						}
					}
				}
				return _instance;
			}
		}

		private Hashtable values = new Hashtable();
		private Hashtable lang = new Hashtable();
		private object log_lock = new object();

		public mgsSkinControl SkinData = null;
		private string skin_name;
		public bool isFirstRun = false;
		public string settings_apppath;
		public bool settings_vgamode = false;
		public bool settings_WriteDebugLog = false;
		public string settings_LogPath;
		public int settings_max_contact_id = 0;
		public mgsStatusColors status_colors = new mgsStatusColors();

		private ConfigParser()
		{
			settings_apppath = AppDomain.CurrentDomain.BaseDirectory;
			if (!settings_apppath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				settings_apppath += Path.DirectorySeparatorChar;
			settings_LogPath = settings_apppath + "debug" + Path.DirectorySeparatorChar;
			isFirstRun = !File.Exists(ConfigFileName);
			ReadConfigFile();
			LoadLangDataFile(settings_apppath + ReadConfigValue("interface_langfile", "english.lang"));
		}

		private string ConfigFileName
		{
			get { return settings_apppath + "Jaltevo.config"; }
		}

		#region config values
		public string this[string key]
		{
			get
			{
				return (string)values[key];
			}
			set
			{
				lock (values.SyncRoot)
				{
					values.Remove(key);
					if (value != null)
						values.Add(key, value);
				}
			}
		}

		public string ReadConfigValue(string key, string def)
		{
			string val = this[key];
			if (val == null)
			{
				this[key] = def;
				return def;
			}
			return val;
		}

		public bool ReadBoolValue(string key, bool def)
		{
			string val = ReadConfigValue(key, def.ToString());
			bool ret;
			if (bool.TryParse(val, out ret))
				return ret;
			return def;
		}

		public int ReadIntValue(string key, int def)
		{
			string val = ReadConfigValue(key, def.ToString());
			int ret;
			if (int.TryParse(val, out ret))
				return ret;
			return def;
		}

		public Color ReadColorValue(string key, Color def)
		{
			return Utils.ColorFromString(ReadConfigValue(key, Utils.ColorToString(def)));
		}

		/// <summary>
		/// One row of a Settings page, parsed by mgsViewTreeSettings.AddSettingsNode:
		/// section|config key|caption lang key|percent|control type code|value.
		/// </summary>
		public string ConstructCItem(string section, string cfgKey, string langKey, int percent, mChat.Controls.mgsView.mgsViewControlTypes type, string value)
		{
			return section + "|" + cfgKey + "|" + langKey + "|" + percent.ToString() + "|" + ((int)type).ToString() + "|" + value;
		}

		public int settings_codepage
		{
			get { return ReadIntValue("interface_codepage", 1251); }
			set { this["interface_codepage"] = value.ToString(); }
		}

		public string current_skin
		{
			get { return ReadConfigValue("interface_currentskin", "default"); }
			set
			{
				this["interface_currentskin"] = value;
				if (skin_name != value)
				{
					skin_name = value;
					SkinData = new mgsSkinControl(value);
					_smileys_list = null;
					_smileys = null;
					_animated_smileys = null;
				}
			}
		}

		public string settings_contactsdb
		{
			get { return ReadConfigValue("settings_contactsdb", string.Empty); }
		}

		public string settings_HistoryPath
		{
			get { return ReadConfigValue("settings_historypath", "History"); }
			set { this["settings_historypath"] = value; }
		}

		public string settings_disabledplugins
		{
			get { return ReadConfigValue("settings_disabledplugins", string.Empty); }
			set { this["settings_disabledplugins"] = value; }
		}

		public bool settings_useimagesintabcaption
		{
			get { return ReadBoolValue("interface_useimagesintabcaption", true); }
		}

		/// <summary>
		/// The application folder plus rel, ending with a separator, e.g. "History" gives
		/// "/app/History/".
		/// </summary>
		public string GetAbsolutePath(string rel)
		{
			return settings_apppath + rel + Path.DirectorySeparatorChar;
		}

		private void ReadConfigFile()
		{
			Hashtable nv = new Hashtable();
			if (File.Exists(ConfigFileName))
			{
				foreach (string line in File.ReadAllLines(ConfigFileName, Encoding.UTF8))
				{
					int p = line.IndexOf('=');
					if (p <= 0) continue;
					nv[line.Substring(0, p)] = line.Substring(p + 1);
				}
			}
			values = nv;
			settings_vgamode = ReadBoolValue("interface_vgamode", false);
			settings_WriteDebugLog = ReadBoolValue("interface_writedebuglog", false);
		}

		/// <summary>
		/// Re-reads Jaltevo.config (a profile switch copies another file over it) and the main
		/// language file, then tells the interface through OnAfterLoadConfig.
		/// </summary>
		public void Load()
		{
			ReadConfigFile();
			LoadLangDataFile(settings_apppath + ReadConfigValue("interface_langfile", "english.lang"));
			Global.NotifyQueue.onAfterLoadConfig(null);
		}

		public void Save()
		{
			ArrayList keys;
			lock (values.SyncRoot)
				keys = new ArrayList(values.Keys);
			keys.Sort(StringComparer.Ordinal);
			StringBuilder sb = new StringBuilder();
			foreach (string key in keys)
				sb.Append(key).Append('=').Append(this[key]).Append("\r\n");
			File.WriteAllText(ConfigFileName, sb.ToString(), new UTF8Encoding(false));
		}
		#endregion

		#region language
		public string GetLangValue(string key)
		{
			object val = lang[key];
			if (val == null)
				return key;
			return (string)val;
		}

		/// <summary>
		/// Merges a language file into the table; a missing file is skipped.
		/// </summary>
		public void LoadLangDataFile(string path)
		{
			if (!File.Exists(path))
				return;
			string section = string.Empty;
			foreach (string l in File.ReadAllLines(path, Encoding.UTF8))
			{
				string line = l.Trim();
				if (line == string.Empty || line.StartsWith(";"))
					continue;
				int p = line.IndexOf('=');
				if (p < 0)
				{
					if (line.StartsWith("[") && line.EndsWith("]"))
						section = line;
					continue;
				}
				string key = line.Substring(0, p);
				if (!key.StartsWith("[") && section != string.Empty)
					key = section + key;
				lock (lang.SyncRoot)
					lang[key] = line.Substring(p + 1);
			}
		}
		#endregion

		#region smileys
		private string _smileys_list = null;
		private Bitmap _smileys = null;
		private mgsAnimationCollection _animated_smileys = null;

		/// <summary>
		/// The skin's "smileys_list" for its strip: "code index code index ...", '_' standing for
		/// a space inside a code.
		/// </summary>
		public string settings_smileys
		{
			get
			{
				if (_smileys_list == null)
					_smileys_list = SkinData["smileys_list"];
				return _smileys_list;
			}
		}

		/// <summary>
		/// The skin's "smileys" strip: square cells, cell i at x = i * height. Without one a
		/// blank strip of 16 px cells stands in.
		/// </summary>
		public Bitmap smileys
		{
			get
			{
				if (_smileys == null)
				{
					_smileys = SkinData.getImage("smileys");
					if (_smileys == null)
						_smileys = new Bitmap(16 * (SmileysCount() + 1), 16);
				}
				return _smileys;
			}
		}

		/// <summary>
		/// One entry per smiley index: the skin's frame strip "smiley_anim_N" (square frames of
		/// 300 ms), or one still frame cut from the smileys strip.
		/// </summary>
		public mgsAnimationCollection animated_smileys
		{
			get
			{
				if (_animated_smileys == null)
				{
					mgsAnimationCollection coll = new mgsAnimationCollection();
					int h = smileys.Height;
					for (int i = 0; i <= SmileysCount(); i++)
					{
						mgsAnimatedSmile am = new mgsAnimatedSmile();
						am.smiley = SkinData.getImage("smiley_anim_" + i.ToString());
						if (am.smiley == null)
						{
							am.smiley = new Bitmap(h, h);
							using (Graphics g = Graphics.FromImage(am.smiley))
								g.DrawImage(smileys, new Rectangle(0, 0, h, h), new Rectangle(i * h, 0, h, h), GraphicsUnit.Pixel);
						}
						am.Height = am.smiley.Height;
						am.Width = am.Height;
						am.FramesCount = Math.Max(1, am.smiley.Width / am.Width);
						for (int f = 0; f < am.FramesCount; f++)
							am.FramesTiming.Add(3);
						coll[i] = am;
					}
					_animated_smileys = coll;
				}
				return _animated_smileys;
			}
		}

		/// <summary>
		/// The highest smiley index in settings_smileys.
		/// </summary>
		private int SmileysCount()
		{
			string[] sm = settings_smileys.Split(' ');
			int max = 0;
			for (int i = 1; i < sm.Length; i += 2)
			{
				int idx;
				if (int.TryParse(sm[i], out idx) && idx > max)
					max = idx;
			}
			return max;
		}
		#endregion

		#region log
		/// <summary>
		/// Debug log: written only when interface_writedebuglog is set.
		/// </summary>
		public void Log(string text)
		{
			if (settings_WriteDebugLog)
				ALog(text);
		}

		/// <summary>
		/// Always appends a timed line to mChat.log in settings_LogPath; callable from any thread.
		/// </summary>
		public void ALog(string text)
		{
			lock (log_lock)
			{
				try
				{
					string dir = settings_LogPath;
					Directory.CreateDirectory(dir);
					File.AppendAllText(Path.Combine(dir, "mChat.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n", new UTF8Encoding(false));
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		public void LogException(string where, Exception e)
		{
			ALog(where + ": " + e.Message + "\r\n" + e.StackTrace);
		}
		#endregion
	}

	/// <summary>
	/// Tab colour for a status image index: the skin's "interface_status_color_N", else the
	/// skin's tab colour. Any index is accepted, -1 included.
	/// </summary>
	public class mgsStatusColors
	{
		public Color this[int index]
		{
			get
			{
				mgsSkinControl skin = ConfigParser.Instance.SkinData;
				return skin.getColor("interface_status_color_" + index.ToString(), skin.getColor("interface_tab_backcolor", SystemColors.Control));
			}
		}
	}
}
