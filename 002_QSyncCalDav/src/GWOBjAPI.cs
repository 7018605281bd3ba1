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
		public MessageList m_Appointments;
		private DataSet m_dataset;
		private string m_sGroupWiseVersion;
        private int m_iGWVersion;
	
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

		
		public bool Login(ref string sAccountName,ref string sPassword)
		{
			return true;
		}
		
		public void LogOut()
			{
			}
		
			
		public bool AnyChanges (ref string sChanges)
		{
            return true;
		}
		
		public bool LookForGWDeletes()
		{
			return true;
		}		
		
		//================================================================================
		public string AddItem(string sGWGuid)
		{
			return "";
		}
		//==================================================================================
		public string DeleteItem(string sGWGuid)
		{
			return "";
		}
		public void GetMessages(ref string sDefName, ref string sDefType, ref string smaxitems)
		{
		}
		public int GetMessageListCount ()
		{
			return 0;
		}
		/// <summary>
		/// index is passed by ref, so a caller's variable could be changed here; this body leaves
		/// it as passed.
		/// </summary>
		public string GetMessageAtIndex(ref int index, ref string sDefName, ref string sDefType)
		{
            return "";
		}
	
		public string GetMessageByID(ref string sItemID, ref string sDefName, ref string sDefType)
		{
				return "";
		} // end of GetMessageByID


    } // end of class

} // end of namespace 
