/*
 * Mirrors a logged-in account's calendar appointments into a DataSet table as iCalendar VEVENT
 * text, and turns VEVENT text in that table back into appointments. After Login, GetMessages takes
 * a snapshot of calendar items, and GetMessageAtIndex converts each one to a VEVENT and creates or
 * refreshes its row. AddItem, DeleteItem and LookForGWDeletes change the calendar and the table
 * together. AnyChanges reports row states and then clears them. Members that read m_Account need
 * Login first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data;
using GroupwareTypeLibrary;

namespace QSyncCalDav
{
	class GWOBjAPI
	{	
		private GWSession m_Session;
		private Account m_Account;
		private GWSession4 m_Session4;
		private Account4 m_Account4;
		/// <summary>
		/// Null until GetMessages runs, so GetMessageListCount and GetMessageAtIndex depend on that
		/// call.
		/// </summary>
		public MessageList m_Appointments;
		private DataSet m_dataset;
		private string m_sGroupWiseVersion;
        private int m_iGWVersion;
		/// <summary>
		/// GetMessages can replace this name, and later Table calls then use or create a table
		/// under the new name.
		/// </summary>
		private string m_sDefName = "Appointments";
	
	    /// <summary>
	    /// The caller's DataSet is stored by reference, not copied, so changes made through either
	    /// side show up in both.
	    /// </summary>
	    public GWOBjAPI (ref DataSet p_refDataSet)
		{
			// constructor
			m_Session = new GWSession();	// api session
			// Class fields start null, so other members cannot rely on m_dataset before this
			// constructor has run.
			m_dataset = p_refDataSet;
		}

		/// <summary>
		/// The column order matters because Keep overwrites ItemArray positionally as Guid, VEVENT,
		/// MessageID, ETag, Start.
		/// </summary>
		public DataTable Table()
		{
			if (!m_dataset.Tables.Contains(m_sDefName))
			{
				DataTable table = m_dataset.Tables.Add(m_sDefName);
				foreach (string sColumn in "Guid VEVENT MessageID ETag".Split(' '))
					table.Columns.Add(sColumn);
				table.Columns.Add("Start", typeof(DateTime));
			}
			return m_dataset.Tables[m_sDefName];
		}

		public DataRow Row(string sColumn, string sValue)
		{
			// Returns null when no row matches; DBNull cells never equal a string.
			return Table().Select().FirstOrDefault(r => sValue.Equals(r[sColumn]));
		}
		
		public bool Login(ref string sAccountName,ref string sPassword)
		{
			m_Account = m_Session.Login(sAccountName, sPassword);
			return m_Account != null;
		}
		
		public void LogOut()
			{
				m_Session.Logout();
				m_Account = null;
			}
		
			
		public bool AnyChanges (ref string sChanges)
		{
			sChanges = "";
			foreach (DataRow r in Table().Rows)
				if (r.RowState != DataRowState.Unchanged)
					sChanges += r.RowState + " " + r["Guid", r.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current] + "\r\n";
			// This clears every row state and drops deleted rows, so a second call returns false
			// until further edits.
			Table().AcceptChanges();
            return sChanges != "";
		}
		
		public bool LookForGWDeletes()
		{
			// Select() skips rows that are already deleted; rows whose MessageID matches no
			// calendar item are marked deleted.
			DataRow[] gone = Table().Select().Where(r => !m_Account.Calendar.Any(a => a.MessageID.Equals(r["MessageID"]))).ToArray();
			foreach (DataRow r in gone)
				r.Delete();
			return gone.Length > 0;
		}		
		
		//================================================================================
		public string AddItem(string sGWGuid)
		{
			DataRow r = Row("Guid", sGWGuid);
			// The Guid must already have a row, and a missing DTSTART gives "", which Date cannot
			// parse.
			string sVEvent = (string)r["VEVENT"], sEnd = Prop(sVEvent, "DTEND");
			Appointment a = new Appointment { Subject = Prop(sVEvent, "SUMMARY"), Place = Prop(sVEvent, "LOCATION"), BodyText = Prop(sVEvent, "DESCRIPTION"), StartDate = Date(Prop(sVEvent, "DTSTART")) };
			a.EndDate = sEnd == "" ? a.StartDate : Date(sEnd);
			m_Account.Add(a);
			Keep(r, a);
			return a.MessageID;
		}
		//==================================================================================
		public string DeleteItem(string sGWGuid)
		{
			DataRow r = Row("Guid", sGWGuid);
			string sID = r?["MessageID"] as string;
			m_Account.Calendar.RemoveAll(a => a.MessageID == sID);
			r?.Delete();
			return sID;
		}
		public void GetMessages(ref string sDefName, ref string sDefType, ref string smaxitems)
		{
			m_sDefName = sDefName;
			m_Appointments = new MessageList();
			// int.Parse throws on non-numeric text; a limit above the calendar size takes every
			// item.
			m_Appointments.AddRange(m_Account.Calendar.Take(int.Parse(smaxitems)));
		}
		public int GetMessageListCount ()
		{
			return m_Appointments.Count;
		}
		/// <summary>
		/// index is passed by ref, so a caller's variable could be changed here; this body leaves
		/// it as passed.
		/// </summary>
		public string GetMessageAtIndex(ref int index, ref string sDefName, ref string sDefType)
		{
			Appointment a = m_Appointments[index];
			// A new row holds only the Guid, so Keep's comparison fails and it writes the full
			// row.
			DataRow r = Row("MessageID", a.MessageID) ?? Table().Rows.Add(Guid.NewGuid().ToString());
            return Keep(r, a);
		}
	
		public string GetMessageByID(ref string sItemID, ref string sDefName, ref string sDefType)
		{
				string sID = sItemID;
				Appointment a = m_Account.Calendar.Find(x => x.MessageID == sID);
				return a == null ? "" : VEvent(a, Row("MessageID", sID)?["Guid"] ?? sID);
		} // end of GetMessageByID

		private string Keep(DataRow r, Appointment a)
		{
			string sVEvent = VEvent(a, r["Guid"]);
			if (!sVEvent.Equals(r["VEVENT"]))
				r.ItemArray = new object[] { r["Guid"], sVEvent, a.MessageID, Guid.NewGuid().ToString("N"), a.StartDate };
			return sVEvent;
		}

		private static string VEvent(Appointment a, object oUID)
		{
			// Body line breaks become a literal \n so the value stays on one line; Prop turns them
			// back.
			return string.Format(CultureInfo.InvariantCulture, "BEGIN:VEVENT\r\nUID:{0}\r\nSUMMARY:{1}\r\nDTSTART:{2:yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{3:yyyyMMdd'T'HHmmss'Z'}\r\nLOCATION:{4}\r\nDESCRIPTION:{5}\r\nEND:VEVENT\r\n",
				oUID, a.Subject, a.StartDate.ToUniversalTime(), a.EndDate.ToUniversalTime(), a.Place, a.BodyText?.Replace("\r", "").Replace("\n", "\\n"));
		}

		private static string Prop(string sVEvent, string sName)
		{
			// Folded lines are rejoined first, and any parameters are skipped, so
			// "LOCATION;LANGUAGE=en:Room 4" yields "Room 4"; an absent property yields "".
			return Regex.Match(Regex.Replace(sVEvent, "\r?\n[ \t]", ""), "^" + sName + "(?:;[^:\r\n]*)?:([^\r\n]*)", RegexOptions.Multiline).Groups[1].Value.Replace("\\n", "\n");
		}

		private static DateTime Date(string s)
		{
			// A time ending in Z is converted to local time; a date-only value yields midnight.
			return DateTime.ParseExact(s, new[] { "yyyyMMdd'T'HHmmssK", "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}

    } // end of class

} // end of namespace 
