using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
        private HttpListenerContext context;
        private HttpListenerRequest requestFromDevice;
        private HttpListenerResponse responseToDevice;
        private HttpListenerResponse responseFromDevice;
        private string sTargetUri;
        private string sHostAddress;
        private string sEtag;
        private int iCurrentDepth;
        private int m_iEtag;
        private string m_sCTag;
        private string m_sUserName;
        private string m_sUserPassword;
        public string m_sStartWindow;
        public string m_sEndWindow;
        private string m_sIPAddresses;
        public DateTime m_dtLastSync;
        private GWOBjAPI m_GW;
        private bool m_bGWLoggedIn;
        private bool m_bLogging;
        public bool m_bMultiLogon;
        public DataSet m_dataSet;
        private Thread t;
        public int m_iFuture;
        public int m_iCurrentGWRecordCount;
        public int m_iSendCountDown;
        public bool m_bLoggedIn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Form1()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetIPConfigResult()
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsDefaultAddress(IPAddress ipaddress)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddRichText(string txt)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearRichText(string txt)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadTable()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveTable()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushToServer(ref HttpListenerRequest req1, ref HttpListenerResponse rsp, string uri, string body, ref HttpListenerBasicIdentity id)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DecryptFile(string filename, string outputfilename, string key)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogIt(string message)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SaveSettings()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadSettings()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void button1_Click(object sender, EventArgs e)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoSync()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePROPFINDXmlBody(string body, string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PreProcessAppointments()
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePOPFIND_SYNCXmlBody(ref string body, ref string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseREPORTXmlBody(string body, string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseREPORTItemsRequest(ref string body, ref string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParsePUTXmlBody(string body, string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ParseDELETE(string body, string uri)
        {
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SyncWindow(object sender, EventArgs e)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_Load(object sender, EventArgs e)
        {
        }

        public class AcceptServerNameMismatch : ICertificatePolicy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
            {
                return problem == 0 || problem == unchecked((int)CertificateProblem.CertCN_NO_MATCH);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public AcceptServerNameMismatch()
            {
            }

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
