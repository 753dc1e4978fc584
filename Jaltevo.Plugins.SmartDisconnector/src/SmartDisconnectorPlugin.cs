/*
 * Watches the device battery and, when the device runs on battery at or below a configured
 * percentage, disconnects every connected protocol and shows a summary box. Start attaches the
 * timer handler and calls ReadConfig, which clamps the check interval and threshold and turns the
 * timer on or off from the smartdiscon setting. Each tick starts a below-normal-priority thread
 * running BatteryCheck, so the native power query and the disconnects run off the timer's thread.
 * BatteryCheck reads the battery state through GetSystemPowerStatusEx2 into a sequential-layout
 * class. The settings page built by StartConfig offers the same keys and defaults that ReadConfig
 * reads.
 */
using System;
using mChat.Core;
using System.Windows.Forms;
using System.Threading;
using mChat.Controls;
using System.Runtime.InteropServices;
using mgsView = mChat.Controls.mgsView;

namespace Jaltevo.Plugins.SmartDisconnector
{
    public class SmartDisconnectorPlugin : mChatPlugin, mChatConfigControlPlugin
    {
        /// <summary>
        /// Values compared with SYSTEM_POWER_STATUS_EX2.BatteryChemistry in BatteryCheck to pick
        /// the label shown in the message box.
        /// </summary>
        private const byte BATTERY_CHEMISTRY_ALKALINE = 1;
        private const byte BATTERY_CHEMISTRY_NICD = 2;
        private const byte BATTERY_CHEMISTRY_NIMH = 3;
        private const byte BATTERY_CHEMISTRY_LION = 4;
        private const byte BATTERY_CHEMISTRY_LIPOLY = 5;
        private const byte BATTERY_CHEMISTRY_ZINCAIR = 6;

