/*
 * Holds the process-wide state shared across the core: the notify queue, plugin loader, image
 * store, contacts, registered dialogs and main form. InitCore is the startup path. It shows the
 * splash, settles which interface library to use, loads that assembly by reflection, creates its
 * main form and runs the message loop on it, so the call returns only when the application ends.
 * SplashText may be called at any time and does something only while the splash exists.
 * CloseSplash ends that period.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using mChat.Controls;

namespace mChat.Core
{
	public class Global
	{
		public static mChatNotifyQueue NotifyQueue= new mChatNotifyQueue();
		public static mChatPluginLoader Plugins = new mChatPluginLoader();
		public static ImageStore Images = new ImageStore();
		public static mgsMainForm MainForm = null;
		public static mgsToolbar MainToolBar = null;
		public static Hashtable ConnectMenu = new Hashtable();
		public static Hashtable InstalledProtocols = new Hashtable();
		public static mChatHistoryPlugin HistoryManager= null;
		/// <summary>
		/// Indexed by (int)mChatProtocolStatus to build status image keys, so the order of these
		/// entries must follow the enum values.
		/// </summary>
		public static string[] StatusString = new string[]
												  {
													  "OFFLINE",
													  "ONLINE",
													  "AWAY",
													  "DND",
													  "NA",
													  "OCCUPIED",
													  "FREEFORCHAT",
													  "INVISIBLE",
													  "EATING",
													  "EVIL",
													  "DEPRESSION",
													  "HOME",
													  "WORKING"
												  };
		public static string RunningDevice="PPC";
		public static ContactList2 Contacts = new ContactList2();
		public static mChatModuleInfo CurrentResources=null;
		public static mChatRegisteredDialogCollection RegisteredDialogs = new mChatRegisteredDialogCollection();
		private static mgsSplash splash=null;
		/// <summary>
		/// For a Custom toolbar the result is a per-protocol offset from config plus the status
		/// number, for example the default 16 plus status 2 gives 18. For the Standard toolbar the
		/// key is "ST_&lt;protocol&gt;_&lt;STATUS&gt;", with a retry on defprotocol when the store
		/// returns -1. Any other toolbar type yields 0.
		/// </summary>
		public static int GetStatusImageIndex(string protocol, string defprotocol, mChatProtocolStatus status)
		{
			mgsToolbarType tbt=mgsToolbarType.Standart;
			if (Global.MainToolBar != null)
				tbt=Global.MainToolBar.ToolbarType;
			int retVal=0;
			switch (tbt)
			{
				case mgsToolbarType.Custom:
					retVal=ConfigParser.Instance.ReadIntValue("interface_status_"+defprotocol+"_offset", 16) + (int)status;
					break;
				case mgsToolbarType.Standart:
					string statusstr=StatusString[(int) status];
					retVal = Global.Images["ST_" + protocol + "_" + statusstr];
					if (retVal==-1)
						retVal = Global.Images["ST_" + defprotocol + "_" + statusstr];
					break;
			}
			return retVal;
		}
		public static void SplashText(string text)
		{
			if (splash!=null)
				splash.SetSplashText(text);
		}
		/// <summary>
		/// Expects the splash created by InitCore to still exist. After this runs, SplashText calls
		/// do nothing.
		/// </summary>
		public static void CloseSplash()
		{
			splash.Hide();
			splash.Dispose();
			splash=null;
		}
		public static void InitCore()
		{
			// init splash window and run it;
			splash=new mgsSplash();
			SplashText("Loading configuration...");

			//determine which device
			RunningDevice = "PPC";
			//determine which interface library used by application
			string interfaceLibrary = ConfigParser.Instance.ReadConfigValue("interface_interfacelibrary","Jaltevo.Interface.PPC.dll");
			Bitmap splashbmp=ConfigParser.Instance.SkinData.getImage("splash_logo");
			if (splashbmp!=null)
				splash.SetSplashImage(splashbmp);
			// The configured library name is overwritten here with the name for RunningDevice,
			// which was just set to "PPC".
			switch (RunningDevice)
			{
				case "PC":
					ConfigParser.Instance["interface_interfacelibrary"]="Jaltevo.Interface.CENET.dll";
					break;
				case "MSP":
					ConfigParser.Instance["interface_interfacelibrary"]="Jaltevo.Interface.MSP.dll";
					break;
				case "PPC":
				default:
					ConfigParser.Instance["interface_interfacelibrary"]="Jaltevo.Interface.PPC.dll";
					break;
			}
			string fn=ConfigParser.Instance.settings_apppath+ConfigParser.Instance["interface_interfacelibrary"];
			// If the chosen library is absent, the first file matching the pattern in the
			// application folder is used and written back to config. If nothing matches, fn keeps
			// the missing path and LoadFrom throws into the catch below.
			if (!File.Exists(fn))
			{
				string[] found=Directory.GetFiles(ConfigParser.Instance.settings_apppath,"Evteto.Interface.*.dll");
				if (found.Length>0)
				{
					FileInfo library=new FileInfo(found[0]);
					ConfigParser.Instance["interface_interfacelibrary"]=library.Name;
					fn=ConfigParser.Instance.settings_apppath+library.Name;
				}
			}
			SplashText("Load interface library...");

			// Any failure while loading the library, creating the form or running it is logged
			// with its stack trace, shown to the user, and the application exits.
			try
			{
				System.Reflection.Assembly slib=Assembly.LoadFrom(fn);
				Form MyForm=(Form)slib.CreateInstance("Evteto.Interface.gsForm");
				MainForm=(mgsMainForm)MyForm;
				// PC runs the standard Windows Forms message loop; every other device uses the
				// OpenNETCF ApplicationEx loop.
				if (Global.RunningDevice=="PC")
					Application.Run(MyForm);
				else
					OpenNETCF.Windows.Forms.ApplicationEx.Run(MyForm);

			}
			catch (Exception E)
			{
				ConfigParser.Instance.ALog(E.Message);
				ConfigParser.Instance.ALog(E.StackTrace);
				MessageBox.Show(E.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1);
				Application.Exit();
			}
		}
	}
}
