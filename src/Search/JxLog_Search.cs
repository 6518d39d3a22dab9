/*
 * Holds one search-log entry and inserts it into MDLS_SearchLog on the jxConnection database. The
 * constructor fills every field with a default, callers set the public properties, and Write looks
 * up the user's department through CalvaZa.Role.UserImported before adding the row through a
 * SqlDataAdapter. Write logs failures instead of throwing them.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace CalvaZa.Search
{
    /// <summary>
    /// 检索词日志
    /// </summary>
    public class JxLog_Search
    {
        private string l_Search_UserID;
        private string l_User_Unit;
        private string l_Search_IP;
        private DateTime l_Search_DateTime;
        private int l_useTimes;
        private string l_Search_Content;
        private string l_Remark;
        /// <summary>
        /// 检索用户ID
        /// </summary>
        public string Search_UserID
        {
            get { return l_Search_UserID; }
            set { l_Search_UserID = value; }
        }
        /// <summary>
        /// 检索用户所属单位
        /// </summary>
        public string User_Unit
        {
            get { return l_User_Unit; }
            set { l_User_Unit = value; }
        }
        /// <summary>
        /// 检索用户IP
        /// </summary>
        public string Search_IP
        {
            get { return l_Search_IP; }
            set { l_Search_IP = value; }
        }
        /// <summary>
        /// 检索开始时间
        /// </summary>
        public DateTime Search_DateTime
        {
            get { return l_Search_DateTime; }
            set { l_Search_DateTime = value; }
        }
        /// <summary>
        /// 耗时长度
        /// </summary>
        public int useTimes
        {
            get { return l_useTimes; }
            set { l_useTimes = value; }
        }
        /// <summary>
        /// 检索字符串
        /// </summary>
        public string Search_Content
        {
            get { return l_Search_Content; }
            set { l_Search_Content = value; }
        }
        /// <summary>
        /// 备注信息
        /// </summary>
        public string Remark
        {
            get { return l_Remark; }
            set { l_Remark = value; }
        }
        /// <summary>
        /// 日志初始化
        /// </summary>
        public JxLog_Search()
        {
            // Search_DateTime is taken here, at construction, not when Write runs; Search_UserID
            // defaults to "0".
            l_Search_UserID="0";
            l_User_Unit="";
            l_Search_IP="";
            l_Search_DateTime=System.DateTime.Now;
            l_useTimes=0;
            l_Search_Content="";
            l_Remark="";
        }
        /// <summary>
        /// 写下检索日志
        /// </summary>
        public void Write()
        {
            try
            {
                SqlConnection connection = new SqlConnection(Globals.SiteInfo.jxConnection);
                connection.Open();

                //获取所属单位
                try
                {
                    // Search_UserID must parse as an int; otherwise the exception jumps to the
                    // inner catch and no row is written.
                    CalvaZa.Role.UserImported user = new CalvaZa.Role.UserImported(int.Parse(l_Search_UserID));
                    // The unit is replaced only when the lookup returns a nonzero userID;
                    // otherwise the User_Unit set by the caller is kept.
                    if (user.userID != 0)
                    {
                        l_User_Unit = user.deptName;
                    }
                    // The always-false condition returns no rows but gives the adapter the table's
                    // column schema to fill, which the command builder uses to generate the
                    // INSERT.
                    string sql = "SELECT * FROM MDLS_SearchLog WHERE 1<>1";
                    SqlCommand myCommand = new SqlCommand(sql, connection);
                    SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                    SqlCommandBuilder cmdBuilder = new SqlCommandBuilder(myAdapter);
                    DataTable myDataTable = new DataTable();
                    myAdapter.Fill(myDataTable);
                    
                    // Each column named below must exist in MDLS_SearchLog, or the DataRow indexer
                    // throws and the entry is dropped.
                    DataRow myRow = myDataTable.NewRow();		//创建新行
                    myRow["Search_UserID"]=l_Search_UserID;
                    myRow["User_Unit"]=l_User_Unit;
                    myRow["Search_IP"]=l_Search_IP;
                    myRow["Search_DateTime"]=l_Search_DateTime;
                    myRow["useTimes"]=l_useTimes;
                    myRow["Search_Content"]=l_Search_Content;
                    myRow["Remark"]=l_Remark;
                    myDataTable.Rows.Add(myRow);
                    // Update sends the single Added row as an INSERT generated by the
                    // SqlCommandBuilder.
                    myAdapter.Update(myDataTable);
                    //更新日志记录表
                }
                catch(Exception ex)
                {
                    Common.ErrorProcessor.sfWriteErrorLog(ex,"");
                }
                // Reached even after a failed insert, since the inner catch handles it; if Open
                // itself fails, the outer catch runs instead and nothing was opened.
                connection.Close();
            }
            catch(Exception ex)
            {
                Common.ErrorProcessor.sfWriteErrorLog(ex,"");
            }
        }
    }
}
