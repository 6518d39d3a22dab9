using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using CalvaZa.Common;

namespace CalvaZa.Search
{
	/// <summary>
	/// Summary description for UnionSearchLog.
	/// </summary>
	public class UnionSearchLog
	{
	
		//constructor
		public UnionSearchLog()
		{
			l_ID = 0;
			l_UserID = 0;
			l_ClientIp = "";
			l_ClientIp_B = "";
			l_ClientIp_C = "";
			l_ProjectID = 0;
			l_IdentifierField = "";
			l_IdentifierValue = "";
			l_Retrieve = false;
			l_ViewRecord = false;
			l_Download = false;
			l_RecordTitle = "";
			l_QueryWord = "";
			l_QueryWordList = null;
			l_ExecuteTime = DateTime.Now;
		}

		//Constructor
		public UnionSearchLog(int pID)
		{
			string sql = "SELECT * FROM UnionSearch_Log WHERE ID=" + pID;

			SqlDataReader reader = null;
			try
			{
				reader = SqlHelper.ExecuteReader(CalvaZa.Globals.SiteInfo.dbConnection, System.Data.CommandType.Text, sql);
				
				// ID is matched by a single SELECT, so at most the first row is read; a missing ID
				// falls to the else branch and gives an object with ID 0.
				if (reader.Read() == true)
				{
					l_ID = (long)reader["ID"];

					l_UserID = (int)reader["UserID"];
					//Get the Client IP and put it into the variable
					l_ClientIp = (string)reader["ClientIp"];
					l_ClientIp_B = (string)reader["ClientIp_B"];
					l_ClientIp_C = (string)reader["ClientIp_C"];
				    l_ProjectID = (int)reader["ProjectID"];      
					l_IdentifierField = (string)reader["IdentifierField"];
					l_IdentifierValue = (string)reader["IdentifierValue"];
					l_Retrieve = (bool)reader["Retrieve"];
					l_ViewRecord = (bool)reader["ViewRecord"];
					l_Download = (bool)reader["Download"];
					l_RecordTitle = (string)reader["RecordTitle"];
					l_QueryWord = (string)reader["QueryWord"];	
					l_ExecuteTime = (DateTime)reader["ExecuteTime"];
					
				}
				else
				{
					// No Row - Not found
					l_ID = 0;
					
					l_UserID = 0;
					//Get the Client IP and put it into the variable
					l_ClientIp = "";
					l_ClientIp_B = "";
					l_ClientIp_C = "";
					
					l_ProjectID = 0;
					l_IdentifierField = "";
					l_IdentifierValue = "";
					l_Retrieve = false;
					l_ViewRecord = false;
					l_Download = false;
					l_RecordTitle = "";
					l_QueryWord = "";
					l_ExecuteTime = DateTime.Now;
				}
			}
			catch (Exception ex)
			{
				// Failures here are only logged, so a caller cannot tell a failed load from a
				// missing row except by checking the fields.
				ErrorProcessor.sfWriteErrorLog(ex, "");
			}
			finally
			{
				if (reader != null) reader.Close ();
			}
			
			
			
		}

		
		
