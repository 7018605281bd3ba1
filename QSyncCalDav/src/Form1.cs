/*
 * Runs a small CalDAV server on port 8008 that lets a calendar device read and change the
 * appointments held by m_GW. The Start button launches DoSync on a background thread. Each request
 * goes through PushToServer, which checks Basic credentials against the m_GW login and then
 * dispatches PROPFIND, REPORT, PUT and DELETE to handlers that build multistatus XML from
 * m_GW.Table(). m_sCTag is the collection tag the device compares to detect change, and it is
 * reset to the current tick count whenever items are added, deleted or found changed. Settings and
 * the DataSet are loaded on form load and written back on close, and LogIt mirrors messages to the
 * text box and, when logging is on, to a DES-encrypted file.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Services;
using System.Windows.Forms;

namespace QSyncCalDav
{
    public class Form1 : Form
    {
        private IContainer components;
        private Button button1;
        private RichTextBox richTextBox1;
        private Label label1;
        private PictureBox pictureBox1;
        private Label label3;
        private Label label2;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem syncWindowToolStripMenuItem;
        private FileStream m_fsEncryptedLog;
        private CryptoStream m_sLog;
        private DESCryptoServiceProvider m_DES;
        private string m_sEnc;
        private HttpListener listenFromDevice;
        /// <summary>
        /// The listener thread overwrites these three fields for every request, so they only ever
        /// describe the request currently being handled.
        /// </summary>
        private HttpListenerContext context;
        private HttpListenerRequest requestFromDevice;
        private HttpListenerResponse responseToDevice;
        private HttpListenerResponse responseFromDevice;
        private string sTargetUri;
        private string sHostAddress;
        private string sEtag;
        private int iCurrentDepth;
        private int m_iEtag;
        /// <summary>
        /// A tick-count string; any new value tells the device that its cached etags may be stale.
        /// </summary>
        private string m_sCTag;
        private string m_sUserName;
        private string m_sUserPassword;
        /// <summary>
        /// The day counts are stored as strings and run through int.Parse wherever they are used,
        /// so a non-numeric value throws at that point.
        /// </summary>
        public string m_sStartWindow;
        public string m_sEndWindow;
        private string m_sIPAddresses;
        public DateTime m_dtLastSync;
        private GWOBjAPI m_GW;
        private bool m_bGWLoggedIn;
        private bool m_bLogging;
        /// <summary>
        /// When true, a request whose credentials differ from the stored ones triggers a fresh
        /// m_GW.Login even while already logged in.
        /// </summary>
        public bool m_bMultiLogon;
        public DataSet m_dataSet;
        private Thread t;
        public int m_iFuture;
        public int m_iCurrentGWRecordCount;
        public int m_iSendCountDown;
        public bool m_bLoggedIn;
        /// <summary>
        /// Passed by ref to every m_GW message call.
        /// </summary>
        private string m_sDefName = "Appointments", m_sDefType = "GW.MESSAGE.APPOINTMENT";

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            syncWindowToolStripMenuItem = new ToolStripMenuItem("Sync Window", null, SyncWindow);
            settingsToolStripMenuItem = new ToolStripMenuItem("Settings", null, syncWindowToolStripMenuItem);
            menuStrip1 = new MenuStrip { Items = { settingsToolStripMenuItem } };
            button1 = new Button { Name = "button1", Text = "Start", Dock = DockStyle.Top };
            richTextBox1 = new RichTextBox { Dock = DockStyle.Fill };
            label1 = new Label { Text = "Point your device at:", Dock = DockStyle.Top };
            label2 = new Label { Name = "label2", Dock = DockStyle.Top, AutoSize = true };
            label3 = new Label { Text = "Log:", Dock = DockStyle.Top };
            pictureBox1 = new PictureBox { Dock = DockStyle.Right };
            button1.Click += button1_Click;
            Controls.AddRange(new Control[] { richTextBox1, pictureBox1, label3, label2, label1, button1, menuStrip1 });
            ClientSize = new Size(480, 360);
            Text = "QSyncCalDav";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            FormClosed += Form1_FormClosed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Form1()
        {
            InitializeComponent();
            m_sEnc = "Q5yncCDv";
            m_dataSet = new DataSet();
            // m_GW gets the same DataSet that LoadTable and SaveTable read and write.
            m_GW = new GWOBjAPI(ref m_dataSet);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetIPConfigResult()
        {
            // Keeps only 4-byte (IPv4) unicast addresses from every interface and joins them with
            // spaces; Form1_Load splits them on that space.
            return string.Join(" ", NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(u => u.Address.GetAddressBytes().Length == 4).Select(u => u.Address));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsDefaultAddress(IPAddress ipaddress)
        {
            return IPAddress.IsLoopback(ipaddress) || ipaddress.Equals(IPAddress.Any) || ipaddress.Equals(IPAddress.None);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddRichText(string txt)
        {
            // LogIt is called from the listener thread, so the append is queued onto the UI thread
            // with BeginInvoke and the caller does not wait for it.
            richTextBox1.BeginInvoke(new Action(() => richTextBox1.AppendText(txt)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearRichText(string txt)
        {
            richTextBox1.BeginInvoke(new Action(() => richTextBox1.Text = txt));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadTable()
        {
            // ReadSchema restores the column definitions saved by SaveTable; AcceptChanges then
            // marks the loaded rows Unchanged rather than Added.
            if (File.Exists(AppFile("table")))
                m_dataSet.ReadXml(AppFile("table"), XmlReadMode.ReadSchema);
            m_dataSet.AcceptChanges();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveTable()
        {
            m_dataSet.WriteXml(AppFile("table"), XmlWriteMode.WriteSchema);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushToServer(ref HttpListenerRequest req1, ref HttpListenerResponse rsp, string uri, string body, ref HttpListenerBasicIdentity id)
        {
            LogIt(req1.HttpMethod + " " + uri);
            rsp.AddHeader("DAV", "1, calendar-access");
            // An existing login is reused only when both the name and the password match the
            // stored ones.
            bool bSignedIn = m_bGWLoggedIn && id.Name == m_sUserName && id.Password == m_sUserPassword;
            // Logs in again when not yet logged in, or when multi-logon allows switching users.
            // For example, if the server is logged in as A and B calls with multi-logon off, no
            // login is attempted and B gets 401.
            if (!bSignedIn && (!m_bGWLoggedIn || m_bMultiLogon))
            {
                m_sUserName = id.Name;
                m_sUserPassword = id.Password;
                bSignedIn = m_bGWLoggedIn = m_GW.Login(ref m_sUserName, ref m_sUserPassword);
            }
            string sOut = null;
            if (!bSignedIn)
                rsp.StatusCode = 401;
            else if (req1.HttpMethod == "PROPFIND")
                sOut = req1.Headers["Depth"] == "0" ? ParsePROPFINDXmlBody(body, uri) : ParsePROPFIND_SYNCXmlBody(ref body, ref uri);
            else if (req1.HttpMethod == "REPORT")
                sOut = body.Contains("calendar-multiget") ? ParseREPORTItemsRequest(ref body, ref uri) : ParseREPORTXmlBody(body, uri);
            else if (req1.HttpMethod == "PUT")
            {
                // Answers 201 even when replacing an item, because ParsePUTXmlBody deletes any old
                // copy first.
                rsp.AddHeader("ETag", "\"" + ParsePUTXmlBody(body, uri) + "\"");
                rsp.StatusCode = 201;
            }
            else if (req1.HttpMethod == "DELETE")
                rsp.StatusCode = ParseDELETE(body, uri) == null ? 404 : 204;
            // Only PROPFIND and REPORT produce a body; the wrapper declares the c and cs prefixes
            // that the handlers' fragments use.
            if (sOut != null)
            {
                rsp.StatusCode = 207;
                rsp.ContentType = "application/xml";
                sOut = "<multistatus xmlns=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\" xmlns:cs=\"http://calendarserver.org/ns/\">" + sOut + "</multistatus>";
            }
            // Methods not handled above keep the default status and get an empty body.
            rsp.Close(Encoding.UTF8.GetBytes(sOut ?? ""), false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DecryptFile(string filename, string outputfilename, string key)
        {
            byte[] b = File.ReadAllBytes(filename);
            // Reverses the encryption LogIt applies, using the same key and IV from Des, in a
            // single TransformFinalBlock over the whole file.
            File.WriteAllBytes(outputfilename, Des(key).CreateDecryptor().TransformFinalBlock(b, 0, b.Length));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogIt(string message)
        {
            // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss timestamp.
            string sLine = DateTime.Now.ToString("s") + " " + message + "\n";
            byte[] b = Encoding.UTF8.GetBytes(sLine);
            AddRichText(sLine);
            // m_sLog is null unless logging was enabled at load, in which case the line appears
            // only on screen.
            m_sLog?.Write(b, 0, b.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SaveSettings()
        {
            // The line order is the contract with LoadSettings, which reads these values back by
            // index 0 to 5; "o" writes the sync time in round-trip form.
            File.WriteAllLines(AppFile("settings"), new[] { m_sStartWindow, m_sEndWindow, m_bLogging.ToString(), m_bMultiLogon.ToString(), m_sCTag, m_dtLastSync.ToString("o") });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadSettings()
        {
            // Defaults are 30 days back, 90 ahead, logging on, multi-logon off and a fresh ctag. A
            // settings file with fewer than six lines throws at the index reads below.
            string[] s = File.Exists(AppFile("settings")) ? File.ReadAllLines(AppFile("settings")) : new[] { "30", "90", "True", "False", DateTime.Now.Ticks.ToString(), "" };
            m_sStartWindow = s[0];
            m_sEndWindow = s[1];
            m_bLogging = s[2] == "True";
            m_bMultiLogon = s[3] == "True";
            m_sCTag = s[4];
            DateTime.TryParse(s[5], out m_dtLastSync);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void button1_Click(object sender, EventArgs e)
        {
            // Disabling the button ensures only one listener thread is ever started.
            button1.Enabled = false;
            // As a background thread it does not keep the process alive after the form closes.
            t = new Thread(DoSync) { IsBackground = true };
            t.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoSync()
        {
            listenFromDevice = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            // The * prefix binds every host name on port 8008, matching the URLs listed in label2;
            // Basic authentication makes context.User carry an HttpListenerBasicIdentity.
            listenFromDevice.Prefixes.Add("http://*:8008/");
            listenFromDevice.Start();
            // Form1_FormClosing calls Stop, so the blocked GetContext throws, the catch logs it,
            // and IsListening becoming false ends the loop.
            while (listenFromDevice.IsListening)
                try
                {
                    context = listenFromDevice.GetContext();
                    requestFromDevice = context.Request;
                    responseToDevice = context.Response;
                    HttpListenerBasicIdentity id = (HttpListenerBasicIdentity)context.User?.Identity;
                    // Requests are handled inline, one at a time, so all shared fields and m_GW
                    // are touched from this thread only.
                    PushToServer(ref requestFromDevice, ref responseToDevice, requestFromDevice.RawUrl, new StreamReader(requestFromDevice.InputStream).ReadToEnd(), ref id);
                }
                catch (Exception ex)
                {
                    LogIt(ex.Message);
                    // Abort drops the connection without sending a normal response.
                    responseToDevice?.Abort();
                }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePROPFINDXmlBody(string body, string uri)
        {
            // Refreshes the table and ctag first. The request's own uri is returned as both the
            // principal and the calendar home.
            PreProcessAppointments();
            return Response(uri, "<current-user-principal><href>" + uri + "</href></current-user-principal><c:calendar-home-set><href>" + uri
                + "</href></c:calendar-home-set><resourcetype><collection/><c:calendar/></resourcetype><displayname>" + m_sUserName
                + "</displayname><c:supported-calendar-component-set><c:comp name=\"VEVENT\"/></c:supported-calendar-component-set><cs:getctag>" + m_sCTag + "</cs:getctag>");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PreProcessAppointments()
        {
            // sMaxItems caps how many messages GetMessages is asked for.
            string sMaxItems = "5000", sChanges = "";
            m_GW.GetMessages(ref m_sDefName, ref m_sDefType, ref sMaxItems);
            for (int i = 0; i < m_GW.GetMessageListCount(); i++)
                m_GW.GetMessageAtIndex(ref i, ref m_sDefName, ref m_sDefType);
            m_GW.LookForGWDeletes();
            // Keeps rows whose Start is a DateTime in [today minus start, today plus end plus
            // one). With 30 and 90, that runs from midnight 30 days ago to the end of the 90th day
            // ahead. Rows whose Start is not a DateTime are deleted too.
            foreach (DataRow r in m_GW.Table().Select())
                if (!(r["Start"] is DateTime d && d >= DateTime.Today.AddDays(-int.Parse(m_sStartWindow)) && d < DateTime.Today.AddDays(int.Parse(m_sEndWindow) + 1)))
                    r.Delete();
            // The ctag is renewed only when AnyChanges reports changes, and the change text is
            // logged with it.
            if (m_GW.AnyChanges(ref sChanges))
                LogIt(sChanges + "New ctag " + (m_sCTag = DateTime.Now.Ticks.ToString()));
            m_dtLastSync = DateTime.Now;
            // Select() skips rows in the Deleted state, so the count excludes rows removed by the
            // window filter.
            return m_iCurrentGWRecordCount = m_GW.Table().Select().Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePROPFIND_SYNCXmlBody(ref string body, ref string uri)
        {
            // Refreshes twice, once in each part.
            return ParsePROPFINDXmlBody(body, uri) + ParseREPORTXmlBody(body, uri);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseREPORTXmlBody(string body, string uri)
        {
            PreProcessAppointments();
            string s = "";
            foreach (DataRow r in m_GW.Table().Select())
                s += Response(uri.TrimEnd('/') + "/" + r["Guid"] + ".ics", "<getetag>\"" + r["ETag"] + "\"</getetag>");
            return s;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseREPORTItemsRequest(ref string body, ref string uri)
        {
            string s = "";
            // Matches each run of characters other than '>' that ends in .ics right before a '<',
            // which is the text of an href element; for example, <href>/cal/abc.ics</href> yields
            // /cal/abc.ics.
            foreach (Match m in Regex.Matches(body, "[^>]+\\.ics(?=<)"))
            {
                DataRow r = m_GW.Row("Guid", Path.GetFileNameWithoutExtension(m.Value));
                string sID = r?["MessageID"] as string;
                // An unknown Guid gets its own 404 entry inside the multistatus. Found events are
                // wrapped in CRLF-separated VCALENDAR lines and HTML-encoded so the text can sit
                // inside the XML element.
                s += r == null ? "<response><href>" + m.Value + "</href><status>HTTP/1.1 404 Not Found</status></response>"
                    : Response(m.Value, "<getetag>\"" + r["ETag"] + "\"</getetag><c:calendar-data>" + WebUtility.HtmlEncode("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//QSyncCalDav//EN\r\n"
                        + m_GW.GetMessageByID(ref sID, ref m_sDefName, ref m_sDefType) + "END:VCALENDAR\r\n") + "</c:calendar-data>");
            }
            return s;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePUTXmlBody(string body, string uri)
        {
            // Keeps the text from BEGIN:VEVENT onward, dropping the VCALENDAR header. A body
            // without that marker makes IndexOf return -1, Substring throws, and DoSync catches
            // it.
            string sGuid = Path.GetFileNameWithoutExtension(uri), sVEvent = body.Substring(body.IndexOf("BEGIN:VEVENT"));
            // Removes any existing item with the same Guid so the PUT replaces it; the result is
            // ignored, so new items carry on.
            ParseDELETE(body, uri);
            // Rows.Add fills the first two columns by position, so it relies on the table's column
            // order; the ETag is read after AddItem has run.
            DataRow r = m_GW.Table().Rows.Add(sGuid, sVEvent);
            m_GW.AddItem(sGuid);
            m_sCTag = DateTime.Now.Ticks.ToString();
            return (string)r["ETag"];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseDELETE(string body, string uri)
        {
            // A null from DeleteItem means no such item, and the ctag is left alone. Otherwise the
            // new ctag is returned, and any non-null result signals success to PushToServer.
            if (m_GW.DeleteItem(Path.GetFileNameWithoutExtension(uri)) == null)
                return null;
            return m_sCTag = DateTime.Now.Ticks.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Settings and the table are persisted before logging out; closing the CryptoStream
            // last flushes its final block.
            SaveSettings();
            SaveTable();
            m_GW.LogOut();
            m_sLog?.Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop releases the blocked GetContext, and Join waits at most 2 seconds for the
            // listener loop to finish.
            listenFromDevice?.Stop();
            t?.Join(2000);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SyncWindow(object sender, EventArgs e)
        {
            // The range is 0 to 999, and values are written back as plain integers that int.Parse
            // reads.
            NumericUpDown before = new NumericUpDown { Maximum = 999, Value = int.Parse(m_sStartWindow) };
            NumericUpDown after = new NumericUpDown { Maximum = 999, Value = int.Parse(m_sEndWindow), Left = 130 };
            Form f = new Form { Text = "Days before and after today" };
            f.Controls.AddRange(new Control[] { before, after, new Button { Text = "OK", DialogResult = DialogResult.OK, Top = 30 } });
            // Only OK saves; any other way of closing the dialog discards the edits.
            if (f.ShowDialog(this) != DialogResult.OK)
                return;
            m_sStartWindow = before.Value.ToString();
            m_sEndWindow = after.Value.ToString();
            SaveSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_Load(object sender, EventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            // "/decrypt source destination" decrypts a log file; args[0] is the program path, so
            // three more arguments are required.
            if (args.Length > 3 && args[1] == "/decrypt")
                DecryptFile(args[2], args[3], m_sEnc);
            LoadSettings();
            LoadTable();
            // Shows one URL per usable IPv4 address for the device to point at.
            foreach (string s in GetIPConfigResult().Split(' '))
                if (!IsDefaultAddress(IPAddress.Parse(s)))
                    label2.Text += "http://" + s + ":8008/\n";
            if (m_bLogging)
                m_sLog = new CryptoStream(m_fsEncryptedLog = File.Create(AppFile(DateTime.Now.Ticks + ".log")), (m_DES = Des(m_sEnc)).CreateEncryptor(), CryptoStreamMode.Write);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AppFile(string sName)
        {
            // CreateDirectory returns the existing folder if there is one, so every call ensures
            // the app folder under ApplicationData exists.
            return Path.Combine(Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/QSyncCalDav").FullName, sName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DESCryptoServiceProvider Des(string key)
        {
            byte[] k = Encoding.ASCII.GetBytes(key);
            // DES requires an 8-byte key and an 8-byte IV, so the key string must be 8 ASCII
            // characters; the same bytes serve as both.
            return new DESCryptoServiceProvider { Key = k, IV = k };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Response(string sHref, string sProps)
        {
            // Builds one DAV response element containing a single 200 propstat.
            return "<response><href>" + sHref + "</href><propstat><prop>" + sProps + "</prop><status>HTTP/1.1 200 OK</status></propstat></response>";
        }

        /// <summary>
        /// An ICertificatePolicy that accepts a certificate only when there is no problem or when
        /// the only problem is a name mismatch.
        /// </summary>
        public class AcceptServerNameMismatch : ICertificatePolicy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
            {
                // CertCN_NO_MATCH is CertREVOKED plus 3, which is above int.MaxValue; unchecked
                // keeps its low 32 bits, giving the negative int with the same bit pattern.
                return problem == 0 || problem == unchecked((int)CertificateProblem.CertCN_NO_MATCH);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public AcceptServerNameMismatch()
            {
            }

            /// <summary>
            /// A member without an initializer takes the previous member's value plus one.
            /// </summary>
            public enum CertificateProblem : long
            {
                CertEXPIRED = 2148204801L,
                CertVALIDITYPERIODNESTING,
                CertROLE,
                CertPATHLENCONST,
                CertCRITICAL,
                CertPURPOSE,
                CertISSUERCHAINING,
                CertMALFORMED,
                CertUNTRUSTEDROOT,
                CertCHAINING,
                CertREVOKED = 2148204812L,
                CertUNTRUSTEDTESTROOT,
                CertREVOCATION_FAILURE,
                CertCN_NO_MATCH,
                CertWRONG_USAGE,
                CertUNTRUSTEDCA = 2148204818L
            }
        }
    }
}
