// Stand-in for GroupWise's Object API: in-memory calendars, only what GWOBjAPI calls.
using System;
using System.Collections.Generic;

namespace GroupwareTypeLibrary
{
	public class GWSession
	{
		static Dictionary<string, Account> s_Accounts = new Dictionary<string, Account>();

		public Account Login(string sUserId, string sPassword)
		{
			if (string.IsNullOrEmpty(sUserId) || string.IsNullOrEmpty(sPassword))
				return null;
			if (!s_Accounts.ContainsKey(sUserId))
				s_Accounts[sUserId] = new Account();
			return s_Accounts[sUserId];
		}

		public void Logout() { }
	}

	public class Account
	{
		public MessageList Calendar = new MessageList();

		public void Add(Appointment appointment)
		{
			appointment.MessageID = Guid.NewGuid().ToString("N");
			Calendar.Add(appointment);
		}
	}

	public class MessageList : List<Appointment> { }

	public class Appointment
	{
		public string MessageID, Subject, Place, BodyText;
		public DateTime StartDate, EndDate;
	}

	public class GWSession4 { }

	public class Account4 { }
}
