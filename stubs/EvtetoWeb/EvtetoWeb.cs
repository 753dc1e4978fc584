/*
 * Stand-in for the program's two web services, as one small HTTP server on 127.0.0.1:
 *   /jaltevo_con.php  the bookmark service (mgsEvtetoConnector):
 *       opcode=101&uname=&password=[&jaltevo_id=]  log in with an account of this server:
 *                                                  "OK|<session id>" or "ERROR|1"
 *       opcode=103&session_id=&url=                 store the URL for that session's user:
 *                                                  "OK|<count of the user's URLs>" or "ERROR|2"
 *   /checkinstall.php  the update check (gsForm): os=wm&version=...[&nocache=<install id>]
 *                      answers "<install id>|<latest version>", a new install id when none known
 *                      is given.
 * The program reaches it through the config keys interface_evteto_url and interface_update_url.
 * With Chunked set, replies are sent chunked, with no content length.
 * Start: EvtetoWeb.exe [port] [user:password ...] [--version 1.07w]
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace EvtetoWeb
{
    public class EvtetoWebServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> accounts = new Dictionary<string, string>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> urls = new Dictionary<string, List<string>>();
        private readonly List<string> installs = new List<string>();
        private readonly List<string> versionQueries = new List<string>();
        private readonly object sync = new object();
        private Thread thread;
        private int nextId = 1;

        public int Port { get; private set; }

        /// <summary>The version the update check reports as the latest.</summary>
        public string LatestVersion = "1.06w";

        /// <summary>Send replies chunked, with no content length.</summary>
        public bool Chunked;

        public EvtetoWebServer(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public void AddAccount(string user, string password)
        {
            lock (sync) accounts[user] = password;
        }

        public string[] Urls(string user)
        {
            lock (sync)
            {
                List<string> l;
                return urls.TryGetValue(user, out l) ? l.ToArray() : new string[0];
            }
        }

        public string[] Installs
        {
            get { lock (sync) return installs.ToArray(); }
        }

        /// <summary>The "version" values the update check was asked with.</summary>
        public string[] VersionQueries
        {
            get { lock (sync) return versionQueries.ToArray(); }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string reply;
            int status = 200;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                System.Collections.Specialized.NameValueCollection q = ctx.Request.QueryString;
                if (path.EndsWith("/jaltevo_con.php"))
                    reply = Bookmarks(q);
                else if (path.EndsWith("/checkinstall.php"))
                    reply = CheckInstall(q);
                else
                {
                    status = 404;
                    reply = "not found";
                }
            }
            catch (Exception e)
            {
                status = 500;
                reply = e.Message;
            }
            byte[] body = Encoding.ASCII.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/plain";
            if (Chunked)
                ctx.Response.SendChunked = true;
            else
                ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private string Bookmarks(System.Collections.Specialized.NameValueCollection q)
        {
            lock (sync)
            {
                if (q["opcode"] == "101")
                {
                    string user = q["uname"] ?? string.Empty;
                    string pass;
                    if (!accounts.TryGetValue(user, out pass) || pass != q["password"])
                        return "ERROR|1";
                    string sid = Guid.NewGuid().ToString("N");
                    sessions[sid] = user;
                    return "OK|" + sid;
                }
                if (q["opcode"] == "103")
                {
                    string user;
                    if (q["session_id"] == null || !sessions.TryGetValue(q["session_id"], out user))
                        return "ERROR|2";
                    if (string.IsNullOrEmpty(q["url"]))
                        return "ERROR|3";
                    List<string> l;
                    if (!urls.TryGetValue(user, out l))
                        urls[user] = l = new List<string>();
                    l.Add(q["url"]);
                    return "OK|" + l.Count;
                }
                return "ERROR|0";
            }
        }

        private string CheckInstall(System.Collections.Specialized.NameValueCollection q)
        {
            lock (sync)
            {
                // Only version and nocache are read from the query. The os parameter is never
                // checked, and every caller gets the same fixed LatestVersion whatever version it
                // reports.
                versionQueries.Add(q["version"]);
                string id = q["nocache"];
                if (id == null || !installs.Contains(id))
                {
                    id = (nextId++).ToString();
                    installs.Add(id);
                }
                return id + "|" + LatestVersion;
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8088;
            EvtetoWebServer s = new EvtetoWebServer(port);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--version" && i + 1 < args.Length)
                    s.LatestVersion = args[++i];
                else if (args[i].Contains(":"))
                    s.AddAccount(args[i].Substring(0, args[i].IndexOf(':')), args[i].Substring(args[i].IndexOf(':') + 1));
            }
            s.Start();
            Console.WriteLine("EvtetoWeb listening on " + s.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