        /// <summary>
        /// Battery percentage at or below which BatteryCheck disconnects; ReadConfig keeps it
        /// within 1 to 30.
        /// </summary>
        private byte DisconnectAt = 1;
        private System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer();
        public SmartDisconnectorPlugin() { }
        /// <summary>
        /// Lock object for BatteryCheck, so that a tick arriving while an earlier check still holds
        /// it skips that round.
        /// </summary>
        private string MonitorStr = "4Monitor";
        #region Implementing API
        public void Start()
        {
            // Starting interval only; ReadConfig below replaces it with the configured value.
            tmr.Interval = 60000;
            tmr.Tick += new EventHandler(tmr_Tick);
            // Runs after the Tick handler is attached, because ReadConfig may enable the timer.
            ReadConfig();
        }
        public object ProcessCommand(object command)
        {
            return null;
        }
        public void Stop()
        {
            // Stops ticks before the handler is removed; a check thread that is already running
            // still completes.
            if (tmr.Enabled) tmr.Enabled = false;
            tmr.Tick -= new EventHandler(tmr_Tick);
        }
        public string Name()
        {
            return "SmartDisconnector 1.0.8 © :D";
        }
        private void tmr_Tick(object sender, EventArgs e)
        {
            Thread thr = new Thread(new ThreadStart(BatteryCheck));
            thr.Priority = ThreadPriority.BelowNormal;
            thr.Start();
            thr.IsBackground = true;
        }
        private void BatteryCheck()
        {
            try
            {
                // TryEnter does not wait: if another check holds the lock, this thread returns at
                // once without reading the battery.
                if (System.Threading.Monitor.TryEnter(MonitorStr))
                {
                    SYSTEM_POWER_STATUS_EX2 ps = new SYSTEM_POWER_STATUS_EX2();

                    // read battery state
                    if (GetSystemPowerStatusEx2(
                                    ps,
                                    (UInt32)Marshal.SizeOf(ps),
                                    false)
                        == (UInt32)Marshal.SizeOf(ps)
                        // ok
                        )
                    {
                        // Stays false unless a protocol was actually disconnected, so the message
                        // box appears only when a disconnect happened, not on every low reading.
                        bool DisconnectedSmth = false;
                        // Both conditions are needed: with DisconnectAt 5, 4% on battery
                        // disconnects, while 4% on mains power, or 6% on battery, does nothing.
                        if ((ps.ACLineStatus == 0)//Battery
                            && (ps.BatteryLifePercent <= DisconnectAt)//Battery life <= DisconnectAt
                            )
                        {
                            foreach (mChatProtocolPlugin protocol in Global.InstalledProtocols.Values)
                            {
                                if (protocol.Connected())
                                {
                                    // enables disconnect reason
                                    string DisconReason = string.Empty;
                                    // When the option is on, the reason sent with the disconnect
                                    // includes the current percentage, e.g. "(3%)"; otherwise an
                                    // empty reason is passed.
                                    if (ConfigParser.Instance.ReadBoolValue("sdisconnect_disconreason", true))
                                    {
                                        DisconReason = "SmartDisconnector: Disconnected due to low battery level (" + ps.BatteryLifePercent + "%)";
                                    }
                                    protocol.SrvDisconnect(true, DisconReason);
                                    DisconnectedSmth = true;
                                }
                            }

                        }

                        if (DisconnectedSmth)
                        {
                            // battery temperature, chemistry
                            string BatteryChemistry = string.Empty;
                            // A chemistry value that matches none of the constants leaves the
                            // string empty, so the message box leaves out the chemistry line.
                            switch (ps.BatteryChemistry)
                            {
                                case BATTERY_CHEMISTRY_ALKALINE:
                                    BatteryChemistry = "\r\nChemistry: Alkaline";
                                    break;
                                case BATTERY_CHEMISTRY_NICD:
                                    BatteryChemistry = "\r\nChemistry: Ni-Cd";
                                    break;
                                case BATTERY_CHEMISTRY_NIMH:
                                    BatteryChemistry = "\r\nChemistry: Ni-MH";
                                    break;
                                case BATTERY_CHEMISTRY_LION:
                                    BatteryChemistry = "\r\nChemistry: Li-Ion";
                                    break;
                                case BATTERY_CHEMISTRY_LIPOLY:
                                    BatteryChemistry = "\r\nChemistry: Li-Pol";
                                    break;
                                case BATTERY_CHEMISTRY_ZINCAIR:
                                    BatteryChemistry = "\r\nChemistry: Zinc-Air";
                                    break;
                            }
                            // The native value is in tenths of a degree, so 253 is shown as
                            // 25.3°C.
                            string BatteryTemperature = "\r\nTemperature: " + (ps.BatteryTemperature / 10f) + "°C";
                            MessageBox.Show("Disconnected due to Low Battery Level (" + ps.BatteryLifePercent + "%)\r\n" + BatteryChemistry + BatteryTemperature + "\r\nBackup Battery: " + ps.BackupBatteryLifePercent + "%", "Smart Disconnector");

                        }
                    }
                    // Released inside the TryEnter branch only, since the lock was taken only
                    // there; the catch below releases it if an exception skipped this line.
                    System.Threading.Monitor.Exit(MonitorStr);
                }
            }
            catch
            {
                if (System.Threading.Monitor.IsEntered(MonitorStr))
                    System.Threading.Monitor.Exit(MonitorStr);
            }
        }
        [DllImport("coredll", EntryPoint = "GetSystemPowerStatusEx2")]
        private static extern uint GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 lpSystemPowerStatus, uint dwLen, bool fUpdate);

