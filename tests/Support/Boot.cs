// Shared boot helper: starts the program the way Main does (Global.InitCore on an STA thread:
// splash, interface library by reflection, gsForm, Load -> LoadPlugins -> contacts) and lets a
// test work with it on the UI thread. Usage:
//
//   var form = Boot.Start(new Dictionary<string, string> { { "interface_disablewelcomescreen", "True" } });
//   Boot.Ui(() => form.OpenMsgTab(ci, true));           // run on the UI thread and wait
//   int n = Boot.Ui(() => form.tabControl.Count);        // same, with a result
//   Assert.True(Boot.WaitFor(() => form.tabControl.Count == 2));   // poll (on the UI thread)
//   Boot.Answer(DialogResult.Yes);                       // answer the next MessageBox (else: No)
//   Assert.Contains("exist", Boot.Boxes());              // texts of the MessageBoxes shown so far
//   Boot.Start(otherKeys, keepContacts: true);           // restart with another config
//   Boot.Start(keys, beforeStart: () => Global.NotifyQueue.OnAddContact += h);   // hook in first
//   Boot.Start(null);                                    // no Jaltevo.config: the first run
//   Boot.Stop();                                         // stop plugins, close the window
//
// Start always begins afresh: it stops a running program, resets the program's statics (Global,
// ConfigParser.Instance), writes <app>Jaltevo.config from the given keys only (the program fills in
// its defaults; null: no file), removes <app>contacts.cdb unless keepContacts, runs beforeStart
// (after the reset, before InitCore) and returns once gsForm's Load has finished (a start that
// fails throws, with the program's message). Exceptions the UI thread does not handle are kept in
// Boot.Errors. The program's folder is the test output folder (a copy of app/); run the tests with
// MONO_IOMAP=all, like the program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Evteto.Interface;
using mChat.Core;

namespace Tests.Support
{
    public static class Boot
    {
        public static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        static readonly List<string> MessageBoxes = new List<string>();
        public static readonly List<Exception> Errors = new List<Exception>();

        static readonly Queue<DialogResult> answers = new Queue<DialogResult>();
        static readonly AutoResetEvent startRequest = new AutoResetEvent(false);
        static readonly ManualResetEvent loaded = new ManualResetEvent(false);
        static readonly ManualResetEvent exited = new ManualResetEvent(true);
        static Thread uiThread;
        static bool running;

        public static gsForm Form
        {
            get { return (gsForm)Global.MainForm; }
        }

        public static string ConfigFile
        {
            get { return AppPath + "Jaltevo.config"; }
        }

        public static gsForm Start(IDictionary<string, string> config, bool keepContacts = false, Action beforeStart = null)
        {
            Stop();
            lock (MessageBoxes) { MessageBoxes.Clear(); answers.Clear(); }
            lock (Errors) Errors.Clear();

            StringBuilder sb = new StringBuilder();
            if (config != null)
            {
                foreach (KeyValuePair<string, string> kv in config)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                File.WriteAllText(ConfigFile, sb.ToString(), new UTF8Encoding(false));
            }
            else if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
            if (!keepContacts && File.Exists(AppPath + "contacts.cdb"))
                File.Delete(AppPath + "contacts.cdb");

            ResetStatics();
            Global.NotifyQueue.OnAfterInitPlugins += delegate (object o)
            {
                if ((o as string) == "interface")
                    loaded.Set();
            };
            if (beforeStart != null)
                beforeStart();
            GC.KeepAlive(typeof(gsForm));   // the interface library is loaded once, from the app folder

            loaded.Reset();
            exited.Reset();
            EnsureUiThread();
            running = true;
            startRequest.Set();
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!loaded.WaitOne(100))
            {
                bool failed;
                lock (Errors) failed = Errors.Count > 0;
                if (failed || exited.WaitOne(0) || DateTime.Now > end)
                {
                    string why = "the program did not start: " + string.Join(" | ", Boxes()) + " " + string.Join(" | ", Errors.ConvertAll(e => e.ToString()).ToArray());
                    Stop();
                    throw new InvalidOperationException(why);
                }
            }
            // Load ends with CloseSplash, which may run queued calls before it is done: wait for it
            FieldInfo splash = typeof(Global).GetField("splash", BindingFlags.Static | BindingFlags.NonPublic);
            WaitFor(() => splash.GetValue(null) == null, 10000);
            return Form;
        }

        /// <summary>
        /// Stops the plugins and closes the main window as the program's exit does, without its
        /// confirmation box; waits until InitCore has returned.
        /// </summary>
        public static void Stop()
        {
            if (!running)
                return;
            running = false;
            try
            {
                Ui(() =>
                {
                    try
                    {
                        Global.Plugins.StopPlugins();
                        ConfigParser.Instance.Save();
                        typeof(gsForm).GetField("_cancel_form_close", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, false);
                        Form.Close();
                    }
                    finally
                    {
                        if (!Form.IsDisposed)
                            Application.ExitThread();   // a window that failed to load may not close
                    }
                });
            }
            catch (Exception)
            {
            }
            exited.WaitOne(30000);
        }

