/*
 * Runs the main window of a mobile messaging client: a tab control whose first page holds the
 * contact tree and whose later pages each hold one contact's dialog, a skinned toolbar whose
 * buttons change meaning with FormStatus, and full-window screens for settings, about, adding or
 * renaming a contact, creating a group and picking an image. Core events can arrive on any thread
 * through mChatMessageHandler; they are queued in eventdata and handled on the UI thread by
 * MessageHandler, which dispatches by payload type to the status, message, protocol-notify and
 * network-error handlers. FormStatus is the state nearly every handler checks: each screen sets
 * it, SetButtons shows the toolbar buttons that fit it, and the INTF_OK and INTF_CLOSEWIN buttons
 * finish or cancel the current screen. gsForm_Load must run first, because it reads settings,
 * builds the controls that the event handlers touch, loads plugins and then fills the contact
 * tree.
 */
namespace Evteto.Interface
{

	using System;
	using System.Drawing;
	using System.Collections;
	using OpenNETCF.Win32;

	using System.Windows.Forms;
	using Microsoft.WindowsCE.Forms;
	using OpenNETCF.WindowsCE.Forms;

	using mChat.Core;
	using mChat.Controls;
	using mChat.Controls.mgsView;
	using mChat.CfgView;

	/// <summary>
	/// Derives from mgsMainForm and overrides its hooks (CurrentContact,
	/// SetSelectByImagesMainStatus, SetNormalStatus, the select getters and the user-area methods),
	/// so plugins and dialogs can drive this window through the base type.
	/// </summary>
	public  class gsForm : mgsMainForm
    {
        
        // STATIC FOR EXTERNAL FUNCTIONS
        [System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint="GetModuleHandleW", SetLastError=true) ]
        public static extern IntPtr GetModuleHandle( string moduleName );
        
