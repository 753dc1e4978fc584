/*
 * Talks to a web service in two steps on background threads. It first logs in with the stored
 * credentials and keeps the returned session code, and then, if login succeeded, sends the stored
 * URL with that session. Login reports through OnResult, which StoreURL hooks to start the second
 * request. The second request reports its success as a bool through OnEvteto. Both requests read
 * the service address from configuration and expect a reply of the form status|value.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using System.Security;
using mChat.Core;
using mChat.Net;

namespace Evteto.Interface
{
	public class mgsEvtetoConnector
	{
		private	string evteto_url = String.Empty;
		private string evteto_code = String.Empty;

		private string evteto_login;
		private string evteto_password;

		private string auth_code = String.Empty;
		/// <summary>
		/// Written by the worker threads and read by the OnResult handler to decide whether to go
		/// on to the store step.
		/// </summary>
		private bool evteto_res = false;
		private bool auth_ok = false;

		public event System.EventHandler OnResult;

		public event mChatEvent OnEvteto;

		public mgsEvtetoConnector(string login, string pass)
		{
			// Sets a process-wide certificate policy, so it applies to every web request made
			// through ServicePointManager, not only these.
			ServicePointManager.CertificatePolicy = new MyCertPolicy();
			evteto_login = login;
			evteto_password = pass;

		}

		public void StoreURL(string URL)
		{
			this.evteto_url = URL;
			// The handler is attached before the login thread starts, so it is in place when
			// OnResult fires.
			this.OnResult += new EventHandler(mgsEvtetoConnector_OnResult);
			this.AuthOnEvteto();
		}	

		private void mgsEvtetoConnector_OnResult(object sender, EventArgs e)
		{
			if (evteto_res)
			{
				// Removing with a new delegate works because delegates to the same method on the
				// same object compare equal; this stops a later login result from starting the
				// store step again.
				this.OnResult -= new EventHandler(mgsEvtetoConnector_OnResult);
				Thread StoreURLThread = new Thread( new ThreadStart( this.StoreURL ) );
				StoreURLThread.Start();
			}
		}

		private void StoreURL()
		{
			string URL = 
				ConfigParser.Instance.ReadConfigValue("interface_evteto_url", "https://login.example/jaltevo_con.php")+"?opcode=103&session_id={0}&url={1}";

			// Cleared first, so a non-OK status, a malformed reply or an exception all report
			// false.
			this.evteto_res = false;

			URL = String.Format(URL, this.auth_code, HttpUtility.UrlEncode(evteto_url));
			WebRequest wrq = WebRequest.Create(URL);
			try
			{
				using (HttpWebResponse wrs = (HttpWebResponse)wrq.GetResponse())
				if (wrs.StatusCode == HttpStatusCode.OK)
				{
					Stream response_stream = wrs.GetResponseStream();
					string response = new StreamReader( response_stream, System.Text.Encoding.ASCII ).ReadToEnd();
					wrs.Close();
					string[] parse = response.Split('|');
					if (parse.Length == 2)
					{
						if (parse[0] == "OK")
						{
							this.evteto_res = true;
						}
						if (parse[0] == "ERROR")
						{
							this.evteto_res = false;
							this.evteto_code = parse[1];
						}                
					}
				}
			}catch{
				this.evteto_res = false;
			}
			// Raised on the worker thread, so any handler that touches Windows Forms controls has
			// to marshal back to the UI thread.
			if (OnEvteto!=null) OnEvteto(this.evteto_res);

		}

		public void AuthOnEvteto()
		{
			Thread AuthOnEvtetoThread = new Thread( new ThreadStart( this._AuthOnEvteto ) );
			AuthOnEvtetoThread.Start();

		}

		private void _AuthOnEvteto()
		{
			string URL = 
				ConfigParser.Instance.ReadConfigValue("interface_evteto_url", "https://login.example/jaltevo_con.php")+"?opcode=101&uname={0}&password={1}";
			string jaltevo_id = ConfigParser.Instance["update_id"];
			// An optional configuration value added before formatting; the login and password fill
			// the two placeholders in URL-encoded form.
			if (jaltevo_id != null) URL = URL+"&jaltevo_id="+jaltevo_id;

			URL = String.Format(URL, HttpUtility.UrlEncode(evteto_login), 
								 HttpUtility.UrlEncode(evteto_password));
			this.evteto_res = false;
			WebRequest wrq = WebRequest.Create( URL );

			try{
				using (HttpWebResponse wrs = (HttpWebResponse)wrq.GetResponse())
				if (wrs.StatusCode == HttpStatusCode.OK)
				{
					Stream response_stream = wrs.GetResponseStream();
					string response = new StreamReader( response_stream, System.Text.Encoding.ASCII ).ReadToEnd();
					wrs.Close();
					// The reply must split into exactly two parts: "OK|abc" stores abc as the
					// session code, while "OK|a|b" has three parts and leaves the result false.
					string[] parse = response.Split('|');
					if (parse.Length == 2)
					{
						if (parse[0] == "OK")
						{
							auth_code = parse[1];
							this.evteto_res = true;
						}
						if (parse[0] == "ERROR")
						{
							this.evteto_res = false;
							this.evteto_code = parse[1];
						}                
					}
				}
			}catch
			{
				this.evteto_res = false;
			}
			if (OnResult != null)
				OnResult(this, new EventArgs());
		}
		
	}

	class MyCertPolicy : ICertificatePolicy
	{
		public bool CheckValidationResult(ServicePoint srvPoint,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			WebRequest request, int certificateProblem) 
		{
			// Accepts a certificate only when the reported problem code is zero.
			return certificateProblem == 0;
		}
	}
}