        /// <summary>
        /// Declared as a class, not a struct, so it is passed to the native call by reference and
        /// filled in place; the field order and sizes decide Marshal.SizeOf, which BatteryCheck
        /// compares against the returned length, so adding or reordering fields breaks that check.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX2
        {
            // status
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public uint BatteryLifeTime;    // seconds
            public uint BatteryFullLifeTime;   // seconds
            public byte Reserved2;
            public byte BackupBatteryFlag;
            public byte BackupBatteryLifePercent;
            public byte Reserved3;
            public uint BackupBatteryLifeTime;   // seconds
            public uint BackupBatteryFullLifeTime;  // seconds
            public uint BatteryVoltage;
            public uint BatteryCurrent;
            public uint BatteryAverageCurrent;
            public uint BatteryAverageInterval;   // ms
            public uint BatterymAHourConsumed;
            public Int32 BatteryTemperature;  // 1/10 degrees Celsius
            public uint BackupBatteryVoltage;
            public byte BatteryChemistry;
        }
        #endregion
        #region Settings
        /// <summary>
        /// Builds the settings section with four items whose keys and defaults match what
        /// ReadConfig reads: check interval in seconds, threshold percent, whether to send a
        /// disconnect reason, and whether monitoring is on.
        /// </summary>
        public mgsViewTreeSettings_Section StartConfig(mgsTab tabControl)
        {
            mgsViewTreeSettings_Section section = new mgsViewTreeSettings_Section();
            section.name = ConfigParser.Instance.GetLangValue("[plug.sdisconnect]section");
            section.value = new string[] 
                {
                    ConfigParser.Instance.ConstructCItem(section.name, "sdisconnect_disconchecktimer", "[plug.sdisconnect]disconchecktimer", 10, mgsView.mgsViewControlTypes.Textbox,"60"),
                    ConfigParser.Instance.ConstructCItem(section.name, "sdisconnect_disconvalue", "[plug.sdisconnect]disconvalue", 10, mgsView.mgsViewControlTypes.Textbox,"1"),
                    ConfigParser.Instance.ConstructCItem(section.name, "sdisconnect_disconreason", "[plug.sdisconnect]disconreason", 10, mgsView.mgsViewControlTypes.Checkbox,"True"),
                    ConfigParser.Instance.ConstructCItem(section.name, "sdisconnect_smartdiscon", "[plug.sdisconnect]smartdiscon", 10, mgsView.mgsViewControlTypes.Checkbox,"False")
                };
            return section;
        }
        public mgsViewTreeSettings_Section MinimalConfig()
        {
            return new mgsViewTreeSettings_Section();
        }
        /// <summary>
        /// Applies the stored settings to the timer and threshold, writing corrected values back so
        /// the settings page shows the clamped numbers; it is called from Start and can be called
        /// again to apply edited values.
        /// </summary>
        public void ReadConfig()
        {
            try
            {
                // Convert.ToByte throws on non-numeric text or values outside 0 to 255, which the
                // catch turns into 60 seconds; in-range values are clamped to 10 to 60, so "5"
                // gives 10 s, "120" gives 60 s and "300" (overflow) also gives 60 s.
                byte checkTimer = Convert.ToByte(ConfigParser.Instance.ReadConfigValue("sdisconnect_disconchecktimer", "60")); // время обновления
                if (checkTimer > 60)
                {
                    ConfigParser.Instance["sdisconnect_disconchecktimer"] = "60";
                    tmr.Interval = 60 * 1000;
                }
                else if (checkTimer < 10)
                {
                    ConfigParser.Instance["sdisconnect_disconchecktimer"] = "10";
                    tmr.Interval = 10 * 1000;
                }
                else tmr.Interval = checkTimer * 1000;
            }
            catch
            {
                ConfigParser.Instance["sdisconnect_disconchecktimer"] = "60";
                tmr.Interval = 60 * 1000;
            }
            try
            {
                // Same pattern for the threshold: "0" becomes 1, "50" becomes 30, and "-1" or
                // non-numeric text throws and falls back to 1.
                DisconnectAt = Convert.ToByte(ConfigParser.Instance.ReadConfigValue("sdisconnect_disconvalue", "1"));
                if (DisconnectAt > 30)
                {
                    DisconnectAt = 30;
                    ConfigParser.Instance["sdisconnect_disconvalue"] = "30";
                }
                else if (DisconnectAt < 1)
                {
                    DisconnectAt = 1;
                    ConfigParser.Instance["sdisconnect_disconvalue"] = "1";
                }
            }
            catch
            {
                DisconnectAt = 1;
                ConfigParser.Instance["sdisconnect_disconvalue"] = "1";
            }
            // Monitoring is off by default; the timer runs only while this option is true, and
            // turning it off stops further checks.
            if (ConfigParser.Instance.ReadBoolValue("sdisconnect_smartdiscon", false))
            {
                if (!tmr.Enabled)
                    tmr.Enabled = true;
            }
            else
            {
                if (tmr.Enabled)
                    tmr.Enabled = false;
            }
        }
        public void CloseConfig()
        {

        }
        #endregion
    }
}
