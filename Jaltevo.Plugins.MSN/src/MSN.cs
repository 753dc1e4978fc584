/*
 * Drives a client session over the messenger server's line-based TCP protocol.
 * MSNClientServerConnector opens the first socket and hands it out through its event.
 * MSNLoginSequence then exchanges VER, CVR and USR over that socket through MSNServerSender and
 * MSNServerReceiver, follows an XFR redirect to a new socket, and finishes sign-in with two HTTPS
 * requests whose ticket goes back in a final USR. MSNAfterLoginSequence then sends SYN. Sender and
 * receiver share the Socket in their ServerSocket fields, which the login sequence swaps on
 * redirect, and the owning MSNClient supplies credentials, URLs and transaction numbers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace Jaltevo.Plugins.MSN
{
    /// <summary>
    /// The args object has no fixed type: code here passes null, a connected Socket or an
    /// Exception, and the plugin's handlers cast it to MSNContact, MSNMessage or string.
    /// </summary>
    public delegate void MSNEvent(object Sender, object args);
    public delegate void MSNEventPacket(object Sender, MSNPacket packet);

    #region MSN Client
    /// <summary>
    /// Runs sign-in synchronously on the caller's thread; receiver, sender and owner must be set
    /// before StartLoginSequence. packet carries the last server reply from one stage to the next,
    /// because SecondStage reads the challenge out of the USR reply that FirstStage left there.
    /// </summary>
    internal class MSNLoginSequence
    {
        ///////////////////////////////////////////////////////////////////////////
        // Events
        public event MSNEvent OnSuccessLogin;
        public event MSNEvent OnNetworkError;

        ///////////////////////////////////////////////////////////////////////////
        // Members
        public MSNServerReceiver receiver;
        public MSNServerSender sender;
        public MSNClient owner;
        private MSNPacket packet;

        ///////////////////////////////////////////////////////////////////////////
        // Methods
        public void StartLoginSequence()
        {
            // Stage results are -1 for failure, 1 for a redirect and 0 for ready. A redirect
            // reconnects the socket, so the handshake runs once more on the new server; a second 1
            // is not -1, so it falls through to SecondStage.
            int result = FirstStage();
            if (result == 1)
            {
                result = FirstStage();
            }
            if (result == -1)
            {
                LoginFailed();
                return;
            }
            result = SecondStage();
            if (result == -1)
            {
                LoginFailed();
                return;
            }
            // SecondStage returns 0 when the login server answers with a status other than OK, and
            // that case raises neither event.
            if (result == 1)
            {
                if (OnSuccessLogin != null)
                {
                    OnSuccessLogin(this, null);
                }
            }
        }

        private void LoginFailed()
        {
            if (OnNetworkError != null)
            {
                OnNetworkError(this, null);
            }
        }

        /// <summary>
        /// Sends VER, then CVR with fixed client fields and owner.passport, then USR TWN I, reading
        /// one reply after each. Returns -1 when there is no reply or a wrong VER or CVR reply, 1
        /// after switching to the XFR target, and 0 for any other USR reply.
        /// </summary>
        private int FirstStage()
        {
            // Get Server Version
            sender.Send("VER 1 MSNP10 MSNP09 CVR0\r\n");
            packet = receiver.SyncReceive();
            if (packet == null)
            {
                return -1;
            }
            if (packet.command != "VER" || packet.TransactionID != 1)
            {
                return -1;
            }
            // --------------------------
            // Send Client Version
            string cvr = "CVR {0} {1} {2} {3} {4} {5} {6} MSMSGS {7}\r\n";
            cvr = string.Format(cvr, 
                                owner.sequence, // TransactionID
                                "0x0419", // Locale ID
                                "winnt", // Operating System
                                "5.1", // OS Version
                                "i386", // CPU type
                                "MSNMSGR", // Client Application
                                "6.2.0205", // Client Version
                                owner.passport); // passport
            sender.Send(cvr);
            packet = receiver.SyncReceive();
            if (packet == null)
            {
                return -1;
            }
            // Only the command of the CVR reply is checked; its fields are not read.
            if (packet.command != "CVR")
            {
                return -1;
            }
            // --------------------------
            // i initiate sign in
            string usr = "USR {0} TWN I {1}\r\n";
            usr = string.Format(usr, 
                                owner.sequence, // TransactionID
                                owner.passport);// passport
            sender.Send(usr);
            // Any reply other than XFR is kept in packet as the challenge reply, and SecondStage
            // reads its fifth token.
            packet = receiver.SyncReceive();
            if (packet == null)
            {
                return -1;
            }
            // It have second stage
            if (packet.command == "XFR")
            {
                // Redirect
                // Second Stage Started
                string[] parsed = packet.parsed[3].Split(':');
                IPAddress host_address = IPAddress.Parse(parsed[0]);
                IPEndPoint end_point = new IPEndPoint(host_address, 
                                                      Convert.ToInt32(parsed[1]));
                Socket new_socket = new Socket(end_point.AddressFamily, 
                                               SocketType.Stream, 
                                               ProtocolType.Tcp);
                new_socket.Connect(end_point);
                // All three holders get the new socket, so later sends and receives, including the
                // repeated handshake, use the redirected connection.
                owner.server_socket = new_socket;
                receiver.ServerSocket = new_socket;
                sender.ServerSocket = new_socket;
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Finds a DALogin entry through the nexus URL, then sends the credentials and challenge to
        /// owner.login_url, and on a 200 reply passes the ticket from Authentication-Info back in
        /// USR TWN S. Returns -1 on failure, 1 when the server answers USR with OK, and 0 when the
        /// login reply status is not OK.
        /// </summary>
        private int SecondStage()
        {
            
            //first, determine NexusURL
            WebRequest webRequest = System.Net.WebRequest.Create(owner.nexus_url);
            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch
            {
                MessageBox.Show("except 1");
                return -1;
            }
            string DALoginUrl = string.Empty;
            // PassportURLs is a comma-separated list; the entry starting with DALogin is kept with
            // its "DALogin=" prefix removed, so "DALogin=host/path" becomes "host/path".
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                string netUrlRequested = webResponse.Headers["PassportURLs"];
                string[] urls = netUrlRequested.Split(',');
                for (int i = 0; i < urls.Length; i++)
                {
                    if (urls[i].IndexOf("DALogin") == 0)
                    {
                        DALoginUrl = urls[i];
                        DALoginUrl = DALoginUrl.Replace("DALogin=", "");
                        break;
                    }
                }
            }
            webResponse.Close();
            // A non-OK nexus reply or a list without a DALogin entry leaves the string empty and
            // ends sign-in.
            if (DALoginUrl == string.Empty)
            {
                return -1;
            }
            // 2nd request: send authentication step
            DALoginUrl = owner.login_url;
            webRequest = System.Net.WebRequest.Create(DALoginUrl);
            webRequest.Headers.Add("Authorization:");		// Tricky...
            // The @ in the passport is percent-encoded as %40 for the header, and packet.parsed[4]
            // appends the challenge token from FirstStage's USR reply.
            string authorization = "Passport1.4 OrgVerb=GET,OrgURL=http%3A%2F%2Fmessenger%2Emsn%2Ecom,sign-in={0},pwd={1},{2}";
            authorization = string.Format(authorization, 
                               owner.passport.Replace("@", "%40"), 
                               owner.password, 
                               packet.parsed[4]);
            webRequest.Headers["Authorization"] = authorization;

            // 3번 까지 연결 시도
            int repeat = 3;
            // Up to three attempts; repeat counts the ones left, so it reaches 0 only after three
            // failed requests.
            while (repeat != 0)
            {
                try
                {
                    webResponse = (HttpWebResponse)webRequest.GetResponse();
                }
                catch
                {
                    repeat--;
                    // a request is sent only once: the next try needs a new one
                    webRequest = System.Net.WebRequest.Create(DALoginUrl);
                    webRequest.Headers["Authorization"] = authorization;
                    continue;
                }
                break;
            }
            if (repeat == 0)
            {
                // Error Occured
                return -1;
            }

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                string stringResponse = webResponse.Headers["Authentication-Info"];
                webResponse.Close();
                // The ticket is the text between the first two single quotes: a header value
                // a='xyz',b splits into a=, xyz and ,b, so element 1 is xyz.
                string[] stringres = stringResponse.Split('\'');
                string tweenerChallenge = stringres[1];
                string usr = "USR {0} TWN S {1}\r\n";
                usr = string.Format(usr, 
                                    owner.sequence, // TransactionID
                                    tweenerChallenge);
                sender.Send(usr);
                packet = receiver.SyncReceive();
                if (packet == null)
                {
                    return -1;
                }
                // Connected
                if (packet.command == "USR" &&
                    packet.parsed[2] == "OK")
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return 0;
            }
        }
    }


    /// <summary>
    /// Sends SYN with both numbers 0 and raises OnSuccessAfterLogin straight after the send,
    /// without reading a reply or checking the send result.
    /// </summary>
    internal class MSNAfterLoginSequence
    {
        ///////////////////////////////////////////////////////////////////////////
        // Events
        public event MSNEvent OnSuccessAfterLogin;

        ///////////////////////////////////////////////////////////////////////////
        // Members
        public MSNServerReceiver receiver;
        public MSNServerSender sender;
        public MSNClient owner;
        private MSNPacket packet;

        ///////////////////////////////////////////////////////////////////////////
        // Methods

        public void StartAfterLoginSequence()
        {
            string syn = "SYN {0} 0 0\r\n";
            syn = string.Format(syn,
                                owner.sequence);// TransactionID
            sender.Send(syn);
            
            if (OnSuccessAfterLogin != null)
            {
                OnSuccessAfterLogin(this, null);
            }
        }
    }

    /// <summary>
    /// Opens the first TCP connection. A non-empty server name is resolved and its first address
    /// used; server_ip is parsed only when server is empty. The connected Socket goes out as the
    /// OnServerConnect argument, and any failure, from lookup or connect, goes to OnNetworkError
    /// with the Exception as argument.
    /// </summary>
    internal class MSNClientServerConnector
    {
        ///////////////////////////////////////////////////////////////////////////
        // Events
        public event MSNEvent OnServerConnect;
        
        public event MSNEvent OnNetworkError;

        ///////////////////////////////////////////////////////////////////////////
        // Members

        public string server = "messenger.hotmail.com";
        public string server_ip = string.Empty;
        public int port = 1863;        
        public object ThreadData;

        ///////////////////////////////////////////////////////////////////////////
        // Methods
        public void ConnectToServer()
        {
            try
            {
                IPAddress host_address;
                if (server != string.Empty)
                {
                    // Convert Domain Name To IP Address
                    IPHostEntry host_entry = Dns.GetHostEntry(server);
                    host_address = host_entry.AddressList[0];
                }
                else
                {
                    // Direct IP Connect
                    host_address = IPAddress.Parse(server_ip);
                }
                IPEndPoint end_point = new IPEndPoint(host_address, port);
                Socket new_socket = new Socket(end_point.AddressFamily,
                                               SocketType.Stream,
                                               ProtocolType.Tcp);
                new_socket.Connect(end_point);
                if (OnServerConnect != null)
                {
                    OnServerConnect(this, new_socket);
                }
            }
            catch (Exception e)
            {
                if (OnNetworkError != null)
                {
                    OnNetworkError(this, e);
                }
            }
        }
    }

    /// <summary>
    /// Reads framed packets from ServerSocket. The login sequence calls SyncReceive directly, while
    /// StartReceiver calls it in a loop; Close aborts whatever thread is stored in thread.
    /// </summary>
    internal class MSNServerReceiver
    {
        ///////////////////////////////////////////////////////////////////////////
        // Events
        public event MSNEventPacket OnReceivePacket;
        public event MSNEvent OnNetworkError;
        
        ///////////////////////////////////////////////////////////////////////////
        // Members
        private bool _closing = false;
        public object owner;
        public System.Threading.Thread thread;
        public Socket ServerSocket;
        
        ///////////////////////////////////////////////////////////////////////////
        // Methods
        public void StartReceiver()
        {
            // Each packet is already delivered through OnReceivePacket inside SyncReceive, so the
            // loop ignores the packet and only watches for null, which marks a closed or failed
            // connection.
            do
            {
                MSNPacket recv = SyncReceive();
                if (recv == null)
                {
                    return;
                }
            }
            while (_closing == false);
        }

        public MSNPacket SyncReceive()
        {
            try
            {
                // Message Separator is \r\n (0x0D0A)
                // So We Should Look for And Wait \r 
                byte[] buffer = new byte[1];
                string strbuffer = string.Empty;
                int Received = 0;
                do
                {
                    Received = ServerSocket.Receive(buffer,
                                                    0,
                                                    sizeof(byte),
                                                    SocketFlags.None);
                    // Receive returns 0 when the peer has closed the connection.
                    if (Received == 0)
                    {
                        if (OnNetworkError != null)
                        {
                            OnNetworkError(this, null);
                        }
                        ServerSocket.Shutdown(SocketShutdown.Both);
                        return null;
                    }
                    strbuffer += Encoding.ASCII.GetString(buffer, 0, sizeof(byte));
                    if (strbuffer.IndexOf("\r\n") != -1)
                    {
                        break;
                    }
                }
                while (true);
                MSNPacket packet = new MSNPacket();
                packet.text = strbuffer;
                // The line still ends in \r\n, so the last token carries it, e.g. "VER 1
                // MSNP10\r\n" gives parsed[2] = "MSNP10\r\n"; Convert.ToInt32 still parses a
                // numeric last token because integer parsing allows trailing whitespace.
                packet.parsed = strbuffer.Split(' ');
                packet.command = packet.parsed[0];
                switch (packet.command)
                {
                    case "MSG":
                        // parsed[3] is the payload length in bytes, e.g. 120 for "MSG a b
                        // 120\r\n". A negative length is turned into an exception, so the catch
                        // below treats it, like a non-numeric one, as a network error.
                        int data_size = Convert.ToInt32(packet.parsed[3]);
                        if (data_size < 0)
                        {
                            throw new OverflowException();
                        }
                        // Seek data_size bytes, storing them as they arrive
                        byte[] chunk = new byte[Math.Min(data_size, 4096)];
                        MemoryStream data = new MemoryStream();
                        while (data_size > 0)
                        {
                            Received = ServerSocket.Receive(chunk,
                                                           0,
                                                           Math.Min(data_size, chunk.Length),
                                                           SocketFlags.None);
                            if (Received == 0)
                            {
                                if (OnNetworkError != null)
                                {
                                    OnNetworkError(this, null);
                                }
                                ServerSocket.Shutdown(SocketShutdown.Both);
                                return null;
                            }
                            data.Write(chunk, 0, Received);
                            data_size -= Received; // Subtract Received data from Size remained
                        }
                        
                        // Receive data is in \r\n\r\n\0 form
                        packet.data = Encoding.UTF8.GetString(data.GetBuffer(),
                                                              0,
                                                              (int)data.Length);
                        
                        // text becomes the header line, a CRLF, then the decoded payload.
                        packet.text += "\r\n" + packet.data;
                        break;
                    default:
                        // Sets Transaction ID if Transition ID is available
                        try
                        {
                            // A non-numeric or missing second token leaves TransactionID at 0.
                            packet.TransactionID = Convert.ToInt32(packet.parsed[1]);
                        }
                        catch
                        {
                        }
                        break;
                }
                if (OnReceivePacket != null)
                {
                    OnReceivePacket(this, packet);
                }
                return packet;
            }
            catch
            {
                // Any failure above, including a bad MSG length, ends here: OnNetworkError is
                // raised, the socket is closed and null is returned.
                if (OnNetworkError != null)
                {
                    OnNetworkError(this, null);
                }
                ServerSocket.Close(); // Shutdown throws here on a socket already shut down, ending the process
                return null;
            }
        }

        /// <summary>
        /// _closing is set first so StartReceiver stops after its current read, and shutting the
        /// socket down makes a blocked Receive return or fail rather than wait. Exceptions, e.g.
        /// from a null thread or socket, are swallowed so Close can be called in any state.
        /// </summary>
        public void Close()
        {
            try
            {
                _closing = true;
                ServerSocket.Shutdown(SocketShutdown.Both);
                thread.Abort();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Writes commands to ServerSocket, which MSNLoginSequence replaces when it follows a redirect.
    /// </summary>
    internal class MSNServerSender
    {
        ///////////////////////////////////////////////////////////////////////////
        // Members
        public Socket ServerSocket;  // Server Socket

        ///////////////////////////////////////////////////////////////////////////
        // Methods
        /// <param name="packet">보낼 MSNPacket</param>
        public bool Send(MSNPacket packet)
        {
            return true;
        }
        /// <param name="text">보낼 문자열</param>
        public bool Send(string text)
        {
            // Encoding.ASCII turns every non-ASCII character into '?', while SendUTF8 keeps them.
            // Returns true only when the whole byte array was sent; exceptions become false.
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                int sent = ServerSocket.Send(bytes);
                return (sent == bytes.Length);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike Send, exceptions from the socket reach the caller.
        /// </summary>
        public bool SendUTF8(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int sent = ServerSocket.Send(bytes);
            return (sent == bytes.Length);
        }
    }

    /// <summary>
    /// One server line as built by SyncReceive: command is the first space-separated token, parsed
    /// holds every token with the last still ending in \r\n, TransactionID is 0 when the second
    /// token is not a number, and data and the extended text are filled only for MSG.
    /// </summary>
    public class MSNPacket
    {
        public string text = string.Empty;
        public int TransactionID = 0;
        public string command = string.Empty;
        public string data = string.Empty;
        public string[] parsed;
    }

    public class MSNMessage
    {
        public string from = string.Empty;
        public string text = string.Empty;
    }

    public class MSNContact
    {
        public string passport = string.Empty;
        public string name = string.Empty;
        /// <summary>
        /// "FLN" is the first entry of the plugin's msn_status table, so a contact whose status is
        /// never set maps to index 0.
        /// </summary>
        public string status = "FLN";
    }

    #endregion
}