        /// <summary>
        /// Used once, in gsForm_Load, to take an icon handle from the running module's own
        /// resources for the tray icon; MyNotifyIcon.Add falls back to the form's icon when the
        /// handle is zero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        static extern IntPtr LoadIcon( IntPtr hInstance, UInt32 Icon );

        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern IntPtr FindWindow( string lpClassName,
                                                string lpWindowName);
        [System.Runtime.InteropServices.DllImport("coredll.dll")] 
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow );

        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        // The vibrator is notification LED 1: NLedSetDevice(NLED_SETTINGS_INFO_ID, ...) turns it on and off
        private struct NLED_SETTINGS_INFO
        {
            /// <summary>
            /// Vibrate sets only LedNum and OffOnBlink; the cycle and timing fields stay 0 because
            /// the struct is created fresh on each call.
            /// </summary>
            public int LedNum, OffOnBlink, TotalCycleTime, OnTime, OffTime, MetaCycleOn, MetaCycleOff;
        }
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        static extern bool NLedSetDevice(int nDeviceId, ref NLED_SETTINGS_INFO pInput);
        /// <summary>
        /// Selects the settings request of NLedSetDevice, which expects the NLED_SETTINGS_INFO
        /// layout declared above.
        /// </summary>
        const int NLED_SETTINGS_INFO_ID=2;
        /// <summary>
        /// One-shot timer created per vibrating message; receiveMessage starts it with a 300 ms due
        /// time and state false, so it calls Vibrate(false) once to stop the vibration. Holding it
        /// in a field keeps it referenced until it fires.
        /// </summary>
        private System.Threading.Timer vibrate_off;
        

        const int WS_CHILD=0x40000000;
        const int WS_VISIBLE=0x10000000;
        // END

        // For about screen and others controls
        private Hashtable controls = new Hashtable();
        //

        public enum mgsInterfaceStatus
        {
            /// <summary>
            /// SplashScreen shows the welcome image with a tappable status line, Normal shows the
            /// tabs, and the remaining values name the full-window screens; toolBar_ButtonClick
            /// routes OK and close by these values.
            /// </summary>
            SplashScreen,
            Normal,
            AddContact,
            RenameContact,
            AddGroup,
            RenameGroup,
            About,
            Settings,
            SelectByImages
        }

        /// <summary>
        /// The screen the window is in; never assigned in the constructor, so it starts at the
        /// enum's first value, SplashScreen, until gsForm_Load or a protocol coming online switches
        /// it.
        /// </summary>
        mgsInterfaceStatus FormStatus;
        /// <summary>
        /// Starts true so CreateNotification shows no balloons until changeStatus sees a protocol
        /// leave Offline; it is set true again when a protocol goes offline.
        /// </summary>
        private bool disable_notify = true;
        /// <summary>
        /// Set by Activated and cleared by Deactivate; receiveMessage only raises balloons while it
        /// is false, and OpenMsgTab only switches tabs while it is true.
        /// </summary>
        private bool fVisible = true;

        /// <summary>
        /// The full-window panel of the add-contact, rename, new-group and select-by-images
        /// screens; SetNormalStatus and CloseAddContactStatus dispose it.
        /// </summary>
        public Panel cPanel;

        /// <summary>
        /// Text box of the current edit screen; RenameContact, CreateGroup, addcontact_button_Click
        /// and the copy and paste buttons read it.
        /// </summary>
        private TextBox cTextBox;
        /// <summary>
        /// Combo box of the current edit screen: protocol IDs on the add-contact screen,
        /// caller-supplied values on the select-by-images screen.
        /// </summary>
        private ComboBox proto;

        /// <summary>
        /// Helper that supplies the toolbar image list and builds new GroupNode objects for
        /// CreateGroup.
        /// </summary>
        private ContactList cl = new ContactList();
        /// <summary>
        /// Contact being renamed, or whose invisible-list flag was toggled last.
        /// </summary>
        private ContactItem cItem;
        /// <summary>
        /// Group tree node being renamed while FormStatus is RenameGroup.
        /// </summary>
        private mChat.Controls.mgsView.mgsViewTreeNode cNode;

        /// <summary>
        /// Settings view; kept between visits when interface_config_cache is on, otherwise rebuilt
        /// on each ShowSettings and destroyed by CloseSettings.
        /// </summary>
        private ConfigView cfview;

        /// <summary>
        /// Contact whose info, auth request or auth reply was sent last; cleared when an info reply
        /// is shown and when a protocol goes offline.
        /// </summary>
        private ContactItem req_info;
        public ContextMenu clMenu;
        private System.Windows.Forms.MenuItem RequestInfoMI;
        private System.Windows.Forms.MenuItem MoveToGroupMI;
        private System.Windows.Forms.MenuItem SendMessageMI;
        private System.Windows.Forms.MenuItem AddContactMI;
        private System.Windows.Forms.MenuItem DeleteMI;
        private System.Windows.Forms.MenuItem RenameMI;

        /// <summary>
        /// Height of the on-screen input panel while it is up, 0 otherwise; ResizeTabControl
        /// subtracts it from the tab height.
        /// </summary>
        public int ipHeight = 0;
        
        /// <summary>
        /// Text drawn on the welcome screen; DrawConnectStatus replaces it with connection progress
        /// or a tap prompt.
        /// </summary>
        string status_string = "Tap here to online!";
        /// <summary>
        /// Bounds of the drawn status text, filled by DrawImages; gsForm_MouseDown treats a tap
        /// inside them as connect, or as open settings on the first run.
        /// </summary>
        Rectangle text_rect = new Rectangle(0,0,0,0);
        
        /// <summary>
        /// Soft input panel; its EnabledChanged event resizes every page so the input box stays
        /// above the panel.
        /// </summary>
        public InputPanel iPanel;
        /// <summary>
        /// Last known Enabled state of iPanel; CreateLogPage, ResizeLogPage and the dialog creator
        /// show the input box and send button only while it is true, unless
        /// interface_always_show_inputbox is set.
        /// </summary>
        public bool settings_ipanel_status;

        
        /// <summary>
        /// True once the tabs replace the welcome screen; DrawConnectStatus stops repainting and
        /// the about and settings screens return to Normal instead of SplashScreen.
        /// </summary>
        bool show_contactlist=false;
        /// <summary>
        /// Filter box placed inside the tree's lower right half; pressing Enter in it applies its
        /// text as the tree's node filter.
        /// </summary>
        private TextBox FilterTextBox;

        /// <summary>
        /// Open balloon notifications keyed by GetHashCode, so gsForm_Closed can dispose every one
        /// still held.
        /// </summary>
        Hashtable baloons = new Hashtable();
        /// <summary>
        /// Icon looked up for the last balloon; each balloon gets its own clone of it.
        /// </summary>
        Icon baloon_icon;
        
        /// <summary>
        /// Guards the ICQ packet counter update on the first tab's caption in icqNotify.
        /// </summary>
        object icqEvLock = new object();
        /// <summary>
        /// Payloads queued by mChatMessageHandler for MessageHandler; every access goes through a
        /// lock on the queue itself.
        /// </summary>
        private Queue eventdata = new Queue();

        /// <summary>
        /// The interface_* fields mirror config keys read by ReadSettings; each initializer is the
        /// default kept when the key is absent.
        /// </summary>
        public bool interface_settings_cache = false;
        public bool interface_disablewelcomescreen = false;
        public bool interface_show_tray_icon = false;
        public bool interface_hideoffline = false;
        public int interface_messages_template = 2;
        public int interface_textboxheight = 32;
        public bool interface_force_qvgamode = false;
        public bool interface_override_status_by_xstatus = false;
        public bool interface_show_xstatus_and_client = false;
        public bool interface_show_xstatus = true;
        public bool interface_show_clientico = true;
        public bool interface_use_shift_combo = false;
        public bool interface_save_autoadded = true;
        public bool interface_showcounters = true;
        public bool interface_collapse_groups = true;
        public bool interface_sort_by_status = false;
        public bool interface_sort_by_event = false;

        /// <summary>
        /// Sound file names, relative to settings_apppath, played for incoming messages and for
        /// contacts that come online.
        /// </summary>
        private string interface_sounds_incoming = "";
        private string interface_sounds_gotonline = "";
        /// <summary>
        /// Account used by SaveToEvteto; when either value is empty it asks the user to fill them
        /// in.
        /// </summary>
        public string interface_evteto_pass = string.Empty;
        public string interface_evteto_login = string.Empty;


        private MenuItem menuItem1;
        /// <summary>
        /// Version compared against the update server's reply; GetVersionNumber turns "1.06w" into
        /// 1*100 + 6 = 106.
        /// </summary>
        private string vers = "1.06w";
        private MenuItem CreateGroupMI;
        /// <summary>
        /// Makes the update check run only on the first transition of a protocol out of Offline.
        /// </summary>
        private bool vers_is_checked = false;
        /// <summary>
        /// Welcome image, cached by Check_Orient_Before_Draw and released once the contact list is
        /// shown.
        /// </summary>
        private Bitmap well_scr;
        /// <summary>
        /// Last screen size, such as "240x320", for which well_scr was loaded; a different size
        /// reloads the image.
        /// </summary>
        private string last_mode = "0x0";

        
        private MenuItem menuItem2;

        public mChat.Controls.mgsView.mgsViewTree treeView;
        /// <summary>
        /// Last seen screen width; gsForm_Paint compares it to catch a rotation and runs the resize
        /// code.
        /// </summary>
        private int _lastX = Screen.PrimaryScreen.Bounds.Width;
        /// <summary>
        /// Snapshot of the interface_cl_filter setting taken by ShowSettings, so HideSettings can
        /// add or remove FilterTextBox when it changes.
        /// </summary>
        private bool _last_filter = true;
        /// <summary>
        /// Stays true until CreateInterface finishes; gsForm_Resize ignores events until then,
        /// because the tab control and tree don't exist yet.
        /// </summary>
        private bool interface_not_ready = true;

        public mChat.Controls.mgsTab tabControl;

        /// <summary>
        /// Both toolbar types sit below the tabs; its Height is subtracted when sizing the tabs and
        /// the welcome screen.
        /// </summary>
        public mChat.Controls.mgsToolbar toolBar;

        /// <summary>
        /// Skin image strip for the contact tree, the tab icons and the toolbar; the toolbar takes
        /// image positions 144 to 150 from it.
        /// </summary>
        Bitmap Images;
        private MenuItem SaveToSrvMI;
        private MenuItem DelFromServerMI;
        /// <summary>
        /// The hide-offline item of the settings menu, kept so HideSettings can sync its check mark
        /// with the setting.
        /// </summary>
        private MenuItem menu_hideoffline;
        /// <summary>
        /// Whether Shift was down at the last key press in a send box; KeyPress events carry no
        /// modifier state, so sendTextBox_KeyPress reads this instead.
        /// </summary>
        private bool bShift=false;
        /// <summary>
        /// Whether the previous character typed in a send box was Enter, for the double-Enter send
        /// mode.
        /// </summary>
        private bool _last_key_enter = false;
        private MenuItem ViewInInvisMI;
        /// <summary>
        /// Values captured by ShowSettings before the settings screen opens; HideSettings compares
        /// them with the saved config to decide which parts of the tree need rebuilding.
        /// </summary>
        private int _last_columns_count;
        private bool _last_hideoffline = false;
        private bool _last_show_groups=false;
        private bool _last_hideemptygroups = false;
        private bool _enable_config_cache=false;

        private bool _last_show_tray_icon = false;
        
        /// <summary>
        /// Tray icon, created only when interface_show_tray_icon is set and removed in Dispose.
        /// </summary>
        MyNotifyIcon notifyIcon;
        
        /// <summary>
        /// Working-area size last applied by gsForm_Resize; an equal size makes the handler return
        /// at once.
        /// </summary>
        int last_width=0;
        int last_height=0;

        /// <summary>
        /// Keeps the form from closing until CloseForm confirms the exit and clears it;
        /// gsForm_Closing cancels every other close request.
        /// </summary>
        private bool _cancel_form_close = true;
        /// <summary>
        /// Set by CloseForm before plugins stop, so the contact-change refreshes they cause are
        /// ignored.
        /// </summary>
        private bool _mchat_stopping = false;

        private Hashtable notify_list = new Hashtable();
        
        #region Form Code

        public gsForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // remove the notify icon!
            if (notifyIcon != null)
                notifyIcon.Remove();

            // The tray icon is removed before the base disposes the form, so the notification area
            // isn't left with the icon of a closed window.
            base.Dispose( disposing );
        }

        /// <summary>
        /// Builds the contact context menu with English captions and wires the form events;
        /// gsForm_Load later replaces the captions with language values, and
        /// treeView_OnSelectedNodeChanged rebuilds the item list for each selection.
        /// </summary>
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(gsForm));
            this.clMenu = new ContextMenu();
            SendMessageMI = new System.Windows.Forms.MenuItem();
            RequestInfoMI = new System.Windows.Forms.MenuItem();
            ViewInInvisMI = new System.Windows.Forms.MenuItem();
            SaveToSrvMI = new System.Windows.Forms.MenuItem();
            DelFromServerMI = new System.Windows.Forms.MenuItem();
            menuItem2 = new System.Windows.Forms.MenuItem();
            AddContactMI = new System.Windows.Forms.MenuItem();
            RenameMI = new System.Windows.Forms.MenuItem();
            DeleteMI = new System.Windows.Forms.MenuItem();
            menuItem1 = new System.Windows.Forms.MenuItem();
            CreateGroupMI = new System.Windows.Forms.MenuItem();
            MoveToGroupMI = new System.Windows.Forms.MenuItem();

            clMenu.MenuItems.Add(this.SendMessageMI);
            clMenu.MenuItems.Add(this.RequestInfoMI);
            clMenu.MenuItems.Add(ViewInInvisMI);
            clMenu.MenuItems.Add(SaveToSrvMI);
            clMenu.MenuItems.Add(DelFromServerMI);
            clMenu.MenuItems.Add(menuItem2);
            clMenu.MenuItems.Add(AddContactMI);
            clMenu.MenuItems.Add(RenameMI);
            clMenu.MenuItems.Add(this.DeleteMI);
            clMenu.MenuItems.Add(menuItem1);
            clMenu.MenuItems.Add(CreateGroupMI);
            clMenu.MenuItems.Add(this.MoveToGroupMI);

            //
            // clMenu
            // 
            // 
            // SendMessageMI
            // 
            this.SendMessageMI.Text = "send message";
            this.SendMessageMI.Click += new System.EventHandler(this.SendMessageMI_Click);
            // 
            // RequestInfoMI
            // 
            this.RequestInfoMI.Text = "Request info";
            this.RequestInfoMI.Click += new System.EventHandler(this.RequestInfoMI_Click);
            // 
            // ViewInInvisMI
            // 
            this.ViewInInvisMI.Text = "[popup]viewininvis";
            this.ViewInInvisMI.Click += new System.EventHandler(this.ViewInInvisMI_Click);
            // 
            // SaveToSrvMI
            // 
            this.SaveToSrvMI.Text = "[popup]savetoserver";
            this.SaveToSrvMI.Click += new System.EventHandler(this.SaveToSrvMI_Click);
            // 
            // DelFromServerMI
            // 
            this.DelFromServerMI.Text = "[popup]delfromsrv";
            this.DelFromServerMI.Click += new System.EventHandler(this.DelFromServerMI_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "-";
            // 
            // AddContactMI
            // 
            this.AddContactMI.Text = "Add contact";
            this.AddContactMI.Click += new System.EventHandler(this.AddContactMI_Click);
            // 
            // RenameMI
            // 
            this.RenameMI.Text = "Rename";
            this.RenameMI.Click += new System.EventHandler(this.RenameMI_Click);

            // 
            // DeleteMI
            // 
            this.DeleteMI.Text = "Delete";
            this.DeleteMI.Click += new System.EventHandler(this.DeleteMI_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "-";
            // 
            // CreateGroupMI
            // 
            this.CreateGroupMI.Text = "Create Group";
            this.CreateGroupMI.Click += new System.EventHandler(this.CreateGroupMI_Click);
            // 
            // MoveToGroupMI
            // 
            this.MoveToGroupMI.Text = "Move to group";
            // 
            // gsForm
            // 
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Text = "Jaltevo";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.gsForm_Paint);
            this.Resize += new System.EventHandler(this.gsForm_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.gsForm_Closing);
            this.GotFocus += new System.EventHandler(this.gsForm_GotFocus);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gsForm_MouseDown);
            this.Load += new System.EventHandler(this.gsForm_Load);

        }
        #endregion

        #region Init Form
        
        /// <summary>
        /// Copies config values into the interface_* fields; each read passes the field's current
        /// value as the default, so a missing key keeps the initializer or the value read before.
        /// HideSettings calls it again after the settings screen is saved.
        /// </summary>
        private void ReadSettings()
        {
            this.interface_sounds_incoming = ConfigParser.Instance.ReadConfigValue("interface_sounds_incoming", this.interface_sounds_incoming);
            this.interface_sounds_gotonline = ConfigParser.Instance.ReadConfigValue("interface_sounds_gotonline", this.interface_sounds_gotonline);
            this.interface_messages_template = ConfigParser.Instance.ReadIntValue("interface_messages_template", this.interface_messages_template);
            interface_settings_cache = ConfigParser.Instance.ReadBoolValue("interface_settings_cache", interface_settings_cache);
            this.interface_disablewelcomescreen = ConfigParser.Instance.ReadBoolValue("interface_disablewelcomescreen", interface_disablewelcomescreen);
            interface_show_tray_icon = ConfigParser.Instance.ReadBoolValue("interface_show_tray_icon", interface_show_tray_icon);
            interface_hideoffline = ConfigParser.Instance.ReadBoolValue("interface_hideoffline", interface_hideoffline);
            this.interface_textboxheight = ConfigParser.Instance.ReadIntValue("interface_textboxheight", this.interface_textboxheight);
            this.interface_force_qvgamode = ConfigParser.Instance.ReadBoolValue("interface_force_qvgamode", this.interface_force_qvgamode);
            interface_override_status_by_xstatus = ConfigParser.Instance.ReadBoolValue("interface_override_status_by_xstatus", this.interface_override_status_by_xstatus);
            interface_show_xstatus_and_client = ConfigParser.Instance.ReadBoolValue("interface_show_xstatus_and_client", this.interface_show_xstatus_and_client);
            interface_show_clientico = ConfigParser.Instance.ReadBoolValue("interface_show_clientico", this.interface_show_clientico);
            interface_show_xstatus = ConfigParser.Instance.ReadBoolValue("interface_show_xstatus", this.interface_show_xstatus);
            interface_save_autoadded = ConfigParser.Instance.ReadBoolValue("interface_save_autoadded", interface_save_autoadded);
            interface_use_shift_combo = ConfigParser.Instance.ReadBoolValue("interface_use_shift_combo", interface_use_shift_combo);
            interface_showcounters = ConfigParser.Instance.ReadBoolValue("interface_showcounters", interface_showcounters);
            interface_collapse_groups = ConfigParser.Instance.ReadBoolValue("interface_collapse_groups", interface_collapse_groups);
            interface_sort_by_status = ConfigParser.Instance.ReadBoolValue("interface_sort_by_status", interface_sort_by_status);
            interface_sort_by_event = ConfigParser.Instance.ReadBoolValue("interface_sort_by_event", interface_sort_by_event);
            interface_evteto_pass = ConfigParser.Instance.ReadConfigValue("interface_evteto_pass", this.interface_evteto_pass);
            interface_evteto_login = ConfigParser.Instance.ReadConfigValue("interface_evteto_login", this.interface_evteto_login);
        }

        /// <summary>
        /// Forwards progress text to the global splash screen that gsForm_Load closes when it is
        /// done.
        /// </summary>
        private void SplashText(string text)
        {
            Global.SplashText(text);
        }

        /// <summary>
        /// Startup order matters here: settings are read before CreateInterface uses them, controls
        /// exist before core events are subscribed (the handlers touch the tab control and tree),
        /// and plugins load before the contact list so protocol owners can be attached.
        /// </summary>
        private void gsForm_Load(object sender, System.EventArgs e)
        {
            // Initial portrait height and top position; gsForm_Resize later stretches the form to
            // the screen's working area.
            this.Height = 320;
            this.Top = 0;
            
            this.BackColor = ConfigParser.Instance.SkinData.getColor("interface_formcolor");
            
            
            // Created before ReadSettings and CreateInterface so settings_ipanel_status is known
            // when the first pages are sized.
            this.iPanel = new InputPanel();
            this.iPanel.EnabledChanged+=new EventHandler(inputPanel_EnabledChanged);
            this.settings_ipanel_status = iPanel.Enabled;
            
            this.SplashText("Read config settings");
            this.ReadSettings();
            // For each protocol whose status offset key is absent, ReadConfigValue is called with
            // a default offset (16, 32, 112 or 128); the value itself isn't used here.
            if (ConfigParser.Instance["interface_status_ICQ_offset"]==null)
                ConfigParser.Instance.ReadConfigValue("interface_status_ICQ_offset", "16");
            if (ConfigParser.Instance["interface_status_JABBER_offset"]==null)
                ConfigParser.Instance.ReadConfigValue("interface_status_JABBER_offset", "32");
            if (ConfigParser.Instance["interface_status_MMP_offset"]==null)
                ConfigParser.Instance.ReadConfigValue("interface_status_MMP_offset", "112");
            if (ConfigParser.Instance["interface_status_MSN_offset"]==null)
                ConfigParser.Instance.ReadConfigValue("interface_status_MSN_offset", "128");

            this.SplashText("Create interface controls...");
            this.CreateInterface();
            this.ResizeControls();
            
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MaximizeBox = true;

            this.SplashText("Initializing core events...");

            // Five core events share mChatMessageHandler, which queues the payload and hands it to
            // MessageHandler on the UI thread; dialog creation and config reload get their own
            // handlers.
            Global.NotifyQueue.OnContactChangeStatus+=new mChatEvent(this.mChatMessageHandler);
            Global.NotifyQueue.OnReceiveMessage+=new mChatEvent(this.mChatMessageHandler);
            Global.NotifyQueue.OnNetworkError+=new mChatEvent(this.mChatMessageHandler);
            Global.NotifyQueue.OnProtocolNotify+=new mChatEvent(this.mChatMessageHandler);
            Global.NotifyQueue.OnOutgoingMessage+=new mChatEvent(this.mChatMessageHandler);
            Global.NotifyQueue.OnCreateContactDialog+=new mChatEvent(NotifyQueue_OnCreateContactDialog);
            Global.NotifyQueue.OnAfterLoadConfig += new mChatEvent(NotifyQueue_OnAfterLoadConfig);

            // Debug logs go to a debug folder beneath the application path.
            ConfigParser.Instance.settings_LogPath = ConfigParser.Instance.settings_apppath + "debug\\";

            this.Activated+=new EventHandler(this.gsForm_Activated);
            this.Deactivate+=new EventHandler(this.gsForm_Deactivate);
            this.Paint+=new PaintEventHandler(this.gsForm_Paint);
            
            this.Closed+=new EventHandler(this.gsForm_Closed);
            
            // Menu captions are swapped for language values now that the language file is loaded;
            // the keys set in InitializeComponent are only placeholders.
            this.SendMessageMI.Text = ConfigParser.Instance.GetLangValue("[popup]Send message");
            this.RequestInfoMI.Text = ConfigParser.Instance.GetLangValue("[popup]Request info");
            this.RenameMI.Text = ConfigParser.Instance.GetLangValue("[popup]Rename");
            this.DeleteMI.Text = ConfigParser.Instance.GetLangValue("[popup]Delete");
            this.MoveToGroupMI.Text = ConfigParser.Instance.GetLangValue("[popup]Move to group");
            this.AddContactMI.Text = ConfigParser.Instance.GetLangValue("[popup]addcontact");
            this.CreateGroupMI.Text = ConfigParser.Instance.GetLangValue("[popup]creategroup");
            this.SaveToSrvMI.Text = ConfigParser.Instance.GetLangValue("[popup]savetoserver");
            this.DelFromServerMI.Text = ConfigParser.Instance.GetLangValue("[popup]delfromsrv");
            this.ViewInInvisMI.Text = ConfigParser.Instance.GetLangValue("[popup]viewininvis");
            clMenu.Popup +=new EventHandler(clMenu_Popup);

            // With the welcome screen disabled the tabs show at once; otherwise the welcome screen
            // shows a tap-to-configure prompt on the first run and a tap-to-connect prompt after
            // that, with the tabs hidden.
            if (interface_disablewelcomescreen)
            {
                this.FormStatus = mgsInterfaceStatus.Normal;
                this.show_contactlist = true;
            }
            else
            {
                if (!ConfigParser.Instance.isFirstRun)
                    this.DrawConnectStatus(ConfigParser.Instance.GetLangValue("[cs]taptoconnect"));
                else
                    this.DrawConnectStatus(ConfigParser.Instance.GetLangValue("[cs]taptocfg"));
                this.tabControl.Visible = false;
            }			

            
            
            mgsDefaultDialogCreator dlg = new mgsDefaultDialogCreator();
            
            //
            // Plugins loading
            //

            this.SplashText("Load plugins....");
            
            // Plugins load before the contact list, so the protocol plugins are known to
            // Global.Contacts when the list is read.
            Global.Plugins.LoadPlugins();
            

            // End of plugins loading
            this.SplashText("Load contactlist...");
            // An empty settings_contactsdb means the default contacts.cdb beside the application;
            // the same rule is used by every save in this class.
            if (ConfigParser.Instance.settings_contactsdb == string.Empty)
                Global.Contacts.Load(ConfigParser.Instance.settings_apppath + "contacts.cdb");
            else
                Global.Contacts.Load(ConfigParser.Instance.settings_contactsdb);

            // Forces a collection after the bulk load to free the loading garbage before the tree
            // is built.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            // The tray icon is created only when enabled; a zero handle from LoadIcon makes
            // MyNotifyIcon fall back to the form's own icon.
            if (interface_show_tray_icon)
            {
                IntPtr hTaskBarIcon = LoadIcon(GetModuleHandle(null), 32512);    
                notifyIcon = new MyNotifyIcon();
                notifyIcon.Click+=new EventHandler(notifyIcon_Click);

                notifyIcon.Add(hTaskBarIcon);
            }

            if (this.treeView.Nodes.Count>0)
            {
                this.treeView.SelectedNode = treeView.Nodes[0];
            }
            
            // The create-group item follows the enabled state of the move-to-group item, which
            // CreateMoveToGroupMenu sets from interface_disablegroups.
            this.CreateGroupMI.Enabled = this.MoveToGroupMI.Enabled;
            // Mode 0 is the contact-list toolbar layout; see SetButtons.
            this.SetButtons(0);
            if (this.FormStatus == mgsInterfaceStatus.Normal)
            {
                this.treeView.Focus();
            }
            this.SplashText("Initializing interface...");
            // The tree is hidden while Global.Contacts fills it, then rebuilt and shown once, so
            // it isn't redrawn for every added node.
            this.treeView.Visible = false;
            Global.Contacts.Load(this.treeView, interface_hideoffline, true);
            this.treeView.ForceRefreshItems();
            this.treeView.Visible = true;
            this.treeView.Invalidate();
            // Fills the move-to-group submenu from the groups just loaded.
            this.CreateMoveToGroupMenu(MoveToGroupMI);
            this.SplashText("All done.");
            // Tells plugins the interface is ready, then closes the splash screen.
            Global.NotifyQueue.onAfterInitPlugins("interface");
            Global.CloseSplash();

        }
        #endregion

        #region Event Handling


        /// <summary>
        /// May be called from a protocol's thread. A null payload is queued as a plain object,
        /// which MessageHandler dequeues without matching any handler; Invoke then runs
        /// MessageHandler on the UI thread. Any exception, for example from Invoke, is swallowed.
        /// </summary>
        private void mChatMessageHandler(object param)
        {
            try
            {
                lock(this.eventdata)
                {
                    if (param!=null)
                        this.eventdata.Enqueue(param);
                    else
                        this.eventdata.Enqueue(new object());
                }
                Invoke(new EventHandler(this.MessageHandler));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread. It takes one payload under the lock, releases the lock before
        /// handling it, dispatches it by type, and then calls itself, so each Invoke drains the
        /// whole queue; the empty-queue return ends the chain. An exception from a handler is
        /// logged and the draining goes on with the next payload.
        /// </summary>
        public void MessageHandler(object sender, System.EventArgs args)
        {

            try
            {
				object p = null;
				lock (eventdata)
				{
					if (eventdata.Count == 0)
						return;

					p = eventdata.Dequeue();
				}
				
				// The type tests are independent ifs; a payload of a type that matches none of
				// them is dropped.
				if (p is ContactItem)
				{
					changeContactStatus(p);
				}
            
				if (p is mChatMessage)
				{
					receiveMessage(p);
				}
            
				if (p is mChatProtocolStatusMessage)
				{
					icqNotify(p);
				}
            
				if (p is mChatNetworkErrorMessage)
				{
					mChatNetworkError(p);
				}
                if (p is EvtetoEvent)
                {
                    EvtetoOtherEvents(p);
                }
			}
            catch (Exception re)
            {
                ConfigParser.Instance.ALog(re.Message);
            }
			MessageHandler(sender,args);
        }

        /// <summary>
        /// Only the StoreURL command is handled; its ParamString is stored through SaveToEvteto.
        /// </summary>
        private void EvtetoOtherEvents(object evnt)
        {
            EvtetoEvent se = (EvtetoEvent)evnt;
            if (se.Command == "StoreURL")
            {
                SaveToEvteto(se.ParamString);
            }
        }

        /// <summary>
        /// A network error puts the tap-to-connect prompt back on the welcome screen; a protocol
        /// error shows the language text for the key "[error]" + ErrorString.
        /// </summary>
        private void mChatNetworkError(object param)
        {
            mChatNetworkErrorMessage msg = (mChatNetworkErrorMessage)param;
            if (msg.status == mChatNetworkStatus.NetworkError)
            {
                this.DrawConnectStatus(ConfigParser.Instance.GetLangValue("[cs]taptoconnect"));
            }
            else if (msg.status == mChatNetworkStatus.ProtocolError)
            {
                string mt = "[error]" + msg.ErrorString;
                mt = ConfigParser.Instance.GetLangValue(mt);
                
                MessageBox.Show(mt);
            }
        }

        /// <summary>
        /// Handles a protocol's state change: updates that protocol's status button, and on the
        /// first non-offline state leaves the welcome screen and starts the update check. On
        /// Offline it marks the protocol's contacts offline and, once no protocol is connected,
        /// either stays on the tabs or goes back to the welcome screen.
        /// </summary>
        void changeStatus(mChatProtocolStatus status,string protocol)
        {
            foreach (mgsToolbarButton b in this.toolBar.Items)
            {
                // Only the first ProtocolState button whose FunctionName equals the protocol name
                // is updated.
                if ((b.ButtonType==mChatToolBarButtonType.ProtocolState)&&(b.FunctionName==protocol))
                {
                    b.ImageIndex = Global.GetStatusImageIndex(protocol, "ICQ", status);
                    break;
                }
            }

            if (status != mChatProtocolStatus.Offline)
            {
                // A connected protocol allows balloon notifications from now on.
                disable_notify = false;
                
                if (this.FormStatus==mgsInterfaceStatus.SplashScreen)
                {
                    this.FormStatus = mgsInterfaceStatus.Normal;
                    this.tabControl.Visible = true;
                    this.treeView.Visible = true;
                    this.show_contactlist = true;

                    this.tabControl.Invalidate();

                    // The welcome image is no longer needed once the tabs are shown.
                    this.DisposeImages();
                }
                if (vers_is_checked==false)
                {
                    this.Check_Version_Update();
                    this.vers_is_checked = true;
                }
            } 
            else
            {
                // Going offline while still on the welcome screen changes nothing.
                if (this.FormStatus==mgsInterfaceStatus.SplashScreen)
                    return;
                this.req_info = null;
                this.disable_notify = true;
                SetOfflineStatusInList(protocol);
                // If any installed protocol is still connected the screen stays as it is.
                foreach (mChatProtocolPlugin pp in Global.InstalledProtocols.Values)
                {
                    if (pp.Connected())
                        return;
                }
                // With the welcome screen disabled the tabs stay; otherwise the Normal screen
                // falls back to the welcome screen with the contacts tab selected and the
                // tap-to-connect prompt.
                if (ConfigParser.Instance.ReadBoolValue("interface_disablewelcomescreen", false))
                {
                    if (this.FormStatus!=mgsInterfaceStatus.Normal)
                        return;
                    this.tabControl.Visible = true;
                    this.show_contactlist = true;
                    this.FormStatus = mgsInterfaceStatus.Normal;
                }
                else
                {
                    if (this.FormStatus == mgsInterfaceStatus.Normal)
                    {
                        this.FormStatus = mgsInterfaceStatus.SplashScreen; 
                        this.tabControl.SelectedIndex = 0;
                        this.tabControl.Visible = false;
                        this.show_contactlist = false;
                        this.SetButtons(0);
                        this.DrawConnectStatus(ConfigParser.Instance.GetLangValue("[cs]taptoconnect"));
                    }
                }
            }
        }



        
        /// <summary>
        /// Runs the update check on a new thread so the network request doesn't block the UI
        /// thread.
        /// </summary>
        private void Check_Version_Update()
        {
            System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(Check_Version_Update1));
            th.Start();
        }

        /// <summary>
        /// Builds the check URL from interface_update_url plus the OS and this version, adding the
        /// stored update_id as a nocache value when one exists. The reply is either "id|version" or
        /// just "version"; the version is stored as update_vers and, if GetVersionNumber rates it
        /// above vers, a message box shows it. Any network or parse exception is swallowed, so a
        /// failed check is silent.
        /// </summary>
        private void Check_Version_Update1()
        {
            // Internet code
            // UPDATE CHECK CODE
            string url = ConfigParser.Instance.ReadConfigValue("interface_update_url", "http://update.example/checkinstall.php")+"?os=wm&version=Jaltevo%20v"+vers;
            string cache = ConfigParser.Instance["update_id"];
            if (cache!=null)
                url+="&nocache="+cache;
            System.Net.WebRequest wr = System.Net.WebRequest.Create(url);
            
            try
            {
                System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)wr.GetResponse();
                
                if (r.StatusCode==System.Net.HttpStatusCode.OK)
                {
                    System.IO.Stream data = r.GetResponseStream();
                    
                    string reply = new System.IO.StreamReader(data, System.Text.Encoding.ASCII).ReadToEnd();
                    r.Close();
                    string[] sp = reply.Split('|');
                    // A two-part reply such as "7|v1.07w" stores 7 as update_id and v1.07w as
                    // update_vers; a one-part reply updates only update_vers.
                    if (sp.Length==2)
                    {
                        ConfigParser.Instance["update_id"]=sp[0];
                        ConfigParser.Instance["update_vers"]=sp[1];
                    }
                    if (sp.Length==1)
                    {
                        ConfigParser.Instance["update_vers"]=sp[0];
                    }
                    if (GetVersionNumber(ConfigParser.Instance.ReadConfigValue("update_vers","Jaltevo v1.00w"))>GetVersionNumber(vers))
                    {
                        System.Windows.Forms.MessageBox.Show("Есть новая версия: "+ConfigParser.Instance["update_vers"]);
                        
                    }
                }
                
                // END INTERNET CODE
            }
            catch
            {
            }
            

        }
        
        /// <summary>
        /// Turns "major.minorX" into major*100 + minor: for "v1.06w" the split gives "v1" and
        /// "06w", the text up to the first 'v' is dropped, leaving 1, and the last character of
        /// "06w" is cut, leaving 6, so the result is 106. Anything other than exactly one dot, or a
        /// part that doesn't parse, gives 0.
        /// </summary>
        private int GetVersionNumber(string vers)
        {
            try
            {
                string[] spl = vers.Split('.');
                if (spl.Length!=2)
                    return 0;
                int vpos = spl[0].IndexOf('v');
                if (vpos!=-1)
                {
                    vpos++;
                    spl[0]=spl[0].Substring(vpos);
                }
                int v = int.Parse(spl[0]);
                
                // The last character of the minor part is always dropped, so the suffix must be
                // exactly one character.
                int a = int.Parse(spl[1].Substring(0,spl[1].Length-1));

                return (v*100+a);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Refreshes how one contact looks after a status change: its group counter, the birthday
        /// and auth markers before its name, the status and client icons, its sort position, its
        /// tab icon and its visibility under hide-offline. It plays the online sound on a change to
        /// Online and records the status in LastNotifyStatus. Contacts with no interface data are
        /// ignored.
        /// </summary>
        private void changeContactStatus(object param)
        {
            ContactItem ci = (ContactItem)param;
            ContactIFace s = (ContactIFace)ci["interface"];
            if (s==null)
                return;

            // Проверим вдруг у этого события есть свойство о том что у контакта изменился статус онлайн
            object lns = ci["LastNotifyStatus"];
            // A contact with no stored LastNotifyStatus is treated as having been Offline, so its
            // first Online report counts as a change.
            mChatProtocolStatus LastNotifyStatus = mChatProtocolStatus.Offline;
            if (lns!=null)
                LastNotifyStatus = (mChatProtocolStatus)lns;
            // Если нужно, то обновим счетчик у группы
            if ((ConfigParser.Instance.ReadBoolValue("interface_showcounters",true)==true)&&
                (ConfigParser.Instance.ReadBoolValue("interface_disablegroups", false)==false))
            {
                // Counters are shown only when enabled and groups aren't disabled; Total is the
                // group's child count and Online is recounted over the group's child nodes whose
                // contact isn't Offline.
                s.group_node.Total = s.group.ChildCount;
                s.group_node.Online = 0;
                int strtind = this.treeView.Nodes.GetIndex(s.group)+1;
                int endind = strtind + s.group.ChildCount;
                for (int i =  strtind; i < endind; i++)
                {
                    mChat.Controls.mgsView.mgsViewTreeNode tn = s.group.Nodes[i];
                    if (tn.Tag.GetType()==typeof(ContactItem))
                    {
                        ContactItem t = (ContactItem)tn.Tag;
                        if (t.status!=mChatProtocolStatus.Offline)
                        {
                            s.group_node.Online++;
                        }
                    }
                }
                // With 3 of 10 contacts online, a group named Friends is shown as "<b>Friends</b>
                // (3/10)".
                s.group.Text = "<b>"+s.group_node.Text+"</b>" + String.Format(" ({0}/{1})",s.group_node.Online,s.group_node.Total);
            }
            // The marker text *IMG12,6 is put before the name: set alone when no other marker
            // remains after removing it, otherwise appended after a space.
            if (ci.nsave["STATUS_BIRTHDAY"]=="True")
            {
                string before = s.node.BeforeText;
                before = before.Replace("*IMG12,6","");
                if (before==String.Empty)
                    s.node.BeforeText = "*IMG12,6";
                else
                    s.node.BeforeText+=" *IMG12,6";
            }
            // Contacts that still require authorization get the *IMG14,6 marker, built the same
            // way as the birthday marker.
            if (ci.options["AuthRequired"]==true.ToString())
            {
                string before = s.node.BeforeText;
                before = before.Replace("*IMG14,6","");
                if (before==String.Empty)
                    s.node.BeforeText = "*IMG14,6";
                else
                    s.node.BeforeText+=" *IMG14,6";
            }

            Global.Contacts.SetAdditionalIcons(s.node, ci, new bool[]{interface_show_xstatus_and_client,interface_show_clientico,interface_show_xstatus,interface_override_status_by_xstatus});
            // Sorting by status gives offline contacts level 3 and others level 2; removing the
            // node and adding it back to its parent places it again under the new level.
            if (this.interface_sort_by_status)
            {
                s.node.SortLevel = (ci.status==mChatProtocolStatus.Offline)?3:2;
                if (s.node.parent!=null)
                {
                    s.node.parent.Nodes.Remove(s.node);
                    s.node.parent.Add(s.node);
                }
            }
            // Tab icons: none when images in captions are off, image 30 while TypingNotify is ON,
            // image 46 while the contact has unread messages, otherwise the tree node's status
            // image.
            if (s.tb!=null)
            {
                if (ConfigParser.Instance.settings_useimagesintabcaption==false)
                {
                    s.tb.ImageIndex=-1;
                }
                else if (ci.nsave["TypingNotify"]=="ON")
                {
                    s.tb.ImageIndex = 30;
                }
                else
                {
                    if (ci.nsave.AsBool("Unread"))
                    {
                        s.tb.ImageIndex = 46;
                    }
                    else
                        s.tb.ImageIndex=s.node.ImageIndex;
                }
            }
            // A contact that comes online is shown again even if hide-offline had hidden it; the
            // next block hides it again once it is Offline while interface_hideoffline is on.
            if (!s.Visible & ci.status!=mChatProtocolStatus.Offline)
            {
                s.node.Visible = true;
                s.Visible = true;
                this.treeView.ForceRefreshItems();
            }
            if (s.Visible & ci.status==mChatProtocolStatus.Offline & ConfigParser.Instance.ReadBoolValue("interface_hideoffline", false))
            {
                s.node.Visible = false;
                s.Visible = false;
                this.treeView.ForceRefreshItems();
            }
            // The online sound needs interface_playsound_gotonline on and
            // interface_disable_all_sound off, and plays only when the status differs from the
            // last recorded one.
            if (ci.status==mChatProtocolStatus.Online & ci.status!=LastNotifyStatus)
            {
                bool playsound = ConfigParser.Instance.ReadBoolValue("interface_playsound_gotonline", false)&!ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false);
                if (playsound)
                {
                    Sound.Play(ConfigParser.Instance.settings_apppath + this.interface_sounds_gotonline);
                }
            }
            if ((ConfigParser.Instance.ReadBoolValue("interface_enablestatusnotify", false))&(!ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false)))
            {
                // new alert
                if (ConfigParser.Instance.ReadBoolValue("interface_onlyactivesnotify", false))
                {
                    // With only-active notify on, the tabs from 1 onward are searched for this
                    // contact's dialog, and its LastNotifyStatus is updated when found.
                    for (int i = 1;i < this.tabControl.ItemsCount(); i++)
                    {
                        Type t = this.tabControl.GetItem(i).Tag.GetType();
                        if (t==typeof(ContactItem))
                        {
                            ContactItem ti = (ContactItem)this.tabControl.GetItem(i).Tag;
                            if (ti.ID==ci.ID)
                            {
                                if (LastNotifyStatus==ci.status)
                                    break;
                                ci["LastNotifyStatus"] = ci.status;
                                break;
                            }
                        }
                    }
                }
                else 
                {
                    if ((LastNotifyStatus!=ci.status)&(!ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false)))
                        ci["LastNotifyStatus"] = ci.status;
                }
            }
            // Every call ends by recording the current status, so the next change is compared
            // against it.
            ci["LastNotifyStatus"] = ci.status;
            this.treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Called with true to start vibrating and, through the one-shot timer, with false to stop;
        /// the boxed bool fits the TimerCallback signature.
        /// </summary>
        private void Vibrate(object on)
        {
            NLED_SETTINGS_INFO led = new NLED_SETTINGS_INFO();
            led.LedNum = 1;
            led.OffOnBlink = ((bool)on)?1:0;
            NLedSetDevice(NLED_SETTINGS_INFO_ID, ref led);
        }

        /// <summary>
        /// Shows one message in its contact's dialog. Messages marked DenyInterfaceShow, or already
        /// shown (InterfaceShow), are skipped; outgoing, history-outgoing and typing messages
        /// belong to the recipient, all others to the sender.
        /// </summary>
        private void receiveMessage(object param)
        {
            mChatMessage msg = (mChatMessage)param;
            if (msg.DenyInterfaceShow)
                return;
            if (msg.InterfaceShow)
                return;
            bool ActivateTab=false;
            ContactItem c=null;
            if ((msg.direction==mChatMessageDirection.Outgoing)||(msg.direction==mChatMessageDirection.HistOutgoing)||(msg.direction==mChatMessageDirection.Typing))
            {
                c = msg.tomsg;
            }
            else
            {
                c = msg.frommsg;
            }
            // Creates the contact's node, tab and dialog if missing, without switching tabs, so
            // iface below always has a tab and a log.
            OpenMsgTab(c, false);

            ContactIFace iface = ((ContactIFace)c["interface"]);
            iface.tb.ImageIndex=iface.node.ImageIndex;
            // Notification code
            if ((!ConfigParser.Instance.ReadBoolValue("interface_disableallnotify", false))&(msg.InterfaceNotification!=mChatMessageNotificationType.Silent)&(msg.direction==mChatMessageDirection.Incoming)&(!fVisible))
            {
                this.CreateNotification(msg);
            }

            if ((msg.InterfaceNotification!=mChatMessageNotificationType.Silent)&(msg.direction==mChatMessageDirection.Incoming))
            {
                if ((ConfigParser.Instance.ReadBoolValue("interface_playsound", true))&(!ConfigParser.Instance.ReadBoolValue("interface_disable_all_sound", false)))
                    Sound.Play(ConfigParser.Instance.settings_apppath+this.interface_sounds_incoming);
                // Vibration starts now and the timer stops it 300 ms later.
                if (ConfigParser.Instance.ReadBoolValue("vibration_enabled", true))
                {
                    this.Vibrate(true);
                    this.vibrate_off = new System.Threading.Timer(new System.Threading.TimerCallback(Vibrate), false, 300, System.Threading.Timeout.Infinite);
                }
            }

            // End notification code

            // Log query caption change
            if (msg.type == mChatMessageType.InfoReply)
            {
                if (c.DisplayName!=msg.info.nickname)
                {
                    // possible uin
                    try
                    {
                        Int64 i64 = Convert.ToInt64(c.DisplayName);
                        if (msg.info.nickname!=string.Empty)
                        {
                            c.DisplayName = msg.info.nickname;
                            iface.node.Text = msg.info.nickname;
                        }
                    }
                    catch
                    {
                    }
                }
                this.recvIcqInfo(msg.info);
                return;
            }
            else if (msg.type == mChatMessageType.StatusText)
            {
                iface.dialog.messagelog.AddMessage(msg.info.StatusText, mChatMessageType.StatusText);
                return;
            }
            else
            {
                // A regular message goes to the log; if its tab isn't the selected one, the tab
                // flashes (ActivateTab stays false here), incoming messages mark the contact
                // Unread, and the tab icon is updated.
                iface.dialog.messagelog.AddMessage(msg);
                if (iface.tb!=tabControl.Selected)
                {
                    iface.tb.FlashEnable=!ActivateTab;
                    if (msg.direction==mChatMessageDirection.Incoming)
                    {
                        c.nsave["Unread"] = bool.TrueString;
                    }
                    if (iface.tb!=null)
                    {
                        if (ConfigParser.Instance.settings_useimagesintabcaption==false)
                        {
                            iface.tb.ImageIndex=-1;
                        }
                        else if (c.nsave["TypingNotify"]=="ON")
                        {
                            iface.tb.ImageIndex = 30;
                        }
                        else
                        {
                            // Unlike changeContactStatus, the unread icon 46 here also needs
                            // ShowUnread; an unread contact without it keeps its current tab icon.
                            if (c.nsave.AsBool("Unread"))
                            {
                                if (c.nsave.AsBool("ShowUnread"))
                                    iface.tb.ImageIndex = 46;
                            }
                            else
                                iface.tb.ImageIndex=iface.node.ImageIndex;
                        }
                    }
                }
                // When the message's contact tab is the selected one, focus goes to its send box.
                if (tabControl.Selected.Tag!=null)
                {
                    if (tabControl.Selected.Tag.GetType()==typeof(ContactItem))
                    {
                        ContactItem selected = (ContactItem)tabControl.Selected.Tag;
                        if (selected==c)
                        {
                            iface.stb.Focus();
                        }
                    }
                }

                // Sorting by event re-inserts the node with SortLevel 0 and then sets 255 on it.
                if (this.interface_sort_by_event)
                {
                    iface.node.SortLevel=0;
                    if (iface.node.parent!=null)
                    {
                        iface.node.parent.Nodes.Remove(iface.node);
                        iface.node.parent.Add(iface.node);
                        iface.node.SortLevel = 255;
                    }
                }
                if (this.interface_sort_by_status)
                {
                    iface.node.SortLevel = (c.status==mChatProtocolStatus.Offline)?3:2;
                }
                
                // Marks the message as shown so another delivery of the same object is skipped at
                // the top.
                msg.InterfaceShow = true;
                this.treeView.ForceRefreshItems();
                return;
            }

        }




        /// <summary>
        /// Writes a contact's info as text into its dialog log. A non-empty other field is used as
        /// the whole text; otherwise it lists uin and every non-empty field, e.g.
        /// "uin=123\r\nnick:bob\r\ncity:Paris".
        /// </summary>
        private void recvIcqInfo(object param)
        {
            if (param == null)
                return;
            // query info came from user, server or with search tool
            mChatContactInfo info = (mChatContactInfo)param;
            ContactIFace iface = (ContactIFace)info.ci["interface"];
            string txt = "";

            if (info.other != String.Empty)
            {
                txt = info.other;
            }
            else
            {
                txt += "uin=" + info.ci.ID;
                if (info.nickname != "")
                {
                    txt += "\r\nnick:" + info.nickname;
                }
                if (info.first != "")
                {
                    txt += "\r\nfirst:" + info.first;
                }
                if (info.last != "")
                {
                    txt += "\r\nlast:" + info.last;
                }
                if (info.email != "")
                {
                    txt += "\r\ne-mail:" + info.email;
                }
                if (info.city != "")
                {
                    txt += "\r\ncity:" + info.city;
                }
                if (info.state != "")
                {
                    txt += "\r\nstate:" + info.state;
                }
                if (info.phone != "")
                {
                    txt += "\r\nphone:" + info.phone;
                }
                if (info.fax != "")
                {
                    txt += "\r\nfax:" + info.fax;
                }
                if (info.street != "")
                {
                    txt += "\r\nstreet:" + info.street;
                }
                if (info.cellular != "")
                {
                    txt += "\r\ncellular:" + info.cellular;
                }
                if (info.zip != "")
                {
                    txt += "\r\nzip:" + info.zip;
                }
            }

            // ExtendedInfo is appended once and then cleared on the info object, so showing the
            // same object again doesn't repeat it.
            if (info.ExtendedInfo != String.Empty)
            {
                txt += "\r\n" + info.ExtendedInfo;
                info.ExtendedInfo = String.Empty;
            }
            
            iface.dialog.messagelog.AddMessage(txt, mChatMessageType.InfoReply);
            req_info = null;

        }

        /// <summary>
        /// Handles protocol notifications: ContactsChanged reloads the tree, ConnectingState shows
        /// the language text of the message on the welcome screen, and ChangeProtocolState goes to
        /// changeStatus. ICQ notifications also carry packet counters for the contacts tab caption.
        /// </summary>
        private void icqNotify(object param)
        {
            mChatProtocolStatusMessage msg = (mChatProtocolStatusMessage)param;
            if (msg.status==mChatProtocolState.ContactsChanged)
            {
                this.icqNotify_refreshlist(msg.protocol);
            }
            if (msg.status==mChatProtocolState.ConnectingState)
            {
                this.DrawConnectStatus(ConfigParser.Instance.GetLangValue(msg.message));
            }
            if (msg.status==mChatProtocolState.ChangeProtocolState)
            {
                this.changeStatus(msg.data, msg.protocol);
            }
            
            if (msg.protocol=="ICQ")
            {
                lock (this.icqEvLock)
                {
                    if (ConfigParser.Instance.ReadBoolValue("interface_view_pck_stat", true)==true)
                    {
                        // The caption is the first counter plus, when the second is non-zero, a
                        // slash and the second counter padded to two digits: {12, 5} gives "12/05"
                        // and {12, 0} gives "12".
                        string stat=msg.idata[0].ToString();
                        if (msg.idata[1]!=0)
                        {
                            string tmp = msg.idata[1].ToString();
                            if (tmp.Length<2)
                                tmp = "0"+tmp;
                            stat+="/"+tmp;
                        }
                        // The caption is only assigned when it differs, so unchanged counters
                        // don't repaint the tab.
                        if (this.tabControl.GetItem(0).Text!=stat)
                            this.tabControl.GetItem(0).Text = stat;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the contact tree from Global.Contacts and saves the list. Ignored while
        /// CloseForm stops plugins; the INTERNAL protocol, used after a move to another group, only
        /// redraws the tree, with no reload or save.
        /// </summary>
        private void icqNotify_refreshlist(string protocol)
        {
            if (this._mchat_stopping)
                return;
            if (protocol=="INTERNAL")
            {
                this.treeView.RefreshItems();
                return;
            }


            // visibleBefore is true only on the Normal screen with the contacts tab selected, and
            // is passed to the load; the tree is hidden during the load and shown again after.
            bool visibleBefore = false;
            if ((this.FormStatus==mgsInterfaceStatus.Normal)&(this.tabControl.SelectedIndex==0))
            {
                visibleBefore = true;
                this.treeView.Visible = true;
            } 
            this.treeView.Visible = false;
            Global.Contacts.Load(this.treeView, ConfigParser.Instance.ReadBoolValue("interface_hideoffline", false),visibleBefore);
            this.treeView.Visible = true;
            // Saves to the default contacts.cdb or to settings_contactsdb, with
            // interface_save_autoadded deciding whether auto-added contacts are written.
            if (ConfigParser.Instance.settings_contactsdb == String.Empty)
                Global.Contacts.Save(ConfigParser.Instance.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
            else
                Global.Contacts.Save(ConfigParser.Instance.settings_contactsdb, this.interface_save_autoadded);
        }

        #endregion
        
        private void NotifyQueue_OnAfterLoadConfig(object eventdata)
        {
            if (this.FormStatus==mgsInterfaceStatus.Settings)
            {
                // loaded from the Settings screen (a profile switch): the screen is built again
                // from the loaded config, so OK writes it with the edits made after
                this.cfview.DestroyConfig();
                this.cfview = new ConfigView();
                this.cfview.CreateConfig(this);
                return;
            }
            // With the settings cache on, a cached view built from the old config is dropped so
            // the next ShowSettings builds it from the new one.
            if ((this.cfview!=null)&(this._enable_config_cache))
            {
               this.cfview.DestroyConfig();
               this.cfview=null;
            }
        }

        /// <summary>
        /// Fills a new dialog tab with its message log. The view style comes from the contact's
        /// viewstyle option if set, else interface_viewstyle_current. The log fills the tab sheet,
        /// less the input box height when the box or send button is shown: a 200-pixel sheet with a
        /// 32-pixel box in VGA mode gives 200 - 64 - 1 = 135.
        /// </summary>
        private void NotifyQueue_OnCreateContactDialog(object eventdata)
        {
            ContactItem ci = (ContactItem)eventdata;
            string viewstyle = ConfigParser.Instance.ReadConfigValue("interface_viewstyle_current","default");
            if (ci.options["viewstyle"]!=string.Empty)
            {
                viewstyle = ci.options["viewstyle"];
            }
            ImgsChatDialogControl c = Global.RegisteredDialogs.CreateDialog(viewstyle, ci);
            ContactIFace cif = (ContactIFace)ci["interface"];
            // Needs cif.tb, which OpenMsgTab creates before raising onCreateContactDialog.
            int clientWidthHeight = cif.tb.tabsheet.ClientRectangle.Height;
            int qvga = ConfigParser.Instance.settings_vgamode? 2 : 1;
            bool showsend = ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true);
            bool alwaysinput = ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false);
            // With the input panel down and the input box not forced on, the send button is
            // treated as hidden, so the log takes the full height.
            if ((!this.settings_ipanel_status)&(!alwaysinput))
            {
                showsend=false;
            }
            if (showsend || alwaysinput)
            {
                clientWidthHeight = clientWidthHeight-ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32)*qvga-1;
            }
            c.InitControl(new Rectangle(0, 0, cif.tb.tabsheet.ClientRectangle.Width, clientWidthHeight));
            cif.dialog.messagelog = c;
            cif.tb.tabsheet.Controls.Add(c.getControl());
        }

        /// <summary>
        /// Stores the text for the welcome screen and repaints only while the contact list isn't
        /// shown; once the tabs are up the text is kept but not drawn.
        /// </summary>
        private void DrawConnectStatus(string stat)
        {
            this.status_string = stat;
            if (this.show_contactlist)
                return;
            this.Invalidate();
        }

        /// <summary>
        /// Loads the welcome image, reloading it whenever the screen size string (e.g. "240x320"
        /// versus "320x240") differs from last_mode, after disposing the old bitmap.
        /// </summary>
        void Check_Orient_Before_Draw()
        {
            string mode;
            int nWidth = Screen.PrimaryScreen.Bounds.Width;
            mode = nWidth.ToString()+"x"+Screen.PrimaryScreen.Bounds.Height.ToString();
            if (mode!=last_mode)
            {
                if (well_scr!=null)
                {
                    well_scr.Dispose();
                    well_scr=null;
                }
                last_mode=mode;
            }
            if (well_scr==null)
            {
                well_scr = ConfigParser.Instance.SkinData.getImage("wellcome");
            }
        }

        /// <summary>
        /// Draws the welcome image and the status line. The skin's text position is used only when
        /// both offsets are non-zero; otherwise the text is centred at fixed places: portrait top
        /// 220*qvga within a 240*qvga width, landscape top 130*qvga within 320*qvga. In portrait at
        /// qvga 1, text 100 pixels wide starts at x = 120 - 50 = 70.
        /// </summary>
        void DrawImages(Graphics g, Rectangle rect)
        {
            int clientW = this.ClientRectangle.Width;
            int clientH = this.ClientRectangle.Height - this.toolBar.Height;
            int qvga = ConfigParser.Instance.settings_vgamode? 2 : 1;

            int tleft=0;
            int ttop=0;

            Brush nBrush = new SolidBrush(ConfigParser.Instance.SkinData.getColor("wellcome_text_color"));
            Font nFont = ConfigParser.Instance.SkinData.getFont("wellcome_text_font");
            
            SizeF stringSize = g.MeasureString(this.status_string,nFont);

            int toff = ConfigParser.Instance.SkinData.getIntValueByModifier("wellcome_text_top_pos",string.Empty);
            int loff = ConfigParser.Instance.SkinData.getIntValueByModifier("wellcome_text_left_pos", string.Empty);
            // Loads the image before drawing it, since DisposeImages may have released it.
            Check_Orient_Before_Draw();
            g.DrawImage(well_scr, 0,0);
            if ((toff!=0)&(loff!=0))
            {
                ttop = toff;
                tleft=loff;
            }
            else
            {
                if(clientW < clientH)
                {
                    ttop = 220 * qvga;
                    tleft = (int)((240 * qvga / 2) - (stringSize.Width / 2)); 
                }
                else
                {
                    ttop = 130 * qvga;
                    tleft = (int)((320 * qvga / 2) - (stringSize.Width / 2)); 
                }
            }
            g.DrawString(this.status_string, nFont, nBrush, tleft, ttop);
            // The drawn text's bounds become the tap target used by gsForm_MouseDown.
            this.text_rect = new Rectangle(tleft, ttop, (int)stringSize.Width, (int)stringSize.Height);
            nBrush.Dispose();
            nFont.Dispose();
        }

        void DisposeImages()
        {
            if (well_scr!=null)
            {
                well_scr.Dispose();
                well_scr = null;
            }
        }

        
        /// <summary>
        /// Only the about screen gets the normal background erase; in every other state the erase
        /// is skipped and the Paint handler and child controls draw the client area.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            if (this.FormStatus==mgsInterfaceStatus.About)
                base.OnPaintBackground(e);
        }

        /// <summary>
        /// A changed screen width means the screen rotated, so the resize code runs before drawing.
        /// Drawing happens only on the welcome screen before the contact list is shown.
        /// </summary>
        private void gsForm_Paint(object sender, PaintEventArgs e)
        {
            int CurX = Screen.PrimaryScreen.Bounds.Width;
            if (_lastX!=CurX)
            {
                gsForm_Resize(sender, e);
                _lastX=CurX;
            }
            if (this.FormStatus!=mgsInterfaceStatus.SplashScreen)
                return;

            if (!this.show_contactlist)
            {
                DrawImages(e.Graphics,e.ClipRectangle);
            }
        }

        /// <summary>
        /// Builds the main controls in an order the sizing code depends on: toolbar first (its
        /// height sets the tab height), then the tab control with the contacts page, then the tree
        /// sized to that page. Clearing interface_not_ready at the end lets gsForm_Resize start
        /// working.
        /// </summary>
        void CreateInterface()
        {
            int qvga = ConfigParser.Instance.settings_vgamode? 2 : 1;

            this.Images = ConfigParser.Instance.SkinData.getImage("contactlist");
            this.CreateToolBar();

            
            this.tabControl = new mChat.Controls.mgsTab();
            this.ResizeTabControl();

            this.tabControl.TabIcons = new mgsBitmap();
            
            // set some color properties
            this.tabControl.BackColor = ConfigParser.Instance.SkinData.getColor("interface_tab_backcolor");
            this.tabControl.SelectedTabColor = ConfigParser.Instance.SkinData.getColor("interface_tab_pageselectedcolor");
            this.tabControl.maxTabCaptionLength = ConfigParser.Instance.ReadIntValue("interface_max_tabitem_caption_length",15);
            mChat.Controls.mgsTabItem contactListItem = this.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[tab]Contacts"), ConfigParser.Instance.SkinData.getColor("interface_tab_contacts_page_unselectedcolor"));
            this.Controls.Add(this.tabControl);
            
            // VIEW CONTROL
            treeView = new mChat.Controls.mgsView.mgsViewTree(new Rectangle(1, 1, contactListItem.tabsheet.ClientRectangle.Width-2, contactListItem.tabsheet.ClientRectangle.Height-2), (qvga * 16));

            // Fix for PPC 240x320 pda's. treeView can't see first element because 
            // label on about template drowed while cursor get tab focus.
            this.treeView.TopPaintOffset = ConfigParser.Instance.SkinData.getIntValue("interface_toppaintoffset");
            this.treeView.OnDoubleClick+=new mgsViewOnClick(treeView_OnDoubleClick);
            this.treeView.KeyUp+=new KeyEventHandler(this.treeView_KeyUp);
            this.treeView.ContextMenu = this.clMenu;
            treeView.Images = this.Images;
            treeView.HideEmptyGroup = ((ConfigParser.Instance.ReadConfigValue("interface_hide_empty_groups", "True")=="True")?true:false);
            this.treeView.OnSelectedNodeChanged += new EventHandler(treeView_OnSelectedNodeChanged);
            this.treeView.ChildNodesOffset = ConfigParser.Instance.SkinData.getIntValue("interface_childnodesoffset");
            this.treeView.Font = ConfigParser.Instance.SkinData.getFont("interface_contactlist_font");
            this.ResetTreeBackground();
            // An optional online-contact animation is loaded from anim\online_contact16.png, or
            // online_contact32.png in VGA mode.
            string animfn = ConfigParser.Instance.settings_apppath+"anim\\online_contact"+(qvga*16).ToString()+".png";
            if (System.IO.File.Exists(animfn))
            {
                // animation exsists. need to load image.
                mgsAnimatedSmile am = new mgsAnimatedSmile();
                // Two frames side by side in one bitmap, each shown for 3 ticks and stopped after
                // 20 cycles; a 64-pixel-wide strip gives frames 32 pixels wide.
                am.FramesCount = 2;
                am.MaxWorkCycles = 20;
                am.FramesTiming.Add(3);
                am.FramesTiming.Add(3);
                am.smiley = new System.Drawing.Bitmap(animfn);
                am.Height = am.smiley.Height;
                am.Width = am.smiley.Width/am.FramesCount;
                treeView.NodesAnimation[0] = am;
                treeView.AnimationEnabled = true;
            }
            // END
            this.FilterTextBox = new TextBox();
            // The filter box sits at the bottom of the tree, in the right half left of the scroll
            // bar; ResizeContactsPage applies the same layout on later resizes.
            this.FilterTextBox.Height = FilterTextBox.Height*qvga;
            this.FilterTextBox.Top = this.treeView.Height-2-FilterTextBox.Height;
            this.FilterTextBox.Width = this.treeView.Width/2-2-this.treeView.ScrollBarWidth;
            this.FilterTextBox.Left = FilterTextBox.Width+1;
            // The filter box is always created but only added to the tree when interface_cl_filter
            // is true, so HideSettings can add or remove it later.
            if (ConfigParser.Instance.ReadConfigValue("interface_cl_filter",bool.TrueString)==bool.TrueString)
                this.treeView.Controls.Add(FilterTextBox);
            this.FilterTextBox.KeyUp+=new KeyEventHandler(FilterTB_KeyUp);
            
            
            

            // Tab captions use the same image strip and icon size as the tree, so status image
            // indexes mean the same in both.
            this.tabControl.TabIcons.ImageData = treeView.Images;
            this.tabControl.TabIcons.ImageSize = (qvga*16);
            
            // Column count of the contact tree, default 2; HideSettings applies changes to it.
            this.treeView.ColumnsCount = ConfigParser.Instance.ReadIntValue("interface_columnscount",2);

            this.treeView.Visible = true;
            contactListItem.tabsheet.Controls.Add(treeView);
                        
            
            // END VIEW CONTROL
            
            this.tabControl.SelectedIndexChanged+=new SelectedHandler(tabControl_SelectedIndexChanged);
            this.tabControl.BeforeSelectedIndexChanged+=new SelectedHandler(tabControl_BeforeSelectedIndexChanged );
            this.interface_not_ready = false;
        }

        /// <summary>
        /// Returns the contact of the selected tree node, or null when nothing is selected, the
        /// node has no tag, or the tag is a group or another type.
        /// </summary>
        mChat.Core.ContactItem GetCurrentContactInContacts()
        {
            ContactItem c = null;
            if (this.treeView.SelectedNode==null)
                return c;
            if (this.treeView.SelectedNode.Tag==null)
                return c;
            if (this.treeView.SelectedNode.Tag.GetType()!=typeof(ContactItem))
                return c;
            c = (ContactItem)this.treeView.SelectedNode.Tag;

            return c;
        }

        /// <summary>
        /// Rebuilds the context menu for the current selection: with nothing selected only
        /// add-contact and create-group; for a contact a disabled first item showing its ID and the
        /// full list; for a group rename, add-contact and create-group. The move-to-group submenu
        /// is rebuilt each time.
        /// </summary>
        private void treeView_OnSelectedNodeChanged(object sender, EventArgs e)
        {
            clMenu.MenuItems.Clear();
            if (treeView.SelectedNode==null)
            {
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
                return;
            }
            else
            {
                if (!treeView.SelectedNode.IsGroup)
                {
                    ContactItem ci = GetCurrentContactInContacts();
                    if (ci!=null)
                    {
                        MenuItem id = new MenuItem();
                        id.Text = GetCurrentContactInContacts().ID;
                        id.Enabled = false;
                        clMenu.MenuItems.Add(id);
                    }
                    clMenu.MenuItems.Add(SendMessageMI);
                    clMenu.MenuItems.Add(RequestInfoMI);
                    clMenu.MenuItems.Add(RenameMI);
                    clMenu.MenuItems.Add(DeleteMI);
                    clMenu.MenuItems.Add(menuItem1);
                    clMenu.MenuItems.Add(SaveToSrvMI);
                    clMenu.MenuItems.Add(DelFromServerMI);
                    clMenu.MenuItems.Add(menuItem2);
                    clMenu.MenuItems.Add(AddContactMI);
                    clMenu.MenuItems.Add(CreateGroupMI);
                    clMenu.MenuItems.Add(MoveToGroupMI);
                }
                else
                {
                    clMenu.MenuItems.Add(RenameMI);
                    clMenu.MenuItems.Add(menuItem1);
                    clMenu.MenuItems.Add(AddContactMI);
                    clMenu.MenuItems.Add(CreateGroupMI);
                }

            }
            CreateMoveToGroupMenu(MoveToGroupMI);
        }

        /// <summary>
        /// The filter applies only when Enter is released, so typing doesn't refilter on every key.
        /// </summary>
        private void FilterTB_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (e.KeyCode==Keys.Enter)
            {
                treeView.NodeFilter = tb.Text;
            }
        }

        /// <summary>
        /// Double-clicking a group does nothing; a contact opens and activates its dialog tab.
        /// </summary>
        private void treeView_OnDoubleClick(object sender, mChat.Controls.mgsView.mgsViewClickData eventdata)
        {
            if (treeView.SelectedNode.IsGroup)
                return;
            OpenTab(treeView.SelectedNode);
        }

        /// <summary>
        /// Creates the toolbar and registers it as Global.MainToolBar. Each button's ButtonType
        /// decides in which SetButtons mode it is visible, and its FunctionName is what
        /// toolBar_ButtonClick dispatches on.
        /// </summary>
        void CreateToolBar()
        {
            ImageList contactImages = cl.LoadImages();
            toolBar = new mChat.Controls.mgsToolbar(mgsToolbarType.Standart, this, contactImages, this.Images);
            Global.MainToolBar = toolBar;
            toolBar.ButtonClick+=new mgsToolbarClick(toolBar_ButtonClick);
            int basePos = 144; // as static image width(in pixels).
            // Контакт лист
            mgsToolbarButton tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_main";
            tb.FunctionName = "INTF_CONTACTLIST";
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]contacts");
            // Buttons take image positions 150 down to 144 (contact list, settings, info, paste,
            // copy, OK, close).
            toolBar.Add(tb, basePos+6);
            // Настройки
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.ContactList;
            tb.SectionName = "gsForm_main";
            tb.FunctionName = "INTF_SETTINGS";
            tb.DropDownMenu = this.CreateSettingsMenu();
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]settings");
            toolBar.Add(tb, basePos+5);
            // Информация контакта
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_INFO";
            tb.DropDownMenu = this.CreateContactServicesMenu();
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]info");
            toolBar.Add(tb, basePos+4);
            
            // Копировать
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_COPY";
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]copy");
            toolBar.Add(tb, basePos+2);

            // Вставить
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_PASTE";
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]paste");
            toolBar.Add(tb, basePos+3);

            // ОК кнопка 
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.UserAction;
            tb.SectionName = "gsForm_control";
            tb.FunctionName = "INTF_OK";
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]ok");
            toolBar.Add(tb, basePos+1);

            // WIN CLOSE
            tb = new mgsToolbarButton();
            tb.ButtonType = mChatToolBarButtonType.AlwaysVisible;
            tb.SectionName = "gsForm_control";
            tb.FunctionName = "INTF_CLOSEWIN";
            tb.ToolTipText = ConfigParser.Instance.GetLangValue("[tooltip]close");
            toolBar.Add(tb, basePos);
        }
        
        /// <summary>
        /// Builds the settings drop-down with three items whose Tag (0 settings, 1 toggle hide
        /// offline, 2 about) is the index SettingsMenuClick switches on.
        /// </summary>
        ContextMenu CreateSettingsMenu()
        {
            ContextMenu result = new ContextMenu();
            GSMenuItem mNew = null;
            string[] menuCaption = new string[] {ConfigParser.Instance.GetLangValue("[sm]settings"),ConfigParser.Instance.GetLangValue("[sm]togglehideoffline"), ConfigParser.Instance.GetLangValue("[sm]About")};
            MenuItem[] res = new MenuItem[menuCaption.Length];

            for (int i = 0; i < menuCaption.Length; i++)
            {
                mNew = new GSMenuItem();
                res[i] = mNew;
                mNew.Text = menuCaption[i];
                mNew.Tag = (UInt64)i;
                mNew.Click+=new EventHandler(SettingsMenuClick);
                result.MenuItems.Add(mNew);
            }
            // The toggle's check mark starts from the saved setting, and the item is kept so
            // HideSettings can update it later.
            res[1].Checked = ConfigParser.Instance.ReadBoolValue("interface_hideoffline", false);
            this.menu_hideoffline = res[1];
            return result;
        }

        

        /// <summary>
        /// Builds the contact services drop-down; each item's Tag, 0 to 5, is the index
        /// ContactServicesMenuClick switches on (info, auth request, grant, deny, add permanently,
        /// store URL).
        /// </summary>
        ContextMenu CreateContactServicesMenu()
        {
            ContextMenu result = new ContextMenu();
            GSMenuItem mNew = null;
            string[] menuCaption = new string[] {ConfigParser.Instance.GetLangValue("[cm]reqinfo"),ConfigParser.Instance.GetLangValue("[cm]reqauth"),ConfigParser.Instance.GetLangValue("[cm]authreplygrant"),ConfigParser.Instance.GetLangValue("[cm]authreplydeny"),ConfigParser.Instance.GetLangValue("[cm]addpermanent"),ConfigParser.Instance.GetLangValue("[cm]addurl")};
            for (int i = 0; i < menuCaption.Length; i++)
            {
                mNew = new GSMenuItem();
                mNew.Text = menuCaption[i];
                mNew.Tag = (UInt64)i;
                mNew.Click += new EventHandler(ContactServicesMenuClick);

                result.MenuItems.Add(mNew);
            }
            return result;
        }
        
        /// <summary>
        /// Adds a dialog tab for the contact with a send box at the bottom and, if enabled, a send
        /// button to its right; creates the contact's interface data if missing and tags the tab
        /// with the contact. Unlike elsewhere, VGA scaling is skipped when interface_force_qvgamode
        /// is on.
        /// </summary>
        mgsTabItem CreateLogPage(ref ContactItem ci)
        {
            int qvga = 1;
            
            // Check vga mode
            if ((mChat.Core.ConfigParser.Instance.settings_vgamode)&(!this.interface_force_qvgamode))
                qvga = 2; // settings_vgamode
            // end
            mgsTabItem tiLog = this.tabControl.AddItem(ci.DisplayName, Color.Silver);
            if (ConfigParser.Instance.settings_useimagesintabcaption)
                tiLog.ImageIndex = (int)ci.status + ci.ImageIndex;
            Panel LogPage = tiLog.tabsheet;
            ContactIFace cif = (ContactIFace)ci["interface"];
            if (cif==null)
            {
                cif = new ContactIFace();
                ci["interface"]=cif;
            }
            
            GSTextBox tbSend=null;

            // Create a text area.
            int clientWidthHeight = LogPage.ClientRectangle.Height-mChat.Core.ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32)*qvga;
            if ((!this.settings_ipanel_status)&(!ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false)))
            {
                clientWidthHeight = clientWidthHeight+mChat.Core.ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32)*qvga;
            }
            
            tbSend = new GSTextBox();
            tbSend.Multiline = true;
            tbSend.Location = new System.Drawing.Point(1, (clientWidthHeight-1));
            tbSend.Width = LogPage.ClientRectangle.Width-3;
            tbSend.Height = mChat.Core.ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32) * qvga;
            tbSend.Font = ConfigParser.Instance.SkinData.getFont("interface_sendboxfont");
            tbSend.Tag = 2; // no change for disconnected. (1 = no change for connected or disconnect)
            // Attach the various event handlers.
            tbSend.KeyDown+=new KeyEventHandler(sendTextBox_KeyDown);
            tbSend.KeyUp+=new KeyEventHandler(sendTextBox_KeyUp);
            tbSend.KeyPress+=new KeyPressEventHandler(sendTextBox_KeyPress);
            tbSend.ScrollBars = ScrollBars.Vertical;
            if (ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton", true))
            {
                // The send button takes the right 55*qvga pixels: the box ends at width minus
                // 55*qvga and the button, 52*qvga wide, starts one pixel after it.
                tbSend.Width = LogPage.ClientRectangle.Width - 55 * qvga;
            }
            LogPage.Controls.Add(tbSend);
            cif.stb = tbSend;
            // Box and button are visible only while the input panel is up or
            // interface_always_show_inputbox is set.
            bool showsend = this.settings_ipanel_status | ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox", false);
            tbSend.Visible = showsend;
            if (ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton", true))
            {
                // Create a send button.
                Button btnSend = new Button();
                btnSend.Top = tbSend.Top;
                btnSend.Left = tbSend.Left+tbSend.Width+1;
                btnSend.Click+=new EventHandler(sendMsgTabButton_Click);
                btnSend.Text = ConfigParser.Instance.GetLangValue("[tab]send");

        
                btnSend.Width = 52*qvga;
                btnSend.Height = tbSend.Height;
                btnSend.Visible = ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton", true) & showsend;
                LogPage.Controls.Add(btnSend);

            }
            tiLog.Tag = ci;
            return tiLog;

        }

        /// <summary>
        /// Opens the about screen over the hidden tabs, only from Normal or SplashScreen. Its
        /// labels are stored in controls under keys "1" to "7" so CloseAboutMainStatus can dispose
        /// them; the hashtable is cleared on the next entry. Each label is placed below the
        /// previous one by adding its height to ctop.
        /// </summary>
        private void SetAboutMainStatus()
        {
            if (FormStatus!=mgsInterfaceStatus.Normal & FormStatus!=mgsInterfaceStatus.SplashScreen)
                return;
            this.tabControl.Visible=false;
            this.FormStatus = mgsInterfaceStatus.About;
            this.Invalidate();
            int qvga=1;
            if (ConfigParser.Instance.settings_vgamode)
                qvga=2;

            Label l1 = new Label();
            Label l2 = new Label();
            TextBox t2 = new TextBox();
            TextBox t6 = new TextBox();
            Label l3 = new Label();
            Label l4 = new Label();

            this.controls.Clear();
            this.controls.Add("1",l1);
            this.controls.Add("2",l2);
            this.controls.Add("3",l3);
            this.controls.Add("4",l4);
            this.controls.Add("5",t2);
            this.controls.Add("6",t6);

            int ctop = this.toolBar.Height;
            l1.Font = new Font("Microsoft Sans Serif", (9.75F),(System.Drawing.FontStyle.Bold));
            l1.ForeColor = SystemColors.Desktop;
            l1.Location = new System.Drawing.Point(16, ctop);
            l1.Size = new System.Drawing.Size(200*qvga, 20*qvga);
            l1.Text = "Sm@per " + vers +" WM";
            this.Controls.Add(l1);
            ctop = ctop + l1.Height;

            l2.Left = 16;
            l2.Top=ctop;
            l2.Size = new System.Drawing.Size(200*qvga, 20*qvga);
            l2.Text = "(c) vendor.example 2008";
            this.Controls.Add(l2);
            ctop += l2.Height;

            l2 = new Label();
            this.controls.Add("7",l2);
            this.Controls.Add(l2);
            l2.Left = 16;
            l2.Top = ctop;
            l2.Size = new System.Drawing.Size(200*qvga, 20*qvga*2);
            l2.Text = "John Doe(author@vendor.example)";
            ctop+=l2.Height;

            // Mode 2 hides everything but the always-visible and OK buttons.
            SetButtons(2);
        }

        /// <summary>
        /// Disposes the about controls and returns to the tabs or the welcome screen, matching the
        /// toolbar to the selected tab.
        /// </summary>
        private void CloseAboutMainStatus()
        {
            foreach (Control c in this.controls.Values)
            {
                c.Dispose();
            }

            this.tabControl.Visible = show_contactlist;
            if (this.tabControl.SelectedIndex>0)
            {
                this.SetButtons(1);
            }
            else
            {
                this.SetButtons(0);
            }

            if (this.show_contactlist)
                this.FormStatus = mgsInterfaceStatus.Normal;
            else
                this.FormStatus = mgsInterfaceStatus.SplashScreen;
            this.Invalidate();
        }

        /// <summary>
        /// Opens the add-contact screen: a panel covering the client area with a text box for the
        /// ID and a combo box of installed protocol IDs. The rename and new-group actions reuse
        /// this screen and only change FormStatus afterwards.
        /// </summary>
        private void SetAddContactMainStatus()
        {
            this.tabControl.Visible=false;
            this.FormStatus = mgsInterfaceStatus.AddContact;
            int qvga=1;
            if (ConfigParser.Instance.settings_vgamode)
                qvga=2;
            Panel p = new Panel();
            p.Location = new Point(0,0);
            p.Width = this.ClientRectangle.Width;
            p.Height = this.ClientRectangle.Height;

            this.Controls.Add(p);

            TextBox t = new TextBox();
            this.cTextBox = t;
            t.Text = "";
            t.Location = new Point(0,0);
            t.Width = p.ClientRectangle.Width;
            t.Height = t.Height*qvga;

            p.Controls.Add(t);

            this.proto = new System.Windows.Forms.ComboBox();
            // Setting Text on each pass leaves the last protocol in the loop preselected.
            foreach (mChatProtocolPlugin prot in Global.InstalledProtocols.Values)
            {
                this.proto.Items.Add(prot.GetProtocolID());
                this.proto.Text = prot.GetProtocolID();
            }
            this.proto.Location = new Point(0,t.Height+2);
            this.proto.Width = p.ClientRectangle.Width;
            this.proto.Height = this.proto.Height*qvga;
            
            p.Controls.Add(this.proto);


            this.cPanel = p;
            // Raises the input panel so the ID can be typed at once.
            this.iPanel.Enabled = true;
            t.Focus();

            this.SetButtons(3);
        }
        
        /// <summary>
        /// Opens the image-picking screen used through the base class: a text box preset to
        /// pretext, a combo box of txtvalues and a view showing imgtext. Tapping an image block
        /// calls onSelectImage through view_BlockClick; OK or close hands the result back through
        /// onCloseSelectDialog.
        /// </summary>
        public override void SetSelectByImagesMainStatus(string[] txtvalues, string pretext, string imgtext)
        {
            this.tabControl.Visible=false;
            this.FormStatus = mgsInterfaceStatus.SelectByImages;
            int qvga=1;
            if (ConfigParser.Instance.settings_vgamode)
                qvga=2;
            Panel p = new Panel();
            p.Location = new Point(0,0);
            p.Width = this.ClientRectangle.Width;
            p.Height = this.ClientRectangle.Height;

            this.Controls.Add(p);
            int cpos = 0;

            TextBox t = new TextBox();
            this.cTextBox = t;
            t.Text = pretext;
            t.Location = new Point(0,0);
            t.Width = p.ClientRectangle.Width;
            t.Height = t.Height*qvga;
            cpos += (t.Height+2);

            p.Controls.Add(t);

            this.proto = new System.Windows.Forms.ComboBox();
            foreach (string val in txtvalues)
            {
                this.proto.Items.Add(val);
            }
            this.proto.Location = new Point(0,cpos);
            this.proto.Width = p.ClientRectangle.Width;
            this.proto.Height = this.proto.Height*qvga;
            cpos += (this.proto.Height+2);
            
            p.Controls.Add(this.proto);

            Rectangle viewrect = new Rectangle(0,cpos,this.ClientRectangle.Width, this.ClientRectangle.Height-cpos-2);
            mgsView view = new mgsView(viewrect, true);
            view.Images = this.treeView.Images;
            view.BlockClick+=new mgsViewOnClick(view_BlockClick);
            (view.templates[1] as mgsViewTemplateStringSmileys).images_rows = view.Images.Height/(qvga*16);
            view.AddItem(imgtext, 1, Color.White, Color.White);
            p.Controls.Add(view);

            this.cPanel = p;
            this.iPanel.Enabled = true;
            t.Focus();

            this.SetButtons(3);
        }

        /// <summary>
        /// A block's text like "*IMG12,6" is read as column 12, row 6 and turned into index 12 +
        /// 6*16 = 108, the same 16-per-row layout as the markers. Text that doesn't parse is
        /// logged.
        /// </summary>
        void view_BlockClick(object sender, mgsViewClickData eventdata)
        {
            try{
                string fix = eventdata.block.Text.Replace("*IMG","");
                string[] sp = fix.Split(',');
                int index = int.Parse(sp[0])+(int.Parse(sp[1])*16);
                onSelectImage(index);
            }
            catch(Exception e)
            {
                ConfigParser.Instance.LogException("gsForm.view_BlockClick",e);
            }
        }

        /// <summary>
        /// Closes the add, rename, group or image screen: disposes its panel, shows the tabs and
        /// picks toolbar mode 1 for a dialog tab or 0 for contacts.
        /// </summary>
        public override void SetNormalStatus()
        {
            this.cPanel.Dispose();
            this.tabControl.Visible=true;

            if (this.tabControl.SelectedIndex>0)
            {
                this.SetButtons(1);
            }
            else
            {
                this.SetButtons(0);
            }

            this.FormStatus = mgsInterfaceStatus.Normal;
        }

        public override ComboBox GetSelectComboBox()
        {
            return(this.proto);
        }

        public override TextBox GetSelectTextBox()
        {
            return(this.cTextBox);
        }

        /// <summary>
        /// Same steps as SetNormalStatus, used by the OK and close paths of the edit screens.
        /// </summary>
        public void CloseAddContactStatus()
        {
            this.cPanel.Dispose();
            this.tabControl.Visible = true;

            if (this.tabControl.SelectedIndex>0)
            {
                this.SetButtons(1);
            }
            else
            {
                this.SetButtons(0);
            }

            this.FormStatus = mgsInterfaceStatus.Normal;
        }

        /// <summary>
        /// Opens the dialog tab only for nodes tagged with a contact; null nodes, untagged nodes
        /// and groups are ignored.
        /// </summary>
        private void OpenTab(mgsViewTreeNode tn)
        {
            if (tn==null)
                return;
            if (tn.Tag==null)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ContactItem ci=(ContactItem)tn.Tag;
            if (ci!=null)
                OpenMsgTab(ci, true);
        }

        /// <summary>
        /// Makes sure a contact has a tree node, a dialog tab and a dialog, creating whichever is
        /// missing; with activate true and the window active it also selects the tab. A contact new
        /// to the interface, such as the sender of a first message, gets a node added to the tree
        /// root.
        /// </summary>
        public void OpenMsgTab(ContactItem ci, bool activate)
        {
            
            ContactIFace c = (ContactIFace)ci["interface"];
            if (c==null)
            {
                c = new ContactIFace();
                ci["interface"]=c;
                c.node = new mgsViewTreeNode();
                c.node.ImageIndex = ci.ImageIndex+(int)ci.status;
                c.node.Tag = ci;
                c.node.Text = ci.DisplayName;
                // Under hide-offline the new node is visible only when the status value is above
                // 0.
                if (this.interface_hideoffline)
                {
                    if ((int)ci.status>0)
                        c.node.Visible = true;
                    else
                        c.node.Visible = false;
                }
                else
                {
                    c.node.Visible = true;
                }
                
                this.treeView.Nodes.Add(c.node);
            
            }
            if (c.tb==null)
            {
                // The tab is set before the dialog events are raised, because
                // NotifyQueue_OnCreateContactDialog places the message log on cif.tb's sheet.
                c.tb = CreateLogPage(ref ci);

                mChatDialog dlg = new mChatDialog();
                dlg.contact = ci;

                c.dialog = dlg;

                Global.NotifyQueue.onCreateContactDialog(ci);
                Global.NotifyQueue.onAfterCreateContactDialog(ci);
                if ((activate)&(this.fVisible))
                {
                    // A new tab is always the last one, at ItemsCount() - 1.
                    this.tabControl.SelectedIndex = this.tabControl.ItemsCount()-1;
                }
            }
            else
            {
                if (!activate) return;
                if (!this.fVisible) return;
                for (int hm = 0; hm<this.tabControl.ItemsCount(); hm++)
                {
                    if (this.tabControl.GetItem(hm)==c.tb)
                    {
                        this.tabControl.SelectedIndex = hm;
                        break;
                    }

                }
            }
        }
        
        /// <summary>
        /// Opens the settings screen. The current list-related settings are saved in the _last_
        /// fields first, so HideSettings can tell what changed. With interface_config_cache on, the
        /// view is built once and shown again on later visits; otherwise it is rebuilt each time.
        /// Any exception is swallowed.
        /// </summary>
        void ShowSettings()
        {
            try
            {
                this._last_columns_count = ConfigParser.Instance.ReadIntValue("interface_columnscount",2);
                this._last_hideoffline = ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);
                this._last_show_groups = ConfigParser.Instance.ReadBoolValue("interface_disablegroups",false);
                this._last_hideemptygroups = (ConfigParser.Instance.ReadConfigValue("interface_hide_empty_groups", "True")=="True")?true:false;
                this._last_filter = ((ConfigParser.Instance.ReadConfigValue("interface_cl_filter","True")==bool.TrueString)?true:false);
                this._last_show_tray_icon = ((ConfigParser.Instance.ReadConfigValue("interface_show_tray_icon","False")==bool.TrueString)?true:false);
                this._enable_config_cache = ConfigParser.Instance.ReadBoolValue("interface_config_cache",false);

                this.tabControl.Visible = false;
                this.FormStatus = mgsInterfaceStatus.Settings;
                if (this._enable_config_cache)
                {
                    if (cfview == null)
                    {
                        cfview = new ConfigView();
                        cfview.CreateConfig(this);
                    }
                    else
                    {
                        cfview.ShowConfig();
                    }
                }
                else
                {
                    cfview = new ConfigView();
                    cfview.CreateConfig(this);
                }

                // Mode 3 shows OK and close plus copy and paste, which act on the settings text.
                this.SetButtons(3);
                this.ResizeTabControl();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the settings screen and applies the changes. The view writes its values into the
        /// config first; then a changed column count, hide-offline or group setting, filter box or
        /// empty-group setting is applied. fWasChanged stops a second full reload of the tree in
        /// one pass.
        /// </summary>
        void HideSettings()
        {
            cfview.ReadConfig();
            bool fWasChanged = false;

            // 1 column change
            bool columnsChanged = !(this._last_columns_count==ConfigParser.Instance.ReadIntValue("interface_columnscount",2));
            if (columnsChanged)
            {
                this.treeView.ColumnsCount = ConfigParser.Instance.ReadIntValue("interface_columnscount",2);
            }
            this.interface_hideoffline = ConfigParser.Instance.ReadBoolValue("interface_hideoffline",false);
            if (this._last_hideoffline!=this.interface_hideoffline)
            {
                // A hide-offline change reloads the tree and rebuilds the group menu, then syncs
                // the settings menu check mark.
                Global.Contacts.Load(this.treeView, this.interface_hideoffline,true);
                this.CreateMoveToGroupMenu(this.MoveToGroupMI);
                this.CreateGroupMI.Enabled = this.MoveToGroupMI.Enabled;
                this.menu_hideoffline.Checked = this.interface_hideoffline;
                fWasChanged = true;
            }
            if ((this._last_show_groups!=ConfigParser.Instance.ReadBoolValue("interface_disablegroups", false))&(!fWasChanged))
            {
                this.treeView.Visible = false;
                Global.Contacts.Load(this.treeView, this.interface_hideoffline,true);
                this.treeView.Visible = true;
                this.CreateMoveToGroupMenu(this.MoveToGroupMI);
                this.CreateGroupMI.Enabled = this.MoveToGroupMI.Enabled;
                fWasChanged=true;
            }

            // filter textbox changed?
            bool currentfilter = ConfigParser.Instance.ReadBoolValue("interface_cl_filter", true);
            if (this._last_filter!=currentfilter)
            {
                // The filter box is removed if it was on before, otherwise added.
                if (this._last_filter)
                {
                    this.treeView.Controls.Remove(this.FilterTextBox);
                }
                else
                {
                    this.treeView.Controls.Add(this.FilterTextBox);
                }
            }

            bool hideemptygroups = ConfigParser.Instance.ReadBoolValue("interface_hide_empty_groups", true);
            if ((hideemptygroups!=this._last_hideemptygroups)&(!fWasChanged))
            {
                this.treeView.HideEmptyGroup = hideemptygroups;
                fWasChanged=true;
            }

            if (this.tabControl.SelectedIndex>0)
            {
                this.SetButtons(1);
            }
            else
            {
                this.SetButtons(0);
            }

            // changed for fix bugs with clear counter on 0 tab
            if (!ConfigParser.Instance.ReadBoolValue("interface_view_pck_stat", true))
                this.tabControl.GetItem(0).Text = ConfigParser.Instance.GetLangValue("[tab]Contacts");

            // tray icon settings
            ConfigParser.Instance.ReadConfigValue("interface_show_tray_icon", "False");
            Convert.ToInt32(ConfigParser.Instance.ReadConfigValue("interface_taskbar_icon_position", "100"));
            // CloseSettings runs before ReadSettings so the fields reload from the config just
            // written; the config is saved last.
            this.CloseSettings();
            this.ReadSettings();
            if (columnsChanged)
                this.treeView.ForceRefreshItems();
            ConfigParser.Instance.Save();


        }

        /// <summary>
        /// Leaves the settings screen, keeping the view hidden when cached or destroying it
        /// otherwise. Clearing isFirstRun makes a later tap on the welcome text connect instead of
        /// opening settings again.
        /// </summary>
        private void CloseSettings()
        {
            if (this._enable_config_cache)
                this.cfview.HideConfig();
            else
                this.cfview.DestroyConfig();

            this.tabControl.Visible = this.show_contactlist;
            if (this.show_contactlist)
                this.FormStatus = mgsInterfaceStatus.Normal;
            else
                this.FormStatus = mgsInterfaceStatus.SplashScreen;

            this.SetButtons(0);
            ConfigParser.Instance.isFirstRun = false;
        }

        /// <summary>
        /// Applies the rename screen: a contact gets the new display name on both item and node; a
        /// group only gets the new bold node text. Either way the edit screen closes and the tree
        /// redraws.
        /// </summary>
        private void RenameContact()
        {
            if (FormStatus == mgsInterfaceStatus.RenameContact)
            {
                this.cItem.DisplayName = this.cTextBox.Text;
                ContactIFace cif = (ContactIFace)this.cItem["interface"];
                cif.node.Text = cItem.DisplayName;
            }
            if (FormStatus == mgsInterfaceStatus.RenameGroup)
            {
                this.cNode.Text = "<b>"+cTextBox.Text+"</b>";
            }
            this.CloseAddContactStatus();
            this.treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Shows the toolbar buttons for a mode: 0 contact list, 1 dialog tab, 2 about, 3 edit
        /// screens. ContactList buttons show only in mode 0, OnlyDialog buttons only in mode 1
        /// (except copy and paste, also shown in 3), protocol buttons in mode 1 only if
        /// interface_hide_protocols_in_dialog_mode is off, and UserAction buttons only in 2 and 3.
        /// In mode 3 that leaves OK, close, copy, paste and the protocol buttons.
        /// </summary>
        private void SetButtons(int mode)
        {
            foreach (mgsToolbarButton b in this.toolBar.Items)
            {
                b.Visible=true;
                if(b.ButtonType==mChatToolBarButtonType.AlwaysVisible)
                    continue;
                if (((mode==3)&(b.FunctionName=="INTF_COPY"))||((mode==3)&(b.FunctionName=="INTF_PASTE")))
                    continue;
                if ((b.ButtonType == mChatToolBarButtonType.ContactList) & (mode!=0))
                    b.Visible = false;
                else if ((b.ButtonType == mChatToolBarButtonType.OnlyDialog) & (mode!=1))
                    b.Visible=false;
                 else if ((b.ButtonType==mChatToolBarButtonType.ProtocolState)&(mode==1))
                {
                    b.Visible = !ConfigParser.Instance.ReadBoolValue("interface_hide_protocols_in_dialog_mode", true);
                }
                else
                {
                    if ((b.ButtonType==mChatToolBarButtonType.UserAction)&((mode!=2)&(mode!=3)))
                        b.Visible=false;
                }
            }
        }

        /// <summary>
        /// Replaces the tree background with a fresh skin image, disposing the old bitmap first;
        /// called on every real resize.
        /// </summary>
        private void ResetTreeBackground()
        {
            if (treeView==null)
                return;
            
            if (this.treeView.Background!=null)
                this.treeView.Background.Dispose();

            this.treeView.Background = ConfigParser.Instance.SkinData.getImage("contactlist_back");
        }

        #region Resize

        /// <summary>
        /// Log pages are laid out only on the Normal screen; other screens resize them when they
        /// return.
        /// </summary>
        void ResizeControls()
        {
            this.ResizeTabControl();
            this.ResizeContactsPage();
            if (this.FormStatus==mgsInterfaceStatus.Normal)
                this.ResizeLogPages();
        }

        /// <summary>
        /// Sizes a tab control to the client width and to the height left above the toolbar and,
        /// when up, the input panel: a 320-pixel client with a 26-pixel toolbar and an 80-pixel
        /// panel leaves 214. A null control is ignored and errors are swallowed.
        /// </summary>
        public void ResizeTabControl(mgsTab tb)
        {
            if (tb==null)
            {
                return;
            }
       
            try
            {
                int clientW = this.ClientRectangle.Width;
                int clientH = 0;
                int toolBarHeight = this.toolBar.Height; // both toolbar types sit below the pages

                if (this.settings_ipanel_status)
                {
                    clientH = this.ClientRectangle.Height - this.ipHeight-toolBarHeight;
                }
                else
                {
                    clientH = this.ClientRectangle.Height-toolBarHeight;
                }
                tb.Size = new Size(clientW,clientH);
                tb.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also sizes the settings view's own tabs while that screen is open.
        /// </summary>
        private void ResizeTabControl()
        {
            this.ResizeTabControl(this.tabControl);
            if (this.FormStatus==mgsInterfaceStatus.Settings)
            {
                this.ResizeTabControl(this.cfview.tabControl);
                this.cfview.Resize();
            }
        }

        /// <summary>
        /// Makes the tree fill the contacts page and lays out the filter box: on a 240-pixel tree
        /// with a 13-pixel scroll bar it is 240/2 - 2 - 13 = 105 wide at left 106. PreferredHeight
        /// is used instead of the current Height, so repeated resizes don't multiply the height
        /// again.
        /// </summary>
        private void ResizeContactsPage()
        {
            if (this.treeView!=null)
            {
                Panel c = this.tabControl[0];
                this.treeView.Top = c.ClientRectangle.Top;
                this.treeView.Left = c.ClientRectangle.Left;
                this.treeView.Width = c.ClientRectangle.Width;
                this.treeView.Height = c.ClientRectangle.Height;
                int qvga = ConfigParser.Instance.settings_vgamode ? 2 : 1;

                this.FilterTextBox.Height=FilterTextBox.PreferredHeight*qvga;
                this.FilterTextBox.Top = this.treeView.Height-2-FilterTextBox.Height;
                this.FilterTextBox.Width = this.treeView.Width/2-2-this.treeView.ScrollBarWidth;
                this.FilterTextBox.Left = FilterTextBox.Width+1;
            }
        }

        /// <summary>
        /// Tab 0 is the contact list, so pages are laid out from index 1; an error on one page is
        /// logged and the other pages still get laid out.
        /// </summary>
        void ResizeLogPages()
        {
            if (this.tabControl==null)
                return;
            for (int i = 1; i<this.tabControl.ItemsCount(); i++)
            {
                mgsTabItem t = this.tabControl.GetItem(i);
                try
                {
                    ResizeLogPage(t);
                }
                catch (Exception e)
                {
                    ConfigParser.Instance.Log(e.Message +"\r\n StackTrace:\r\n"+e.StackTrace);
                }
            }

        }
        
        /// <summary>
        /// Lays out one dialog page: the message log above the input area, the send box at the
        /// bottom, and the send button aligned with it. Tabs captioned with the [stb]caption
        /// language value and tabs not tagged with a contact are skipped.
        /// </summary>
        void ResizeLogPage(mgsTabItem tabItem)
        {
            bool showsend=false;
            try
            {
                if (tabItem.Text==ConfigParser.Instance.GetLangValue("[stb]caption"))
                    return;
            }
            catch
            {
                return;
            }
            if (tabItem.Tag.GetType()!=typeof(ContactItem))
                return;
            ContactItem owner = (ContactItem)tabItem.Tag;
            ContactIFace cif = (ContactIFace)owner["interface"];
            int qvga = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            Panel tabSheet = tabItem.tabsheet;
            int clientWidthHeight = 0;
            try
            {
                int clientWidth = 0;
                if ((this.settings_ipanel_status)|(ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false)))
                {
                    // With the input area shown the log ends 2 pixels above the box; otherwise it
                    // fills the page.
                    clientWidthHeight = tabSheet.ClientRectangle.Height - ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32) * qvga - 2;
                }
                else
                {
                    clientWidthHeight = tabSheet.ClientRectangle.Height;
                }
                clientWidth = tabSheet.ClientRectangle.Width;
                cif.dialog.messagelog.InitControl(new Rectangle(0, 0, clientWidth, clientWidthHeight));
                cif.dialog.messagelog.ScrollToMessage(0);
            }
            catch
            {
            }


            // Each text box on the page becomes the send box layout and takes focus if visible;
            // each button is aligned with cif.stb and shown only when the send button is enabled
            // and the input area is shown.
            for (int i = 0; i < tabSheet.Controls.Count; i++)
            {
                // For TextBox Control
                if (tabSheet.Controls[i] is TextBox)
                {
                    TextBox nTextBox = (TextBox)tabSheet.Controls[i];
                    showsend = (this.settings_ipanel_status|ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox",false));
                    nTextBox.Visible = showsend;
                    nTextBox.Top = tabSheet.ClientRectangle.Height - ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32) * qvga - 2;
                    nTextBox.Height = ConfigParser.Instance.ReadIntValue("interface_textboxheight", 32) * qvga + 1;
                    if (ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton", true))
                    {
                        nTextBox.Width = tabSheet.ClientRectangle.Width - 55 * qvga;
                    }
                    else
                    {
                        nTextBox.Width = tabSheet.ClientRectangle.Width - 2;
                    }
                    if (nTextBox.Visible)
                        nTextBox.Focus();
                }
                else if (tabSheet.Controls[i] is Button)
                {
                    Button nButton = (Button)tabSheet.Controls[i];
                    nButton.Top = cif.stb.Top;
                    nButton.Height = cif.stb.Height;
                    showsend = ConfigParser.Instance.ReadBoolValue("interface_show_sendbutton",true);
                    if ((!this.settings_ipanel_status)&(!ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox", false)))
                        showsend=false;
                    nButton.Visible = showsend;
                    nButton.Left = tabSheet.ClientRectangle.Width - 55 * qvga +2;

                }
            }

        }

        
        #endregion

        // Inputpanel code
        private void inputPanel_EnabledChanged(object sender,System.EventArgs e)
        {
            // Records the panel state and height; when the panel opens on a dialog tab, focus
            // moves to that tab's send box. Every page is resized in both cases.
            this.settings_ipanel_status = iPanel.Enabled;
            if (this.settings_ipanel_status)
            {
                ipHeight = iPanel.Bounds.Height;
                if (this.tabControl.SelectedIndex>0)
                {
                    try
                    {
                        mgsTabItem ti = this.tabControl.GetItem(this.tabControl.SelectedIndex);
                        if (ti.Tag.GetType()==typeof(ContactItem))
                        {
                            ContactItem c = (ContactItem)ti.Tag;
                            ContactIFace iface = (ContactIFace)c["interface"];
                            iface.stb.Focus();
                        }
                    }
                    catch(Exception ex)
                    {
                        ConfigParser.Instance.Log(ex.Message+"\r\n"+ex.StackTrace);
                    }
                }
            }
            else
                ipHeight = 0;

            this.ResizeControls();
        }

        /// <summary>
        /// Fills a menu with one item per group, with the group's key as both text and Tag; groups
        /// disabled in the config disable the menu and leave its old items.
        /// </summary>
        public void CreateMoveToGroupMenu(MenuItem parent)
        {
            if (mChat.Core.ConfigParser.Instance.ReadBoolValue("interface_disablegroups", false))
            {
                parent.Enabled = false;
                return;
            }
            else
                parent.Enabled = true;

            parent.MenuItems.Clear();
            GSMenuItem mi = null;
            foreach (GroupNode gtn in mChat.Core.Global.Contacts.Groups.Values)
            {
                mi = new GSMenuItem();
                mi.Click+=new EventHandler(MoveToGroupMenuClick);
                mi.Text = gtn.Key;
                mi.Tag = gtn.Key;
                parent.MenuItems.Add(mi);
            }

        }

        /// <summary>
        /// Moves the selected contact's node under the chosen group, storing the group's gtag as
        /// ServerGrpID and its text as GroupName. An unknown key or a non-contact node does
        /// nothing. It ends with an INTERNAL ContactsChanged notification, which only redraws the
        /// tree.
        /// </summary>
        public void MoveToGroupMenuClick(object sender, EventArgs args)
        {
            mChat.Controls.mgsView.mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            
            ContactItem citem = (ContactItem)tn.Tag;
            string nt = (string)(sender as GSMenuItem).Tag;

            GroupNode gtn = (GroupNode)mChat.Core.Global.Contacts.Groups[nt];
            mChat.Controls.mgsView.mgsViewTreeNode ntn = null;
            if (gtn!=null)
            {
                ntn = gtn.tn;
                citem.options["ServerGrpID"] = gtn.gtag.ToString();
            }
            else
                return;
            ContactIFace ciface = (ContactIFace)citem["interface"];
            if (ciface!=null)
                ciface.group = ntn;
            this.treeView.Nodes.Remove(tn);
            ntn.Add(tn);
            citem.options["GroupName"] = gtn.Text;
            this.treeView.ForceRefreshItems();            
            mChatProtocolStatusMessage msg = new mChatProtocolStatusMessage();
            msg.status = mChatProtocolState.ContactsChanged;
            msg.protocol = "INTERNAL";
            Global.NotifyQueue.onProtocolNotify(msg);


        }

        /// <summary>
        /// Brings the window to the foreground when the tray icon is tapped.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            Win32Window wnd = Win32Window.FromControl(this);
            Win32Window.SetForegroundWindow((IntPtr)wnd);
        }

        /// <summary>
        /// When a balloon is hidden (not closed), it is stored again under its hash code; removing
        /// first avoids the duplicate-key exception Hashtable.Add throws for an existing key.
        /// </summary>
        private void notify_BalloonChanged(object sender, BalloonChangedEventArgs e)
        {
            Notification n = (Notification)sender;

            if (e.Visible==true)
            {
                return;
            }

            this.baloons.Remove(n.GetHashCode());
            this.baloons.Add(n.GetHashCode(), n);
        }

        /// <summary>
        /// Handles a link tapped in a balloon. The balloon is hidden, dropped and disposed first.
        /// The reply link carries the sender's FullID with slashes turned back into backslashes; if
        /// that contact has an open tab the window comes forward on it with focus in the send box.
        /// The close link only dismisses.
        /// </summary>
        private void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs respevent)
        {

            // Handle the response from the user.
            Notification n = (Notification)sender;

            n.Visible = false;
            this.baloons.Remove(n.GetHashCode());
            n.Dispose();


            string uin = respevent.Response.Replace("/","\\");
            if (uin != "close")
            {
                ContactItem c = Global.Contacts.Find(uin);
                if (c!=null)
                {
                    ContactIFace iface = (ContactIFace)c["interface"];
                    if (iface.tb!=null)
                    {
                        this.BringToFront();
                        this.tabControl.Selected = iface.tb;
                        iface.stb.Focus();
                    }
                }
            }
        }


        /// <summary>
        /// Fits the form to the screen's working area and relays out all pages. It does nothing
        /// before CreateInterface finishes, and returns when the working area equals the last size
        /// handled, so the layout is rebuilt only after a real size change.
        /// </summary>
        public void gsForm_Resize(object sender, System.EventArgs e)
        {
            if (interface_not_ready)
                return;
            if (this.iPanel!=null)
                this.settings_ipanel_status = iPanel.Enabled;

            if ((last_height==Screen.PrimaryScreen.WorkingArea.Height)&(last_width==Screen.PrimaryScreen.WorkingArea.Width))
                    return;

            this.Width = Screen.PrimaryScreen.WorkingArea.Width;
            this.Height = Screen.PrimaryScreen.WorkingArea.Height;
            last_width = Screen.PrimaryScreen.WorkingArea.Width;
            last_height = Screen.PrimaryScreen.WorkingArea.Height;
            

            this.Top = 0;
            this.Left = 0;

            this.ResizeTabControl();
            this.ResizeContactsPage();
            this.ResizeLogPages();
            this.ResetTreeBackground();
        }

        
        /// <summary>
        /// Runs the contact services items for the contact of the selected dialog tab, so only on
        /// the Normal screen with a dialog tab open. Auth requests and replies use the send box
        /// text as their message; the request clears it afterwards. Item 4 clears AutoAdded so the
        /// contact is saved like a normal one; item 5 stores the send box text.
        /// </summary>
        private void ContactServicesMenuClick(object sender, System.EventArgs args)
        {
            if (FormStatus!=mgsInterfaceStatus.Normal)
                return;
            GSMenuItem mnu = (GSMenuItem)sender;
            UInt16 nIndex = Convert.ToUInt16(mnu.Tag);
            ContactItem curc = this.CurrentContact;
            if (curc==null)
                return;
            if (nIndex == 0)
            {
				if (curc.owner!=null)
                {
					curc.owner.RequestInfo(curc);
					this.req_info = curc;
				}
            }
            
            else if (nIndex == 1)
            {
                ContactIFace nIface=(ContactIFace)curc["interface"];
                if (curc.owner!=null)
                {
                    curc.owner.RequestAuth(curc, nIface.stb.Text);
                    this.req_info = curc;
                }
                nIface.stb.Text = "";
            }
            else if (nIndex == 2)
            {
                if (curc.owner!=null)
                {
                    ContactIFace nIface=(ContactIFace)curc["interface"];
                    curc.owner.SendAuthReply(curc, nIface.stb.Text, true);
                    this.req_info = curc;
                }
            }
            else if (nIndex == 3)
            {
                if (curc.owner!=null)
                {
                    ContactIFace nIface=(ContactIFace)curc["interface"];
                    curc.owner.SendAuthReply(curc, nIface.stb.Text, false);
                    this.req_info = curc;
                }
            }
            else if (nIndex == 4)
            {
                curc.options["AutoAdded"] = null;
            }
            else if (nIndex == 5)
            {
                ContactIFace nIface=(ContactIFace)curc["interface"];
                SaveToEvteto(nIface.stb.Text);
            }
        }

        /// <summary>
        /// Stores text through the remote connector; missing login or password shows a prompt, and
        /// empty text is ignored. The result arrives later in connector_OnEvteto.
        /// </summary>
        private void SaveToEvteto(string text)
        {
            if ((this.interface_evteto_login==string.Empty)|(this.interface_evteto_pass==string.Empty))
            {
                System.Windows.Forms.MessageBox.Show(ConfigParser.Instance.GetLangValue("[msg]evteto_fill"));
                return;
            }  
            if (text==string.Empty)
                return;
            
            mgsEvtetoConnector connector = new mgsEvtetoConnector(this.interface_evteto_login, this.interface_evteto_pass);
            connector.OnEvteto +=new mChatEvent(connector_OnEvteto);
            connector.StoreURL(text);

        }

        private void connector_OnEvteto(object eventdata)
        {
            // The connector reports success as a boxed bool; true shows the ok text, false the
            // fail text.
            bool? result = (bool?)eventdata;
            string res = ((bool)result)?ConfigParser.Instance.GetLangValue("[evteto]ok"):ConfigParser.Instance.GetLangValue("[evteto]fail");
            System.Windows.Forms.MessageBox.Show(res);
        }

        /// <summary>
        /// Runs settings menu items from Normal or SplashScreen only. Settings open when the tabs
        /// are visible or the welcome screen is up. The hide-offline toggle flips and saves the
        /// setting, then sets every contact node's visibility from the new value before redrawing.
        /// </summary>
        private void SettingsMenuClick(object sender, System.EventArgs args)
        {

            if ((FormStatus!=mgsInterfaceStatus.Normal)&(FormStatus!=mgsInterfaceStatus.SplashScreen))
                return;
            GSMenuItem mnu = (GSMenuItem)sender;
            UInt16 nIndex = Convert.ToUInt16(mnu.Tag);

            if ((nIndex==0)&((this.tabControl.Visible)|(!this.show_contactlist)))
            {
                this.ShowSettings();
            }
            
            if (nIndex == 1)
            {
                bool v = !ConfigParser.Instance.ReadBoolValue("interface_hideoffline", false);
                (sender as MenuItem).Checked = v;
                ConfigParser.Instance["interface_hideoffline"] = v.ToString();
                for (int lp = 0; lp < this.treeView.Nodes.Count; lp++)
                {
                    mChat.Controls.mgsView.mgsViewTreeNode tn = this.treeView.Nodes[lp];
                    if (tn.Tag.GetType()==typeof(ContactItem))
                    {
                        ContactItem ci = (ContactItem)tn.Tag;
                        ContactIFace cif = (ContactIFace)ci["interface"];
                        if (cif!=null)
                        {
                            if (v)
                            {
                                cif.node.RVisible = !(ci.status==mChatProtocolStatus.Offline);
                                cif.Visible = !(ci.status==mChatProtocolStatus.Offline);
                            }
                            else
                            {
                                cif.node.RVisible = true;
                                cif.Visible = true;
                            }
                        }
                    }
                }

                this.treeView.RefreshItems();

            }

            if (nIndex == 2)
            {
                this.SetAboutMainStatus();
            }

        }

        /// <summary>
        /// Sends the send box text of the selected tab; the send button only exists on dialog tabs.
        /// </summary>
        private void sendMsgTabButton_Click(object sender, EventArgs e)
        {
            mgsTabItem ti = this.tabControl.GetItem(this.tabControl.SelectedIndex);
            ContactItem c = (ContactItem)ti.Tag;
            
            this.SendMessage(c);
        }

		/// <summary>
		/// Sends the send box text to a contact. One trailing CRLF is cut, so "hi\r\n" (length 4,
		/// CRLF found at 2) sends "hi", and a box holding only "\r\n" sends nothing. The message
		/// goes out through onSendingMessage with the interface_logname sender, default "You", and
		/// the short time when interface_showtime is on.
		/// </summary>
		private void SendMessage(mChat.Core.ContactItem ci)
		{
			ContactIFace ct = (ContactIFace)ci["interface"];
            if ((ct==null)||(ct.stb==null))
                return;
			string data = ct.stb.Text;
			int l = data.Length;
			if (l>=2)
			{
				int tst = data.IndexOf("\r\n", l-2);
				if (tst!=-1)
				{
					data = data.Substring(0,tst);
				}
			}
			if (data.Length>0)
			{
				ct.stb.Text = null;
				mChatMessage msg = new mChatMessage();
				
                msg.tomsg = ci;
                msg.frommsg = new ContactItem();
				msg.frommsg.DisplayName = ConfigParser.Instance.ReadConfigValue("interface_logname", "You");
				msg.msgtext = data;
				string time = "";
				if(ConfigParser.Instance.ReadBoolValue("interface_showtime",true))
				{
					time = System.DateTime.Now.ToShortTimeString();
				}
				msg.msgtime = time;
				msg.direction = mChatMessageDirection.Outgoing;
				Global.NotifyQueue.onSendingMessage(msg);
				ct.stb.Focus();
			}
		}

        /// <summary>
        /// Remembers whether Shift alone was held, for the Enter handling in sendTextBox_KeyPress.
        /// </summary>
        private void sendTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Modifiers==System.Windows.Forms.Keys.Shift)
            {
                this.bShift=true;
            }
            else
            {
                this.bShift=false;
            }
        }

        /// <summary>
        /// Ctrl shortcuts in a send box: A selects all, 6 goes to contacts, 2 and 3 step to the
        /// previous or next dialog tab with wrap-around, 1 and 4 jump five tabs.
        /// </summary>
        private void sendTextBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            TextBox tbox = (TextBox)sender;
            if (e.Modifiers==System.Windows.Forms.Keys.Control)
            {
                if ((e.KeyCode==System.Windows.Forms.Keys.A))
                {
                    tbox.SelectAll();
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D6)
                {
                    this.tabControl.SelectedIndex=0;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D2)
                {
                    int next = this.tabControl.SelectedIndex-1;
                    if (next<1)
                        this.tabControl.SelectedIndex=this.tabControl.Count-1;
                    else
                        this.tabControl.SelectedIndex=next;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D3)
                {
                    int next = this.tabControl.SelectedIndex+1;
                    if (next>=this.tabControl.Count)
                        this.tabControl.SelectedIndex=1;
                    else
                        this.tabControl.SelectedIndex=next;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode == System.Windows.Forms.Keys.D1)
                {
                    // Jumping back five from tabs 2 to 5 stops at tab 1, while from tab 1 (next ≤
                    // -4) it wraps to the last tab.
                    int next = this.tabControl.SelectedIndex-5;
                    if (next<1)
                    {
                        if (next>-4)
                        {
                            this.tabControl.SelectedIndex=1;
                        }
                        else
                            this.tabControl.SelectedIndex=this.tabControl.Count-1;
                    }
                    else
                        this.tabControl.SelectedIndex=next;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode == System.Windows.Forms.Keys.D4)
                {
                    // With 10 tabs, forward five from tab 7 gives 12, below 10 + 4, so it stops at
                    // the last tab 9; from tab 9 it gives 14 and wraps to tab 1.
                    int next = this.tabControl.SelectedIndex+5;
                    if (next>=this.tabControl.Count)
                    {
                        if (next<(this.tabControl.Count+4))
                        {
                            this.tabControl.SelectedIndex=this.tabControl.Count-1;
                        }
                        
                        else
                            this.tabControl.SelectedIndex=1;
                    }
                    else
                        this.tabControl.SelectedIndex=next;
                    e.Handled=true;
                    return;
                }
                
            }
        }

        /// <summary>
        /// Decides whether Enter sends. With send-by-Enter on, Enter sends unless the Shift combo
        /// is enabled and Shift is held, which inserts a line break. With it off, Shift+Enter sends
        /// when the combo is enabled; otherwise a second Enter in a row sends when double-Enter is
        /// on, and SendMessage trims the line break the first Enter left. Line feeds are always
        /// swallowed.
        /// </summary>
        private void sendTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            bool last_val_enter=false;
            if (e.KeyChar==(char)13)
            {
                // last char in text box = ENTER
                last_val_enter=true;
                // only check for stb
                TextBox tb = (TextBox)sender;
                bool dentr = ConfigParser.Instance.ReadBoolValue("interface_send_by_denter",true);
                bool dshift = ConfigParser.Instance.ReadBoolValue("interface_use_shift_combo", false);
                bool _dsend = false;
                if (ConfigParser.Instance.ReadBoolValue("interface_send_by_enter",true))
                {
                    if ((this.bShift)&&(dshift))
                    {
                        this._last_key_enter = false;
                        // Shift+Enter returns without marking the key handled, so the text box
                        // inserts the line break.
                        return;
                    }
                    _dsend = true;
                }
                else
                {
                    if ((this.bShift)&&(dshift))
                    {
                        _dsend=true;
                    }
                    else
                        if ((dentr)&&(this._last_key_enter))
                        {
                            _dsend=true;
                        }
                }
                if (_dsend)
                {
                    mgsTabItem ti = this.tabControl.GetItem(this.tabControl.SelectedIndex);
                    ContactItem c = (ContactItem)ti.Tag;
                    this.SendMessage(c);
                    last_val_enter=false;
                    e.Handled = true;
                }
            }
            if (e.KeyChar==(char)10)
            {
                e.Handled=true;
                return;
            }
            this._last_key_enter = last_val_enter;
        }

        private void rclButton_Click(object sender, System.EventArgs e)
        {
            this.tabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Closes the selected dialog tab. Unsent text needs a confirmation that defaults to No.
        /// Plugins are told the dialog closes, the contact's tab reference is cleared so OpenMsgTab
        /// builds a new one, and the log control is disposed before the tab is removed.
        /// </summary>
        private void closeTabButton_Click(object sender, EventArgs e)
        {
            mgsTabItem ct = this.tabControl.GetItem(this.tabControl.SelectedIndex);
            if ((ct.Tag!=null)&&(ct.Tag.GetType()==typeof(ContactItem)))
            {
                ContactItem c = (ContactItem)ct.Tag;
                if (c!=null)
                {
                    ContactIFace cif = (ContactIFace)c["interface"];
                    if (cif!=null)
                    {
                        if ((cif.stb!=null)&&(cif.stb.Text.Length>0))
                        {
                            string caption = ConfigParser.Instance.GetLangValue("[dlg]confirm");
                            string text = ConfigParser.Instance.GetLangValue("[dlg]txtnoempty");
                            if (MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)==DialogResult.No)
                                return;
                        }
                        Global.NotifyQueue.onCloseContactDialog(ct);
                        cif.tb=null;
                        if (cif.dialog.messagelog!=null)
                        {
                            cif.dialog.messagelog.getControl().Dispose();
                        }
                    }
                }
            }

            this.tabControl.RemoveItem(this.tabControl.SelectedIndex);
        }

        /// <summary>
        /// Inserts the clipboard text at the send box's caret, replacing any selection, and raises
        /// the input panel unless the input box is always shown; clipboard errors are swallowed.
        /// </summary>
        private void PasteTextToSendTB()
        {
            mgsTabItem ct = this.tabControl.GetItem(this.tabControl.SelectedIndex);
            if (ct.Tag==null)
                return;
            if (ct.Tag.GetType()!=typeof(ContactItem))
                return;

            ContactItem c = (ContactItem)ct.Tag;
            if (c!=null)
            {
                ContactIFace cif = (ContactIFace)c["interface"];
                if (cif==null)
                    return;
                if (cif.stb!=null)
                {
                    try
                    {
                        cif.stb.SelectedText = mgsClipboard.Text;
                        if (!ConfigParser.Instance.ReadBoolValue("interface_always_show_inputbox", false))
                            this.iPanel.Enabled = true;
                    }
                    catch
                    {
                    }
                }
            }

        }

        /// <summary>
        /// Requests info for the selected dialog tab's contact; the INTF_INFO button that calls
        /// this is visible only on dialog tabs.
        /// </summary>
        private void infoTabButton_Click(object sender, EventArgs e)
        {
            mgsTabItem ct = this.tabControl.GetItem(this.tabControl.SelectedIndex);
            ContactItem citem = (ContactItem)ct.Tag;
            if (citem.owner!=null)
            {
                citem.owner.RequestInfo(citem);
                this.req_info = citem;
            }
        }
 
        /// <summary>
        /// Enter opens the selected contact's tab; Ctrl+1 and Ctrl+2 go to the last tab, Ctrl+3 and
        /// Ctrl+4 to the first dialog tab when one exists. Keys are ignored only when the screen
        /// isn't Normal and the contacts tab isn't selected.
        /// </summary>
        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            if ((this.FormStatus!=mgsInterfaceStatus.Normal)&(this.tabControl.SelectedIndex!=0))
                return;

            
            if (e.KeyCode==Keys.Enter)
            {
                if (this.treeView.SelectedNode!=null)
                {
                    this.OpenTab(this.treeView.SelectedNode);
                }
            }
            if (e.Modifiers==System.Windows.Forms.Keys.Control)
            {
                if (e.KeyCode==System.Windows.Forms.Keys.D2)
                {
                    this.tabControl.SelectedIndex = this.tabControl.Count-1;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D3)
                {
                    if (tabControl.Count>1)
                        this.tabControl.SelectedIndex=1;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D1)
                {
                    
                    this.tabControl.SelectedIndex=this.tabControl.Count-1;
                    e.Handled=true;
                    return;
                }
                else if (e.KeyCode==System.Windows.Forms.Keys.D4)
                {
                    if (tabControl.Count>1)
                        this.tabControl.SelectedIndex=1;
                    e.Handled=true;
                    return;
                }
                
            }
        }

        /// <summary>
        /// Requests info for the selected tree contact, ignoring groups and untagged nodes.
        /// </summary>
        private void RequestInfoMI_Click(object sender, EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            if (tn.IsGroup)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ContactItem curc = (ContactItem)tn.Tag;
            if (curc==null)
                return;
            
            if (curc.owner!=null)
            {
                curc.owner.RequestInfo(curc);
                this.req_info = curc;
            }
        }

        /// <summary>
        /// Opens the selected contact's tab; exceptions are logged.
        /// </summary>
        private void SendMessageMI_Click(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = null;
            try
            {
                tn = this.treeView.SelectedNode;
                this.OpenTab(tn);
            }
            catch(System.Exception e1)
            {
                ConfigParser.Instance.Log("#SendMessageMI_Click exception ["+e1.Message+"]");
            }
        }

        /// <summary>
        /// Asks the contact's protocol to save it on the server; contacts without an owning
        /// protocol are skipped.
        /// </summary>
        private void SaveToSrvMI_Click(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (this.treeView.SelectedNode==null)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ContactItem citem = (ContactItem)tn.Tag;
            ContactIFace ciface = (ContactIFace)citem["interface"];
            if (citem.owner==null)
                return;
            citem.owner.SaveContact(citem);
            this.treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Asks the protocol to remove the contact from the server; a failure shows a message box.
        /// </summary>
        private void DelFromServerMI_Click(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            if (tn.IsGroup)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ContactItem citem = (ContactItem)tn.Tag;
            if (citem.owner==null)
                return;
            try
            {
                citem.owner.RemoveContact(citem);
            }
            catch
            {
                MessageBox.Show("fail");
            }

        }

        /// <summary>
        /// Deletes the selected contact after a confirmation that defaults to Yes.
        /// </summary>
        private void DeleteMI_Click(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            if (System.Windows.Forms.MessageBox.Show(ConfigParser.Instance.GetLangValue("[dlg]deletecontact"),
                                    ConfigParser.Instance.GetLangValue("[dlg]confirm"), 
                                    System.Windows.Forms.MessageBoxButtons.YesNo, 
                                    System.Windows.Forms.MessageBoxIcon.Question, 
                                    System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
            {
                ContactItem ci = (ContactItem)tn.Tag;
                this.DeleteContact(ci);
            }
        }

        /// <summary>
        /// Available only from the Normal screen.
        /// </summary>
        private void AddContactMI_Click(object sender, System.EventArgs e)
        {
            if (this.FormStatus!=mgsInterfaceStatus.Normal)
                return;

            this.SetAddContactMainStatus();

        }

        /// <summary>
        /// Reuses the add-contact screen, then switches it to rename: groups get their text without
        /// the bold tags, contacts their display name.
        /// </summary>
        private void RenameMI_Click(object sender, EventArgs args)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            SetAddContactMainStatus();
            
            if (tn.Tag.GetType()!=typeof(ContactItem))
            {
                FormStatus = mgsInterfaceStatus.RenameGroup;
                cTextBox.Text = tn.Text.Replace("<b>","").Replace("</b>","");
                this.cNode = tn;
            }
            else
            {
            
                this.cItem = (ContactItem)tn.Tag;
                FormStatus = mgsInterfaceStatus.RenameContact;
                cTextBox.Text = cItem.DisplayName;
            }
        }

        /// <summary>
        /// The add-contact screen becomes the new-group screen, so OK routes to CreateGroup.
        /// </summary>
        private void CreateGroupMI_Click(object sender, System.EventArgs e)
        {
            this.SetAddContactMainStatus();
            this.FormStatus  = mgsInterfaceStatus.AddGroup;
        }

        /// <summary>
        /// Toggles the check mark and stores it as "True" or "False" in the contact's InvList
        /// value; clMenu_Popup reads it back.
        /// </summary>
        private void ViewInInvisMI_Click(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ViewInInvisMI.Checked = !ViewInInvisMI.Checked;
            this.cItem = (ContactItem)tn.Tag;
            this.cItem.nsave["InvList"] = ViewInInvisMI.Checked.ToString();
        }

        /// <summary>
        /// Sets the check mark from the selected contact's InvList value each time the menu opens.
        /// </summary>
        private void clMenu_Popup(object sender, System.EventArgs e)
        {
            mgsViewTreeNode tn = this.treeView.SelectedNode;
            if (tn==null)
                return;
            if (tn.Tag.GetType()!=typeof(ContactItem))
                return;
            ViewInInvisMI.Checked = ((ContactItem)tn.Tag).nsave["InvList"]=="True"?true:false;
        }

        /// <summary>
        /// Stops the selected tab flashing and hides the input panel on the contacts tab. On the
        /// Normal screen it picks toolbar mode 0 or 1; for a dialog tab it clears Unread and
        /// ShowUnread, focuses the send box and shows the contact's status icon in the caption.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.tabControl.Selected.FlashEnable=false;
            if (this.settings_ipanel_status)
            {
                if (this.tabControl.SelectedIndex == 0)
                    this.iPanel.Enabled = false;
            }
            if (this.FormStatus==mgsInterfaceStatus.Normal)
            {
                if (this.tabControl.SelectedIndex==0)
                {
                    this.treeView.Focus();
                    this.SetButtons(0);
                }
                else
                {
                    this.SetButtons(1);
                }
                object tag_o = this.tabControl.Selected.Tag;
                if ((tag_o!=null)&&(tag_o.GetType()==typeof(ContactItem)))
                {
                    ContactItem ci = (ContactItem)tag_o;
                    ContactIFace iface = (ContactIFace)ci["interface"];
                    ci.nsave["Unread"] = bool.FalseString;
                    ci.nsave["ShowUnread"] = bool.FalseString;
                    if (iface==null)
                        return;
                    if (iface.stb!=null)
                    {
                        iface.stb.Focus();
                    }

                    
                    if (ConfigParser.Instance.settings_useimagesintabcaption)
                      this.tabControl.Selected.ImageIndex = (int)ci.status+ci.ImageIndex;
                }
            }
        }

        /// <summary>
        /// With caption images off, the tab being left loses its icon and takes the status colour
        /// matching its contact's status image index instead.
        /// </summary>
        private void tabControl_BeforeSelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (ConfigParser.Instance.settings_useimagesintabcaption==false)
            {
                if (this.tabControl.SelectedIndex==0)
                    return;
                this.tabControl.Selected.ImageIndex = -1;
                if ((this.tabControl.Selected.Tag!=null)&&(this.tabControl.Selected.Tag.GetType()==typeof(ContactItem)))
                {
                    ContactItem ci = (ContactItem)this.tabControl.Selected.Tag;
                    this.tabControl.Selected.BackColor = ConfigParser.Instance.status_colors[Global.GetStatusImageIndex(ci.ID, "ICQ", ci.status)];
                }
            }
        }

        /// <summary>
        /// Re-reads the input panel state, which can change while the form has no focus, and relays
        /// out if it did.
        /// </summary>
        private void gsForm_GotFocus(object sender, EventArgs e)
        {
            try
            {
                if (iPanel.Enabled!=this.settings_ipanel_status)
                {
                    this.settings_ipanel_status = iPanel.Enabled;
                    this.ResizeControls();
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Marks the window active, focuses the contact tree when it is showing, and rechecks the
        /// screen size.
        /// </summary>
        private void gsForm_Activated(object sender, System.EventArgs e)
        {
            this.fVisible=true;
            if ((this.FormStatus==mgsInterfaceStatus.Normal)&(this.tabControl.SelectedIndex==0))
                this.treeView.Focus();
            gsForm_Resize(this, new EventArgs());
            
        }

        private void gsForm_Deactivate(object sender, EventArgs e)
        {
            fVisible=false;
        }

        /// <summary>
        /// Closing is cancelled unless CloseForm allowed it; an allowed close saves the contact
        /// list first.
        /// </summary>
        private void gsForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this._cancel_form_close)
            {
                e.Cancel = true;
                return;
            }
            if (ConfigParser.Instance.settings_contactsdb == String.Empty)
                Global.Contacts.Save(ConfigParser.Instance.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
            else
                Global.Contacts.Save(ConfigParser.Instance.settings_contactsdb, this.interface_save_autoadded);

        }
        
        /// <summary>
        /// Dispatches toolbar buttons by FunctionName, with meanings that depend on FormStatus.
        /// Copy takes the send box selection, else the log selection (which it then clears), or on
        /// edit screens the selection or whole text, or on settings the settings text. Paste
        /// appends or inserts the clipboard. OK finishes the current screen and close cancels it,
        /// closes the dialog tab, or asks to quit.
        /// </summary>
        private void toolBar_ButtonClick(object sender, mgsToolbarButton btn)
        {
            if (btn.FunctionName=="INTF_CONTACTLIST")
            {
                if (FormStatus==mgsInterfaceStatus.Normal)
                    this.tabControl.SelectedIndex = 0;
            }

            if (btn.FunctionName=="INTF_INFO")
            {
                this.infoTabButton_Click(sender, new EventArgs());
            }
            if (btn.FunctionName=="INTF_COPY")
            {
                if ((FormStatus==mgsInterfaceStatus.Normal)&(this.tabControl.SelectedIndex>0))
                {
                    try
                    {
                        if (tabControl.Selected.Tag.GetType()!=typeof(ContactItem))
                            return;
                        ContactItem owner = (ContactItem)this.tabControl.GetItem(this.tabControl.SelectedIndex).Tag;
                        ContactIFace cif = (ContactIFace)owner["interface"];
                        if (cif==null)
                            return;
                        if (cif.stb.SelectionLength>0)
                        {
                            mgsClipboard.Text = cif.stb.SelectedText;
                        }
                        else
                        {
                            string tmpclipboardtx = cif.dialog.messagelog.SelectedText;
                            if (tmpclipboardtx!=null)
                                mgsClipboard.Text = tmpclipboardtx;
                            cif.dialog.messagelog.SelectedText = string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }
                if ((FormStatus==mgsInterfaceStatus.AddContact)||
                    (FormStatus==mgsInterfaceStatus.AddGroup)||
                    (FormStatus==mgsInterfaceStatus.RenameContact)||
                    (FormStatus==mgsInterfaceStatus.RenameGroup))
                {
                    if (cTextBox.SelectionLength>0)
                        mgsClipboard.Text = cTextBox.SelectedText;
                    else
                        mgsClipboard.Text =cTextBox.Text;
                }
                if (FormStatus == mgsInterfaceStatus.Settings)
                {
                    mgsClipboard.Text = this.cfview.treeSettings.Text;
                }

            }
            if (btn.FunctionName=="INTF_PASTE")
            {
                switch (this.FormStatus)
                {
                    case mgsInterfaceStatus.Normal:
                        this.PasteTextToSendTB();
                        break;
                    case mgsInterfaceStatus.Settings:
                        this.cfview.treeSettings.Text = this.cfview.treeSettings.Text+mgsClipboard.Text;
                        break;
                }
                if ((FormStatus==mgsInterfaceStatus.AddContact)||
                    (FormStatus==mgsInterfaceStatus.AddGroup)||
                    (FormStatus==mgsInterfaceStatus.RenameContact)||
                    (FormStatus==mgsInterfaceStatus.RenameGroup))
                {
                    cTextBox.Text = cTextBox.Text + mgsClipboard.Text;
                }
            }
            if (btn.FunctionName=="INTF_OK")
            {
                if (FormStatus!=mgsInterfaceStatus.Normal)
                {
                    if (FormStatus == mgsInterfaceStatus.Settings)
                    {
                        this.HideSettings();
                    }
                    else if (FormStatus==mgsInterfaceStatus.AddContact)
                    {
                        this.addcontact_button_Click(null, null);
                    }
                    else if ((FormStatus == mgsInterfaceStatus.RenameContact)|(FormStatus == mgsInterfaceStatus.RenameGroup))
                    {
                        this.RenameContact();
                    }
                    else if (FormStatus == mgsInterfaceStatus.AddGroup)
                    {
                        this.CreateGroup();
                    }
                    else if (FormStatus == mgsInterfaceStatus.About)
                    {
                        this.CloseAboutMainStatus();
                    }
                    else if (FormStatus==mgsInterfaceStatus.SelectByImages)
                    {
                        this.onCloseSelectDialog(true);
                        this.SetNormalStatus();
                    }
                }
            }
            // On the welcome screen, or the contacts tab of the Normal screen, close asks to quit;
            // on a dialog tab it closes that tab.
            if (btn.FunctionName=="INTF_CLOSEWIN")
            {
                if (FormStatus==mgsInterfaceStatus.SplashScreen)
                {
                    this.CloseForm();
                    return;
                }
                else if (FormStatus==mgsInterfaceStatus.Normal)
                {
                    if (this.tabControl.SelectedIndex==0)
                    {
                        this.CloseForm();
                        return;
                    }
                    this.closeTabButton_Click(sender, new EventArgs());
                    return;
                }
                else if (FormStatus == mgsInterfaceStatus.Settings)
                {
                    CloseSettings();
                }
                else if (FormStatus == mgsInterfaceStatus.AddContact)
                {
                    CloseAddContactStatus();
                }
                else if (FormStatus == mgsInterfaceStatus.AddGroup)
                {
                    CloseAddContactStatus();
                }
                else if (FormStatus == mgsInterfaceStatus.RenameContact)
                {
                    CloseAddContactStatus();
                }
                else if (FormStatus == mgsInterfaceStatus.RenameGroup)
                {
                    CloseAddContactStatus();
                }
                else if (FormStatus == mgsInterfaceStatus.About)
                {
                    this.CloseAboutMainStatus();
                }
                else if(FormStatus==mgsInterfaceStatus.SelectByImages)
                {
                    this.onCloseSelectDialog(false);
                    this.SetNormalStatus();
                }
            }
        }

        /// <summary>
        /// Releases what the window owns: every stored balloon, the log control of each contact tab
        /// and the tree.
        /// </summary>
        private void gsForm_Closed(object sender, System.EventArgs e)
        {
            // Close all dialogs
            foreach (Notification n in baloons.Values)
            {
                n.Dispose();
            }
            for (int i = 0; i < this.tabControl.ItemsCount(); i++)
            {
                mgsTabItem tItem = this.tabControl.GetItem(i);
                if ((tItem.Tag!=null)&&(tItem.Tag.GetType()==typeof(ContactItem)))
                {
                    ContactItem ci = (ContactItem)tItem.Tag;
                    ContactIFace ciface = (ContactIFace)ci["interface"];
                    if ((ciface!=null)&&(ciface.dialog!=null))
                    {
                        ciface.dialog.messagelog.getControl().Dispose();
                    }
                }
            }
            this.treeView.Dispose();
        }

        /// <summary>
        /// Asks to quit with No as default. On Yes it sets _mchat_stopping so plugin shutdown
        /// doesn't reload the tree, stops plugins, saves the config, clears the close guard and
        /// closes; gsForm_Closing then saves the contacts.
        /// </summary>
        void CloseForm()
        {
            DialogResult r = MessageBox.Show(ConfigParser.Instance.GetLangValue("shutdown"), ConfigParser.Instance.GetLangValue("exit"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r == DialogResult.Yes)
            {
                this._mchat_stopping = true;
                // stop plugins
                Global.Plugins.StopPlugins();
                ConfigParser.Instance.Save();
                this._cancel_form_close = false;
                this.Close();
            }
        }

        /// <summary>
        /// Adds a contact from the add-contact screen. The ID is lowercased, ICQ IDs must parse as
        /// a 64-bit number, and any exception from Global.Contacts.Add is reported as an existing
        /// contact. The new contact gets a visible node at the tree root, plugins are told, the
        /// screen closes and the list is saved. An empty ID does nothing.
        /// </summary>
        private void addcontact_button_Click(object sender, System.EventArgs e)
        {
            // Add contact dialog.
            TextBox t = cTextBox;

            ContactItem ci = new ContactItem();
            ci.ID = t.Text.ToLower();
            ci.options["Proto"] = proto.Text;
            ci.owner = (mChatProtocolPlugin)Global.InstalledProtocols[proto.Text];
            
            
            if (ci.ID!=string.Empty)
            {
                if (proto.Text == "ICQ")
                {
                    try
                    {
                        Int64 iu = Convert.ToInt64(ci.ID);
                    }
                    catch
                    {
                        MessageBox.Show(ConfigParser.Instance.GetLangValue("[sys]baduin"));
                        return;
                    }
                }

                try
                {
                    Global.Contacts.Add(ci);
                }
                catch
                {
                    MessageBox.Show("exist");
                    return;
                }
                
                ContactIFace cif = new ContactIFace();
                ci["interface"] = cif;
                cif.Visible = true;
                
                ci.DisplayName = ci.ID;
                mgsViewTreeNode tn_new = new mgsViewTreeNode();
                this.treeView.Nodes.Add(tn_new);
                tn_new.ImageIndex = (int)ci.status+ci.ImageIndex;
                tn_new.Tag = ci;
                tn_new.Text = ci.DisplayName;
                
                cif.node = tn_new;
                

                Global.NotifyQueue.onAddContact(ci);
                
                CloseAddContactStatus();

                if (ConfigParser.Instance.settings_contactsdb == String.Empty)
                    Global.Contacts.Save(ConfigParser.Instance.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
                else
                    Global.Contacts.Save(ConfigParser.Instance.settings_contactsdb, this.interface_save_autoadded);


                this.treeView.RefreshItems();
            }
        }

        /// <summary>
        /// A tap inside the status text on the welcome screen opens settings on the first run,
        /// otherwise asks every installed protocol to connect.
        /// </summary>
        private void gsForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int bottom = text_rect.Top+text_rect.Height;
            int right = text_rect.Left+text_rect.Width;
            if ((e.X>=text_rect.Left)&(e.X<=right)&(e.Y>=text_rect.Top)&(e.Y<=bottom))
            {
                if (ConfigParser.Instance.isFirstRun)
                {
                    this.FormStatus = mgsInterfaceStatus.Settings;
                    this.ShowSettings();
                    return;
                }
                IDictionaryEnumerator cEnum = Global.InstalledProtocols.GetEnumerator();
                while (cEnum.MoveNext())
                {
                    mChatProtocolPlugin mc = (mChatProtocolPlugin)cEnum.Value;
                    mc.Connect();
                }
            }
        }

        /// <summary>
        /// Marks a protocol's contacts offline with notifications suppressed, reloads and saves the
        /// tree, then copies each contact tab's icon from its node; the old notify state is
        /// restored at the end.
        /// </summary>
        void SetOfflineStatusInList(string protocol)
        {               
            // Вырубаем нотифай на статус при отправке всех счастливых что отвалились :)
            bool olddisable = this.disable_notify;
            this.disable_notify = true;
            Global.Contacts.SetStatus(protocol, mChatProtocolStatus.Offline);
            this.icqNotify_refreshlist(protocol);
            for (int i=1;i<this.tabControl.ItemsCount();i++)
            {
                mgsTabItem ti = this.tabControl.GetItem(i);
                if ((ti.Tag!=null)&&(ti.Tag.GetType()==typeof(ContactItem)))
                {
                    ContactItem ci = (ContactItem)ti.Tag;
                    object o_ts = ci["interface"];
                    if (o_ts!=null)
                    {
                        ContactIFace ts = (ContactIFace)o_ts;
                        if (ts.node!=null)
                        {
                            ti.ImageIndex = ts.node.ImageIndex;
                        }
                    }

                }
            }

            this.disable_notify = olddisable;
        }

        /// <summary>
        /// Creates a group named by the text box; an existing name shows a message. The id comes
        /// from incrementing settings_max_contact_id, the node starts collapsed, and the
        /// move-to-group menu is rebuilt before the screen closes.
        /// </summary>
        private void CreateGroup()
        {
            string nt = cTextBox.Text;
            object ot = mChat.Core.Global.Contacts.Groups[nt];
            if (ot!=null)
            {
                MessageBox.Show("exist");
                return;
            }
            
            ConfigParser.Instance.settings_max_contact_id++;
            UInt64 newid = (UInt64)ConfigParser.Instance.settings_max_contact_id;
            GroupNode gnew = cl.AddNewGroup(cTextBox.Text, newid);
            mChat.Core.Global.Contacts.Groups.Add(nt, gnew);
            this.treeView.Nodes.Add(gnew.tn);
            gnew.tn.Collapsed = true;
            
            this.MoveToGroupMI.MenuItems.Clear();
            this.CreateMoveToGroupMenu(MoveToGroupMI);
            CloseAddContactStatus();

            this.treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Removes a contact's tab, tree node and list entry in that order; a contact without
        /// interface data or without a node returns before anything is removed from
        /// Global.Contacts.
        /// </summary>
        private void DeleteContact(ContactItem ci)
        {
            ContactIFace ciface = (ContactIFace)ci["interface"];
            if (ciface==null)
                return;
            if (ciface.tb!=null)
                this.tabControl.RemoveItem(ciface.tb);
            mgsViewTreeNode np = ciface.node;
            if (np==null)
                return;

            this.treeView.Nodes.Remove(np);
            this.treeView.RefreshItems();
            Global.Contacts.Remove(ci);
        }

        /// <summary>
        /// Shows a balloon for an incoming message unless notifications are suppressed: bold
        /// underlined sender, the first 100 characters of the text, a reply link carrying the
        /// sender's FullID and a close link, all HTML-encoded. It shows for 10 seconds and is
        /// stored in baloons under its hash code.
        /// </summary>
        private void CreateNotification(mChatMessage msg)
        {
            if (this.disable_notify)
                return;
                Notification n;
                n = new Notification();
            string fmt_before_send = "<b><u>{0}</u></b><br>{1}<hr><a href=\"{2}\">{3}</a>&nbsp&nbsp&nbsp<a href=close>{4}</a>";
                                       
                
            string ntfy_text = msg.msgtext;
            if (ntfy_text.Length>100)
                ntfy_text = ntfy_text.Substring(0,100);
            
            
            string caption = String.Format(fmt_before_send, new object[]{HtmlEncode(msg.frommsg.DisplayName), HtmlEncode(ntfy_text), HtmlEncode(msg.frommsg.FullID), ConfigParser.Instance.GetLangValue("[nt]reply"), ConfigParser.Instance.GetLangValue("[nt]close")});
                
            n.InitialDuration=10;
            n.Text = caption;
            n.Icon = null;
            baloon_icon = Global.Images.getIconByName("INTF_MESSAGE");
            if (baloon_icon!=null)
            {
                // Each balloon gets its own copy of the icon, so disposing one balloon doesn't
                // affect the shared icon.
                n.Icon = (Icon)baloon_icon.Clone();
            }

            n.ResponseSubmitted+=new ResponseSubmittedEventHandler(notify_ResponseSubmitted);
            n.BalloonChanged+=new BalloonChangedEventHandler(notify_BalloonChanged);
                
            n.Visible=true;
            baloons.Add(n.GetHashCode(), n);
        }

        /// <summary>
        /// Null becomes an empty string. Ampersands are replaced first so the entities added after
        /// aren't escaped again: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private static string HtmlEncode(string text)
        {
            if (text==null)
                return string.Empty;
            return text.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");
        }

        /// <summary>
        /// Get internal protocol status string
        /// </summary>
        /// <param name="status">Status</param>
        /// <returns>String constant</returns>
        private string GetStatusString(mChatProtocolStatus status)
        {
            // Looks up the language text under "[ST]" followed by the status name from
            // Global.StatusString.
            return (ConfigParser.Instance.GetLangValue("[ST]"+Global.StatusString[(int)status]));
        }

        #region explicit // partial properties

        /// <summary>
        /// The contact of the selected dialog tab, or null on the contacts tab, on a tab with
        /// another tag, or on any screen other than Normal.
        /// </summary>
        public override ContactItem CurrentContact
        {
            get 
            {
                if (this.FormStatus==mgsInterfaceStatus.Normal)
                {
                    if (this.tabControl.SelectedIndex>0)
                    {
                        mgsTabItem ti = this.tabControl.GetItem(this.tabControl.SelectedIndex);
                        if (ti.Tag!=null)
                        {
                            if (ti.Tag.GetType()!=typeof(ContactItem))
                                return null;
                            return (ContactItem)ti.Tag;
                        }
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// Adds a plain tab for a plugin and returns it as the area to fill.
        /// </summary>
        public override Control CreateUserArea(string areaname)
        {
            return this.tabControl.AddItem(areaname, Color.Silver);
        }

        public override void CloseUserArea(Control area)
        {
            base.CloseUserArea (area);
        }
    }
}