        /// <summary>True while the program's message loop runs (false after the window was closed).</summary>
        public static bool Running
        {
            get { return running && !exited.WaitOne(0); }
        }

        public static void Ui(Action action)
        {
            Ui<object>(() => { action(); return null; });
        }

        public static T Ui<T>(Func<T> func)
        {
            T result = default(T);
            Exception error = null;
            Form.Invoke((MethodInvoker)delegate
            {
                try { result = func(); }
                catch (Exception e) { error = e; }
            });
            if (error != null)
                throw new TargetInvocationException("on the UI thread: " + error.Message, error);
            return result;
        }

        /// <summary>Polls the condition on the UI thread until it holds or the time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                bool holds;
                try
                {
                    holds = Running ? Ui(condition) : condition();
                }
                catch (InvalidOperationException)   // the window is gone (the program is exiting)
                {
                    holds = condition();
                }
                if (holds)
                    return true;
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
        }

        /// <summary>The answer for the next MessageBox the program shows (any thread).</summary>
        public static void Answer(DialogResult result)
        {
            lock (MessageBoxes) answers.Enqueue(result);
        }

        public static string[] Boxes()
        {
            lock (MessageBoxes) return MessageBoxes.ToArray();
        }

        /// <summary>
        /// The test runner may run the assemblies from shadow copies: the native stand-in
        /// (libcoredll.so) is linked next to each copy, where Mono looks for it. A program still
        /// running when the tests end is stopped.
        /// </summary>
        static Boot()
        {
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) => CopyNative(e.LoadedAssembly);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();   // the runner unloads the tests: end the program first
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                CopyNative(a);
        }

        static void CopyNative(Assembly a)
        {
            try
            {
                string dir = Path.GetDirectoryName(a.Location);
                string lib = AppPath + "libcoredll.so";
                if (File.Exists(lib) && !File.Exists(Path.Combine(dir, "libcoredll.so")) && a.Location.Contains("/shadow/"))
                    symlink(lib, Path.Combine(dir, "libcoredll.so"));   // one library (one state) for all
            }
            catch (Exception)
            {
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int symlink(string target, string linkPath);

        static void ResetStatics()
        {
            Global.NotifyQueue = new mChatNotifyQueue();
            Global.Plugins = new mChatPluginLoader();
            Global.Images = new ImageStore();
            Global.MainForm = null;
            Global.MainToolBar = null;
            Global.ConnectMenu = new Hashtable();
            Global.InstalledProtocols = new Hashtable();
            Global.Contacts = new ContactList2();
            Global.RegisteredDialogs = new mChatRegisteredDialogCollection();
            foreach (FieldInfo f in typeof(ConfigParser).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType == typeof(ConfigParser))
                    f.SetValue(null, null);
        }

        static void EnsureUiThread()
        {
            if (uiThread != null)
                return;
            uiThread = new Thread(UiLoop);
            uiThread.IsBackground = true;
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        static void UiLoop()
        {
            Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
            while (true)
            {
                startRequest.WaitOne();
                System.Windows.Forms.Timer boxWatch = new System.Windows.Forms.Timer();
                boxWatch.Interval = 50;
                boxWatch.Tick += delegate { WatchMessageBoxes(); };
                boxWatch.Start();
                try
                {
                    Global.InitCore();
                }
                catch (Exception e)
                {
                    lock (Errors) Errors.Add(e);
                }
                boxWatch.Dispose();
                running = false;
                exited.Set();
            }
        }

        static readonly List<Form> answered = new List<Form>();

        /// <summary>
        /// Finds open MessageBox windows (on any thread), keeps their text and closes each with
        /// the queued answer, or No when none is queued.
        /// </summary>
        static void WatchMessageBoxes()
        {
            Form[] forms;
            try
            {
                forms = new Form[Application.OpenForms.Count];
                ((ICollection)Application.OpenForms).CopyTo(forms, 0);
            }
            catch
            {
                return;
            }
            foreach (Form f in forms)
            {
                if (f == null || !f.GetType().Name.Contains("MessageBox") || answered.Contains(f) || !f.IsHandleCreated || !f.Visible)
                    continue;   // a box not shown yet (on another thread) is answered at a later tick
                answered.Add(f);
                DialogResult r = DialogResult.No;
                lock (MessageBoxes)
                {
                    MessageBoxes.Add(MessageBoxText(f));
                    if (answers.Count > 0)
                        r = answers.Dequeue();
                }
                Form box = f;
                box.BeginInvoke((MethodInvoker)delegate { box.DialogResult = r; box.Close(); });
            }
            answered.RemoveAll(x => x.IsDisposed);
        }

        static string MessageBoxText(Form f)
        {
            for (Type t = f.GetType(); t != null && t != typeof(Form); t = t.BaseType)
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (fi.FieldType == typeof(string) && fi.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string s = fi.GetValue(f) as string;
                        if (!string.IsNullOrEmpty(s))
                            return s;
                    }
            return f.Text;
        }
    }
}