		//Write function
		public bool Write()
		{
			SqlConnection connection = null;
			try
			{
				//Open Connection
				connection = new SqlConnection (CalvaZa.Globals.SiteInfo.dbConnection);
				
				connection.Open();
				//Get the table schema
				string sql = "SELECT * FROM UnionSearch_Log WHERE 1<>1";
				SqlCommand objCmd = new SqlCommand(sql, connection);
				SqlDataAdapter objDataAdapter = new SqlDataAdapter (objCmd);
				SqlCommandBuilder objBuilder = new SqlCommandBuilder (objDataAdapter);
				
				//Construct a datatable
				DataTable objDataTable = new DataTable ();
				DataRow objDataRow; 
				
				objDataAdapter.Fill(objDataTable);

				// A null QueryWordList writes exactly one row using QueryWord; a non-null list
				// writes one row per word instead and ignores QueryWord for the log table.
				if (l_QueryWordList == null)
				{
					objDataRow = objDataTable.NewRow();
					objDataRow["UserID"] = l_UserID;
					//Get the Client IP and put it into the variable
					objDataRow["ClientIp"] = l_ClientIp;
					objDataRow["ClientIp_B"] = l_ClientIp_B;
					objDataRow["ClientIp_C"] = l_ClientIp_C;
					
					objDataRow["ProjectID"] = l_ProjectID;
					objDataRow["IdentifierField"] = l_IdentifierField;
					objDataRow["IdentifierValue"] = l_IdentifierValue;
					objDataRow["Retrieve"] = l_Retrieve;
					objDataRow["ViewRecord"] = l_ViewRecord;
					objDataRow["Download"] = l_Download;
					// RecordTitle is cut to 200 characters and QueryWord to 50 so the values fit
					// their columns; a null RecordTitle or QueryWord throws here and Write returns
					// false.
					objDataRow["RecordTitle"] = l_RecordTitle.Length > 200 ? l_RecordTitle.Substring(0,200) : l_RecordTitle;   
					objDataRow["QueryWord"] = l_QueryWord.Length > 50 ? l_QueryWord.Substring(0,50) : l_QueryWord;   
					objDataRow["ExecuteTime"] = l_ExecuteTime;   
				
					objDataTable.Rows.Add (objDataRow); 
				}
				else
				{
					objDataRow = objDataTable.NewRow();
					// An empty list adds no rows, so Update inserts nothing, yet the advanced
					// authentication log below is still written and true is returned.
					foreach (string queryWord in l_QueryWordList)
					{
						objDataRow = objDataTable.NewRow();
						objDataRow["UserID"] = l_UserID;
						//Get the Client IP and put it into the variable
						objDataRow["ClientIp"] = l_ClientIp;
						objDataRow["ClientIp_B"] = l_ClientIp_B;
						objDataRow["ClientIp_C"] = l_ClientIp_C;
					
						objDataRow["ProjectID"] = l_ProjectID;
						objDataRow["IdentifierField"] = l_IdentifierField;
						objDataRow["IdentifierValue"] = l_IdentifierValue;
						objDataRow["Retrieve"] = l_Retrieve;
						objDataRow["ViewRecord"] = l_ViewRecord;
						objDataRow["Download"] = l_Download;
						objDataRow["RecordTitle"] = l_RecordTitle.Length > 200 ? l_RecordTitle.Substring(0,200) : l_RecordTitle;   
						objDataRow["QueryWord"] = queryWord.Length > 50 ? queryWord.Substring(0,50) : queryWord;   
						objDataRow["ExecuteTime"] = l_ExecuteTime;   
				
						objDataTable.Rows.Add (objDataRow); 
					}
				}
				
				// Rows are inserted only here; everything above just builds the in-memory table.
				objDataAdapter.Update(objDataTable);

				if ( CalvaZa.Globals.SiteInfo.blnEnableSuperCertify == true )
				{
					//如果是下载，写入下载日志
					if ( l_Download == true )
					{
						JxLog_Download downloadLog = new JxLog_Download();
						// The local user has no record in the other system, so the sign is flipped
						// to keep the IDs apart; UserID 5 is stored as "-5", and UserID 0 stays
						// "0".
						downloadLog.Download_UserID = (-l_UserID).ToString();// UserID在当前系统中没有， 加‘-’号与高级认证系统区分
						downloadLog.Download_IP = l_ClientIp;
						downloadLog.DownLoad_Content = l_RecordTitle;//下载资源名称
						downloadLog.Write(); 
					}
					//如果是检索，写检索日志
					else if ( l_Retrieve == true )
					{
						JxLog_Search searchLog = new JxLog_Search();
						searchLog.Search_UserID = (-l_UserID).ToString();// UserID在当前系统中没有， 加‘-’号与高级认证系统区分
						searchLog.Search_IP = l_ClientIp;
						// The search log gets the trimmed QueryWord only, even when QueryWordList
						// produced several rows above.
						searchLog.Search_Content = l_QueryWord.Trim();
						searchLog.Write();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				ErrorProcessor.sfWriteErrorLog(ex, "");
				return false;
			}
			finally
			{
				if (connection != null) connection.Close();
			}
		}

		#region get & set
		//Use to get and Set the member value	
	   /// <summary>
	   ///ID_Model
	   ///</summary>
	   /// 
	   private long l_ID;
	    /// <summary>
		///UserID_Model
		///</summary>
		/// 
		private int l_UserID;
		/// <summary>
		///ClientIp_Model
		///</summary>
		/// 
		private string l_ClientIp;
		/// <summary>
		///ClientIp_B_Model
		///</summary>
		/// 
		private string l_ClientIp_B;
		/// <summary>
		///ClientIp_C_Model
		///</summary>
		/// 
		private string l_ClientIp_C;
		/// <summary>
		///ProjectID_Model
		///</summary>
		/// 
		private int l_ProjectID;
		/// <summary>
		///IdentifierField_Model
		///</summary>
		/// 
		private string l_IdentifierField;
		/// <summary>
		///IdentifierValue_Model
		///</summary>
		/// 
		private string l_IdentifierValue;
		/// <summary>
		///Retrieve_Model
		///</summary>
		/// 
		private bool l_Retrieve;
		/// <summary>
		///ViewRecord_Model
		///</summary>
		/// 
		private bool l_ViewRecord;
		/// <summary>
		///Download_Model
		///</summary>
		/// 
		private bool l_Download;

		/// <summary>
		///RecordTitle_Model
		///</summary>
		/// 
		private string l_RecordTitle;
		/// <summary>
		///QueryWord_Model
		///</summary>
		/// 
		private string l_QueryWord;
		/// <summary>
		///QueryWordList_Model
		///</summary>
		/// 
		private List<string> l_QueryWordList;
		/// <summary>
		///ExecuteTime_Model
		///</summary>
		/// 
		private DateTime l_ExecuteTime;
		/// <summary>
		///Return and Set  ExecuteTime
		///</summary>
		public DateTime ExecuteTime
		{
			get {return l_ExecuteTime;} 
			set {l_ExecuteTime = value;}
		}
		public List<string> QueryWordList
		{
			get 
			{
				return l_QueryWordList;
			} 
			set 
			{
				l_QueryWordList = value;
			}
		}
		/// <summary>
		///Return and Set  QueryWord
		///</summary>
		public string QueryWord
		{ 
			get {return l_QueryWord;} 
			set {l_QueryWord = value;} 
		}
		/// <summary>
		///Return and Set  RecordTitle
		///</summary>
		public string RecordTitle
		{ 
			get {return l_RecordTitle;} 
			set {l_RecordTitle = value;} 
		}
		/// <summary>
		///Return and Set  Download
		///</summary>
		public bool Download
		{ 
			get {return l_Download;} 
			set {l_Download = value;} 
		}
		/// <summary>
		///Return and Set  ViewRecord
		///</summary>
		public bool ViewRecord
		{ 
			get {return l_ViewRecord;} 
			set {l_ViewRecord = value;} 
		}
		/// <summary>
		///Return and Set  Retrieve
		///</summary>
		public bool Retrieve
		{ 
			get {return l_Retrieve;} 
			set {l_Retrieve = value;} 
		}
		/// <summary>
		///Return and Set  IdentifierValue
		///</summary>
		public string IdentifierValue
		{ 
			get {return l_IdentifierValue;} 
			set {l_IdentifierValue = value;} 
		}
		/// <summary>
		///Return and Set  IdentifierField
		///</summary>
		public string IdentifierField
		{ 
			get {return l_IdentifierField;} 
			set {l_IdentifierField = value;} 
		}
		/// <summary>
		///Return and Set  ProjectID
		///</summary>
		public int ProjectID
		{ 
			get {return l_ProjectID;} 
			set {l_ProjectID = value;} 
		}
		/// <summary>
		///Return and Set  IPAddress
		///</summary>
		public string ClientIp
		{ 
			get 
			{
				return l_ClientIp;
			} 
			set 
			{
				l_ClientIp = value;
				// An address without a dot (IPv6, such as "::1") is kept whole as its C and B parts.
			    l_ClientIp_C = l_ClientIp.LastIndexOf(".") < 0 ? l_ClientIp : l_ClientIp.Substring(0, l_ClientIp.LastIndexOf("."));
			    l_ClientIp_B = l_ClientIp_C.LastIndexOf(".") < 0 ? l_ClientIp_C : l_ClientIp_C.Substring(0, l_ClientIp_C.LastIndexOf("."));
			} 
		}
		/// <summary>
		///Return  IPAddress B Class
		///</summary>
		public string ClientIp_B
		{ 
			// Read-only; the value changes only through the ClientIp setter or when a row is
			// loaded.
			get 
			{
				return l_ClientIp_B;
			} 
		}

		/// <summary>
		///Return  IPAddress C Class
		///</summary>
		public string ClientIp_C
		{ 
			get 
			{
				return l_ClientIp_C;
			} 
		}
		/// <summary>
		///Return and Set User
		///</summary>
		public int UserID
		{ 
			get {return l_UserID;} 
			set {l_UserID = value;} 
		}
		/// <summary>
		///Return and Set ID
		///</summary>
		public long ID
		{ 
			get {return l_ID;} 
			set {l_ID = value;} 
		}
		#endregion
	}
}
