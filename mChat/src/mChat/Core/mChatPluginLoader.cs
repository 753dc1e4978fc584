/*
 * Finds plug-in DLLs in the Plugins subfolder and skips those named in the disabled list. It loads
 * each remaining assembly together with its language file, creates the plug-in objects, starts
 * them and keeps them in _plugins so StopPlugins can stop each one later. LoadPlugins2 scans every
 * type for the plug-in interfaces. LoadPlugins instead expects one entry class per assembly, named
 * after the file. Both raise OnAfterInitPlugins at the end, unless the folder holds no matching
 * DLL.
 */
using System;
using System.Collections; 
using System.Reflection; 
using System.IO; 
using System.Windows.Forms;


namespace mChat.Core
{
	public class mChatPluginLoader
	{
		/// <summary>
		/// Maps a plug-in type name to its started instance. Hashtable.Add throws on a key that is
		/// already present.
		/// </summary>
		public Hashtable _plugins = new Hashtable();
		public mChatPluginLoader()
		{
		}

		public void LoadPlugins2()
		{
			DateTime started=DateTime.Now;
			// The disabled list is space-separated, and the empty entries left by repeated spaces
			// are skipped below. An entry disables a file when it occurs anywhere in the
			// lower-cased full path, so "foo" disables "...\Plugins\X.Foo.dll".
			string[] DisabledPlugins = ConfigParser.Instance.settings_disabledplugins.Split(new Char[] { ' ' });
			Hashtable assemblies=new Hashtable();
			bool disableit=false;
			try
			{
				string[] plugins = System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath + "Plugins\\","*.dll");
				// Returning here skips the onAfterInitPlugins notification at the end.
				if(plugins.Length == 0)
					return;

				foreach(string fn in plugins)
				{
					disableit=false;
					foreach(string DisabledString in DisabledPlugins)
					{
						if(DisabledString == string.Empty || fn.ToLower().IndexOf(DisabledString.ToLower()) == -1) continue;
						disableit = true;
						break;
					}
					if (disableit==true) continue;
					try
					{
						Assembly ab = System.Reflection.Assembly.LoadFrom(fn);
						ConfigParser.Instance.Log("[plugin] "+fn + " load ok");
						assemblies.Add(fn,ab);
						// The language file sits beside the DLL: "X.dll" with the default
						// "english.lang" becomes "X.english.lang".
						ConfigParser.Instance.LoadLangDataFile(fn.Replace(".dll","."+ConfigParser.Instance.ReadConfigValue("interface_langfile","english.lang")));

					}
					catch(Exception LoadEx)
					{
						ConfigParser.Instance.ALog("[plugin] "+fn + " load fail :"+LoadEx.Message);
					}
					
				}
				// Every assembly is loaded before any plug-in is created. Any exception while
				// scanning or starting the types of one assembly abandons the rest of its types,
				// but other assemblies still run.
				foreach(Assembly ab in assemblies.Values)
				{
					try
					{
						Type[] mtypes=ab.GetTypes();
						foreach(Type mtype in mtypes)
						{
							Type[] INTERFACES=mtype.GetInterfaces();
							// A protocol plug-in also lists the general interface, so it is
							// created once, as a protocol plug-in.
							bool generalplugin=typeof(mChatProtocolPlugin).IsAssignableFrom(mtype);
							foreach(Type x in INTERFACES)
							{
								if(x == typeof(mChatProtocolPlugin))
								{
									mChatProtocolPlugin protocol = (mChatProtocolPlugin)ab.CreateInstance(mtype.FullName);
									_plugins.Add(mtype.FullName,protocol);
									protocol.Start();
									// The same "ST_"+ID prefix as LoadPlugins, which GetStatusImageIndex uses.
									ConfigParser.Instance.SkinData.LoadIcons(protocol.GetProtocolID(),"ST_"+protocol.GetProtocolID());
									generalplugin=true;
								}
								if(generalplugin==false)
								{
									if (x==typeof(mChatPlugin))
									{
										mChatPlugin plg = (mChatPlugin)ab.CreateInstance(mtype.FullName);
										_plugins.Add(mtype.FullName,plg);
										plg.Start();
									}
								}
							}
						}
					}
					catch(Exception PlgException)
					{
						ConfigParser.Instance.Log("[plugin] init plugin "+ab.FullName+" : "+PlgException.Message);
					}
				}
			}
			catch(Exception PExc)
			{
				ConfigParser.Instance.Log("[plugin load Exception] "+PExc.Message);
			}
			{
				// This block runs after the try/catch whether or not an exception was logged,
				// recording the load times and announcing that plug-ins are ready.
				DateTime finished=DateTime.Now;
				ConfigParser.Instance.ALog("begin: "+started.ToString());
				ConfigParser.Instance.ALog("end: "+finished.ToString());
				Global.NotifyQueue.onAfterInitPlugins(null);
			}
		}
		public void LoadPlugins()
		{            
			string[] DisabledPlugins = ConfigParser.Instance.settings_disabledplugins.Split(new Char[] { ' ' });
			Hashtable assemblies=new Hashtable();
			bool disableit=false;
			try
			{
				string[] plugins = System.IO.Directory.GetFiles(ConfigParser.Instance.settings_apppath + "Plugins\\","Jaltevo.Plugins.*.dll");
				if(plugins.Length == 0)
					return;

				foreach(string fn in plugins)
				{
					disableit=false;
					foreach(string DisabledString in DisabledPlugins)
					{
						if(DisabledString == string.Empty || fn.ToLower().IndexOf(DisabledString.ToLower()) == -1) continue;
						disableit = true;
						break;
					}
					if (disableit==true) continue;
					try
					{
						Assembly ab = System.Reflection.Assembly.LoadFrom(fn);
						ConfigParser.Instance.Log("[plugin] "+fn + " load ok");
						assemblies.Add(fn,ab);
						ConfigParser.Instance.LoadLangDataFile(fn.Replace(".dll","."+ConfigParser.Instance.ReadConfigValue("interface_langfile","english.lang")));

					}
					catch(Exception LoadEx)
					{
						ConfigParser.Instance.ALog("[plugin] "+fn + " load fail :"+LoadEx.Message);
					}
					
				}
				foreach(Assembly ab in assemblies.Values)
				{
					// The entry class name comes from the module name. For example,
					// "Jaltevo.Plugins.Foo.dll" gives "Jaltevo.Plugins.Foo.FooPlugin".
					string mname=ab.ManifestModule.Name.Replace(".dll","");
					string[] nameParts=mname.Split('.');
					mname=mname+"."+nameParts[nameParts.Length-1]+"Plugin";
					try
					{
						// CreateInstance returns null when that type is absent, which is logged as
						// unknown. A type that is not an mChatPlugin makes the cast throw, and the
						// catch below logs it.
						mChatPlugin mplugin=(mChatPlugin)ab.CreateInstance(mname);
						if (mplugin!=null)
						{
							Type[] INTERFACES=mplugin.GetType().GetInterfaces();
							foreach(Type x in INTERFACES)
							{
								if(x == typeof(mChatProtocolPlugin))
								{
									// Protocol plug-ins get their icons loaded with the "ST_"+ID
									// prefix, the same prefix GetStatusImageIndex uses to build
									// its image keys.
									ConfigParser.Instance.SkinData.LoadIcons((mplugin as mChatProtocolPlugin).GetProtocolID(),"ST_"+(mplugin as mChatProtocolPlugin).GetProtocolID());
								}
							}
							// The plug-in is registered before Start, so one whose Start throws
							// stays in _plugins and will still receive Stop.
							_plugins.Add(mname,mplugin);
							mplugin.Start();
							Global.SplashText("Loaded: "+mplugin.Name());
						}
						else
						{
							ConfigParser.Instance.ALog("unknown plugin "+mname);
						}
					}
					catch(Exception PlgException)
					{
						ConfigParser.Instance.Log("[plugin] init plugin "+ab.FullName+" : "+PlgException.Message);
					}
				}
			}
			catch(Exception PExc)
			{
				ConfigParser.Instance.Log("[plugin load Exception] "+PExc.Message);
			}
			Global.NotifyQueue.onAfterInitPlugins(null);
		}
		/// <summary>
		/// Each Stop is isolated by an empty catch, so one failing plug-in does not keep the others
		/// from stopping. Entries remain in _plugins afterwards.
		/// </summary>
		public void StopPlugins()
		{
			IDictionaryEnumerator plugin=_plugins.GetEnumerator();
			while (plugin.MoveNext())
			{
				try
				{
					(plugin.Value as mChatPlugin).Stop();
				}
				catch
				{
				}
			}
			GC.Collect();
		}

	}
}
