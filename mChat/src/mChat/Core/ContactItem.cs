/*
 * Stores a contact's ID, display name and string options, and saves the options as pipe-separated
 * key=value text that can be loaded back. Extra per-contact values sit in a private hashtable
 * whose keys combine the Proto option, the ID and the value name. The image offset comes from
 * configuration, looked up by the IPrefix option when it is set and by Proto otherwise.
 */
using System;
using System.Collections;

namespace mChat.Core
{
	public class ContactItem
	{
		public string			ID = string.Empty;
		public string			DisplayName = string.Empty;

		public ContactItemOptionsCollection options = new ContactItemOptionsCollection();
		public ContactItemOptionsCollection nsave = new ContactItemOptionsCollection();
		public mChatProtocolStatus	status;
		public mChatProtocolPlugin	owner;

		public ContactItem()
		{
		}
		
		public string FullID
		{
			get
			{
				// Example: Proto "X" and ID "42" give "X\42"; with no Proto the result starts with
				// a bare backslash.
				return options["Proto"] + "\\" + ID;
			}
		}

		public object this[string name]
		{
			get
			{
				// The key includes Proto and ID, so values stored before either one changes can no
				// longer be found.
				string key = options["Proto"] + "\\" + ID + "\\" +  name;
				return extdata[key];
			}
			set
			{
				string key = options["Proto"] + "\\" + ID + "\\" + name;
				// Remove comes first because Hashtable.Add throws on an existing key, so a second
				// set replaces the value.
				extdata.Remove(key);
				extdata.Add(key, value);
			}
		}
		
		private Hashtable extdata = new Hashtable();

		private int _default_offset = 16;

		public int ImageIndex
		{
			get
			{
				int ret = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_" + options["Proto"] + "_offset", _default_offset.ToString()));
				// A non-empty IPrefix overrides the Proto lookup; both fall back to 16.
				if(options["IPrefix"] != string.Empty)
					ret = Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_status_" + options["IPrefix"] + "_offset", _default_offset.ToString()));

				return ret;
			}
		}
	}

	public class ContactItemOptionsCollection
	{
		private Hashtable options = new Hashtable();

		public string this[string key]
		{
			get
			{
				object ret = options[key];
				// A missing key reads as an empty string, so absent and empty values look the
				// same.
				if(ret == null)
					return string.Empty;

				return (string)ret;
			}
			set
			{
				options.Remove(key);
				// Assigning null removes the key.
				if(value != null)
					options.Add(key, value);
			}
		}

		public bool AsBool(string key)
		{
			bool ret = false;
			string val = this[key];
			// bool.Parse throws on any text other than true or false.
			if(val != string.Empty)
				ret = bool.Parse(val);
			
			return ret;
		}

		public int AsInt(string key)
		{
			int ret = 0;
			string val = this[key];
			if(val != string.Empty)
				ret = int.Parse(val);
			
			return ret;
		}

		public void RemoveOption(string key)
		{
			options.Remove(key);
		}

		public int GetInt(string key, int def)
		{
			string val = this[key];
			// Only a missing or empty value gives def; non-numeric text still throws.
			if(val == string.Empty)
				return def;
			return int.Parse(val);
		}

		public override string ToString()
		{
			if(options.Count == 0) return string.Empty;
			string ret = string.Empty;
			System.Collections.IDictionaryEnumerator e = options.GetEnumerator();
			while(e.MoveNext())
			{
				if(ret != string.Empty) ret += "|";
				// Values escape | and = so they split back cleanly, e.g. a="x|y" becomes
				// "a=x%7cy"; the order follows hashtable enumeration.
				ret += (string)e.Key + "=" + ((string)e.Value).Replace("|", "%7c").Replace("=", "%3d");
			}
			return ret;
		}

		public void LoadFromString(string data)
		{
			string [] entries = data.Split('|');
			foreach(string entry in entries)
			{
				string [] op =  entry.Split('=');
				// Pieces without exactly one "=", such as the single empty piece from empty input,
				// are skipped.
				if(op.Length == 2)
				{
					op[1] = op[1].Replace("%3d", "=").Replace("%7c", "|");
					// Add throws on a key already present, so the collection should be cleared
					// before loading.
					options.Add(op[0], op[1]);
				}
			}
		}
	
		public void Clear()
		{
			options.Clear();
		}
	}
}
