using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GroupwareTypeLibrary;
using QSyncCalDav;
using Xunit;

public class Jobs
{
	static Form1 s_Form = new Form1();
	static Account s_GW = new GWSession().Login("u", "p");

	static Jobs()
	{
		s_Form.Show();
		((Button)s_Form.Controls["button1"]).PerformClick();
		// Waits half a second after the click before any test connects to port 8008.
		System.Threading.Thread.Sleep(500);
	}

	static string Dav(string sMethod, string sPath, string sBody = "", string sUser = "u:p", string sDepth = "1")
	{
		TcpClient c = new TcpClient("127.0.0.1", 8008);
		// Content-Length counts characters, not UTF-8 bytes, so it is right only for ASCII bodies
		// like these.
		byte[] b = Encoding.UTF8.GetBytes(sMethod + " " + sPath + " HTTP/1.0\r\nDepth: " + sDepth + "\r\nAuthorization: Basic "
			+ Convert.ToBase64String(Encoding.UTF8.GetBytes(sUser)) + "\r\nContent-Length: " + sBody.Length + "\r\n\r\n" + sBody);
		c.GetStream().Write(b, 0, b.Length);
		return new StreamReader(c.GetStream()).ReadToEnd();
	}

	[Fact]
	public void StartRefusesWithoutLicence()
	{
		// Reflection wraps what the entry point throws in TargetInvocationException, so the
		// LicenseException is checked as its inner exception.
		Assert.IsType<LicenseException>(Assert.Throws<TargetInvocationException>(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null)).InnerException);
	}

	[Fact]
	public void WindowShowsAddressesKeepsStateAndLogsEncrypted()
	{
		Form1 f = new Form1();
		f.Show();
		// Needs one or more newline-ended URLs on port 8008, none starting with 127.
		Assert.Matches("^(http://(?!127)[0-9.]+:8008/\n)+$", f.Controls["label2"].Text);
		f.m_sStartWindow = "7";
		f.m_dataSet.Tables.Add("t");
		f.LogIt("secret line");
		f.Close();
		// Takes the log whose path sorts last and decrypts it with the private DecryptFile to look
		// for the logged line.
		string sLog = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/QSyncCalDav", "*.log").Max();
		typeof(Form1).GetMethod("DecryptFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { sLog, sLog + ".txt", "Q5yncCDv" });
		Assert.Contains("secret line", File.ReadAllText(sLog + ".txt"));
		// A new window must load the start window value and the extra table that the first one
		// saved when it closed.
		f = new Form1();
		f.Show();
		Assert.Equal("7", f.m_sStartWindow);
		Assert.NotNull(f.m_dataSet.Tables["t"]);
	}

	[Fact]
	public void CertificateChecksAcceptOnlyWhatTheyShould()
	{
		Assert.False(Form1.ValidateServerCertificate(null, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch));
		// AcceptServerNameMismatch accepts one problem code and refuses the other.
		Assert.True(new Form1.AcceptServerNameMismatch().CheckValidationResult(null, null, null, -2146762481));
		Assert.False(new Form1.AcceptServerNameMismatch().CheckValidationResult(null, null, null, -2146762495));
	}

	[Fact]
	public void PutQueryMultigetReplaceAndDelete()
	{
		foreach (string s in new[] { "One", "Two" })
		{
			// Both passes PUT to the same path, so the second replaces the first and one
			// appointment, Two, is left.
			Assert.Contains(" 201 ", Dav("PUT", "/c/e.ics", "BEGIN:VEVENT\nSUMMARY:" + s + "\nDTSTART:" + DateTime.Today.AddDays(1).ToString("yyyyMMdd")));
			Assert.Contains("/c/e.ics</href><propstat><prop><getetag>", Dav("REPORT", "/c/", "<x/>"));
			// A multiget body naming the href returns the event text, while a plain REPORT lists
			// only href and etag.
			Assert.Contains("SUMMARY:" + s, Dav("REPORT", "/c/", "calendar-multiget<href>/c/e.ics</href>"));
		}
		Assert.Equal("Two", s_GW.Calendar.Single().Subject);
		Assert.Contains(" 204 ", Dav("DELETE", "/c/e.ics"));
		Assert.Contains("404 Not Found", Dav("REPORT", "/c/", "calendar-multiget<href>/c/e.ics</href>"));
		Assert.Empty(s_GW.Calendar);
	}

	[Fact]
	public void DiscoverySignInAndChangesInGroupWise()
	{
		string s = Dav("PROPFIND", "/c/", "", "u:p", "0");
		Assert.Contains("DAV: 1, calendar-access", s);
		Assert.Contains("calendar-home-set><href>/c/", s);
		Assert.Contains(" 401 ", Dav("PROPFIND", "/c/", "", "v:p"));
		s_Form.m_bMultiLogon = true;
		// With multi-logon on, an empty password still gets 401, because the stub's Login returns
		// null.
		Assert.Contains(" 401 ", Dav("PROPFIND", "/c/", "", "v:"));
		// User v is let in here, and a missing event gives 404.
		Assert.Contains(" 404 ", Dav("DELETE", "/c/x.ics", "", "v:p"));
		s_GW.Add(new Appointment { StartDate = DateTime.Now.AddDays(1) });
		s_GW.Add(new Appointment { StartDate = DateTime.Now.AddDays(400) });
		string s1 = Dav("PROPFIND", "/c/");
		// Of the appointments one day and 400 days ahead, only one is listed with an etag. The
		// ctag must differ from the earlier PROPFIND.
		Assert.Single(Regex.Matches(s1, "getetag>\""));
		Assert.NotEqual(Regex.Match(s, "getctag>[0-9]+").Value, Regex.Match(s1, "getctag>[0-9]+").Value);
		s_GW.Calendar.Clear();
		Assert.DoesNotContain("getetag", Dav("PROPFIND", "/c/"));
	}
}
