/*
 * Holds one download-log record and inserts it as a new row of MDLS_DownloadLog through the
 * jxConnection connection string. Before inserting, Write looks up the user by Download_UserID
 * and, if found, replaces User_Unit with that user's department name. All failures are logged
 * rather than thrown, so the caller cannot tell whether a row was written.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace CalvaZa.Search
{
	/// <summary>
	/// Summary description for JxLog_Download.
	/// </summary>
	public class JxLog_Download
	{
		public JxLog_Download()
		{
            // The default "0" keeps the int.Parse in Write from failing when the caller never sets
            // a user ID.
            l_Download_UserID = "0";
            l_User_Unit = "";
            l_Download_IP = "";
            l_Start_DateTime = DateTime.Now;        
            l_End_DateTime = DateTime.Now;          
            l_useTimes = 0;
            l_DownLoad_Content = "";
            l_Remark = "";
		}

        private string l_Download_UserID;
        private string l_User_Unit;       
        private string l_Download_IP;
        private DateTime l_Start_DateTime;
        private DateTime l_End_DateTime;
        private int l_useTimes;
        private string l_DownLoad_Content;
        private string l_Remark;

		#region property
        public string Download_UserID
		{
            get { return l_Download_UserID; }
            set { l_Download_UserID = value; }
		}
        public string User_Unit
		{
            get { return l_User_Unit; }
            set { l_User_Unit = value; }
		}
		/// <summary>
		/// 客户端IP
		/// </summary>
        public string Download_IP
		{
            get { return l_Download_IP; }
            set { l_Download_IP = value; }
		}
		/// <summary>
		/// 开始时间
		/// </summary>
        public DateTime Start_DateTime
		{
            get { return l_Start_DateTime; }
            set { l_Start_DateTime = value; }
		}
		/// <summary>
		/// 结束时间
		/// </summary>
        public DateTime End_DateTime
		{
            get { return l_End_DateTime; }
            set { l_End_DateTime = value; }
		}
		/// <summary>
		/// 下载次数
		/// </summary>
        public int useTimes
		{
            get { return l_useTimes; }
            set { l_useTimes = value; }
		}
        public string DownLoad_Content
		{
            get { return l_DownLoad_Content; }
            set { l_DownLoad_Content = value; }
		}
		/// <summary>
		/// 备注
		/// </summary>
        public string Remark
		{
            get { return l_Remark; }
            set { l_Remark = value; }
		}
		#endregion
        public void Write()
		{
            try
            {

                SqlConnection connection = new SqlConnection(CalvaZa.Globals.SiteInfo.jxConnection);
                connection.Open();
                try
                {
                    // A non-numeric Download_UserID throws a FormatException here. The inner catch
                    // logs it, and no row is written.
                    CalvaZa.Role.UserImported iUser = new CalvaZa.Role.UserImported(int.Parse(l_Download_UserID));
                    // A userID of 0 is treated as not found, and in that case the caller's
                    // User_Unit is kept.
                    if (iUser.userID != 0)
                    {
                        l_User_Unit = iUser.deptName;
                    }
                    //Get the table schema
                    string sql = "SELECT * FROM MDLS_DownloadLog WHERE 1<>1";
                    SqlCommand objCmd = new SqlCommand(sql, connection);
                    SqlDataAdapter objDataAdapter = new SqlDataAdapter(objCmd);
                    // The builder is never referenced again. Constructing it attaches it to the
                    // adapter, which is what gives Update an insert command.
                    SqlCommandBuilder objBuilder = new SqlCommandBuilder(objDataAdapter);

                    //Construct a datatable
                    DataTable objDataTable = new DataTable();
                    DataRow objDataRow;

                    objDataAdapter.Fill(objDataTable);

                    objDataRow = objDataTable.NewRow();
                    // These column names must match the table; an unknown name throws, and the
                    // inner catch logs it.
                    objDataRow["Download_UserID"] = l_Download_UserID;
                    objDataRow["User_Unit"] = l_User_Unit;
                    objDataRow["Download_IP"] = l_Download_IP;
                    objDataRow["Start_DateTime"] = l_Start_DateTime;
                    objDataRow["End_DateTime"] = l_End_DateTime;
                    objDataRow["useTimes"] = l_useTimes;
                    objDataRow["DownLoad_Content"] = l_DownLoad_Content;
                    objDataRow["Remark"] = l_Remark;
                    objDataTable.Rows.Add(objDataRow);

                    // The table holds just the one Added row, so Update sends a single INSERT.
                    objDataAdapter.Update(objDataTable);

                }
                catch (Exception ex)
                {
                    CalvaZa.Common.ErrorProcessor.sfWriteErrorLog(ex, "");
                }

                // Reached even after a logged insert failure, because the inner catch does not
                // rethrow.
                connection.Close();
            }
            catch (Exception ex)
            {
                CalvaZa.Common.ErrorProcessor.sfWriteErrorLog(ex, "");
            }
		}
	}
}
